/*
 * Runs ServerStatusService against a canned portal answer and a canned CFX answer, both served by
 * TestProxy. Checks how RefreshAsync merges them into a ServerStatus, how portal stats and alerts
 * are read, and how UpdatedText is worded. A portal page that is not served gets a 404, which is
 * how the portal-down case is simulated.
 */
using BrinoVia.Models;
using BrinoVia.Services;
using Xunit;

namespace BrinoVia.Tests;

/// <summary>Server status, portal figures and alerts, all from the portal's and CFX's answers.</summary>
public class ServerStatusServiceTests
{
    private const string CfxUrl = "https://servers-frontend.fivem.net/api/servers/single/9697va";

    /// <summary>
    /// The slots here (3 of 48) differ from the portal's, so each assertion shows which source
    /// filled a field.
    /// </summary>
    private const string CfxAnswer = """
        {"Data":{"hostname":"^1Selde^7Via RP","mapname":"Los Santos","gametype":"Roleplay","clients":3,"sv_maxclients":48,
         "vars":{"Queue":"4"},"players":[{"name":"bob","id":2,"ping":40},{"name":"Alex","id":1,"ping":30}]}}
        """;

    private readonly ServerStatusService _service = new();

    [Fact]
    public async Task RefreshAsync_ReadsPortalAndCfx()
    {
        TestProxy.Serve(ServerStatusService.PortalPublicUrl, """{"server":{"online":true,"players":"12","max":128}}""");
        TestProxy.Serve(CfxUrl, CfxAnswer);
        var status = new ServerStatus();

        // The join code is passed with spaces. Since the request reaches the CFX page above, the
        // code must be trimmed first.
        await _service.RefreshAsync(status, " 9697va ");

        Assert.True(status.Online);
        // When the portal answers, its slots are used (12 of 128, with the player count given as a
        // string), not the CFX ones.
        Assert.Equal("12 / 128", status.SlotText);
        Assert.True(status.PingMs >= 0);
        // Each caret-digit colour code is removed from the hostname, and the queue count is read
        // from the vars string.
        Assert.Equal("SeldeVia RP", status.Hostname);
        Assert.Equal("Los Santos", status.MapName);
        Assert.Equal(4, status.Queue);
        // The player list does not come back in the order of the answer.
        Assert.Equal(["Alex", "bob"], status.PlayerList.Select(p => p.Name));
        Assert.Null(status.Error);
        // When there is no error, UpdatedText states the age of the check, here zero seconds.
        Assert.Equal("0 Sekunden", status.UpdatedText);
    }

    [Fact]
    public async Task RefreshAsync_PortalDown_CfxFillsOnlineAndSlots()
    {
        TestProxy.Serve(ServerStatusService.PortalPublicUrl, null);
        TestProxy.Serve(CfxUrl, CfxAnswer);
        var status = new ServerStatus();

        await _service.RefreshAsync(status, "9697va");

        // With the portal unreachable, the online state and slots come from CFX (3 of 48) and ping
        // stays -1. The error message then replaces the age text.
        Assert.True(status.Online);
        Assert.Equal("3 / 48", status.SlotText);
        Assert.Equal(-1, status.PingMs);
        Assert.Equal("Keine Verbindung zu city-portal.example.", status.Error);
        Assert.Equal(status.Error, status.UpdatedText);
    }

    [Fact]
    public async Task RefreshAsync_NoServerAndNoCfxData_GivesFallbackError()
    {
        TestProxy.Serve(ServerStatusService.PortalPublicUrl, """{"stats":{}}""");
        TestProxy.Serve(CfxUrl, "{}");
        var status = new ServerStatus();

        await _service.RefreshAsync(status, "9697va");

        // If neither answer carries server data, Online is false and a generic error is set.
        Assert.False(status.Online);
        Assert.Equal("Status konnte nicht abgerufen werden.", status.Error);
    }

    [Fact]
    public void UpdatedText_CountsMinutesAfterAMinute_AndIsRaisedWithLastChecked()
    {
        var status = new ServerStatus();
        var raised = new List<string?>();
        status.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        // 190 seconds is shown as 3 minutes. Setting LastChecked must also raise UpdatedText,
        // because that text is derived from it.
        status.LastChecked = DateTime.Now.AddSeconds(-190);

        Assert.Equal("3 Minuten", status.UpdatedText);
        Assert.Contains(nameof(ServerStatus.UpdatedText), raised);
    }

    [Fact]
    public async Task GetStatsAsync_ReadsFiguresPresidentAndJobCount()
    {
        TestProxy.Serve(ServerStatusService.PortalPublicUrl, """
            {"stats":{"citizens":"120","vehicles":30,"properties":5,"gangs":2,
             "government":{"president":{"name":"Max Muster"}},"jobs":[{"n":"Polizei"},{"n":"Taxi"},{"n":"Arzt"}]}}
            """);

        // Figures are accepted as JSON strings or numbers (citizens is "120"). The president's
        // name comes from a nested object, and Jobs is the length of the jobs array.
        var stats = await _service.GetStatsAsync();

        Assert.NotNull(stats);
        Assert.Equal((120, 30, 5, 2), (stats.Citizens, stats.Vehicles, stats.Properties, stats.Gangs));
        Assert.Equal("Max Muster", stats.President);
        Assert.Equal(3, stats.Jobs);
    }

    [Fact]
    public async Task GetAlertsAsync_TakesEachTitleOnceAndDropsUntitled()
    {
        TestProxy.Serve(ServerStatusService.PortalAlertsUrl, """
            {"items":[{"title":"Stromausfall","text":"Paleto","level":"warn","kind":"city"},{"title":"Stromausfall","text":"doppelt"},
                      {"text":"ohne Titel"},{"title":""},{"title":"Wahl","text":"Sonntag"}]}
            """);

        // Alerts with a missing or empty title are dropped. A repeated title keeps only its first
        // entry, so the fields of the duplicate are lost.
        var alerts = await _service.GetAlertsAsync();

        Assert.Equal(["Stromausfall", "Wahl"], alerts.Select(a => a.Title));
        Assert.Equal(("Paleto", "warn", "city"), (alerts[0].Text, alerts[0].Level, alerts[0].Kind));
    }
}
