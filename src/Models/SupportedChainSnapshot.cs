/*
 * Describes a supported chain by id, name, logo and explorer link.
 */
namespace LPGuardians.Models;

public sealed class SupportedChainSnapshot
{
    public int ChainId { get; init; }

    public string Name { get; init; } = string.Empty;

    public string LogoUrl { get; init; } = string.Empty;

    public string ExplorerUrl { get; init; } = string.Empty;

    /// <summary>
    /// Returns the chain name, so string formatting and interpolation show the name instead of the
    /// type name.
    /// </summary>
    public override string ToString()
    {
        return Name;
    }
}
