using System.IO;
using System.Text.Json;

namespace BrinoVia.Models;

/// <summary>
/// Art, wie FiveM gestartet wird: automatisch, über die fivem://-Verknüpfung, FiveM.exe mit der
/// fivem://-Adresse oder mit +connect; dazu die Verbindung über die Serveradresse oder den CFX-Code.
/// </summary>
public enum LaunchMethod
{
    Auto,
    Protocol,
    ExeUri,
    ExePlusConnect,
    ServerAddress,
    CfxCode
}

/// <summary>
/// Stored as JSON under the roaming AppData folder. Properties missing from the file keep the
/// defaults below.
/// </summary>
public class AppSettings
{
    /// <summary>
    /// Files without this field load as 0, which triggers migration.
    /// </summary>
    public int SettingsVersion { get; set; }

    /// <summary>FiveM-Join-Code des Servers.</summary>
    public string CfxJoinCode { get; set; } = "9697va";

    /// <summary>Direktverbindung.</summary>
    public string DirectConnect { get; set; } = "";

    /// <summary>TeamSpeak-Adresse.</summary>
    public string TeamSpeakAddress { get; set; } = "Seldevia";

    public string TeamSpeakNickname { get; set; } = "";
    public string TeamSpeakPassword { get; set; } = "";
    public bool AutoStartTeamSpeak { get; set; } = true;
    /// <summary>Beim Launch mit dem TeamSpeak-Server verbinden, nicht nur TeamSpeak starten.</summary>
    public bool AutoJoinTeamSpeak { get; set; } = true;
    public bool CloseOnLaunch { get; set; }
    public bool MinimizeOnLaunch { get; set; } = true;

    public string FiveMPath { get; set; } = "";
    public string TeamSpeakPath { get; set; } = "";
    public int StatusIntervalSeconds { get; set; } = 30;
    public bool ReadNewsInApp { get; set; } = true;
    /// <summary>
    /// Stored by name, e.g. "CfxCode", rather than as a number.
    /// </summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public LaunchMethod LaunchMethod { get; set; }

    public const int CurrentVersion = 2;

    [System.Text.Json.Serialization.JsonIgnore]
    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BrinoVia", "settings.json");

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                string json = File.ReadAllText(FilePath);
                // Default options are used here, so property names must match case exactly. A file
                // holding null falls through to defaults.
                AppSettings? loaded = JsonSerializer.Deserialize<AppSettings>(json);

                if (loaded != null)
                {
                    // A migrated file is written back once, so the next start skips migration.
                    if (loaded.Migrate())
                    {
                        loaded.Save();
                    }
                    return loaded;
                }
            }
        }
        catch
        {
        }
        // Any read or parse error also ends here with fresh defaults, which are not written to
        // disk.
        return new AppSettings();
    }

    /// <summary>
    /// Migriert Einstellungen vor v2.
    /// </summary>
    private bool Migrate()
    {
        if (SettingsVersion >= CurrentVersion)
        {
            return false;
        }
        // With CurrentVersion at 2, this branch runs for every file that gets migrated. A later
        // version needs its own step.
        if (SettingsVersion < 2)
        {
            // TeamSpeakAddress fehlt oder nur Leerzeichen
            if (string.IsNullOrWhiteSpace(TeamSpeakAddress))
            {
                TeamSpeakAddress = "Seldevia";
            }
            // Als Nickname gespeicherte TS-Adresse bereinigen
            if (string.Equals(TeamSpeakNickname, "Seldevia", System.StringComparison.OrdinalIgnoreCase))
            {
                TeamSpeakNickname = "";
            }
        }
        SettingsVersion = CurrentVersion;
        return true;
    }

    public void Save()
    {
        try
        {
            // Every save stamps the current version, so a file written here is never migrated
            // again.
            SettingsVersion = CurrentVersion;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Options));
        }
        catch
        {
            // Einstellungen nicht schreibbar ist kein Startabbruch. Der Launcher arbeitet weiter.
        }
    }
}
