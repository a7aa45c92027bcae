using System.Text.Json;
using LPGuardians.Models;

namespace LPGuardians.Services;

/// <summary>
/// Keeps the last signed entitlement envelope as received, and nothing else. The cache grants
/// nothing by itself: the activation service verifies the envelope again at each start.
/// </summary>
public sealed class JsonCommercialEntitlementCacheStore : ICommercialEntitlementCacheStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _filePath;
    private readonly object _sync = new();

    public JsonCommercialEntitlementCacheStore(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LPGuardians",
            "commercial-entitlement-cache.json");
    }

    /// <summary>
    /// A missing, malformed or unreadable file reads as no cached envelope.
    /// </summary>
    public CommercialEntitlementEnvelope? Load()
    {
        lock (_sync)
        {
            try
            {
                return File.Exists(_filePath)
                    ? JsonSerializer.Deserialize<CommercialEntitlementEnvelope>(File.ReadAllText(_filePath), JsonOptions)
                    : null;
            }
            catch (JsonException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Writes to a temporary file and then moves it, so a failed write keeps the previous cache.
    /// </summary>
    public bool TrySave(CommercialEntitlementEnvelope envelope)
    {
        if (envelope is null)
            return false;
        lock (_sync)
        {
            try
            {
                string? directory = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrWhiteSpace(directory))
                    Directory.CreateDirectory(directory);
                string tempFilePath = _filePath + ".tmp";
                File.WriteAllText(tempFilePath, JsonSerializer.Serialize(envelope, JsonOptions));
                File.Move(tempFilePath, _filePath, overwrite: true);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            try
            {
                File.Delete(_filePath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
