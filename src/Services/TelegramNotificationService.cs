/*
 * Sends text messages through the Telegram Bot API and finds a private chat id in a bot's recent
 * updates. Both methods build their URLs from one API base, which the
 * LP_GUARDIANS_TELEGRAM_API_URL environment variable can override, and both share the instance's
 * HttpClient. Blank input or a non-success HTTP status gives false or null instead of an
 * exception. Exceptions from the HttpClient or from JSON parsing are not caught and reach the
 * caller.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace LPGuardians.Services;

public sealed class TelegramNotificationService
{
    /// <summary>
    /// The variable is read on every access, so a change to it takes effect on the next call
    /// without recreating the service.
    /// </summary>
    private static string ApiUrl => Environment.GetEnvironmentVariable("LP_GUARDIANS_TELEGRAM_API_URL") ?? "https://api.telegram.org";
    private readonly HttpClient _httpClient = new();

    public async Task<bool> SendAsync(
        string botToken,
        string chatId,
        string message,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(botToken)
            || string.IsNullOrWhiteSpace(chatId)
            || string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        // The token, chat id and message are trimmed. The token goes into the path after the
        // literal "bot" prefix that the Bot API expects.
        var url = $"{ApiUrl}/bot{botToken.Trim()}/sendMessage";
        using var response = await _httpClient.PostAsJsonAsync(
            url,
            new
            {
                chat_id = chatId.Trim(),
                text = message.Trim(),
                disable_web_page_preview = true
            },
            cancellationToken);

        // Only the HTTP status is checked; the response body is never read.
        return response.IsSuccessStatusCode;
    }

    public async Task<string?> DiscoverChatIdAsync(
        string botToken,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(botToken))
        {
            return null;
        }

        // Asks for at most 100 updates, restricted to message updates through the URL-encoded
        // allowed_updates list.
        var url = $"{ApiUrl}/bot{botToken.Trim()}/getUpdates?limit=100&allowed_updates=%5B%22message%22%5D";
        using var response = await _httpClient.GetAsync(url, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var json = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);

        // A response without ok set to true, or without a result array, gives null. GetBoolean
        // throws if ok is present but is not a JSON boolean.
        if (!json.RootElement.TryGetProperty("ok", out var ok) || !ok.GetBoolean()
            || !json.RootElement.TryGetProperty("result", out var updates)
            || updates.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        // The array is walked from its last element backwards, so the most recent matching update
        // wins.
        foreach (var update in updates.EnumerateArray().Reverse())
        {
            if (!update.TryGetProperty("message", out var message)
                || !message.TryGetProperty("chat", out var chat)
                || !chat.TryGetProperty("id", out var id))
            {
                continue;
            }

            // Any chat whose type is missing or is not exactly "private" is skipped, so group and
            // channel chats are never returned.
            if (!chat.TryGetProperty("type", out var type) || type.GetString() != "private")
            {
                continue;
            }

            // The id is returned as its raw JSON text, ready to pass back as chatId to SendAsync.
            return id.ToString();
        }

        return null;
    }
}
