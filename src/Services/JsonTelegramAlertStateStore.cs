/*
 * Keeps one state string per position key in a JSON file, either at a given path or under the
 * user's local application data, so the values survive restarts. Each public call takes a lock and
 * reloads the whole file. Writes then save it back through a temporary file that is moved over the
 * original. Keys are trimmed and compared case-insensitively, and a missing or unreadable file
 * behaves as an empty map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace LPGuardians.Services;

public sealed class JsonTelegramAlertStateStore : ITelegramAlertStateStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _filePath;
    /// <summary>
    /// Guards each load-modify-save sequence within this instance.
    /// </summary>
    private readonly object _sync = new();

    public JsonTelegramAlertStateStore(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LPGuardians",
            "telegram-alert-state.json");
    }

    public string? GetLastState(string positionKey)
    {
        if (string.IsNullOrWhiteSpace(positionKey))
        {
            return null;
        }

        lock (_sync)
        {
            // The file is read on every call; "Pos1 " and "pos1" find the same entry.
            return LoadUnsafe().TryGetValue(positionKey.Trim(), out var state) ? state : null;
        }
    }

    public void SaveLastState(string positionKey, string stateKey)
    {
        if (string.IsNullOrWhiteSpace(positionKey) || string.IsNullOrWhiteSpace(stateKey))
        {
            return;
        }

        lock (_sync)
        {
            var states = LoadUnsafe();
            // Values are trimmed too; a blank position or state returned earlier without writing.
            states[positionKey.Trim()] = stateKey.Trim();
            SaveUnsafe(states);
        }
    }

    public void ClearLastState(string positionKey)
    {
        if (string.IsNullOrWhiteSpace(positionKey))
        {
            return;
        }

        lock (_sync)
        {
            var states = LoadUnsafe();
            // The file is rewritten only when an entry was actually removed.
            if (states.Remove(positionKey.Trim()))
            {
                SaveUnsafe(states);
            }
        }
    }

    /// <summary>
    /// The caller must hold _sync. A JSON null yields an empty map, and the result is rebuilt with
    /// a case-insensitive comparer so lookups ignore case whatever the deserialiser used.
    /// </summary>
    private Dictionary<string, string> LoadUnsafe()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            var json = File.ReadAllText(_filePath);
            var states = JsonSerializer.Deserialize<Dictionary<string, string>>(json, JsonOptions);
            return states is null
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(states, StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        catch (IOException)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// An IOException during save is caught and the call returns normally; the map is not kept in
    /// memory, so the next load reads whatever the file holds.
    /// </summary>
    private void SaveUnsafe(Dictionary<string, string> states)
    {
        try
        {
            var directory = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Writing to a side file first means a failed write leaves the previous state file
            // untouched.
            var temporaryFile = _filePath + ".tmp";
            File.WriteAllText(temporaryFile, JsonSerializer.Serialize(states, JsonOptions));
            File.Move(temporaryFile, _filePath, overwrite: true);
        }
        catch (IOException)
        {
        }
    }
}
