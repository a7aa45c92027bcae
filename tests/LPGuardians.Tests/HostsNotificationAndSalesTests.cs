/*
 * Runs the Telegram notifier and the commercial API client over HTTP against local test servers
 * whose addresses come from environment variables. The test-only /stub routes inject chat updates,
 * read back sent messages and settle invoices.
 */
using System.Text;

namespace LPGuardians.Tests;

// Telegram and the commercial server (https, certificate trusted by `. stubs/start.sh`) against their stand-ins.
public class HostsNotificationAndSalesTests
{
    /// <summary>
    /// One HttpClient serves every test. PostAsync throws through EnsureSuccessStatusCode when a
    /// stub route answers with an error, so the test fails at that step.
    /// </summary>
    private static readonly HttpClient Http = new();

    private static async Task PostAsync(string url, string json) =>
        (await Http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();

    [Fact]
    public async Task TelegramFindsThePrivateChatSendsToItAndRefusesAnUnknownToken()
    {
        var api = Environment.GetEnvironmentVariable("LP_GUARDIANS_TELEGRAM_API_URL");
        var token = Environment.GetEnvironmentVariable("LP_GUARDIANS_STUB_TELEGRAM_TOKEN")!;
        // A random id of 1000 or more keeps this run's private chat and its sent messages apart
        // from earlier runs on the same server.
        var chatId = new Random().Next(1000, int.MaxValue).ToString();
        await PostAsync($"{api}/stub/updates", $"{{\"chat_id\":{chatId},\"type\":\"private\"}}");
        // A group chat with a negative id is added after the private one, and discovery must still
        // return the private chat.
        await PostAsync($"{api}/stub/updates", "{\"chat_id\":-100777,\"type\":\"group\"}");
        var telegram = new TelegramNotificationService();

        Assert.Equal(chatId, await telegram.DiscoverChatIdAsync(token));
        // The GUID makes the text unique, so finding it in the sent log proves that this
        // particular send reached the chat.
        var text = "Alerte " + Guid.NewGuid();
        Assert.True(await telegram.SendAsync(token, chatId, text));
        Assert.Contains(text, await Http.GetStringAsync($"{api}/stub/sent?chat_id={chatId}"));
        Assert.False(await telegram.SendAsync("1:unknown", chatId, text));
        Assert.Null(await telegram.DiscoverChatIdAsync("1:unknown"));
    }

    [Fact]
    public async Task InvoiceStaysPendingUntilSettledAndActivationIsRefused()
    {
        var configuration = CommercialApiConfiguration.FromEnvironment();
        using var client = new HttpCommercialApiClient(configuration);

        var created = await client.CreateInvoiceAsync(Environment.GetEnvironmentVariable("LP_GUARDIANS_COMMERCIAL_OFFER_ID")!, "usdc-base");
        Assert.True(created.IsAvailable, created.UnavailableReason);
        Assert.Equal((CommercialInvoiceStatus.Pending, "49.00 USDC"), (created.Status, created.AmountDisplay));
        Assert.Equal(CommercialInvoiceStatus.Pending, (await client.GetInvoiceAsync(created.InvoiceId)).Status);
        // Endpoint is joined to the path with no separator, so it must end in a slash for the
        // settle route to resolve.
        await PostAsync($"{configuration.Endpoint}stub/invoices/{created.InvoiceId}/settle", "{}");
        var settled = await client.GetInvoiceAsync(created.InvoiceId);
        Assert.Equal(CommercialInvoiceStatus.Settled, settled.Status);

        // Even a settled invoice yields an envelope the server refuses, and activating that
        // envelope fails.
        var envelope = await client.GetEntitlementAsync(settled.EntitlementReference);
        Assert.Equal("L acces au service commercial est refuse.", envelope.UnavailableReason);
        Assert.False(new CommercialEntitlementActivationService(new EmbeddedCommercialTrustedPublicKeyStore()).TryActivate(envelope, out _, out _));
    }
}
