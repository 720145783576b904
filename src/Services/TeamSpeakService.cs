/*
 * EnsureRunningAndConnect asks FindClientPath for an executable and IsRunning for a live process,
 * then builds a connect URL with BuildConnectUrl. From these three results it either starts the
 * executable with the URL, hands the URL to the shell, only starts the client, or does nothing.
 * Registry and process lookups swallow their own errors. Start failures come back as a failed
 * TeamSpeakResult with a message rather than as exceptions.
 */
using System.Diagnostics;
using System.IO;
using BrinoVia.Models;
using Microsoft.Win32;

namespace BrinoVia.Services;

/// <summary>
/// Findet und startet den TeamSpeak-Client und verbindet ihn per ts3server-URL mit dem Server.
/// </summary>
public class TeamSpeakService
{
    /// <summary>
    /// Queries the process list again on every read.
    /// </summary>
    public bool IsRunning => GetRunningProcess() != null;

    /// <summary>Laufende TS-Instanz, egal ob Client oder Server.</summary>
    public Process? GetRunningProcess()
    {
        // Names are tried in ProcessNames order, and the first name with any match wins, returning
        // that name's first process.
        foreach (string name in ProcessNames)
        {
            try
            {
                Process[] found = Process.GetProcessesByName(name);
                if (found.Length > 0) return found[0];
            }
            catch
            {
                // Tasklisten-Zugriff verweigert – einfach weitersuchen
            }
        }
        return null;
    }

    /// <summary>
    /// Sucht den Client: zuerst der konfigurierte Pfad, dann ein laufender Prozess,
    /// danach die ts3server-URL-Registrierung, zuletzt feste Installationsorte.
    /// </summary>
    public string? FindClientPath(string? configured = null)
    {
        // A configured path that no longer exists is ignored rather than returned, so the search
        // falls through to auto-detection.
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
            return configured;

        try
        {
            // Reuses the executable path of an instance that GetRunningProcess found already
            // running.
            string? fromProcess = GetRunningProcess()?.MainModule?.FileName;
            if (!string.IsNullOrEmpty(fromProcess) && File.Exists(fromProcess))
                return fromProcess;
        }
        catch
        {
            // MainModule ist bei anderer Sitzung/Rechten nicht lesbar
        }

        string? fromScheme = ReadProtocolHandler("ts3server");
        if (fromScheme != null && File.Exists(fromScheme))
            return fromScheme;

        // The default value of each install key is taken as a folder, and inside it the 64-bit
        // client is preferred over the 32-bit one.
        foreach ((RegistryKey root, string subKey) in new[]
        {
            (Registry.CurrentUser,  @"Software\TeamSpeak 3 Client"),
            (Registry.LocalMachine, @"SOFTWARE\TeamSpeak 3 Client"),
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\TeamSpeak 3 Client")
        })
        {
            try
            {
                using RegistryKey? key = root.OpenSubKey(subKey);
                if (key?.GetValue(null) is string dir)
                {
                    string? found = FirstExisting(dir, "ts3client_win64.exe", "ts3client_win32.exe");
                    if (found != null) return found;
                }
            }
            catch
            {
                // Zugriff verweigert – an anderer Stelle weitersuchen
            }
        }

        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // As a last resort, returns the first of these paths that exists, in list order, or null
        // when none does.
        return new[]
        {
            Path.Combine(pf,      @"TeamSpeak 3 Client\ts3client_win64.exe"),
            Path.Combine(pf86,    @"TeamSpeak 3 Client\ts3client_win32.exe"),
            Path.Combine(localApp, @"Programs\TeamSpeak\TeamSpeak.exe"),
            Path.Combine(pf,      @"TeamSpeak\TeamSpeak.exe")
        }.FirstOrDefault(File.Exists);
    }

    /// <summary>TeamSpeak vorhanden, also per <see cref="FindClientPath"/> auffindbar.</summary>
    public bool IsInstalled(string? configured = null) => FindClientPath(configured) != null;

    /// <summary>Startet TeamSpeak notfalls und verbindet per ts3server-URL.</summary>
    public TeamSpeakResult EnsureRunningAndConnect(string? configuredPath, string? address, string nickname, string? password)
    {
        string? path = FindClientPath(configuredPath);
        // Read once here so the branches and the message below agree even if the process state
        // changes meanwhile.
        bool wasRunning = IsRunning;
        // Either a path or a running instance is enough; with neither there is nothing to start or
        // connect.
        if (path == null && !wasRunning)
        {
            return TeamSpeakResult.Fail(
                "TeamSpeak wurde auf diesem PC nicht gefunden. Bitte installieren oder den Pfad in den Einstellungen setzen.");
        }

        string? url = BuildConnectUrl(address, nickname, password);

        try
        {
            if (url != null)
            {
                // ArgumentList passes the URL to the found executable as a single argument.
                if (path != null)
                {
                    var psi = new ProcessStartInfo(path) { UseShellExecute = false };
                    psi.ArgumentList.Add(url);
                    Process.Start(psi);
                }
                else
                {
                    // Reached only when TeamSpeak is running but its executable was not found, so
                    // the shell opens the URL with whatever is registered for ts3server.
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
                return TeamSpeakResult.Ok(
                    wasRunning ? $"TeamSpeak lief bereits – verbinde mit {address}." : $"TeamSpeak gestartet und verbinde mit {address}.");
            }

            // Without an address, a running client is left alone.
            if (wasRunning)
                return TeamSpeakResult.Ok("TeamSpeak läuft bereits.");

            // path cannot be null here, because a null path with no running instance already
            // returned Fail above.
            Process.Start(new ProcessStartInfo(path!) { UseShellExecute = true });
            return TeamSpeakResult.Ok("TeamSpeak gestartet. Keine Serveradresse hinterlegt – bitte in den Einstellungen eintragen.");
        }
        catch (Exception ex)
        {
            return TeamSpeakResult.Fail("TeamSpeak konnte nicht gestartet werden: " + ex.Message);
        }
    }

    /// <summary>
    /// Baut die <c>ts3server://</c>-URL. Adresse wird roh übergeben,
    /// Passwort, Nickname und Lesezeichen-Name werden per <see cref="Uri.EscapeDataString"/> kodiert.
    /// </summary>
    public static string? BuildConnectUrl(string? address, string? nickname, string? password)
    {
        string addr = (address ?? "").Trim();
        if (addr.Length == 0) return null;

        // Accepts addresses pasted with or without the scheme, matched case-insensitively.
        if (addr.StartsWith("ts3server://", StringComparison.OrdinalIgnoreCase))
            addr = addr["ts3server://".Length..];

        string bare = addr;
        string port = "";
        // Only a numeric suffix after the last colon counts as a port, and any ']' disables the
        // split so bracketed addresses stay whole. For example, "host:9987" gives bare "host" and
        // "port=9987", while "host:abc" stays unchanged.
        int colon = addr.LastIndexOf(':');
        if (colon > 0 && !addr.Contains(']')
            && int.TryParse(addr[(colon + 1)..], out int portNum))
        {
            bare = addr[..colon];
            port = portNum.ToString();
        }

        var parts = new List<string>();
        if (port.Length > 0) parts.Add("port=" + port);
        if (!string.IsNullOrWhiteSpace(nickname)) parts.Add("nickname=" + Uri.EscapeDataString(nickname));
        if (!string.IsNullOrWhiteSpace(password)) parts.Add("password=" + Uri.EscapeDataString(password));
        parts.Add("addbookmark=" + Uri.EscapeDataString("SeldeVia RP"));

        return "ts3server://" + bare + "?" + string.Join("&", parts);
    }

    /// <summary>
    /// Search order for GetRunningProcess, which returns on the first name that matches.
    /// </summary>
    private static readonly string[] ProcessNames = ["ts3client_win64", "ts3client_win32", "TeamSpeak", "ts5client"];

    /// <summary>Das hinterlegte Programm der <c>ts3server://</c>-Protokollregistrierung.</summary>
    private static string? ReadProtocolHandler(string scheme)
    {
        try
        {
            using RegistryKey? key = Registry.ClassesRoot.OpenSubKey($@"{scheme}\shell\open\command");
            if (key?.GetValue(null) is not string cmd || string.IsNullOrWhiteSpace(cmd)) return null;
            // A quoted command yields the text between the first two quotes, otherwise everything
            // before the first space. A quote with no closing quote throws, and the catch returns
            // null.
            return cmd.StartsWith('"')
                ? cmd[1..cmd.IndexOf('"', 1)]
                : cmd.Split(' ')[0];
        }
        catch
        {
            return null;
        }
    }

    private static string? FirstExisting(string dir, params string[] files)
    {
        // A blank registry value returns null instead of being combined with an empty folder.
        if (string.IsNullOrWhiteSpace(dir)) return null;
        foreach (string f in files)
        {
            string p = Path.Combine(dir, f);
            if (File.Exists(p)) return p;
        }
        return null;
    }
}

/// <summary>Ergebnis einer TeamSpeak-Aktion mit Klartext für die Oberfläche.</summary>
public record TeamSpeakResult(bool Success, string Message)
{
    /// <summary>
    /// Ok and Fail differ only in Success, so callers can check the outcome without parsing the
    /// message text.
    /// </summary>
    public static TeamSpeakResult Ok(string m) => new(true, m);
    public static TeamSpeakResult Fail(string m) => new(false, m);
}
