/*
 * Reads a Base V3 pool's current swap fee through two read-only JSON-RPC eth_call requests. The
 * first asks the pool for its factory(), and the second asks that factory for getSwapFee(pool).
 * The raw integer reply is then converted to a percentage. Every validation miss and every listed
 * network or parse failure returns null instead of throwing.
 */
using System.Globalization;
using System.Net.Http;
using System.Numerics;
using System.Text;
using System.Text.Json;

namespace LPGuardians.Services;

/// <summary>
/// Lecture read-only des frais actuels d'un pool V3 Base. Le client reste borné
/// au réseau Base et ne nécessite aucune transaction signée.
/// </summary>
public sealed class BasePoolFeeReadOnlyClient
{
    /// <summary>
    /// The RPC endpoint comes from an environment variable and falls back to the public Base
    /// endpoint. It is read on each call.
    /// </summary>
    private static string RpcUrl => Environment.GetEnvironmentVariable("LP_GUARDIANS_BASE_RPC_URL") ?? "https://mainnet.base.org";
    private const string FactorySelector = "0xc45a0155"; // factory()
    private const string GetSwapFeeSelector = "0x35458dcc"; // getSwapFee(address)

    public decimal? TryGetCurrentSwapFeePercent(string poolAddress)
    {
        try
        {
            if (!IsAddress(poolAddress)) return null;
            string? factoryResponse = EthCall(poolAddress, FactorySelector);
            if (string.IsNullOrWhiteSpace(factoryResponse) || factoryResponse.Length < 42) return null;
            // An address returned by eth_call fills a 32-byte word, so its last 40 hex characters
            // are the address.
            string factoryAddress = "0x" + factoryResponse[^40..];
            if (!IsAddress(factoryAddress)) return null;
            // ABI-encodes the address argument by left-padding its 40 hex digits with zeros to a
            // 64-character word, placed after the 4-byte selector.
            string normalizedPool = poolAddress[2..].ToLowerInvariant().PadLeft(64, '0');
            string? feeResponse = EthCall(factoryAddress, GetSwapFeeSelector + normalizedPool);
            // A bare "0x" reply (no code at the factory) carries no fee.
            if (string.IsNullOrWhiteSpace(feeResponse) || feeResponse.Length <= 2) return null;
            BigInteger rawFee = ParseHex(feeResponse);
            // The raw fee must lie in 0–1,000,000. Dividing by 10,000 makes a raw value of 3000
            // return 0.30 (percent) and the upper limit return 100.
            if (rawFee < BigInteger.Zero || rawFee > 1_000_000) return null;
            return (decimal)rawFee / 10_000m;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or FormatException or OverflowException)
        {
            return null;
        }
    }
    /// <summary>
    /// Each call creates its own HttpClient with a 4-second timeout and blocks on the async calls.
    /// It returns null on a non-success status, on any "error" member in the reply, or when
    /// "result" is missing or not a string.
    /// </summary>
    private static string? EthCall(string to, string data)
    {
        using HttpClient client = new() { Timeout = TimeSpan.FromSeconds(4) };
        var request = new
        {
            jsonrpc = "2.0",
            id = 1,
            method = "eth_call",
            @params = new object[] { new Dictionary<string, string> { ["to"] = to, ["data"] = data }, "latest" }
        };
        using StringContent content = new(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
        using HttpResponseMessage response = client.PostAsync(RpcUrl, content).GetAwaiter().GetResult();
        if (!response.IsSuccessStatusCode) return null;
        using JsonDocument document = JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        if (document.RootElement.TryGetProperty("error", out _)) return null;
        return document.RootElement.TryGetProperty("result", out JsonElement result) && result.ValueKind == JsonValueKind.String ? result.GetString() : null;
    }

    private static bool IsAddress(string value) => EvmAddressValidator.IsValid(value);

    private static BigInteger ParseHex(string value)
    {
        string hex = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? value[2..] : value;
        if (string.IsNullOrWhiteSpace(hex)) return BigInteger.Zero;
        // The leading "0" keeps the value non-negative, because AllowHexSpecifier reads a high
        // first digit as a sign bit. "ff" alone would parse as -1, while "0ff" gives 255.
        return BigInteger.Parse("0" + hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
    }
}
