/*
 * Enums for license kind, whether a license was server-verified, and invoice payment status.
 */
namespace LPGuardians.Models;

public enum CommercialLicenseKind
{
    None = 0,
    Trial = 1,
    Subscription = 2
}

public enum CommercialLicenseVerificationStatus
{
    Unverified = 0,
    ServerVerified = 1
}

public enum CommercialInvoiceStatus
{
    Unavailable = 0,
    Pending = 1,
    Settled = 2,
    Expired = 3,
    Failed = 4
}
