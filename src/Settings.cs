/*
 * Persists a per-machine id and a four-digit pairing code as JSON under local application data.
 * Load returns the stored settings when the file parses and its code has four characters;
 * otherwise it writes fresh values with a new GUID id and a random code. Save ignores every IO
 * error, so the app keeps running without persistence.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Lornenex;

public sealed class Settings
{
    public string MacId { get; set; } = Guid.NewGuid().ToString().ToUpperInvariant();
    /// <summary>
    /// The code comes from RandomNumberGenerator with an exclusive upper bound of 10000, padded by
    /// "D4", so 42 becomes "0042".
    /// </summary>
    public string PairingCode { get; set; } = NewCode();

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Lornenex", "settings.json");

    public static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var loaded = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath));
                // A property missing from the JSON keeps its initializer value, while an explicit
                // null code throws inside the try and also leads to fresh settings.
                if (loaded != null && loaded.PairingCode.Length == 4)
                    return loaded;
            }
        }
        catch
        {
            // Falsche Werte oder unlesbare Datei: mit frischen ersetzen.
        }

        // Fresh settings also carry a new MacId, so clients see this machine under a different id.
        var fresh = new Settings();
        fresh.Save();
        return fresh;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch
        {
            // Ohne Speicher läuft die App trotzdem weiter.
        }
    }

    /// <summary>Vier Ziffern, auf jedem Ziffernblock tippbar.</summary>
    public static string NewCode() => RandomNumberGenerator.GetInt32(0, 10000).ToString("D4");
}
