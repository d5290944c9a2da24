using Godot;
using System;
using System.Collections.Generic;

/// <summary>
/// Leaderboards for GameDataManager: the boards of the REST backend (fetched and cached by
/// BackendManager, converted here to LeaderboardEntry rows) plus the player's own bests kept
/// locally in user://local_leaderboards.cfg.
/// </summary>
public partial class LeaderboardService : Node
{
    [Signal]
    public delegate void RankingUpdatedEventHandler(int leaderboardType, int newRank, int oldRank);

    private const string LocalPath = "user://local_leaderboards.cfg";

    private BackendManager _backendManager;
    private readonly Dictionary<string, List<LeaderboardEntry>> _cache = new();
    // Boards asked for per backend type string, so an update of that type refreshes them all.
    private readonly Dictionary<string, List<(LeaderboardType type, string gameMode)>> _requested = new();
    private readonly Dictionary<string, int> _userRanks = new();
    private ConfigFile _local = new ConfigFile();

    public override void _Ready()
    {
        _local.Load(LocalPath);
        _backendManager = GetNodeOrNull<BackendManager>("/root/Main/BackendManager");
        if (_backendManager != null)
            _backendManager.LeaderboardUpdated += OnBackendLeaderboardUpdated;
    }

    private static string Key(LeaderboardType type, string gameMode) => $"{type.ToDatabaseString()}_{gameMode}";

    /// <summary>
    /// Asks the backend for a board; the rows arrive through GetCachedLeaderboard once
    /// BackendManager reports the update. The backend's leaderboards.php knows no period, so every
    /// period reads the same board.
    /// </summary>
    public void GetLeaderboard(LeaderboardType type, string gameMode = null, TimePeriod period = TimePeriod.AllTime)
    {
        if (_backendManager == null) return;
        string typeName = type.ToDatabaseString();
        if (!_requested.TryGetValue(typeName, out var list))
            _requested[typeName] = list = new List<(LeaderboardType, string)>();
        if (!list.Contains((type, gameMode)))
            list.Add((type, gameMode));
        _backendManager.GetLeaderboard(typeName, gameMode);
    }

    public List<LeaderboardEntry> GetCachedLeaderboard(LeaderboardType type, string gameMode = null, TimePeriod period = TimePeriod.AllTime)
    {
        return _cache.TryGetValue(Key(type, gameMode), out var rows) ? new List<LeaderboardEntry>(rows) : new List<LeaderboardEntry>();
    }

    /// <summary>Rank of the logged-in player on a fetched board, -1 when not on it.</summary>
    public int GetUserRank(LeaderboardType type, string gameMode = null)
    {
        return _userRanks.TryGetValue(Key(type, gameMode), out int rank) ? rank : -1;
    }

    /// <summary>
    /// The player's row on a fetched board; without one, the local best as an unranked row
    /// (Rank 0); null when neither exists.
    /// </summary>
    public LeaderboardEntry? GetUserEntry(LeaderboardType type, string gameMode = null)
    {
        if (_cache.TryGetValue(Key(type, gameMode), out var rows))
        {
            foreach (var row in rows)
                if (row.IsCurrentUser) return row;
        }
        if (!_local.HasSectionKey("best", Key(type, gameMode))) return null;
        long best = (long)_local.GetValue("best", Key(type, gameMode));
        string name = _backendManager?.CurrentUser?.DisplayName ?? _backendManager?.CurrentUser?.Username ?? "";
        return new LeaderboardEntry
        {
            Rank = 0,
            Username = _backendManager?.CurrentUser?.Username ?? "",
            DisplayName = name,
            Score = best,
            FormattedScore = Format(type, best),
            IsCurrentUser = true
        };
    }

    /// <summary>Per board type (database name): the player's rank on its board of all modes, -1 if none.</summary>
    public Dictionary<string, int> GetLeaderboardSummary()
    {
        var summary = new Dictionary<string, int>();
        foreach (LeaderboardType type in Enum.GetValues(typeof(LeaderboardType)))
            summary[type.ToDatabaseString()] = GetUserRank(type);
        return summary;
    }

    public void RefreshAllLeaderboards()
    {
        foreach (LeaderboardType type in Enum.GetValues(typeof(LeaderboardType)))
            GetLeaderboard(type);
        // Boards of single modes asked for earlier are fetched again as well.
        foreach (var list in _requested.Values)
            foreach (var (type, gameMode) in list.ToArray())
                if (gameMode != null) GetLeaderboard(type, gameMode);
    }

    public void ClearLocalLeaderboards()
    {
        _local = new ConfigFile();
        _local.Save(LocalPath);
        GD.Print("🏆 LeaderboardService: local bests cleared");
    }

    public void ClearCache()
    {
        _cache.Clear();
        _userRanks.Clear();
    }

    /// <summary>
    /// Keeps the player's best for a board: the lowest value for SprintTime (a time), the highest
    /// for every other type.
    /// </summary>
    public void UpdateLocalScore(LeaderboardType type, string gameMode, int value)
    {
        string key = Key(type, gameMode);
        bool lowerIsBetter = type == LeaderboardType.SprintTime;
        if (_local.HasSectionKey("best", key))
        {
            long old = (long)_local.GetValue("best", key);
            if (lowerIsBetter ? value >= old : value <= old) return;
        }
        _local.SetValue("best", key, (long)value);
        _local.Save(LocalPath);
        GD.Print($"🏆 LeaderboardService: new local best {key} = {value}");
    }

    private void OnBackendLeaderboardUpdated(string leaderboardType)
    {
        if (!_requested.TryGetValue(leaderboardType, out var list)) return;
        string me = _backendManager.CurrentUser?.Username ?? "";
        foreach (var (type, gameMode) in list)
        {
            var backendRows = _backendManager.GetCachedLeaderboard(leaderboardType, gameMode);
            if (backendRows == null) continue;
            var rows = new List<LeaderboardEntry>();
            int newRank = -1;
            for (int i = 0; i < backendRows.Count; i++)
            {
                var b = backendRows[i];
                // A backend row without a rank takes its place in the list.
                int rank = b.Rank > 0 ? b.Rank : i + 1;
                bool mine = me != "" && b.Username == me;
                if (mine) newRank = rank;
                rows.Add(new LeaderboardEntry
                {
                    Rank = rank,
                    Username = b.Username,
                    DisplayName = string.IsNullOrEmpty(b.DisplayName) ? b.Username : b.DisplayName,
                    Score = b.Score,
                    FormattedScore = Format(type, b.Score),
                    IsCurrentUser = mine
                });
            }
            string key = Key(type, gameMode);
            _cache[key] = rows;
            int oldRank = _userRanks.TryGetValue(key, out int r) ? r : -1;
            _userRanks[key] = newRank;
            if (newRank != oldRank)
                EmitSignal(SignalName.RankingUpdated, (int)type, newRank, oldRank);
        }
    }

    private static string Format(LeaderboardType type, long value)
    {
        // SprintTime holds seconds.
        return type == LeaderboardType.SprintTime ? $"{value / 60}:{value % 60:D2}" : value.ToString("N0");
    }
}
