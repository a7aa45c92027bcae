/*
 * Asynchronously fetches expected swap rates for a token pair on a chain, with the source amount
 * passed as a raw string.
 */
using LPGuardians.Models;

namespace LPGuardians.Services;

public interface IKrystalSwapRateReadOnlyClient
{
    Task<KrystalSwapRateReadOnlySnapshot> GetExpectedRatesAsync(
        int chainId,
        string sourceTokenAddress,
        string destinationTokenAddress,
        string sourceAmountRaw,
        CancellationToken cancellationToken = default);
}
