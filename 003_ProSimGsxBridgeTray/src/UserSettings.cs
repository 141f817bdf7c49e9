/*
 * Holds the user-editable ProSim connection settings and persists them as indented JSON under
 * local application data. Loading and saving both run ToOptions, so values that Validate rejects
 * never pass in either direction.
 */
using System.Text.Json;
using ProSimGsxBridge.Core.Configuration;

namespace ProSimGsxBridge.Tray;

public sealed record UserSettings(
    string ProSimHost = "127.0.0.1",
    int ProSimPort = 8080,
    int DoorTimeoutMilliseconds = 750,
    int GroundPowerTimeoutMilliseconds = 2_000)
{
    public const string BridgeAddress = "http://127.0.0.1:8765";

    public ProSimOptions ToOptions()
    {
        var value = new ProSimOptions
        {
            Host = ProSimHost,
            Port = ProSimPort,
            DoorTimeoutMilliseconds = DoorTimeoutMilliseconds,
            GroundPowerTimeoutMilliseconds = GroundPowerTimeoutMilliseconds
        };
        value.Validate();
        return value;
    }
}

public sealed class UserSettingsStore
{
    public UserSettingsStore(string? path = null)
    {
        Path = path ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProSim GSX Bridge", "settings.json");
    }

    public string Path { get; }

    public UserSettings Load()
    {
        // A missing file yields the record's defaults; a file holding the JSON literal null throws
        // instead.
        if (!File.Exists(Path)) return new UserSettings();
        var value = JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(Path))
            ?? throw new InvalidDataException("Settings file is empty.");
        value.ToOptions();
        return value;
    }

    public void Save(UserSettings settings)
    {
        settings.ToOptions();
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        // Writing to a .tmp file and then moving it over the target with overwrite avoids leaving
        // a half-written settings file if the write fails.
        var temporary = Path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporary, Path, true);
    }
}
