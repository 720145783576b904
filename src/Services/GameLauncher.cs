using System.Diagnostics;
using System.IO;
using BrinoVia.Models;
using Microsoft.Win32;

namespace BrinoVia.Services;

/// <summary>Ergebnis eines Startversuchs.</summary>
public enum LaunchOutcome
{
    Started,
    AlreadyRunning,
    NotFound,
    Error
}

/// <summary>
/// Command is the command line shown to the user; it is empty for every outcome except Started.
/// </summary>
public record LaunchResult(LaunchOutcome Outcome, string Message, string Command)
{
    /// <summary>
    /// Only Started counts, so AlreadyRunning is reported as a failure.
    /// </summary>
    public bool Success => Outcome == LaunchOutcome.Started;
}

/// <summary>
/// Startet FiveM auf den SeldeVia-Server, mit mehreren Startwegen:
///   - "fivem://connect/X" über die Protokoll-Verknüpfung,
///   - FiveM.exe mit der fivem://-URI als Argument,
///   - FiveM.exe mit "+connect Adresse".
/// Läuft FiveM bereits, wird kein zweiter Start ausgelöst.
/// </summary>
public class GameLauncher
{
    public bool IsGameRunning
    {
        get
        {
            try
            {
                // Matches names beginning with FiveM (with any suffix) or equal to CitizenFX,
                // ignoring case; KillGame uses the same filter. If enumeration throws, the
                // property reports false.
                return Process.GetProcesses().Any(p =>
                    p.ProcessName.StartsWith("FiveM", StringComparison.OrdinalIgnoreCase) ||
                    p.ProcessName.Equals("CitizenFX", StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        }
    }

    /// <summary>GTA V selbst läuft (dann ist eine Verbindung möglich).</summary>
    public bool IsGtaRunning
    {
        get
        {
            try
            {
                return Process.GetProcessesByName("GTA5").Length > 0 ||
                       Process.GetProcessesByName("GTA5_Enhanced").Length > 0;
            }
            catch { return false; }
        }
    }

    /// <summary>Findet die FiveM.exe (angegebener Pfad → Protokoll-Registrierung → Standardpfade).</summary>
    public string? FindFiveMPath(string? configured = null)
    {
        // The configured path is used only if the file exists; otherwise the search falls through
        // without notice to the registry and then to the fixed folders.
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured)) return configured;

        var fromProtocol = ReadProtocolHandler("fivem");
        if (fromProtocol is not null && File.Exists(fromProtocol)) return fromProtocol;

        var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var candidates = new[]
        {
            Path.Combine(localApp, "FiveM", "FiveM.exe"),
            Path.Combine(pf, "FiveM", "FiveM.exe"),
            @"C:\FiveM\FiveM.exe",
        };
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>Prüft den Windows-Protokoll-Registrierungswert für fivem:// ("ist FiveM installiert?").</summary>
    public bool IsProtocolRegistered() => ReadProtocolHandler("fivem") is not null;

    /// <summary>
    /// A registered handler whose target file is gone still counts as installed, because
    /// IsProtocolRegistered does not check the file.
    /// </summary>
    public bool IsInstalled(string? configured = null) =>
        FindFiveMPath(configured) is not null || IsProtocolRegistered();

    /// <summary>fivem://-URI des Servers.</summary>
    public static string BuildConnectUri(AppSettings s) => "fivem://connect/" + BuildAddress(s);

    /// <summary>Reine Server-Adresse – wird sowohl für die Protokoll-URI als auch für "+connect" benutzt.</summary>
    public static string BuildAddress(AppSettings s)
    {
        if (!string.IsNullOrWhiteSpace(s.DirectConnect)) return s.DirectConnect.Trim();
        var code = string.IsNullOrWhiteSpace(s.CfxJoinCode) ? "9697va" : s.CfxJoinCode.Trim();
        return "cfx.re/join/" + code;
    }

    /// <summary>Verbindet mit dem SeldeVia-Server über die in den Einstellungen gewählte Startmethode (oder "Automatisch").</summary>
    public LaunchResult Connect(AppSettings settings, bool ignoreRunningGame = false)
    {
        // FiveM startet einen zweiten Prozess, der sich sofort wieder beendet, solange eine Instanz läuft.
        if (!ignoreRunningGame && IsGameRunning)
            return new LaunchResult(LaunchOutcome.AlreadyRunning,
                "FiveM läuft bereits. Ein zweiter Start beendet sich sofort wieder – bitte FiveM zuerst schließen (oder unten „FiveM beenden & neu verbinden“ nutzen).", "");

        var uri = BuildConnectUri(settings);
        var address = BuildAddress(settings);
        var exe = FindFiveMPath(settings.FiveMPath);

        var method = settings.LaunchMethod;
        // Auto prefers a registered handler, then a found executable, and otherwise still tries
        // the protocol, whose failure in Process.Start comes back as Error.
        if (method == LaunchMethod.Auto)
            method = IsProtocolRegistered() ? LaunchMethod.Protocol
                   : exe is not null ? LaunchMethod.ExeUri
                   : LaunchMethod.Protocol; // letzter Versuch, auch ohne Installation

        // Only an explicitly chosen Protocol can reach this swap with a found executable, since
        // Auto would already have picked ExeUri in that case.
        if (method == LaunchMethod.Protocol && !IsProtocolRegistered() && exe is not null)
            method = LaunchMethod.ExeUri;

        try
        {
            switch (method)
            {
                case LaunchMethod.Protocol:
                    Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
                    return new LaunchResult(LaunchOutcome.Started, "FiveM wird über die fivem://-Verknüpfung gestartet.", uri);

                case LaunchMethod.ExeUri:
                    if (exe is null) return NotFound();
                    // Quoting keeps the URI a single argument.
                    Start(exe, $"\"{uri}\"");
                    return new LaunchResult(LaunchOutcome.Started, "FiveM wird gestartet und verbindet sich mit SeldeVia.", $"\"{exe}\" \"{uri}\"");

                case LaunchMethod.ExePlusConnect:
                    if (exe is null) return NotFound();
                    Start(exe, $"+connect {address}");
                    return new LaunchResult(LaunchOutcome.Started, "FiveM wird mit +connect gestartet.", $"\"{exe}\" +connect {address}");

                default:
                    return NotFound();
            }
        }
        catch (Exception e)
        {
            // Start failures become an Error result carrying the exception message.
            return new LaunchResult(LaunchOutcome.Error, "FiveM konnte nicht gestartet werden: " + e.Message, "");
        }

        static LaunchResult NotFound() => new(LaunchOutcome.NotFound,
            "FiveM wurde nicht gefunden. Bitte FiveM installieren oder den Pfad zur FiveM.exe in den Einstellungen setzen.", "");
    }

    private static void Start(string exe, string arguments) => Process.Start(new ProcessStartInfo(exe)
    {
        Arguments = arguments,
        UseShellExecute = true,
        WorkingDirectory = Path.GetDirectoryName(exe)!,
    });

    /// <summary>Beendet alle FiveM-/CitizenFX-Prozesse. Gibt die Anzahl der beendeten Prozesse zurück.</summary>
    public int KillGame()
    {
        var killed = 0;
        // If listing the processes throws, the count reached so far is returned.
        try
        {
            foreach (var p in Process.GetProcesses())
            {
                if (p.ProcessName.StartsWith("FiveM", StringComparison.OrdinalIgnoreCase) ||
                    p.ProcessName.Equals("CitizenFX", StringComparison.OrdinalIgnoreCase))
                {
                    // Kill(true) also ends child processes; a process that exits or cannot be
                    // killed is skipped uncounted, so the result counts only kills that did not
                    // throw.
                    try { p.Kill(true); killed++; } catch { /* schon beendet */ }
                }
            }
        }
        catch { }
        return killed;
    }

    /// <summary>Registriert das fivem://-Schema für den aktuellen Benutzer mit der gefundenen FiveM.exe.</summary>
    public (bool ok, string message) RegisterProtocol(string? configuredPath = null)
    {
        var exe = FindFiveMPath(configuredPath);
        if (exe is null) return (false, "FiveM.exe wurde nicht gefunden – bitte zuerst den Pfad eintragen.");

        try
        {
            // Under the current user's Software\Classes the scheme is registered for this user
            // only.
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\fivem");
            key.SetValue(null, "URL:FiveM Protocol");
            // The empty "URL Protocol" value marks the key as a URL scheme.
            key.SetValue("URL Protocol", "");
            using var icon = key.CreateSubKey(@"DefaultIcon");
            icon.SetValue(null, $"\"{exe}\",0");
            using var cmd = key.CreateSubKey(@"shell\open\command");
            cmd.SetValue(null, $"\"{exe}\" \"%1\"");
            return (true, $"fivem:// ist jetzt mit {exe} verknüpft.");
        }
        catch (Exception e)
        {
            return (false, "Registrierung fehlgeschlagen: " + e.Message);
        }
    }

    public static void OpenUrl(string url)
    {
        // Opens the URL with its default shell handler; failures are ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    private static string? ReadProtocolHandler(string scheme)
    {
        // The per-user key is read before the class root; the first usable path wins.
        foreach (var (root, sub) in new[]
        {
            (Registry.CurrentUser, $@"Software\Classes\{scheme}\shell\open\command"),
            (Registry.ClassesRoot, $@"{scheme}\shell\open\command"),
        })
        {
            try
            {
                using var k = root.OpenSubKey(sub);
                if (k?.GetValue(null) is string v && !string.IsNullOrWhiteSpace(v))
                {
                    // A quoted value yields the text between the first two quotes, so
                    // "C:\Games\FiveM.exe" "%1" gives C:\Games\FiveM.exe; an unquoted one yields
                    // everything before the first space. A quoted value without a closing quote
                    // throws here, and the next root is tried.
                    var path = v.StartsWith('"') ? v[1..v.IndexOf('"', 1)] : v.Split(' ')[0];
                    if (!string.IsNullOrWhiteSpace(path)) return path;
                }
            }
            catch { }
        }
        return null;
    }
}
