// Stand-in for the outside hosts that LP Guardians reads, for local runs and tests only: Krystal Cloud (/krystal),
// Krystal swap rates (/krystal-swap), Kraken public API (/kraken), Base JSON-RPC (/base-rpc) and Telegram Bot API
// (/telegram) over http on 127.0.0.1:5180, and the commercial server over https on 127.0.0.1:5181 with a self-signed
// certificate made at start. Answers are computed per request from the files in stubs/data. Start: `. stubs/start.sh`.
using System.Globalization;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var cfg = builder.Configuration;
int httpPort = cfg.GetValue("HttpPort", 5180), httpsPort = cfg.GetValue("HttpsPort", 5181);
string dataDir = cfg["DataDir"] ?? "../data", krystalKey = cfg["KrystalApiKey"] ?? "", telegramToken = cfg["TelegramToken"] ?? "";
var web = new JsonSerializerOptions(JsonSerializerOptions.Web) { ReadCommentHandling = JsonCommentHandling.Skip };
var krystal = JsonSerializer.Deserialize<KrystalData>(File.ReadAllText(Path.Combine(dataDir, "krystal.json")), web)!;
var kraken = JsonSerializer.Deserialize<KrakenPair[]>(File.ReadAllText(Path.Combine(dataDir, "kraken.json")), web)!;
var commercial = JsonSerializer.Deserialize<CommercialData>(File.ReadAllText(Path.Combine(dataDir, "commercial.json")), web)!;
var inv = CultureInfo.InvariantCulture;

// Self-signed certificate for 127.0.0.1; its public PEM is written for `cert-sync --user` (Mono's trust store), which
// files certificates by subject: each start's has its own name, so that the new one replaces the last.
using var rsa = RSA.Create(2048);
var request = new CertificateRequest($"CN=LP Guardians stand-in {DateTime.UtcNow:yyyyMMddHHmmss}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var san = new SubjectAlternativeNameBuilder();
san.AddIpAddress(IPAddress.Loopback);
san.AddDnsName("localhost");
san.AddDnsName("127.0.0.1"); // Mono's TLS checks the host name against DNS names only
request.CertificateExtensions.Add(san.Build());
request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, true));
request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
var certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
if (cfg["CertPemFile"] is { Length: > 0 } pemFile) File.WriteAllText(pemFile, made.ExportCertificatePem() + "\n");

builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, httpPort);
    k.Listen(IPAddress.Loopback, httpsPort, o => o.UseHttps(certificate));
});
var app = builder.Build();
string onHttp = $"*:{httpPort}", onHttps = $"*:{httpsPort}";
long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
long Midnight() => Now() / 86400 * 86400;
Token Tok(string address) => krystal.Tokens.First(t => t.Address.Equals(address, StringComparison.OrdinalIgnoreCase));
double Human(string raw, int decimals) => (double)BigInteger.Parse(raw, inv) / Math.Pow(10, decimals);
object TokenJson(Token t) => new { address = t.Address, symbol = t.Symbol, name = t.Name, decimals = t.Decimals, logo = t.Logo, price = t.Price };
object ChainJson(int id) => new { id, name = krystal.Chains.FirstOrDefault(c => c.Id == id)?.Name ?? "" };
int? Int(string? s) => int.TryParse(s, NumberStyles.Integer, inv, out var v) ? v : null;
double? Num(string? s) => double.TryParse(s, NumberStyles.Float, inv, out var v) ? v : null;
PoolSeed? FindPool(int chainId, string address) =>
    krystal.Pools.FirstOrDefault(p => p.ChainId == chainId && p.Address.Equals(address, StringComparison.OrdinalIgnoreCase));

// 31 daily points over the 30 days that end at the asked time (now by default), generated from the pool's seed; the
// last point carries the seed's price.
List<HistoryPoint> History(PoolSeed p, long? end = null)
{
    int phase = Array.IndexOf(krystal.Pools, p);
    return Enumerable.Range(-1, 31).Select(k =>
    {
        double volume = p.Volume * (1 + 0.3 * Math.Sin(k * 1.1 + phase)), tvl = p.Tvl * (1 + 0.04 * Math.Sin(k * 0.4 + phase));
        double price = p.Price * (1 + p.Drift * (k - 29) / 29 + 0.015 * (Math.Sin(k * 0.8 + phase) - Math.Sin(29 * 0.8 + phase)));
        return new HistoryPoint((end ?? Now()) - (29 - k) * 86400L, Math.Round(volume, 2), Math.Round(volume * p.FeeTier / 1e6, 2), Math.Round(tvl, 2), Math.Round(price, 8));
    }).ToList();
}

object PoolJson(PoolSeed p)
{
    var h = History(p);
    object Stats(int days, double share = 1)
    {
        double fee = h.TakeLast(days).Sum(x => x.Fee24h) * share;
        return new { volume = Math.Round(h.TakeLast(days).Sum(x => x.Volume24h) * share, 2), fee = Math.Round(fee, 2), apr = Math.Round(fee / share / h[^1].TvlUsd * 365 / days * 100, 4) };
    }
    return new
    {
        chain = ChainJson(p.ChainId), poolAddress = p.Address, poolPrice = h[^1].PoolPrice,
        protocol = new { key = p.Protocol.Key, name = p.Protocol.Name, factoryAddress = p.Protocol.FactoryAddress },
        feeTier = p.FeeTier, tickSpacing = p.TickSpacing, token0 = TokenJson(Tok(p.Token0)), token1 = TokenJson(Tok(p.Token1)),
        tvl = h[^1].TvlUsd, stats1h = Stats(1, 1 / 24.0), stats24h = Stats(1), stats7d = Stats(7), stats30d = Stats(30)
    };
}

// A wallet's file, or null when the host knows no such wallet; a file that does not parse is relayed as it is.
(Wallet? Wallet, string? Broken) ReadWallet(string address)
{
    var path = Path.Combine(dataDir, "wallets", address.ToLowerInvariant() + ".json");
    if (!EvmAddress(address) || !File.Exists(path)) return (null, null);
    var text = File.ReadAllText(path);
    try { return (JsonSerializer.Deserialize<Wallet>(text, web), null); } catch (JsonException) { return (null, text); }
}

object PositionJson(PositionSeed s)
{
    var pool = FindPool(s.ChainId, s.Pool)!;
    var tokens = new[] { Tok(pool.Token0), Tok(pool.Token1) };
    double price = History(pool)[^1].PoolPrice;
    (object[] Json, double Value) Amounts(string[] raws)
    {
        var values = raws.Select((raw, i) => Math.Round(Human(raw, tokens[i].Decimals) * tokens[i].Price, 4)).ToArray();
        return (raws.Select((raw, i) => (object)new { token = TokenJson(tokens[i]), balance = raw, price = tokens[i].Price, value = values[i] }).ToArray(), values.Sum());
    }
    var (current, provided, pending, claimed) = (Amounts(s.Current), Amounts(s.Provided), Amounts(s.Pending), Amounts(s.Claimed));
    double fees = pending.Value + claimed.Value, pnl = current.Value + fees + s.Withdraw - s.Deposit;
    return new
    {
        id = $"{s.ChainId}_{pool.Address}_{s.TokenId}", tokenId = s.TokenId, chain = ChainJson(s.ChainId),
        status = s.Closed ? "CLOSED" : price >= s.MinPrice && price <= s.MaxPrice ? "IN_RANGE" : "OUT_RANGE",
        pool = new { poolAddress = pool.Address, poolPrice = price, feeTier = pool.FeeTier, protocol = new { key = pool.Protocol.Key, name = pool.Protocol.Name, factoryAddress = pool.Protocol.FactoryAddress } },
        minPrice = s.MinPrice, maxPrice = s.MaxPrice, currentAmounts = current.Json, providedAmounts = provided.Json,
        currentPositionValue = Math.Round(current.Value, 4), earning24h = Math.Round(fees / s.OpenedDaysAgo, 4),
        tradingFee = new { pending = pending.Json, claimed = claimed.Json },
        performance = new
        {
            totalDepositValue = s.Deposit, totalWithdrawValue = s.Withdraw, pnl = Math.Round(pnl, 4),
            returnOnInvestment = Math.Round(pnl / s.Deposit * 100, 4), impermanentLoss = Math.Round(current.Value - provided.Value, 4),
            compareToHold = Math.Round(current.Value + fees - provided.Value, 4), apr = new { totalApr = Math.Round(fees / s.Deposit * 365 / s.OpenedDaysAgo, 6) }
        },
        lastUpdateBlockTime = Now() - 2
    };
}

// Krystal Cloud: every route needs the KC-APIKey the stand-in was started with.
var krystalApi = app.MapGroup("/krystal/v1").RequireHost(onHttp).AddEndpointFilter(async (context, next) =>
    krystalKey.Length > 0 && context.HttpContext.Request.Headers["KC-APIKey"] == krystalKey
        ? await next(context)
        : Results.Json(new { error = "invalid or missing KC-APIKey" }, statusCode: 401));

krystalApi.MapGet("/chains", () => krystal.Chains);

krystalApi.MapGet("/positions", (HttpRequest r) =>
{
    var q = r.Query;
    if (string.IsNullOrEmpty(q["wallet"])) return Results.Json(new { error = "wallet is required" }, statusCode: 400);
    var (wallet, broken) = ReadWallet(q["wallet"]!);
    if (broken is not null) return Results.Text(broken, "application/json");
    var chains = q["chainIds"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries).Select(c => Int(c) ?? -1).ToArray();
    var status = q["positionStatus"].ToString().ToUpperInvariant();
    bool includeClosed = string.Equals(q["includeClosedPosition"], "true", StringComparison.OrdinalIgnoreCase);
    var positions = (wallet?.Positions ?? [])
        .Where(p => chains.Length == 0 || chains.Contains(p.ChainId))
        .Where(p => status switch { "OPEN" => !p.Closed, "CLOSED" => p.Closed, _ => includeClosed || !p.Closed })
        .Skip(Int(q["offset"]) ?? 0).Take(Math.Clamp(Int(q["limit"]) ?? 100, 1, 100));
    return Results.Json(positions.Select(PositionJson));
});

krystalApi.MapGet("/balances/{wallet}", (string wallet, string? chainIds, string? includeDustToken) =>
{
    var (data, broken) = ReadWallet(wallet);
    if (broken is not null) return Results.Text(broken, "application/json");
    var chains = (chainIds ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(c => Int(c) ?? -1).ToArray();
    bool dust = string.Equals(includeDustToken, "true", StringComparison.OrdinalIgnoreCase);
    // A balance worth less than one dollar is dust.
    return Results.Json((data?.Balances ?? []).Where(c => chains.Length == 0 || chains.Contains(int.Parse(c.Key, inv))).Select(c => new
    {
        chain = ChainJson(int.Parse(c.Key, inv)),
        balances = c.Value.Select(b => (Token: Tok(b.Key), Raw: b.Value))
            .Select(b => (b.Token, b.Raw, Value: Math.Round(Human(b.Raw, b.Token.Decimals) * b.Token.Price, 4)))
            .Where(b => dust || b.Value >= 1)
            .Select(b => new { token = TokenJson(b.Token), balance = b.Raw, price = b.Token.Price, value = b.Value })
    }));
});

// Query values are read leniently: an empty or unreadable one applies no filter.
krystalApi.MapGet("/pools", (string? chainId, string? token, string? tvlFrom, string? volume24hFrom, string? limit, string? offset) =>
    krystal.Pools
        .Where(p => Int(chainId) is not { } chain || p.ChainId == chain)
        .Where(p => string.IsNullOrEmpty(token) || new[] { Tok(p.Token0), Tok(p.Token1) }.Any(t =>
            t.Address.Equals(token, StringComparison.OrdinalIgnoreCase) || t.Symbol.Equals(token, StringComparison.OrdinalIgnoreCase)))
        .Select(p => (Pool: p, History: History(p)))
        .Where(x => x.History[^1].TvlUsd >= (Num(tvlFrom) ?? 0) && x.History[^1].Volume24h >= (Num(volume24hFrom) ?? 0))
        .OrderByDescending(x => x.History[^1].TvlUsd)
        .Skip(Int(offset) ?? 0).Take(Math.Clamp(Int(limit) ?? 50, 1, 100))
        .Select(x => PoolJson(x.Pool)));

krystalApi.MapGet("/pools/{chainId:int}/{pool}/historical", (int chainId, string pool, string? startTime, string? endTime) =>
    FindPool(chainId, pool) is { } p
        ? Results.Json(History(p, (long?)Num(endTime)).Where(h => h.Timestamp >= (Num(startTime) ?? 0) && h.Timestamp <= (Num(endTime) ?? double.MaxValue)))
        : Results.Json(new { error = "pool not found" }, statusCode: 404));

// Krystal swap rates: one route per pool of the chain that holds both tokens, priced from the pool's price, fee and depth.
app.MapGet("/krystal-swap/{chainName}/v2/swap/allRates", (string chainName, string? src, string? dest, string? srcAmount) =>
{
    var chain = krystal.Chains.FirstOrDefault(c => c.Name.Equals(chainName, StringComparison.OrdinalIgnoreCase));
    if (chain is null) return Results.Json(new { error = "unsupported chain" }, statusCode: 404);
    if (src is null || dest is null || !BigInteger.TryParse(srcAmount, NumberStyles.None, inv, out var raw) || raw.IsZero)
        return Results.Json(new { error = "src, dest and a positive srcAmount are required" }, statusCode: 400);
    var rates = krystal.Pools.Where(p => p.ChainId == chain.Id)
        .Where(p => (p.Token0 + p.Token1).Equals(src + dest, StringComparison.OrdinalIgnoreCase) || (p.Token0 + p.Token1).Equals(dest + src, StringComparison.OrdinalIgnoreCase))
        .Select(p =>
        {
            Token from = Tok(src), to = Tok(dest);
            double amountIn = Human(raw.ToString(inv), from.Decimals), price = History(p)[^1].PoolPrice;
            double impact = Math.Min(amountIn * from.Price / History(p)[^1].TvlUsd, 0.99);
            double amountOut = (p.Token0.Equals(src, StringComparison.OrdinalIgnoreCase) ? amountIn * price : amountIn / price) * (1 - p.FeeTier / 1e6) * (1 - impact);
            return new
            {
                platform = p.Protocol.Name, platformShort = p.Protocol.Key,
                amount = new BigInteger(Math.Floor(amountOut * Math.Pow(10, to.Decimals))).ToString(inv),
                rate = (amountOut / amountIn).ToString("0.##########", inv), priceImpact = Math.Round(impact * 100, 4),
                estimatedGas = p.Gas, estimatedGasConsumed = p.Gas * 7 / 10
            };
        })
        .OrderByDescending(x => BigInteger.Parse(x.amount, inv));
    return Results.Json(new { rates });
}).RequireHost(onHttp);

// Kraken public API: daily candles generated from each pair's seed; the last candle is today's, still in progress.
List<object[]> Candles(KrakenPair p)
{
    var closes = Enumerable.Range(0, p.Days).Select(k => p.Close * (1 + p.Drift * (k - p.Days + 1) / (p.Days - 1)
        + 0.02 * (Math.Sin(k * 0.9) - Math.Sin((p.Days - 1) * 0.9)))).ToArray();
    string F(double v) => v.ToString("F" + p.Decimals, inv);
    return closes.Select((c, k) =>
    {
        double open = k == 0 ? c : closes[k - 1], high = Math.Max(open, c) * 1.01, low = Math.Min(open, c) * 0.99;
        return new object[] { Midnight() - (p.Days - 1 - k) * 86400L, F(open), F(high), F(low), F(c), F((high + low + c) / 3), (100 + k).ToString("F8", inv), 5000 + k };
    }).ToList();
}
KrakenPair? Pair(string? name) => kraken.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase) || p.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
object KrakenError(string error) => new { error = new[] { error } };

app.MapGet("/kraken/0/public/Ticker", (string? pair) =>
{
    var pairs = (pair ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Pair).ToList();
    if (pairs.Count == 0 || pairs.Any(p => p is null)) return Results.Json(KrakenError("EQuery:Unknown asset pair"));
    // Only the c field is sent, and its lot volume is fixed at 0.01. Kraken's ticker also carries
    // ask, bid, volume and other fields, and the real lot volume of the last trade.
    var result = pairs.ToDictionary(p => p!.Key, p => (object)new { c = new[] { (string)Candles(p!)[^1][4], "0.01000000" } });
    return Results.Json(new { error = Array.Empty<string>(), result });
}).RequireHost(onHttp);

app.MapGet("/kraken/0/public/OHLC", (string? pair, int? interval, long? since) =>
{
    if (Pair(pair) is not { } p) return Results.Json(KrakenError("EQuery:Unknown asset pair"));
    // Only daily candles are served. Kraken also accepts other minute intervals, including its
    // default of 1, which this stub refuses as invalid arguments.
    if ((interval ?? 1) != 1440) return Results.Json(KrakenError("EGeneral:Invalid arguments"));
    var candles = Candles(p).Where(c => (long)c[0] > (since ?? 0)).ToList();
    var result = new Dictionary<string, object> { [p.Key] = candles, ["last"] = (long)Candles(p)[^2][0] };
    return Results.Json(new { error = Array.Empty<string>(), result });
}).RequireHost(onHttp);

// Base JSON-RPC: eth_call of factory() on a pool, and getSwapFee(address) on an Aerodrome factory.
app.MapPost("/base-rpc", (JsonObject call) =>
{
    var id = call["id"]?.DeepClone();
    object Error(int code, string message) => new { jsonrpc = "2.0", id, error = new { code, message } };
    // Only eth_call is answered, and its block tag is ignored. Every other method a Base node
    // would serve gets -32601 here.
    if ((string?)call["method"] != "eth_call") return Error(-32601, "the method does not exist/is not available");
    string to = ((string?)call["params"]?[0]?["to"] ?? "").ToLowerInvariant(), data = ((string?)call["params"]?[0]?["data"] ?? "").ToLowerInvariant();
    if (data == "0xc45a0155")
        return FindPool(8453, to) is { } pool ? new { jsonrpc = "2.0", id, result = "0x" + pool.Protocol.FactoryAddress[2..].ToLowerInvariant().PadLeft(64, '0') } : new { jsonrpc = "2.0", id, result = "0x" };
    if (data.StartsWith("0x35458dcc") && data.Length == 74 && FindPool(8453, "0x" + data[^40..]) is { } feePool
        && feePool.Protocol.Key.StartsWith("aerodrome") && feePool.Protocol.FactoryAddress.Equals(to, StringComparison.OrdinalIgnoreCase))
        return new { jsonrpc = "2.0", id, result = "0x" + feePool.FeeTier.ToString("x", inv).PadLeft(64, '0') };
    return Error(3, "execution reverted");
}).RequireHost(onHttp);

// Telegram Bot API: sent messages are kept and listed by /telegram/stub/sent; /telegram/stub/updates posts a message as a
// user would, which getUpdates then answers (the last 100 are kept).
var telegramLock = new object();
var updates = new List<JsonObject>();
var sent = new List<JsonObject>();
int nextUpdateId = 1, nextMessageId = 1;
IResult TelegramOk(object result) => Results.Json(new { ok = true, result });
IResult TelegramFailure(int code, string description) => Results.Json(new { ok = false, error_code = code, description }, statusCode: code);
var telegram = app.MapGroup("/telegram").RequireHost(onHttp);

// Only chat_id and text are read. Other fields such as parse_mode are ignored here, while Telegram
// applies them.
telegram.MapPost("/bot{token}/sendMessage", (string token, JsonObject body) =>
{
    if (telegramToken.Length == 0 || token != telegramToken) return TelegramFailure(401, "Unauthorized");
    string chatId = body["chat_id"]?.ToString() ?? "", text = (string?)body["text"] ?? "";
    if (text.Length == 0) return TelegramFailure(400, "Bad Request: message text is empty");
    lock (telegramLock)
    {
        // A chat is known here only while one of the last 100 kept updates names it. Telegram can
        // reach a chat that has written nothing recently.
        var chat = updates.Select(u => u["message"]!["chat"]!).LastOrDefault(c => c["id"]!.ToString() == chatId);
        if (chat is null) return TelegramFailure(400, "Bad Request: chat not found");
        var message = new JsonObject { ["message_id"] = nextMessageId++, ["chat"] = chat.DeepClone(), ["date"] = Now(), ["text"] = text };
        sent.Add(message);
        return TelegramOk(message);
    }
});

telegram.MapGet("/bot{token}/getUpdates", (string token, long? offset, int? limit) =>
{
    if (telegramToken.Length == 0 || token != telegramToken) return TelegramFailure(401, "Unauthorized");
    lock (telegramLock)
        return TelegramOk(updates.Where(u => (int)u["update_id"]! >= (offset ?? 0)).Take(Math.Clamp(limit ?? 100, 1, 100)).Select(u => u.DeepClone()).ToList());
});

telegram.MapPost("/stub/updates", (JsonObject body) =>
{
    lock (telegramLock)
    {
        var update = new JsonObject
        {
            ["update_id"] = nextUpdateId++,
            ["message"] = new JsonObject
            {
                ["message_id"] = nextMessageId++, ["date"] = Now(), ["text"] = (string?)body["text"] ?? "/start",
                ["chat"] = new JsonObject { ["id"] = body["chat_id"]?.DeepClone(), ["type"] = (string?)body["type"] ?? "private" }
            }
        };
        updates.Add(update);
        if (updates.Count > 100) updates.RemoveAt(0);
        return update.DeepClone();
    }
});

telegram.MapGet("/stub/sent", (string? chat_id) =>
{
    lock (telegramLock) return sent.Where(m => chat_id is null || m["chat"]!["id"]!.ToString() == chat_id).Select(m => m.DeepClone()).ToList();
});

// Commercial server (https): invoices stay pending until /stub/invoices/{id}/settle (a test's own call) settles one;
// no entitlement is ever granted.
var invoices = new Dictionary<string, Invoice>();
object InvoiceJson(Invoice i) => new
{
    invoiceId = i.Id, paymentMethodId = i.Method, status = i.Status == "pending" && i.Expires < DateTimeOffset.UtcNow ? "expired" : i.Status,
    paymentPayload = i.Payload, amountDisplay = i.Amount, expiresAtUtc = i.Expires.ToString("O", inv), entitlementReference = i.EntitlementReference
};
var sales = app.MapGroup("").RequireHost(onHttps);

sales.MapPost("/v1/invoices", (JsonObject body) =>
{
    var offer = commercial.Offers.FirstOrDefault(o => o.Id == (string?)body["offerId"]);
    var method = commercial.Methods.FirstOrDefault(m => m.Id == (string?)body["paymentMethodId"]);
    if (offer is null || method is null) return Results.Json(new { error = "unknown offer or payment method" }, statusCode: 400);
    var id = "inv-" + Guid.NewGuid().ToString("N");
    var (payload, amount) = method.Id == "usdc-base"
        ? ($"ethereum:{method.Asset}@8453/transfer?address={method.PayTo}&uint256={(long)(offer.Usd * 1e6)}", $"{offer.Usd.ToString("F2", inv)} USDC")
        : ($"lnbc{(long)(offer.Usd * method.SatsPerUsd) * 10}n1{id}", $"{(long)(offer.Usd * method.SatsPerUsd)} sats");
    var invoice = new Invoice(id, method.Id, payload, amount, new DateTimeOffset(DateTime.UtcNow.AddMinutes(commercial.InvoiceMinutes)));
    lock (invoices) invoices[id] = invoice;
    return Results.Json(InvoiceJson(invoice), statusCode: 201);
});

sales.MapGet("/v1/invoices/{id}", (string id) =>
{
    lock (invoices) return invoices.TryGetValue(id, out var i) ? Results.Json(InvoiceJson(i)) : Results.Json(new { error = "invoice not found" }, statusCode: 404);
});

sales.MapGet("/v1/entitlements/{reference}", (string reference) =>
    Results.Json(new { error = "this stand-in grants no entitlement" }, statusCode: 403));

sales.MapPost("/stub/invoices/{id}/settle", (string id) =>
{
    lock (invoices)
    {
        if (!invoices.TryGetValue(id, out var i)) return Results.Json(new { error = "invoice not found" }, statusCode: 404);
        if (i.Status != "pending") return Results.Json(new { error = "invoice is not pending" }, statusCode: 409);
        i.Status = "settled";
        i.EntitlementReference = "ent-" + id[4..];
        return Results.Json(InvoiceJson(i));
    }
});

app.Run();

static bool EvmAddress(string value) => value.Length == 42 && value.StartsWith("0x") && value[2..].All(Uri.IsHexDigit);

record Chain(int Id, string Name, string Logo, string Explorer);
record Token(string Address, string Symbol, string Name, int Decimals, string Logo, double Price);
record Protocol(string Key, string Name, string FactoryAddress);
record PoolSeed(int ChainId, string Address, Protocol Protocol, int FeeTier, int TickSpacing, string Token0, string Token1, double Tvl, double Volume, double Price, double Drift, long Gas);
record KrystalData(Chain[] Chains, Token[] Tokens, PoolSeed[] Pools);
record HistoryPoint(long Timestamp, double Volume24h, double Fee24h, double TvlUsd, double PoolPrice);
record PositionSeed(string TokenId, int ChainId, string Pool, double MinPrice, double MaxPrice, int OpenedDaysAgo, bool Closed,
    string[] Current, string[] Provided, string[] Pending, string[] Claimed, double Deposit, double Withdraw);
record Wallet(PositionSeed[] Positions, Dictionary<string, Dictionary<string, string>> Balances);
record KrakenPair(string Name, string Key, double Close, double Drift, int Decimals, int Days);
record Offer(string Id, double Usd);
record PaymentMethod(string Id, string Asset, string PayTo, double SatsPerUsd);
record CommercialData(int InvoiceMinutes, Offer[] Offers, PaymentMethod[] Methods);
record Invoice(string Id, string Method, string Payload, string Amount, DateTimeOffset Expires)
{
    public string Status { get; set; } = "pending";
    public string EntitlementReference { get; set; } = "";
}
