using System.Text.Json;
using LPGuardians.Models;

namespace LPGuardians.Services;

/// <summary>
/// Global settings kept as one JSON object beside the other stores. Nothing is cached: every Load
/// reads the file, so two instances pointing at the same file always agree. The Krystal key and the
/// Telegram token live in their credential stores and have no field here.
/// </summary>
public sealed class JsonGuardianGlobalSettingsStore : IGuardianGlobalSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _filePath;
    private readonly object _sync = new();

    public JsonGuardianGlobalSettingsStore(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LPGuardians",
            "guardian-global-settings.json");
    }

    /// <summary>
    /// Never throws: a missing, malformed or unreadable file gives the defaults.
    /// </summary>
    public GuardianGlobalSettings Load()
    {
        lock (_sync)
        {
            try
            {
                if (!File.Exists(_filePath))
                    return new GuardianGlobalSettings();
                // The literal JSON "null" deserializes to null.
                return JsonSerializer.Deserialize<GuardianGlobalSettings>(File.ReadAllText(_filePath), JsonOptions)
                    ?? new GuardianGlobalSettings();
            }
            catch (JsonException)
            {
                return new GuardianGlobalSettings();
            }
            catch (IOException)
            {
                return new GuardianGlobalSettings();
            }
            catch (UnauthorizedAccessException)
            {
                return new GuardianGlobalSettings();
            }
        }
    }

    /// <summary>
    /// Writes to a temporary file and then moves it, so a failed write keeps the previous file.
    /// Throws on IO failure, so the caller can keep its dialog open.
    /// </summary>
    public void Save(GuardianGlobalSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        lock (_sync)
        {
            string? directory = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);
            string tempFilePath = _filePath + ".tmp";
            File.WriteAllText(tempFilePath, JsonSerializer.Serialize(settings, JsonOptions));
            File.Move(tempFilePath, _filePath, overwrite: true);
        }
    }
}
