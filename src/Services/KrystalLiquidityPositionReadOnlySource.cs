/*
 * Reads the open liquidity positions for one chain and wallet from a Krystal Cloud client, turns
 * each JSON position into a snapshot, and keeps the last accepted set in memory. The constructor
 * runs Refresh once. Refresh calls LoadSnapshots, which blocks on the async client call and passes
 * each array element to ParsePosition. ParsePosition relies on small JsonElement helpers that
 * return empty, zero or null instead of throwing when a field is missing or has the wrong type.
 * Refresh replaces the stored snapshots only when the load succeeded and the chain and wallet the
 * request reports still match the client's current ones. Otherwise a retention policy decides
 * whether the earlier snapshots stay. The getters only read the fields, with no locking and no
 * reload.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using LPGuardians.Models;

namespace LPGuardians.Services;

public sealed class KrystalLiquidityPositionReadOnlySource : ILiquidityPositionReadOnlySource
{
    private readonly KrystalCloudReadOnlyClient _client;
    /// <summary>
    /// The first entry of _snapshots, or null when that list is empty. Refresh assigns both fields
    /// together so they stay in step.
    /// </summary>
    private LiquidityPositionDataSnapshot? _snapshot;
    /// <summary>
    /// Chain and wallet of the last load that Refresh accepted. The retention policy compares them
    /// with the client's current identity to decide whether held snapshots still apply.
    /// </summary>
    private int? _lastSuccessfulChainId;
    private string? _lastSuccessfulWalletAddress;
    /// <summary>
    /// Starts as an empty array, so the getters return an empty list rather than null before any
    /// load is accepted.
    /// </summary>
    private IReadOnlyList<LiquidityPositionDataSnapshot> _snapshots = Array.Empty<LiquidityPositionDataSnapshot>();
    /// <summary>
    /// Holds a default status only until the constructor's Refresh replaces it.
    /// </summary>
    private DataSourceStatus _status = new();

    public KrystalLiquidityPositionReadOnlySource(KrystalCloudReadOnlyClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        // Construction blocks on a network call through LoadSnapshots. If this first load fails,
        // there are no earlier snapshots to keep, so the source starts empty with the failure
        // status.
        Refresh();
    }

    public LiquidityPosition? GetPosition()
    {
        return _snapshot?.Position;
    }

    public LiquidityPositionDataSnapshot? GetSnapshot()
    {
        return _snapshot;
    }

    public IReadOnlyList<LiquidityPosition> GetPositions()
    {
        // Builds a new array on each call by projecting Position from every stored snapshot.
        return _snapshots.Select(snapshot => snapshot.Position).ToArray();
    }

    public IReadOnlyList<LiquidityPositionDataSnapshot> GetSnapshots()
    {
        return _snapshots;
    }

    public bool Refresh()
    {
        // The chain and wallet returned here are the ones the request reports. They can differ
        // from what the client held when the call started.
        var (readOnlySnapshots, status, chainId, walletAddress) = LoadSnapshots(_client);
        // Read after the load, so a wallet or chain change made on the client while the request
        // ran is detected by the comparison below.
        var currentChainId = _client.ChainId;
        var currentWalletAddress = _client.WalletAddress;
        var requestIdentityMatchesCurrent = PositionSnapshotRetentionPolicy.IsSameRequestIdentity(
            chainId,
            walletAddress,
            currentChainId,
            currentWalletAddress);
        // Even a successful load is turned into an Unavailable status here, and its snapshots are
        // then discarded rather than stored.
        if (!requestIdentityMatchesCurrent)
        {
            status = new DataSourceStatus
            {
                SourceName = "Krystal",
                Availability = DataSourceAvailability.Unavailable,
                Message = "Lecture Krystal ignoree : le wallet ou le reseau a change pendant l'actualisation."
            };
        }

        // This is the only path that stores new snapshots and updates the last successful
        // identity. An Available load with zero positions also lands here, which clears the list,
        // sets _snapshot to null and still returns true.
        if (requestIdentityMatchesCurrent && status.Availability == DataSourceAvailability.Available)
        {
            _snapshots = readOnlySnapshots;
            _snapshot = _snapshots.FirstOrDefault();
            _status = status;
            _lastSuccessfulChainId = chainId;
            _lastSuccessfulWalletAddress = walletAddress;
            return true;
        }

        // The current snapshot count goes to the policy along with both identities, so the policy
        // can weigh whether anything is held.
        var retainOldSnapshot =
            PositionSnapshotRetentionPolicy.ShouldRetain(
                _lastSuccessfulChainId,
                _lastSuccessfulWalletAddress,
                currentChainId,
                currentWalletAddress,
                _snapshots.Count);
        if (!retainOldSnapshot)
        {
            _snapshots = Array.Empty<LiquidityPositionDataSnapshot>();
            _snapshot = null;
        }

        // The stored status keeps the failed load's source name and availability. When old data is
        // kept, a note is appended to the message and the earlier LastSuccessfulUpdateUtc is
        // carried over; otherwise that timestamp is cleared.
        _status = new DataSourceStatus
        {
            SourceName = status.SourceName,
            Availability = status.Availability,
            Message = retainOldSnapshot
                ? status.Message + " Dernieres donnees valides conservees en memoire."
                : status.Message,
            LastSuccessfulUpdateUtc = retainOldSnapshot ? _status.LastSuccessfulUpdateUtc : null
        };
        return false;
    }

    public DataSourceStatus Status => _status;

    /// <summary>
    /// Returns the snapshots, a status and the identity the request used. Failures become an empty
    /// list with an Error or Unavailable status, and only OutOfMemoryException escapes.
    /// </summary>
    private static (IReadOnlyList<LiquidityPositionDataSnapshot> Snapshots, DataSourceStatus Status, int ChainId, string WalletAddress) LoadSnapshots(KrystalCloudReadOnlyClient client)
    {
        // These are fallbacks for when the result omits its identity, and they are also what the
        // catch blocks report if an exception comes before the result.
        var chainId = client.ChainId;
        var walletAddress = client.WalletAddress;
        try
        {
            // Blocks the calling thread until the request finishes. GetAwaiter().GetResult()
            // rethrows the task's own exception rather than an AggregateException, so the catch
            // blocks below see it directly.
            var apiResult = client.GetOpenPositionsAsync().GetAwaiter().GetResult();
            chainId = apiResult.RequestedChainId ?? chainId;
            walletAddress = string.IsNullOrEmpty(apiResult.RequestedWalletAddress)
                ? walletAddress
                : apiResult.RequestedWalletAddress;
            // A status code on a failed result yields Error. No status code yields Unavailable.
            if (!apiResult.IsSuccess)
            {
                return (
                    Array.Empty<LiquidityPositionDataSnapshot>(),
                    new DataSourceStatus
                    {
                        SourceName = "Krystal",
                        Availability = apiResult.StatusCode.HasValue
                            ? DataSourceAvailability.Error
                            : DataSourceAvailability.Unavailable,
                        Message = apiResult.Message
                    },
                    chainId,
                    walletAddress);
            }

            // Invalid JSON throws JsonException here, which the first catch block turns into an
            // Error status.
            using var document = JsonDocument.Parse(apiResult.Json);
            var root = document.RootElement;
            // A non-array root or an empty array counts as Available with no positions, so Refresh
            // accepts it and clears any held snapshots.
            if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() == 0)
            {
                return (
                    Array.Empty<LiquidityPositionDataSnapshot>(),
                    new DataSourceStatus
                    {
                        SourceName = "Krystal",
                        Availability = DataSourceAvailability.Available,
                        Message = $"Krystal est accessible, mais aucune position LP ouverte n'a ete trouvee sur la chain {chainId}."
                    },
                    chainId,
                    walletAddress);
            }

            var snapshots = new List<LiquidityPositionDataSnapshot>(root.GetArrayLength());
            // One fee client is created per load and shared by all positions in that response.
            var poolFeeClient = new BasePoolFeeReadOnlyClient();
            DateTimeOffset? latestUpdateUtc = null;
            foreach (var position in root.EnumerateArray())
            {
                var poolElement = GetProperty(position, "pool");
                var poolAddress = GetString(poolElement, "poolAddress");
                var protocolName = GetString(GetProperty(poolElement, "protocol"), "name");
                // The swap fee is only looked up for chain id 8453 when the protocol name contains
                // "Aerodrome" in any casing. Every other position gets a null fee.
                var poolSwapFee = chainId == 8453 && protocolName.Contains("Aerodrome", StringComparison.OrdinalIgnoreCase)
                    ? poolFeeClient.TryGetCurrentSwapFeePercent(poolAddress)
                    : null;
                var snapshot = ParsePosition(position, chainId, poolSwapFee);
                snapshots.Add(snapshot);
                // A position without a timestamp is still kept; it just doesn't take part in
                // picking the latest update.
                if (!snapshot.LastUpdatedUtc.HasValue)
                {
                    continue;
                }

                // Keeps the newest timestamp seen. For example, positions updated at 100 and 250
                // give 250 as the status time.
                if (!latestUpdateUtc.HasValue || snapshot.LastUpdatedUtc.Value > latestUpdateUtc.Value)
                {
                    latestUpdateUtc = snapshot.LastUpdatedUtc;
                }
            }

            return (
                snapshots,
                new DataSourceStatus
                {
                    SourceName = "Krystal",
                    Availability = DataSourceAvailability.Available,
                    Message = snapshots.Count == 1
                        ? "1 position LP lue depuis Krystal Cloud en lecture seule."
                        : $"{snapshots.Count} positions LP lues depuis Krystal Cloud en lecture seule.",
                    LastSuccessfulUpdateUtc = latestUpdateUtc
                },
                chainId,
                walletAddress);
        }
        catch (JsonException)
        {
            // Also catches JsonException thrown while reading the elements, not only from Parse.
            return (
                Array.Empty<LiquidityPositionDataSnapshot>(),
                new DataSourceStatus
                {
                    SourceName = "Krystal",
                    Availability = DataSourceAvailability.Error,
                    Message = "La reponse Krystal n'a pas pu etre interpretee."
                },
                chainId,
                walletAddress);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return (
                Array.Empty<LiquidityPositionDataSnapshot>(),
                new DataSourceStatus
                {
                    SourceName = "Krystal",
                    Availability = DataSourceAvailability.Error,
                    Message = "Erreur pendant la lecture read-only des positions Krystal."
                },
                chainId,
                walletAddress);
        }
    }

    /// <summary>
    /// Missing numeric fields become zero with a Has…Data flag set to false, or become null, so a
    /// partial position still produces a snapshot.
    /// </summary>
    private static LiquidityPositionDataSnapshot ParsePosition(
        JsonElement position,
        int chainId,
        decimal? poolSwapFeePercent)
    {
        var currentAmounts = GetProperty(position, "currentAmounts");
        var portfolioValueData = GetNullableDecimal(position, "currentPositionValue");
        var portfolioValue = portfolioValueData ?? decimal.Zero;
        var minPrice = GetDecimal(position, "minPrice");
        var maxPrice = GetDecimal(position, "maxPrice");
        var earning24h = GetNullableDecimal(position, "earning24h");
        var tradingFee = GetProperty(position, "tradingFee");
        var pendingFee = GetProperty(tradingFee, "pending");
        var claimedFee = GetProperty(tradingFee, "claimed");
        // Total fees are flagged as known only when both the pending and the claimed arrays parse
        // completely. TotalFeesGenerated is still summed from whatever came back, which is zero
        // for a failed side.
        var hasPendingFees = TrySumTokenValues(pendingFee, out var unclaimedFees);
        var hasClaimedFees = TrySumTokenValues(claimedFee, out var claimedFees);
        var hasTotalFees = hasPendingFees && hasClaimedFees;
        var performance = GetProperty(position, "performance");
        var lpPnlData = GetNullableDecimal(performance, "pnl");
        var lpPnl = lpPnlData ?? decimal.Zero;
        var lpPerformanceData = GetNullableDecimal(performance, "returnOnInvestment");
        var lpPerformance = lpPerformanceData ?? decimal.Zero;
        var impermanentLoss = GetNullableDecimal(performance, "impermanentLoss");
        var providedAmounts = GetProperty(position, "providedAmounts");
        var hasPrincipalComponents = TrySumTokenValues(providedAmounts, out var principalComponents);
        var totalDepositValue = GetNullableDecimal(performance, "totalDepositValue");
        var totalWithdrawValue = GetNullableDecimal(performance, "totalWithdrawValue");
        var compareToHold = GetNullableDecimal(performance, "compareToHold");
        // Net principal is the current value of the provided amounts plus withdrawals minus
        // deposits. For example, 1000 + 200 - 1100 = 100. It falls to zero when any input is
        // missing.
        var netPrincipalValue = hasPrincipalComponents &&
            totalDepositValue.HasValue &&
            totalWithdrawValue.HasValue
            ? principalComponents + totalWithdrawValue.Value - totalDepositValue.Value
            : decimal.Zero;
        // For example, a pnl of 150 with a net principal of 100 gives a gap of 50.
        var lpVsHodlValueGap = lpPnl - netPrincipalValue;
        // The HODL figures are only published when the computed gap agrees with the reported
        // compareToHold within 0.05. For example, a gap of 50 against 50.03 differs by 0.03 and
        // passes; against 50.1 it fails. The deposit must be positive because it is used as a
        // divisor below.
        var hodlPerformancePolicyApplies =
            lpPnlData.HasValue &&
            hasPrincipalComponents &&
            providedAmounts.GetArrayLength() > 0 &&
            totalDepositValue.HasValue &&
            totalDepositValue.Value > decimal.Zero &&
            totalWithdrawValue.HasValue &&
            compareToHold.HasValue &&
            Math.Abs(lpVsHodlValueGap - compareToHold.Value) <= 0.05m;
        // The HODL estimate is the summed value of the provided amounts. With the numbers above,
        // the percent is 100 / 1100 * 100, about 9.09.
        var hodlEstimatedValue = hodlPerformancePolicyApplies ? principalComponents : default(decimal?);
        var hodlPerformancePercent = hodlPerformancePolicyApplies
            ? netPrincipalValue / totalDepositValue!.Value * 100m
            : default(decimal?);
        var apr = GetProperty(performance, "apr");
        // totalApr is only read when apr is a JSON object, and it is scaled by 100, so 0.12
        // becomes 12.
        var aprDecimal = apr.ValueKind == JsonValueKind.Object
            ? GetNullableDecimal(apr, "totalApr")
            : default(decimal?);
        var aprPercent = aprDecimal.HasValue
            ? aprDecimal.Value * 100m
            : default(decimal?);

        // Symbols come from the first two entries of currentAmounts. A blank symbol falls back to
        // the same index in providedAmounts.
        var token0Symbol = GetTokenSymbol(currentAmounts, 0);
        var token1Symbol = GetTokenSymbol(currentAmounts, 1);
        if (string.IsNullOrWhiteSpace(token0Symbol))
        {
            token0Symbol = GetTokenSymbol(providedAmounts, 0);
        }

        if (string.IsNullOrWhiteSpace(token1Symbol))
        {
            token1Symbol = GetTokenSymbol(providedAmounts, 1);
            // When token1 is still blank, the first provided symbol that differs from token0,
            // ignoring case, is used instead.
            if (string.IsNullOrWhiteSpace(token1Symbol) && providedAmounts.ValueKind == JsonValueKind.Array)
            {
                foreach (var providedAmount in providedAmounts.EnumerateArray())
                {
                    var candidateSymbol = GetString(GetProperty(providedAmount, "token"), "symbol");
                    if (!string.IsNullOrWhiteSpace(candidateSymbol) &&
                        !string.Equals(candidateSymbol, token0Symbol, StringComparison.OrdinalIgnoreCase))
                    {
                        token1Symbol = candidateSymbol;
                        break;
                    }
                }
            }
        }
        // Only non-blank symbols are joined. "WETH" and "" give "WETH"; two blanks give an empty
        // pair, which is replaced by "Position Krystal" below.
        var pair = string.Join(" / ", new[] { token0Symbol, token1Symbol }.Where(x => !string.IsNullOrWhiteSpace(x)));

        var token0Value = decimal.Zero;
        var token1Value = decimal.Zero;
        decimal? token0Amount = null;
        decimal? token1Amount = null;
        decimal? token0PriceUsd = null;
        decimal? token1PriceUsd = null;
        int? token0Decimals = null;
        int? token1Decimals = null;
        var token0Address = string.Empty;
        var token1Address = string.Empty;
        var hasMatchedToken = false;
        // Valuations start as complete only when currentAmounts is an array. Any matched entry
        // lacking a value clears this flag.
        var hasCompleteValuations = currentAmounts.ValueKind == JsonValueKind.Array;
        // Once a matching entry's balance fails to normalize, that token's amount stays null, even
        // if later entries parse.
        var token0AmountParsed = true;
        var token1AmountParsed = true;
        if (currentAmounts.ValueKind == JsonValueKind.Array)
        {
            foreach (var amount in currentAmounts.EnumerateArray())
            {
                var token = GetProperty(amount, "token");
                var symbol = GetString(token, "symbol");
                var value = GetNullableDecimal(amount, "value");
                var valueDecimal = value ?? default;
                var priceUsd = GetNullableDecimal(amount, "price");
                // A zero, negative or missing price is treated as unknown.
                var tokenPrice = priceUsd is > decimal.Zero ? priceUsd.Value : default(decimal?);
                var tokenDecimals = TryGetTokenDecimals(token, out var parsedTokenDecimals)
                    ? parsedTokenDecimals
                    : default(int?);
                // A balance is only normalized when the token's decimals are valid.
                var normalizedTokenBalance = tokenDecimals.HasValue
                    ? TryNormalizeTokenBalance(GetString(amount, "balance"), tokenDecimals.Value)
                    : default(decimal?);
                // Entries are tested against token0 first, so if both symbols are equal every
                // match goes to token0. Entries matching neither symbol are ignored. Repeated
                // symbols add up their values and amounts. Price and decimals come from the last
                // entry that has them, and the address always comes from the last matching entry,
                // even when it is blank.
                if (!string.IsNullOrWhiteSpace(token0Symbol) &&
                    string.Equals(symbol, token0Symbol, StringComparison.OrdinalIgnoreCase))
                {
                    hasMatchedToken = true;
                    if (!value.HasValue)
                    {
                        hasCompleteValuations = false;
                    }
                    token0Value += valueDecimal;
                    if (tokenPrice.HasValue)
                    {
                        token0PriceUsd = tokenPrice.Value;
                    }
                    if (tokenDecimals.HasValue)
                    {
                        token0Decimals = tokenDecimals.Value;
                    }
                    token0Address = GetString(token, "address");
                    if (!normalizedTokenBalance.HasValue)
                    {
                        token0AmountParsed = false;
                        token0Amount = default(decimal?);
                    }
                    else if (token0AmountParsed)
                    {
                        token0Amount = (token0Amount ?? decimal.Zero) + normalizedTokenBalance.Value;
                    }
                }
                else if (!string.IsNullOrWhiteSpace(token1Symbol) &&
                    string.Equals(symbol, token1Symbol, StringComparison.OrdinalIgnoreCase))
                {
                    hasMatchedToken = true;
                    if (!value.HasValue)
                    {
                        hasCompleteValuations = false;
                    }
                    token1Value += valueDecimal;
                    if (tokenPrice.HasValue)
                    {
                        token1PriceUsd = tokenPrice.Value;
                    }
                    if (tokenDecimals.HasValue)
                    {
                        token1Decimals = tokenDecimals.Value;
                    }
                    token1Address = GetString(token, "address");
                    if (!normalizedTokenBalance.HasValue)
                    {
                        token1AmountParsed = false;
                        token1Amount = default(decimal?);
                    }
                    else if (token1AmountParsed)
                    {
                        token1Amount = (token1Amount ?? decimal.Zero) + normalizedTokenBalance.Value;
                    }
                }
            }
        }

        // A missing address or decimals count is filled from the providedAmounts token with the
        // same symbol, without overwriting values already found.
        if (string.IsNullOrWhiteSpace(token0Address) || !token0Decimals.HasValue)
        {
            var providedToken0 = FindTokenBySymbol(providedAmounts, token0Symbol);
            if (providedToken0.ValueKind == JsonValueKind.Object)
            {
                if (string.IsNullOrWhiteSpace(token0Address))
                {
                    token0Address = GetString(providedToken0, "address");
                }

                if (!token0Decimals.HasValue && TryGetTokenDecimals(providedToken0, out var parsedDecimals))
                {
                    token0Decimals = parsedDecimals;
                }
            }
        }

        if (string.IsNullOrWhiteSpace(token1Address) || !token1Decimals.HasValue)
        {
            var providedToken1 = FindTokenBySymbol(providedAmounts, token1Symbol);
            if (providedToken1.ValueKind == JsonValueKind.Object)
            {
                if (string.IsNullOrWhiteSpace(token1Address))
                {
                    token1Address = GetString(providedToken1, "address");
                }

                if (!token1Decimals.HasValue && TryGetTokenDecimals(providedToken1, out var parsedDecimals))
                {
                    token1Decimals = parsedDecimals;
                }
            }
        }

        var componentValue = token0Value + token1Value;
        // Allocation needs complete valuations, at least one matched entry and a positive total.
        // For example, values of 300 and 700 give 30 and 70 percent.
        var hasCurrentAllocationData = hasCompleteValuations && hasMatchedToken && componentValue > decimal.Zero;
        var token0AllocationPercent = hasCurrentAllocationData ? token0Value / componentValue * 100m : decimal.Zero;
        var token1AllocationPercent = hasCurrentAllocationData ? token1Value / componentValue * 100m : decimal.Zero;
        // "IN_RANGE" and "OUT_RANGE" give a known range state; any other status leaves it unknown.
        var hasRangeStateData = TryParseRangeState(GetString(position, "status"), out var isInRange);

        var pool = GetProperty(position, "pool");
        var poolPrice = GetDecimal(pool, "poolPrice");
        var poolAddress = GetString(pool, "poolAddress");
        var protocolName = GetString(GetProperty(pool, "protocol"), "name");
        // The range is kept only when 0 < min < max and the pool price is positive. Otherwise min,
        // max and pool price are all reported as null. The pool price doesn't have to fall inside
        // the range.
        var hasPriceRange = minPrice > decimal.Zero && maxPrice > minPrice && poolPrice > decimal.Zero;
        // The code falls back to "id" when "tokenId" is blank. GetString returns the raw text of a
        // number, so numeric ids keep their digits.
        var tokenId = GetString(position, "tokenId");
        if (string.IsNullOrWhiteSpace(tokenId))
        {
            tokenId = GetString(position, "id");
        }

        // A missing, zero or non-numeric timestamp gives 0 from GetInt64, which ParseUnixTime
        // turns into null.
        var lastUpdatedUtc = ParseUnixTime(GetInt64(position, "lastUpdateBlockTime"));

        // IsInRange is false whenever the status is unknown, so readers must check
        // HasRangeStateData. The safety delay, the disabled auto-rebalance and the provider name
        // are fixed values, not read from the response.
        return new LiquidityPositionDataSnapshot
        {
            Position = new LiquidityPosition
            {
                Id = tokenId,
                ChainId = chainId,
                PoolAddress = poolAddress,
                Pair = string.IsNullOrWhiteSpace(pair) ? "Position Krystal" : pair,
                Protocol = string.IsNullOrWhiteSpace(protocolName) ? "Krystal" : protocolName,
                Token0Symbol = token0Symbol,
                Token1Symbol = token1Symbol,
                Token0Address = token0Address,
                Token1Address = token1Address,
                Token0Decimals = token0Decimals,
                Token1Decimals = token1Decimals,
                Token0AllocationPercent = token0AllocationPercent,
                Token1AllocationPercent = token1AllocationPercent,
                IsInRange = isInRange,
                SafetyDelay = TimeSpan.FromHours(1),
                AutoRebalanceEnabled = false,
                AutoRebalanceProvider = "Krystal"
            },
            PortfolioValue = portfolioValue,
            HasPortfolioValueData = portfolioValueData.HasValue,
            UnclaimedFees = unclaimedFees,
            HasUnclaimedFeesData = hasPendingFees,
            TotalFeesGenerated = unclaimedFees + claimedFees,
            HasTotalFeesGeneratedData = hasTotalFees,
            LpPnl = lpPnl,
            HasLpPnlData = lpPnlData.HasValue,
            AprPercent = aprPercent,
            LpPerformancePercent = lpPerformance,
            HasLpPerformanceData = lpPerformanceData.HasValue,
            MinPrice = hasPriceRange ? minPrice : default(decimal?),
            MaxPrice = hasPriceRange ? maxPrice : default(decimal?),
            PoolPrice = hasPriceRange ? poolPrice : default(decimal?),
            HasRangeStateData = hasRangeStateData,
            Earning24h = earning24h,
            Token0ValueUsd = hasCurrentAllocationData ? token0Value : default(decimal?),
            Token1ValueUsd = hasCurrentAllocationData ? token1Value : default(decimal?),
            HasCurrentAllocationData = hasCurrentAllocationData,
            Token0Amount = token0Amount,
            Token1Amount = token1Amount,
            Token0PriceUsd = token0PriceUsd,
            Token1PriceUsd = token1PriceUsd,
            Token0Decimals = token0Decimals,
            Token1Decimals = token1Decimals,
            PoolSwapFeePercent = poolSwapFeePercent,
            ImpermanentLoss = impermanentLoss,
            HodlEstimatedValue = hodlEstimatedValue,
            HodlPerformancePercent = hodlPerformancePercent,
            LpVsHodlPerformanceValueGap = hodlPerformancePolicyApplies ? compareToHold!.Value : default(decimal?),
            LastUpdatedUtc = lastUpdatedUtc
        };
    }

    /// <summary>
    /// Matching ignores case. A blank status, or any text other than the two names, yields false
    /// for both the result and isInRange.
    /// </summary>
    private static bool TryParseRangeState(string statusText, out bool isInRange)
    {
        if (string.Equals(statusText, "IN_RANGE", StringComparison.OrdinalIgnoreCase))
        {
            isInRange = true;
            return true;
        }

        isInRange = false;
        return string.Equals(statusText, "OUT_RANGE", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns a default element, whose ValueKind is Undefined, when the input isn't an object or
    /// lacks the property. This lets chained lookups on missing parts keep returning defaults
    /// instead of throwing.
    /// </summary>
    private static JsonElement GetProperty(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value)
            ? value
            : default;
    }

    /// <summary>
    /// A JSON number is returned as its raw text, so 123 gives "123". Other kinds, including null,
    /// give an empty string.
    /// </summary>
    private static string GetString(JsonElement element, string name)
    {
        var value = GetProperty(element, name);
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.GetRawText(),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string parsed with the invariant culture.
    /// NumberStyles.Float allows exponents, so "1.5e3" gives 1500, but it rejects thousands
    /// separators. Anything else gives zero.
    /// </summary>
    private static decimal GetDecimal(JsonElement element, string name)
    {
        var value = GetProperty(element, name);
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var parsedNumber))
        {
            return parsedNumber;
        }

        if (value.ValueKind == JsonValueKind.String &&
            decimal.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedText))
        {
            return parsedText;
        }

        return decimal.Zero;
    }

    /// <summary>
    /// Same parsing as GetDecimal, but it returns null on failure so callers can tell an absent
    /// value from a real zero.
    /// </summary>
    private static decimal? GetNullableDecimal(JsonElement element, string name)
    {
        var value = GetProperty(element, name);
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var parsedNumber))
        {
            return parsedNumber;
        }

        if (value.ValueKind == JsonValueKind.String &&
            decimal.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedText))
        {
            return parsedText;
        }

        return null;
    }

    /// <summary>
    /// Returns 0 when the field is missing, fractional, out of range or non-numeric.
    /// </summary>
    private static long GetInt64(JsonElement element, string name)
    {
        var value = GetProperty(element, name);
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var parsedNumber))
        {
            return parsedNumber;
        }

        if (value.ValueKind == JsonValueKind.String &&
            long.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedText))
        {
            return parsedText;
        }

        return default;
    }

    /// <summary>
    /// Converts an integer balance in base units into a decimal by shifting the point. For example,
    /// "1500000" with 6 decimals becomes "1.500000", which is 1.5, and "42" becomes 0.000042. The
    /// limit of 28 matches decimal's maximum scale.
    /// </summary>
    private static decimal? TryNormalizeTokenBalance(string rawBalance, int decimals)
    {
        if (string.IsNullOrWhiteSpace(rawBalance) || decimals < 0 || decimals > 28)
        {
            return null;
        }

        var balance = rawBalance.Trim();
        if (balance.StartsWith('+'))
        {
            balance = balance[1..];
        }
        // Rejects negatives and any non-digit character. A lone "+" is empty after stripping, so
        // it is rejected here.
        if (balance.StartsWith('-') || balance.Length == 0 || balance.Any(c => c is < '0' or > '9'))
        {
            return null;
        }

        // Leading zeros are removed so the length comparison counts only significant digits. An
        // all-zero balance such as "000" returns zero.
        balance = balance.TrimStart('0');
        if (balance.Length == 0)
        {
            return decimal.Zero;
        }

        string decimalText;
        if (decimals == 0)
        {
            decimalText = balance;
        }
        else if (balance.Length <= decimals)
        {
            // Pads with zeros up to the scale. For example, "42" with 6 decimals gets four zeros:
            // "0.000042".
            decimalText = "0." + new string('0', decimals - balance.Length) + balance;
        }
        else
        {
            var splitIndex = balance.Length - decimals;
            decimalText = balance[..splitIndex] + "." + balance[splitIndex..];
        }

        // Very long balances can exceed decimal's range, in which case TryParse fails and the
        // amount becomes null.
        return decimal.TryParse(decimalText, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var normalized)
            ? normalized
            : null;
    }

    /// <summary>
    /// All or nothing: one entry without a parsable value makes the whole sum fail. An empty array
    /// succeeds with a total of zero.
    /// </summary>
    private static bool TrySumTokenValues(JsonElement amounts, out decimal total)
    {
        total = default;
        if (amounts.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        foreach (var amount in amounts.EnumerateArray())
        {
            var parsedValue = GetNullableDecimal(amount, "value");
            if (!parsedValue.HasValue)
            {
                // Clears the partial sum so a failed call never reports a misleading total.
                total = default;
                return false;
            }
            total += parsedValue.Value;
        }

        return true;
    }

    private static string GetTokenSymbol(JsonElement amounts, int index)
    {
        // A non-array input or an out-of-range index gives an empty symbol rather than an
        // exception.
        if (amounts.ValueKind != JsonValueKind.Array || index < 0 || index >= amounts.GetArrayLength())
        {
            return string.Empty;
        }

        return GetString(GetProperty(amounts[index], "token"), "symbol");
    }

    /// <summary>
    /// Returns the token object of the first entry whose symbol matches, ignoring case, or a
    /// default element when none matches or the symbol is blank.
    /// </summary>
    private static JsonElement FindTokenBySymbol(JsonElement amounts, string symbol)
    {
        if (amounts.ValueKind != JsonValueKind.Array || string.IsNullOrWhiteSpace(symbol))
        {
            return default;
        }

        foreach (var amount in amounts.EnumerateArray())
        {
            var token = GetProperty(amount, "token");
            if (string.Equals(GetString(token, "symbol"), symbol, StringComparison.OrdinalIgnoreCase))
            {
                return token;
            }
        }

        return default;
    }

    /// <summary>
    /// Accepts decimals from 0 to 28 as a JSON number or a numeric string. For example, "18" gives
    /// 18, while 30 or -1 fail.
    /// </summary>
    private static bool TryGetTokenDecimals(JsonElement token, out int decimals)
    {
        decimals = default;
        var decimalsElement = GetProperty(token, "decimals");
        if (decimalsElement.ValueKind == JsonValueKind.Number &&
            decimalsElement.TryGetInt32(out var parsedNumber) &&
            parsedNumber >= 0 &&
            parsedNumber <= 28)
        {
            decimals = parsedNumber;
            return true;
        }

        if (decimalsElement.ValueKind == JsonValueKind.String &&
            int.TryParse(decimalsElement.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedText) &&
            parsedText >= 0 &&
            parsedText <= 28)
        {
            decimals = parsedText;
            return true;
        }

        return false;
    }

    private static DateTimeOffset? ParseUnixTime(long unixTime)
    {
        // Zero and negative values mean no timestamp.
        if (unixTime <= 0)
        {
            return null;
        }

        try
        {
            // Values beyond DateTimeOffset's range make FromUnixTimeSeconds throw. The catch below
            // turns that into null.
            return DateTimeOffset.FromUnixTimeSeconds(unixTime);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
