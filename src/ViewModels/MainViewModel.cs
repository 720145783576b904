/*
 * Drives the launcher window by holding settings, server status, news, alerts and four launch
 * steps, and by exposing the commands the views bind to. InitializeAsync detects local software,
 * runs one full refresh and only then starts the timer; each tick re-detects local software and
 * refreshes server status. LaunchAsync walks the steps in order and stops at the first blocking
 * problem, reporting through LaunchMessage and LaunchFailed, which the settings and voice-client
 * commands also reuse. A load counter makes sure a late article response cannot overwrite a newer
 * or closed article.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using BrinoVia.Core;
using BrinoVia.Models;
using BrinoVia.Services;

namespace BrinoVia.ViewModels;

public class MainViewModel : ObservableObject
{
    /// <summary>
    /// OpenUrlCommand falls back to WebsiteUrl when it gets no parameter.
    /// </summary>
    public const string WebsiteUrl = "https://seldevia.example/";
    public const string NewsUrl    = "https://seldevia.example/news/";
    public const string PortalUrl  = "https://seldevia.example/portal/";
    public const string WikiUrl    = "https://seldevia.example/wiki/";
    public const string DiscordUrl = "https://discord.gg/seldeviav2";

    private readonly ServerStatusService _statusService = new();
    private readonly NewsService _newsService = new();
    private readonly TeamSpeakService _teamSpeak = new();
    private readonly GameLauncher _game = new();
    /// <summary>
    /// A DispatcherTimer raises Tick on the UI thread, so the tick handler can update bound
    /// properties and collections directly.
    /// </summary>
    private readonly DispatcherTimer _timer = new();

    private string _currentPage = "home";
    private bool _isRefreshing;
    private bool _isLaunching;
    private string _launchMessage = "";
    private bool _launchFailed;
    private string _newsError = "";
    private PortalStats? _stats;
    private bool _fiveMInstalled;
    private bool _protocolRegistered;
    private bool _gameRunning;
    private bool _teamSpeakInstalled;
    private bool _teamSpeakRunning;
    private NewsArticle? _article;
    private bool _articleLoading;
    private string _articleError = "";
    /// <summary>Zählt geöffnete und geschlossene Beiträge; ein älteres Laden schreibt nichts mehr.</summary>
    private int _articleLoad;

    public MainViewModel()
    {
        Settings = AppSettings.Load();
        Status = new ServerStatus();

        // Any open article is closed first. A null parameter goes to "home", and an unknown string
        // is stored as given, which leaves every Is* flag false.
        NavigateCommand = new RelayCommand(p =>
        {
            CloseArticle();
            CurrentPage = p?.ToString() ?? "home";
        });
        RefreshCommand       = new AsyncRelayCommand(RefreshAllAsync);
        // Both launch commands share LaunchAsync and are executable only while IsLaunching is
        // false. The restart flag decides whether an already running game ends the launch or is
        // killed.
        PlayCommand          = new AsyncRelayCommand(() => LaunchAsync(restart: false), () => !IsLaunching);
        RestartGameCommand   = new AsyncRelayCommand(() => LaunchAsync(restart: true), () => !IsLaunching);
        StartTeamSpeakCommand = new RelayCommand(StartTeamSpeakOnly);
        OpenUrlCommand       = new RelayCommand(p => GameLauncher.OpenUrl(p?.ToString() ?? WebsiteUrl));
        SaveSettingsCommand  = new RelayCommand(SaveSettings);
        DetectPathsCommand   = new RelayCommand(DetectPaths);
        RegisterProtocolCommand = new RelayCommand(RegisterProtocol);
        // A parameter that is not a NewsItem becomes null, and OpenArticleAsync then returns at
        // once.
        OpenArticleCommand   = new AsyncRelayCommand(p => OpenArticleAsync(p as NewsItem));
        CloseArticleCommand  = new RelayCommand(CloseArticle);
        OpenArticleInBrowserCommand = new RelayCommand(() => { if (Article is not null) GameLauncher.OpenUrl(Article.Url); });

        // LaunchAsync addresses these steps by index 0 to 3, so reordering or inserting entries
        // changes which stage each step displays.
        LaunchSteps = new ObservableCollection<LaunchStep>
        {
            new("Serverstatus prüfen"),
            new("FiveM suchen"),
            new("TeamSpeak vorbereiten"),
            new("Mit SeldeVia verbinden"),
        };

        // The interval is clamped to at least 10 seconds, so a setting of 3 gives 10 and a setting
        // of 30 stays 30. The timer is started in InitializeAsync, not here.
        _timer.Interval = TimeSpan.FromSeconds(Math.Max(10, Settings.StatusIntervalSeconds));
        // Ticks refresh only local software and server status; news and extras reload only through
        // RefreshAllAsync.
        _timer.Tick += async (_, _) => { DetectLocalSoftware(); await RefreshStatusAsync(); };
    }

    public AppSettings Settings { get; }
    public ServerStatus Status { get; }
    public ObservableCollection<NewsItem> News { get; } = new();
    public ObservableCollection<NewsItem> LatestNews { get; } = new();
    public ObservableCollection<LaunchStep> LaunchSteps { get; }
    public ObservableCollection<CityAlert> Alerts { get; } = new();

    public IReadOnlyList<LaunchMethodOption> LaunchMethods { get; } = new[]
    {
        new LaunchMethodOption(Models.LaunchMethod.Auto, "Automatisch (empfohlen)"),
        new LaunchMethodOption(Models.LaunchMethod.Protocol, "fivem://-Verknüpfung"),
        new LaunchMethodOption(Models.LaunchMethod.ExeUri, "FiveM.exe mit fivem://-Adresse"),
        new LaunchMethodOption(Models.LaunchMethod.ExePlusConnect, "FiveM.exe mit +connect"),
    };

    public PortalStats? Stats { get => _stats; private set => Set(ref _stats, value); }

    /// <summary>
    /// Computed from Settings on each read and not raised automatically; SaveSettings raises it
    /// after settings change.
    /// </summary>
    public string ConnectUri => GameLauncher.BuildConnectUri(Settings);

    /// <summary>
    /// Raises all five page flags after a real change, so the page views bound to them switch
    /// together.
    /// </summary>
    public string CurrentPage { get => _currentPage; set { if (!Set(ref _currentPage, value)) return; foreach (var n in new[] { nameof(IsHome), nameof(IsNews), nameof(IsPlay), nameof(IsStatus), nameof(IsSettings) }) OnPropertyChanged(n); } }
    public bool IsHome     => CurrentPage == "home";
    public bool IsNews     => CurrentPage == "news";
    public bool IsPlay     => CurrentPage == "play";
    public bool IsStatus   => CurrentPage == "status";
    public bool IsSettings => CurrentPage == "settings";

    public bool IsRefreshing { get => _isRefreshing; private set => Set(ref _isRefreshing, value); }
    public bool IsLaunching { get => _isLaunching; private set => Set(ref _isLaunching, value); }
    public string LaunchMessage { get => _launchMessage; private set => Set(ref _launchMessage, value); }
    public bool LaunchFailed { get => _launchFailed; private set => Set(ref _launchFailed, value); }
    public string NewsError { get => _newsError; private set => Set(ref _newsError, value); }
    public bool FiveMInstalled { get => _fiveMInstalled; private set => Set(ref _fiveMInstalled, value); }
    public bool ProtocolRegistered { get => _protocolRegistered; private set => Set(ref _protocolRegistered, value); }
    public bool GameRunning { get => _gameRunning; private set => Set(ref _gameRunning, value); }

    public bool TeamSpeakInstalled { get => _teamSpeakInstalled; private set => Set(ref _teamSpeakInstalled, value); }
    public bool TeamSpeakRunning { get => _teamSpeakRunning; private set => Set(ref _teamSpeakRunning, value); }

    /// <summary>
    /// Status is a single instance mutated by the refresh, so this text is re-raised manually in
    /// RefreshStatusAsync.
    /// </summary>
    public string StatusBadgeText => Status.Online ? "SERVER ONLINE" : "SERVER OFFLINE";
    public NewsArticle? Article { get => _article; private set { if (!Set(ref _article, value)) return; OnPropertyChanged(nameof(IsArticleOpen)); } }
    public bool IsArticleOpen => Article is not null;
    public bool IsArticleLoading { get => _articleLoading; private set => Set(ref _articleLoading, value); }
    public string ArticleError { get => _articleError; private set => Set(ref _articleError, value); }

    public ICommand NavigateCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand PlayCommand { get; }
    public ICommand RestartGameCommand { get; }
    public ICommand StartTeamSpeakCommand { get; }
    public ICommand OpenUrlCommand { get; }
    public ICommand SaveSettingsCommand { get; }
    public ICommand DetectPathsCommand { get; }
    public ICommand RegisterProtocolCommand { get; }
    public ICommand OpenArticleCommand { get; }
    public ICommand CloseArticleCommand { get; }
    public ICommand OpenArticleInBrowserCommand { get; }

    /// <summary>
    /// Call once after construction. Because the timer starts after the first full refresh, the
    /// first tick comes one interval later.
    /// </summary>
    public async Task InitializeAsync()
    {
        DetectLocalSoftware();
        await RefreshAllAsync();
        _timer.Start();
    }

    public void Shutdown()
    {
        _timer.Stop();
        Settings.Save();
    }

    /// <summary>
    /// The three refreshes run concurrently. Only RefreshNewsAsync catches its own errors, so a
    /// failure in the status or extras refresh faults WhenAll; IsRefreshing is still cleared in
    /// finally.
    /// </summary>
    public async Task RefreshAllAsync()
    {
        IsRefreshing = true;
        try
        {
            DetectLocalSoftware();
            await Task.WhenAll(RefreshStatusAsync(), RefreshNewsAsync(), RefreshExtrasAsync());
        }
        finally { IsRefreshing = false; }
    }

    private async Task RefreshStatusAsync()
    {
        // Status has no setter and keeps its reference, so both notifications are raised
        // afterwards to make bindings re-read its values.
        await _statusService.RefreshAsync(Status, Settings.CfxJoinCode);
        OnPropertyChanged(nameof(StatusBadgeText));
        OnPropertyChanged(nameof(Status));
    }

    private async Task RefreshNewsAsync()
    {
        try
        {
            // News and LatestNews are cleared only after the fetch returns, so a failed fetch
            // keeps the previous lists next to the error text. News gets every item and LatestNews
            // the first three in order; five items give five and three.
            var items = await _newsService.GetNewsAsync(12);
            News.Clear();
            LatestNews.Clear();
            foreach (var i in items)
            {
                News.Add(i);
                if (LatestNews.Count < 3) LatestNews.Add(i);
            }
            // An empty result shows a no-news message, and any result clears an earlier error.
            NewsError = items.Count == 0 ? "Zurzeit keine Neuigkeiten gefunden." : "";
        }
        catch
        {
            NewsError = "Neuigkeiten konnten nicht geladen werden. Besteht eine Internetverbindung?";
        }
    }

    private async Task RefreshExtrasAsync()
    {
        Stats = await _statusService.GetStatsAsync();
        var alerts = await _statusService.GetAlertsAsync();
        Alerts.Clear();
        // Only the first four alerts are shown, so six alerts from the service give four entries.
        foreach (var a in alerts.Take(4)) Alerts.Add(a);
    }

    /// <summary>
    /// Takes a snapshot of install and running state for the game and voice client. It is called at
    /// start, on every tick, on refresh and after settings actions.
    /// </summary>
    public void DetectLocalSoftware()
    {
        FiveMInstalled = _game.IsInstalled(Settings.FiveMPath);
        ProtocolRegistered = _game.IsProtocolRegistered();
        GameRunning = _game.IsGameRunning;
        TeamSpeakInstalled = _teamSpeak.IsInstalled(Settings.TeamSpeakPath);
        TeamSpeakRunning = _teamSpeak.IsRunning;
    }

    private async Task OpenArticleAsync(NewsItem? item)
    {
        if (item is null) return;
        // With in-app reading off, the article opens in the browser and the current page is left
        // unchanged.
        if (!Settings.ReadNewsInApp) { GameLauncher.OpenUrl(item.Url); return; }

        CurrentPage = "news";
        // Tags this load. Any later open and CloseArticle increment the counter, so an older
        // request that finishes afterwards drops its result, error and loading flag. For example,
        // opening A (1) then B (2) means A's late reply sees 1 != 2 and is ignored.
        var load = ++_articleLoad;
        ArticleError = "";
        IsArticleLoading = true;
        // A placeholder built from the list item lets the title, date and image show, and
        // IsArticleOpen become true, while the full body loads.
        Article = new NewsArticle { Title = item.Title, DateText = item.DateText, ImageUrl = item.ImageUrl, Url = item.Url };
        try
        {
            var article = await _newsService.GetArticleAsync(item);
            if (load == _articleLoad) Article = article;
        }
        catch
        {
            if (load == _articleLoad) ArticleError = "Der Beitrag konnte nicht geladen werden. Du kannst ihn im Browser öffnen.";
        }
        finally { if (load == _articleLoad) IsArticleLoading = false; }
    }

    private void CloseArticle()
    {
        // Incrementing here invalidates any load still in flight, so its reply cannot reopen the
        // article.
        _articleLoad++;
        Article = null;
        ArticleError = "";
        IsArticleLoading = false;
    }

    /// <summary>
    /// Resets all steps, then checks server status (warning only), looks for the game (blocking),
    /// handles an already running game, prepares the voice client (warning only) and finally
    /// connects. Every early exit goes through Fail and the finally block.
    /// </summary>
    private async Task LaunchAsync(bool restart)
    {
        IsLaunching = true;
        LaunchFailed = false;
        LaunchMessage = "";
        CurrentPage = "play";
        // Also invalidates any article load in flight.
        CloseArticle();
        foreach (var s in LaunchSteps) s.Reset();

        try
        {
            // 1. Status
            var step = LaunchSteps[0];
            step.State = StepState.Running;
            step.Detail = "Frage seldevia.example ab …";
            // An offline server only marks this step Warning; the launch still continues.
            await RefreshStatusAsync();
            if (Status.Online)
            {
                step.State = StepState.Done;
                step.Detail = $"Online · {Status.SlotText} Spieler";
            }
            else
            {
                step.State = StepState.Warning;
                step.Detail = "Server meldet sich gerade nicht – Verbindung wird trotzdem versucht.";
            }

            // 2. FiveM
            step = LaunchSteps[1];
            step.State = StepState.Running;
            // This await lets the UI render the Running state before the synchronous search below.
            await Task.Delay(120);
            var fivem = _game.FindFiveMPath(Settings.FiveMPath);
            ProtocolRegistered = _game.IsProtocolRegistered();
            // A found executable or a registered protocol both count as installed; the detail
            // shows the path, or the protocol text when no path was found.
            if (fivem is not null || ProtocolRegistered)
            {
                step.State = StepState.Done;
                step.Detail = fivem ?? "über die fivem://-Verknüpfung";
                FiveMInstalled = true;
            }
            else
            {
                step.State = StepState.Failed;
                step.Detail = "Nicht gefunden – bitte FiveM installieren (fivem.net).";
                Fail("FiveM ist auf diesem PC nicht installiert. Du kannst es kostenlos von fivem.net laden.");
                return;
            }

            // Läuft FiveM noch?
            if (_game.IsGameRunning)
            {
                GameRunning = true;
                // Without restart, a running game ends the launch. The warning goes on the last
                // step (index 3), while step index 2 stays Pending.
                if (!restart)
                {
                    step = LaunchSteps[3];
                    step.State = StepState.Warning;
                    step.Detail = "FiveM läuft bereits.";
                    Fail("FiveM läuft bereits. Ein zweiter Start beendet sich sofort wieder. Schließe FiveM und versuche es erneut – oder nutze „FiveM beenden & neu verbinden“.");
                    return;
                }
                // Kills off the UI thread and appends the count to the game step's detail. After
                // 2.5 seconds GameRunning is re-read, and the launch continues even if a process
                // is still alive.
                var killed = await Task.Run(() => _game.KillGame());
                LaunchSteps[1].Detail += $"  ·  {killed} laufende(n) FiveM-Prozess(e) beendet";
                await Task.Delay(2500);
                GameRunning = _game.IsGameRunning;
            }

            // 3. TeamSpeak
            step = LaunchSteps[2];
            // When auto start is disabled, the step is marked Done rather than Warning.
            if (!Settings.AutoStartTeamSpeak)
            {
                step.State = StepState.Done;
                step.Detail = "Übersprungen (in den Einstellungen deaktiviert).";
            }
            else
            {
                step.State = StepState.Running;
                step.Detail = "Suche TeamSpeak …";
                await Task.Delay(120);
                // Runs off the UI thread. A TeamSpeak failure is only a warning, and the launch
                // continues.
                // Without AutoJoinTeamSpeak no address is passed, so TeamSpeak only starts.
                var ts = await Task.Run(() => _teamSpeak.EnsureRunningAndConnect(
                    Settings.TeamSpeakPath, Settings.AutoJoinTeamSpeak ? Settings.TeamSpeakAddress : null, Settings.TeamSpeakNickname, Settings.TeamSpeakPassword));
                step.State = ts.Success ? StepState.Done : StepState.Warning;
                step.Detail = ts.Message;
                TeamSpeakRunning = _teamSpeak.IsRunning;
                TeamSpeakInstalled = _teamSpeak.IsInstalled(Settings.TeamSpeakPath);
                // Only a successful start waits 1.2 seconds before the connect step.
                if (ts.Success) await Task.Delay(1200);
            }

            // 4. FiveM starten
            step = LaunchSteps[3];
            step.State = StepState.Running;
            // Shows ConnectUri while connecting, then the command that was used, or the result
            // message if the command is empty.
            step.Detail = ConnectUri;
            var result = _game.Connect(Settings);
            step.Detail = result.Command.Length > 0 ? result.Command : result.Message;
            if (!result.Success)
            {
                // An AlreadyRunning outcome shows as Warning and every other failure as Failed;
                // both end the launch with the result message.
                step.State = result.Outcome == LaunchOutcome.AlreadyRunning ? StepState.Warning : StepState.Failed;
                Fail(result.Message);
                return;
            }
            step.State = StepState.Done;
            LaunchMessage = "Viel Spaß in Los Santos! FiveM startet jetzt. Der erste Start kann einen Moment dauern.";
            GameRunning = true;

            // CloseOnLaunch takes precedence, so minimizing is applied only when closing is off
            // and a main window exists.
            if (Settings.CloseOnLaunch) System.Windows.Application.Current.Shutdown();
            else if (Settings.MinimizeOnLaunch && System.Windows.Application.Current.MainWindow is { } w)
                w.WindowState = System.Windows.WindowState.Minimized;
        }
        catch (Exception ex)
        {
            // Steps keep whatever state they had when the exception occurred, so one of them may
            // still show Running.
            Fail("Unerwarteter Fehler: " + ex.Message);
        }
        finally
        {
            IsLaunching = false;
        }
    }

    /// <summary>
    /// Runs on the UI thread and, unlike the launch step, always passes TeamSpeakAddress whatever
    /// AutoJoinTeamSpeak says.
    /// </summary>
    private void StartTeamSpeakOnly()
    {
        var r = _teamSpeak.EnsureRunningAndConnect(Settings.TeamSpeakPath, Settings.TeamSpeakAddress, Settings.TeamSpeakNickname, Settings.TeamSpeakPassword);
        LaunchFailed = !r.Success;
        LaunchMessage = r.Message;
        TeamSpeakRunning = _teamSpeak.IsRunning;
    }

    private void SaveSettings()
    {
        Settings.Save();
        // Reapplies the interval with the same 10 second floor, so a changed value takes effect
        // without restarting.
        _timer.Interval = TimeSpan.FromSeconds(Math.Max(10, Settings.StatusIntervalSeconds));
        DetectLocalSoftware();
        OnPropertyChanged(nameof(ConnectUri));
        LaunchFailed = false;
        LaunchMessage = "Einstellungen gespeichert.";
    }

    private void DetectPaths()
    {
        // Passing null makes the search ignore the stored paths. A path that is not found becomes
        // an empty string, and nothing is persisted until SaveSettings.
        Settings.FiveMPath = _game.FindFiveMPath(null) ?? "";
        Settings.TeamSpeakPath = _teamSpeak.FindClientPath(null) ?? "";
        // Settings is mutated in place, so it is re-raised to make bindings re-read the new paths.
        OnPropertyChanged(nameof(Settings));
        DetectLocalSoftware();
        // Counts as failed only when neither path was found, so finding the game without the voice
        // client still gives the success message.
        LaunchFailed = Settings.FiveMPath.Length == 0 && Settings.TeamSpeakPath.Length == 0;
        LaunchMessage = LaunchFailed ? "Weder FiveM noch TeamSpeak gefunden." : "Pfade erkannt – nicht vergessen zu speichern.";
    }

    private void RegisterProtocol()
    {
        // Registers against the configured path, then re-queries, so ProtocolRegistered reflects
        // the actual result rather than ok.
        var (ok, msg) = _game.RegisterProtocol(Settings.FiveMPath);
        LaunchFailed = !ok;
        LaunchMessage = msg;
        ProtocolRegistered = _game.IsProtocolRegistered();
    }

    /// <summary>
    /// Only records the message and flag; callers return by themselves.
    /// </summary>
    private void Fail(string message)
    {
        LaunchFailed = true;
        LaunchMessage = message;
    }
}
