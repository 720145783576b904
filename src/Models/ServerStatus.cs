using BrinoVia.Core;
using System.Collections.Generic;

namespace BrinoVia.Models;

/// <summary>
/// Each setter raises a change only when the value actually differs.
/// </summary>
public class ServerStatus : ObservableObject
{
    private bool _online;
    private string _hostname = "SeldeVia RP";
    private int _players;
    /// <summary>
    /// Shown until a source reports a max above 0.
    /// </summary>
    private int _maxPlayers = 64;
    private int _queue;
    private string _mapName = "";
    private string _gameType = "";
    /// <summary>
    /// -1 means no successful portal answer yet.
    /// </summary>
    private int _pingMs = -1;
    private System.DateTime _lastChecked;
    private string? _error;

    /// <summary>Server ist erreichbar.</summary>
    public bool Online { get => _online; set => Set(ref _online, value); }

    public string Hostname { get => _hostname; set => Set(ref _hostname, value); }
    /// <summary>
    /// SlotText depends on both counts, so each setter also announces it, e.g. 12 players of 64
    /// reads "12 / 64".
    /// </summary>
    public int Players { get => _players; set { if (Set(ref _players, value)) OnPropertyChanged(nameof(SlotText)); } }
    public int MaxPlayers { get => _maxPlayers; set { if (Set(ref _maxPlayers, value)) OnPropertyChanged(nameof(SlotText)); } }
    public int Queue { get => _queue; set => Set(ref _queue, value); }
    public string MapName { get => _mapName; set => Set(ref _mapName, value); }
    public string GameType { get => _gameType; set => Set(ref _gameType, value); }

    /// <summary>Roundtrip der letzten Abfrage; -1 wenn sie fehlgeschlagen ist.</summary>
    public int PingMs { get => _pingMs; set => Set(ref _pingMs, value); }

    /// <summary>
    /// UpdatedText depends on LastChecked and Error, so both setters also announce it.
    /// </summary>
    public System.DateTime LastChecked { get => _lastChecked; set { if (Set(ref _lastChecked, value)) OnPropertyChanged(nameof(UpdatedText)); } }
    public string? Error { get => _error; set { if (Set(ref _error, value)) OnPropertyChanged(nameof(UpdatedText)); } }

    /// <summary>
    /// The error of the last refresh when there is one, else how long ago LastChecked was, e.g.
    /// "12 Sekunden" or "3 Minuten".
    /// </summary>
    public string UpdatedText => Error ?? (System.DateTime.Now - LastChecked) switch
    {
        { TotalMinutes: < 1 } ago => $"{(int)ago.TotalSeconds} Sekunden",
        var ago => $"{(int)ago.TotalMinutes} Minuten",
    };
    /// <summary>
    /// A plain list: adding, clearing or sorting raises no change notification.
    /// </summary>
    public List<PlayerInfo> PlayerList { get; } = new();

    public string SlotText => $"{Players} / {MaxPlayers}";
}

public class PlayerInfo
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int Ping { get; set; }
}
