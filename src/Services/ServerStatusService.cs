using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using BrinoVia.Models;

namespace BrinoVia.Services;

/// <summary>
/// Fragt den SeldeVia RP Server ab. Zwei Quellen:
/// 1. Portal: liefert online und die Spielerzahl.
/// 2. CFX-API (FiveM): Hostname, Karte, Spielmodus, Warteschlange und Spielerliste.
///    Antwortet das Portal nicht, kommen online und Spielerzahl ebenfalls von hier.
/// </summary>
public class ServerStatusService
{
    /// <summary>Portal-Status.</summary>
    public const string PortalPublicUrl  = "https://city-portal.example/portal/api.php?a=public";

    /// <summary>Portal-Alerts.</summary>
    public const string PortalAlertsUrl  = "https://city-portal.example/portal/api.php?a=alerts";

    // CFX-API des Servers.
    private const string CfxSingleUrl = "https://servers-frontend.fivem.net/api/servers/single/";

    /// <summary>
    /// The portal runs first because its result decides whether CFX must also supply online state
    /// and slot counts. PingMs times only the portal request, including reading the body, and stays
    /// -1 whenever the portal failed.
    /// </summary>
    public async Task RefreshAsync(ServerStatus status, string joinCode, CancellationToken ct = default)
    {
        // Cleared up front so a message from an earlier refresh does not outlive a successful one.
        status.Error = null;
        var sw = Stopwatch.StartNew();

        bool portalOk = await TryPortalAsync(status, ct);
        sw.Stop();
        status.PingMs = portalOk ? (int)sw.ElapsedMilliseconds : -1;

        // A portal failure already sets Error. The fallback message below therefore appears only
        // when the portal answered without a "server" object and CFX left the player list empty.
        await TryCfxAsync(status, joinCode, fillSlots: !portalOk, ct);

        // Hat weder Portal noch CFX geantwortet, wird das als Fehler gemeldet.
        if (!portalOk && status.PlayerList.Count == 0 && status.Error == null)
            status.Error = "Status konnte nicht abgerufen werden.";
        status.LastChecked = DateTime.Now;
    }

    /// <summary>Portal-Status: online, Spielerzahl und Höchstzahl.</summary>
    private static async Task<bool> TryPortalAsync(ServerStatus status, CancellationToken ct)
    {
        // Any failure, including a cancelled or timed-out request, ends as false with a short text
        // in Error.
        try
        {
            string json = await Http.Client.GetStringAsync(PortalPublicUrl, ct);
            using JsonDocument doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("server", out JsonElement server))
                return false;

            // Anything other than JSON true counts as offline, including a missing field or the
            // string "true".
            status.Online = server.TryGetProperty("online", out JsonElement o) && o.ValueKind == JsonValueKind.True;
            status.Players = GetInt(server, "players");
            int max = GetInt(server, "max");
            // A max of 0, whether missing or unparseable, keeps the previous MaxPlayers (64 at
            // start).
            if (max > 0) status.MaxPlayers = max;
            return true;
        }
        catch (Exception ex)
        {
            status.Error = Short(ex);
            return false;
        }
    }

    /// <summary>
    /// Liefert die FiveM-Daten des Servers. <c>fillSlots</c> besagt, dass online, Clients und
    /// Höchstzahl zusätzlich von hier kommen müssen, weil das Portal nicht geantwortet hat.
    /// </summary>
    private static async Task TryCfxAsync(ServerStatus status, string joinCode, bool fillSlots, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(joinCode))
        {
            // Ohne Join-Code keine Abfrage möglich.
            return;
        }
        try
        {
            // The code is trimmed and appended to the path as is, e.g. " abc12 " requests
            // .../single/abc12.
            string json = await Http.Client.GetStringAsync(CfxSingleUrl + joinCode.Trim(), ct);
            using JsonDocument doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("Data", out JsonElement d))
            {
                // Antwort ohne Daten, z. B. bei falschem Code.
                return;
            }

            // Color codes are removed, so "^1Seldevia ^7RP" shows as "Seldevia RP". A missing or
            // non-string hostname keeps the previous one.
            if (d.TryGetProperty("hostname", out JsonElement hn) && hn.ValueKind == JsonValueKind.String)
                status.Hostname = StripColors(hn.GetString() ?? status.Hostname);
            if (d.TryGetProperty("mapname", out JsonElement mp) && mp.ValueKind == JsonValueKind.String)
                status.MapName = mp.GetString() ?? "";
            if (d.TryGetProperty("gametype", out JsonElement gt) && gt.ValueKind == JsonValueKind.String)
                status.GameType = gt.GetString() ?? "";

            if (fillSlots)
            {
                // FiveM antwortet nur, wenn der Server gelistet ist – eine Antwort heißt also: erreichbar.
                status.Online = true;
                status.Players = GetInt(d, "clients");
                int max = GetInt(d, "sv_maxclients");
                if (max > 0) status.MaxPlayers = max;
            }

            if (d.TryGetProperty("vars", out JsonElement vars) && vars.ValueKind == JsonValueKind.Object &&
                vars.TryGetProperty("Queue", out JsonElement q) && int.TryParse(q.GetString(), out int qv))
                status.Queue = qv;

            // The list is cleared only here, after a response with Data, so a failed CFX call
            // keeps the last known list.
            status.PlayerList.Clear();
            if (d.TryGetProperty("players", out JsonElement pl) && pl.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement p in pl.EnumerateArray())
                {
                    status.PlayerList.Add(new PlayerInfo
                    {
                        Name = p.TryGetProperty("name", out JsonElement n) ? n.GetString() ?? "?" : "?",
                        Id = GetInt(p, "id"),
                        Ping = GetInt(p, "ping")
                    });
                }
                // Sorting ignores case, so "alex" comes before "Bob".
                status.PlayerList.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            }
        }
        catch
        {
            // CFX nicht erreichbar – der Stand aus dem Portal bleibt erhalten.
        }
    }

    /// <summary>
    /// Aktuelle Cityinfos aus dem Portal. Doppelte Titel werden nur einmal übernommen.
    /// </summary>
    public async Task<List<CityAlert>> GetAlertsAsync(CancellationToken ct = default)
    {
        var list = new List<CityAlert>();
        try
        {
            string json = await Http.Client.GetStringAsync(PortalAlertsUrl, ct);
            using JsonDocument doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("items", out JsonElement items))
                return list;
            // Duplicates are matched by exact, case-sensitive title. The first occurrence wins and
            // untitled items are dropped.
            var seen = new HashSet<string>();
            foreach (JsonElement a in items.EnumerateArray())
            {
                string title = a.TryGetProperty("title", out JsonElement t) ? t.GetString() ?? "" : "";
                if (title.Length == 0 || !seen.Add(title)) continue;
                list.Add(new CityAlert
                {
                    Title = title,
                    Text  = a.TryGetProperty("text", out JsonElement tx)   ? tx.GetString() ?? "" : "",
                    Level = a.TryGetProperty("level", out JsonElement lv)  ? lv.GetString() ?? "" : "",
                    Kind  = a.TryGetProperty("kind", out JsonElement k)    ? k.GetString()  ?? "" : ""
                });
            }
        }
        catch
        {
            // Keine Cityinfos: das Panel bleibt einfach leer, kein Fehler für den Spieler
        }
        // Also reached after a failure. Items added before the exception are returned, and a
        // failure before the loop yields an empty list.
        return list;
    }

    /// <summary>Kennzahlen und Regierungschef aus dem Portal, nur angezeigt wenn erreichbar.</summary>
    public async Task<PortalStats?> GetStatsAsync(CancellationToken ct = default)
    {
        try
        {
            // This is a separate request to the same endpoint RefreshAsync reads. Any failure or a
            // missing "stats" object gives null.
            string json = await Http.Client.GetStringAsync(PortalPublicUrl, ct);
            using JsonDocument doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("stats", out JsonElement st))
                return null;
            var s = new PortalStats
            {
                Citizens   = GetInt(st, "citizens"),
                Vehicles   = GetInt(st, "vehicles"),
                Properties = GetInt(st, "properties"),
                Gangs      = GetInt(st, "gangs")
            };
            if (st.TryGetProperty("government", out JsonElement gov) &&
                gov.TryGetProperty("president", out JsonElement pr) && pr.ValueKind == JsonValueKind.Object &&
                pr.TryGetProperty("name", out JsonElement pn))
                s.President = pn.GetString() ?? "";
            // Only the number of job entries is kept, not their content.
            if (st.TryGetProperty("jobs", out JsonElement jb) && jb.ValueKind == JsonValueKind.Array)
                s.Jobs = jb.GetArrayLength();
            return s;
        }
        catch
        {
            return null;
        }
    }

    // Zahlen als String oder Number zulässig
    private static int GetInt(JsonElement e, string name)
    {
        // Missing, fractional, out-of-range or non-numeric values all give 0, e.g. 12 and "12"
        // give 12, 12.5 gives 0.
        if (!e.TryGetProperty(name, out JsonElement v)) return 0;
        return v.ValueKind switch
        {
            JsonValueKind.Number => v.TryGetInt32(out int n) ? n : 0,
            JsonValueKind.String => int.TryParse(v.GetString(), out int n) ? n : 0,
            _ => 0
        };
    }

    // FiveM-Farbcodes entfernen: ^0 .. ^9
    private static string StripColors(string s)
    {
        // A caret followed by a digit is dropped together with that digit. A trailing caret or one
        // before a non-digit stays, e.g. "^^1A" becomes "^A".
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '^' && i + 1 < s.Length && char.IsDigit(s[i + 1]))
            {
                i++; // Farbcode + Ziffer überspringen
                continue;
            }
            sb.Append(s[i]);
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// HttpClient timeouts surface as TaskCanceledException. Any other exception shows its own
    /// message.
    /// </summary>
    private static string Short(Exception ex) => ex switch
    {
        TaskCanceledException => "Zeitüberschreitung – keine Antwort vom Server.",
        HttpRequestException => "Keine Verbindung zu city-portal.example.",
        _ => ex.Message
    };
}

/// <summary>Meldung aus dem Portal.</summary>
public class CityAlert
{
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    public string Level { get; set; } = "";
    public string Kind { get; set; } = "";
}

/// <summary>Cityzahlen aus dem Portal.</summary>
public class PortalStats
{
    public int Citizens { get; set; }
    public int Vehicles { get; set; }
    public int Properties { get; set; }
    public int Gangs { get; set; }
    public int Jobs { get; set; }
    public string President { get; set; } = "";
}
