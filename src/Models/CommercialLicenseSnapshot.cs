/*
 * Describes a license's kind, id, verification status and optional validity window.
 */
namespace LPGuardians.Models;

public sealed class CommercialLicenseSnapshot
{
    public CommercialLicenseKind Kind { get; init; }
    public string LicenseId { get; init; } = string.Empty;
    public CommercialLicenseVerificationStatus VerificationStatus { get; init; }
    public DateTimeOffset? ValidFromUtc { get; init; }
    public DateTimeOffset? ValidUntilUtc { get; init; }
    /// <summary>
    /// Any status other than ServerVerified reads as false, so every unverified or failed state is
    /// treated alike here.
    /// </summary>
    public bool IsServerVerified => VerificationStatus == CommercialLicenseVerificationStatus.ServerVerified;
}
