/*
 * Simulates a Steam integration layer as a single Godot node. On becoming ready it registers
 * itself as the shared instance, adds its timers, and chooses offline mode or a simulated online
 * session based only on whether steam_appid.txt exists. Most public calls first check IsOnline or
 * CurrentLobbyId; when the check fails they return quietly, print, or emit a failure signal. Lobby
 * create and join move LobbyState through Creating or Joining, then finish in CallDeferred
 * handlers that set CurrentLobbyId and LobbyMembers and emit signals; LeaveLobby resets all three.
 * Stats, achievements, lobby data, messages and cloud files only print and emit signals with
 * generated values.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Esta classe gerencia a integração com o Steam API para funcionalidades online
/// usando steam_appid.txt como arquivo legado para desenvolvimento local
/// </summary>
public partial class SteamManager : Node
{
    // Singleton
    public static SteamManager Instance { get; private set; }
    
    // Steam status
    public SteamStatus Status { get; private set; } = SteamStatus.NotInitialized;
    /// <summary>
    /// Ready is set only by CompleteSteamInitialization, so Initializing, Offline and
    /// NotInitialized all count as not initialized.
    /// </summary>
    public bool IsInitialized => Status == SteamStatus.Ready;
    /// <summary>
    /// Used as the gate by the stats, achievement, lobby and cloud calls. It is false in offline
    /// mode and during the deferred gap between InitializeSteam and CompleteSteamInitialization.
    /// </summary>
    public bool IsOnline => IsInitialized && !IsOfflineMode;
    public bool IsOfflineMode { get; private set; } = false;
    
    // Player info
    public ulong SteamId { get; private set; }
    /// <summary>
    /// These defaults hold until InitializeSteam replaces them with offline or generated values.
    /// </summary>
    public string PlayerName { get; private set; } = "Player";
    public string Language { get; private set; } = "english";
    
    // Lobby system
    public SteamLobbyState LobbyState { get; private set; } = SteamLobbyState.None;
    /// <summary>
    /// Zero means no lobby: LeaveLobby, IsHost, SetLobbyData, GetLobbyData and SendLobbyMessage all
    /// treat 0 as not being in one.
    /// </summary>
    public ulong CurrentLobbyId { get; private set; } = 0;
    /// <summary>
    /// Rebuilt from scratch on each RefreshLobbyList call while online.
    /// </summary>
    public List<SteamLobbyInfo> AvailableLobbies { get; private set; } = new List<SteamLobbyInfo>();
    /// <summary>
    /// Keyed by player id. Only the creator's own entry carries IsHost = true, and IsHost() reads
    /// that flag.
    /// </summary>
    public Dictionary<ulong, SteamPlayerInfo> LobbyMembers { get; private set; } = new Dictionary<ulong, SteamPlayerInfo>();
    
    // Signals
    [Signal]
    public delegate void SteamInitializedEventHandler(bool success);
    [Signal]
    public delegate void UserStatsReceivedEventHandler();
    [Signal]
    public delegate void AchievementUnlockedEventHandler(string achievementId);
    [Signal]
    public delegate void LobbyCreatedEventHandler(ulong lobbyId);
    [Signal]
    public delegate void LobbyJoinedEventHandler(ulong lobbyId);
    [Signal]
    public delegate void LobbyLeftEventHandler(ulong lobbyId);
    [Signal]
    public delegate void LobbyListReceivedEventHandler();
    [Signal]
    public delegate void PlayerJoinedLobbyEventHandler(ulong steamId, string playerName);
    [Signal]
    public delegate void PlayerLeftLobbyEventHandler(ulong steamId, string playerName);
    [Signal]
    public delegate void LobbyDataUpdatedEventHandler(ulong lobbyId);
    [Signal]
    public delegate void LobbyChatMessageEventHandler(ulong steamId, string message);
    [Signal]
    public delegate void CloudSaveCompletedEventHandler(string fileName, bool success);
    /// <summary>
    /// In the emits shown, data is an empty array on failure rather than null.
    /// </summary>
    [Signal]
    public delegate void CloudLoadCompletedEventHandler(string fileName, bool success, byte[] data);
    
    // Constants
    private const uint STEAM_APP_ID = 0; // Developers can set this to their Steam App ID
    /// <summary>
    /// The existence of this file alone decides online or offline mode in
    /// CheckSteamApiAvailability.
    /// </summary>
    private const string STEAM_APP_ID_FILE = "steam_appid.txt";
    
    // Internal state
    private bool _steamApiAvailable = false;
    /// <summary>
    /// The heartbeat drives ProcessSteamCallbacks; the refresh timer drives RefreshLobbyList.
    /// </summary>
    private Timer _heartbeatTimer;
    private Timer _lobbyRefreshTimer;
    
    public override void _Ready()
    {
        // A second instance frees itself and returns before touching Instance, so the first keeps
        // the singleton and its timers.
        if (Instance != null)
        {
            GD.PrintErr("SteamManager already exists! Removing duplicate.");
            QueueFree();
            return;
        }
        
        Instance = this;
        // Timers are created before InitializeSteam, so they exist in both online and offline
        // modes.
        SetupDevelopmentEnvironment();
        InitializeSteam();
    }
    
    public override void _ExitTree()
    {
        // This guard stops a freed duplicate from clearing the live Instance or leaving its lobby.
        if (Instance == this)
        {
            ShutdownSteam();
            Instance = null;
        }
    }
    
    private void SetupDevelopmentEnvironment()
    {
        // Setup heartbeat timer for Steam callbacks (10Hz)
        _heartbeatTimer = new Timer();
        _heartbeatTimer.WaitTime = 0.1f;
        _heartbeatTimer.Timeout += ProcessSteamCallbacks;
        _heartbeatTimer.Autostart = true;
        AddChild(_heartbeatTimer);
        
        // Setup lobby refresh timer
        _lobbyRefreshTimer = new Timer();
        _lobbyRefreshTimer.WaitTime = 5.0f; // Refresh every 5 seconds
        _lobbyRefreshTimer.Timeout += RefreshLobbyList;
        // Autostart is left off, so this timer only calls RefreshLobbyList after Start is called.
        AddChild(_lobbyRefreshTimer);
    }
    
    private void InitializeSteam()
    {
        Status = SteamStatus.Initializing;
        GD.Print("Initializing Steam...");
        
        // Check if Steam API is available
        _steamApiAvailable = CheckSteamApiAvailability();
        
        // The offline branch emits SteamInitialized(false) synchronously inside _Ready, so only
        // handlers connected before this node is ready receive it. The online result is deferred
        // to idle time instead.
        if (!_steamApiAvailable)
        {
            GD.PrintErr("Steam API not available - running in offline mode");
            Status = SteamStatus.Offline;
            IsOfflineMode = true;
            SetupOfflineMode();
            EmitSignal(SignalName.SteamInitialized, false);
            return;
        }
        
        // If Steam API is available, try to initialize
        CallDeferred(nameof(CompleteSteamInitialization));
    }
    
    private void CompleteSteamInitialization()
    {
        // In a real implementation, this would use actual Steam API
        // For this mock implementation, we simulate Steam initialization
        
        Status = SteamStatus.Ready;
        
        // Mock Steam initialization success
        SteamId = 76561198000000000ul + GD.Randi() % 1000000ul; // Mock Steam ID
        // A random value modulo 9999 is padded to four digits, so 42 gives Player_0042. The id
        // above adds a random offset below 1000000 to a fixed base.
        PlayerName = "Player_" + (GD.Randi() % 9999).ToString("D4");
        Language = "english";
        
        // Status was set to Ready above, which RequestUserStats needs, since it returns early
        // unless IsOnline.
        GD.Print("Steam initialized successfully!");
        GD.Print($"Steam ID: {SteamId}");
        GD.Print("Player Name: " + PlayerName);
        
        // Request user stats
        RequestUserStats();
        
        EmitSignal(SignalName.SteamInitialized, true);
    }
    
    /// <summary>
    /// Returns true only if the file exists; nothing here contacts Steam.
    /// </summary>
    private bool CheckSteamApiAvailability()
    {
        // Check if steam_appid.txt exists as legacy method
        return FileAccess.FileExists(STEAM_APP_ID_FILE);
    }
    
    private void SetupOfflineMode()
    {
        // Setup offline mode with mock data
        SteamId = 0;
        PlayerName = "OfflinePlayer";
        Language = "english";
        
        GD.Print("Running in offline mode - Steam features disabled");
    }
    
    private void ShutdownSteam()
    {
        // Only a completed online session leaves its lobby here, which emits LobbyLeft while the
        // node exits the tree. Status is reset in every case.
        if (_steamApiAvailable && IsInitialized)
        {
            // Leave any active lobby
            if (CurrentLobbyId != 0)
            {
                LeaveLobby();
            }
            
            GD.Print("Steam API shutdown completed");
        }
        
        Status = SteamStatus.NotInitialized;
    }
    
    private void ProcessSteamCallbacks()
    {
        // The heartbeat calls this ten times a second in every mode, but it does nothing unless
        // the app id file was found and initialization completed.
        if (!_steamApiAvailable || !IsInitialized)
            return;
            
        // In a real implementation, this would call Steam API callbacks
    }
    
    // User Stats
    private void RequestUserStats()
    {
        // The response arrives through CallDeferred, so UserStatsReceived fires after
        // CompleteSteamInitialization has emitted SteamInitialized(true).
        if (!IsOnline)
            return;
            
        // Mock user stats request
        CallDeferred(nameof(OnUserStatsReceived)); // Simulate async response
    }
    
    private void OnUserStatsReceived()
    {
        GD.Print("User stats received from Steam");
        EmitSignal(SignalName.UserStatsReceived);
    }
    
    // Achievement System
    public void UnlockAchievement(string achievementId)
    {
        // Offline calls only print; AchievementUnlocked is emitted only for online unlocks.
        if (!IsOnline)
        {
            GD.Print($"Offline mode - Achievement would be unlocked: {achievementId}");
            return;
        }
        
        // Mock achievement unlock
        GD.Print($"Mock: Steam achievement unlocked: {achievementId}");
        EmitSignal(SignalName.AchievementUnlocked, achievementId);
    }
    
    // Statistics
    public void SetStat(string statName, int value)
    {
        if (!IsOnline)
            return;
            
        // Mock stat setting
        GD.Print($"Mock: Steam stat set - {statName}: {value}");
    }
    
    /// <summary>
    /// Nothing is recorded. The float is printed with two decimals, so 3.14159 shows as 3.14.
    /// </summary>
    public void SetStat(string statName, float value)
    {
        if (!IsOnline)
            return;
            
        // Mock stat setting
        GD.Print($"Mock: Steam stat set - {statName}: {value:F2}");
    }
    
    // Multiplayer Lobby System
    public void CreateLobby(SteamLobbyType lobbyType, int maxMembers = 2)
    {
        if (!IsOnline)
        {
            GD.PrintErr("Cannot create lobby - Steam not available");
            return;
        }
        
        // Any state other than None blocks the call, including Creating or Joining while a
        // deferred completion is pending, so a repeated request before completion is rejected.
        if (LobbyState != SteamLobbyState.None)
        {
            GD.PrintErr("Already in a lobby or lobby operation in progress");
            return;
        }
        
        LobbyState = SteamLobbyState.Creating;
        
        // Mock lobby creation
        var mockLobbyId = 76561198000000000ul + GD.Randi();
        // The id is a fixed base plus a random 32-bit value; lobbyType and maxMembers are only
        // printed. Completion is deferred, so LobbyCreated arrives after this method returns.
        CallDeferred(nameof(OnLobbyCreated), mockLobbyId);
        
        GD.Print($"Creating lobby - Type: {lobbyType}, Max Members: {maxMembers}");
    }
    
    private void OnLobbyCreated(ulong lobbyId)
    {
        CurrentLobbyId = lobbyId;
        LobbyState = SteamLobbyState.InLobby;
        // Clearing before adding self leaves the creator as the sole member and the host.
        LobbyMembers.Clear();
        
        // Add self as lobby member
        LobbyMembers[SteamId] = new SteamPlayerInfo
        {
            SteamId = SteamId,
            PlayerName = PlayerName,
            IsHost = true
        };
        
        GD.Print($"Lobby created successfully: {lobbyId}");
        EmitSignal(SignalName.LobbyCreated, lobbyId);
    }
    
    public void JoinLobby(ulong lobbyId)
    {
        if (!IsOnline)
        {
            GD.PrintErr("Cannot join lobby - Steam not available");
            return;
        }
        
        if (LobbyState != SteamLobbyState.None)
        {
            GD.PrintErr("Already in a lobby or lobby operation in progress");
            return;
        }
        
        // Joining blocks further create or join calls until OnLobbyJoined sets InLobby.
        LobbyState = SteamLobbyState.Joining;
        
        // Mock lobby joining
        CallDeferred(nameof(OnLobbyJoined), lobbyId);
        
        GD.Print($"Joining lobby: {lobbyId}");
    }
    
    private void OnLobbyJoined(ulong lobbyId)
    {
        // This handler does not add the local player to LobbyMembers, so IsHost() returns false
        // for a player who joined.
        CurrentLobbyId = lobbyId;
        LobbyState = SteamLobbyState.InLobby;
        
        GD.Print($"Lobby joined successfully: {lobbyId}");
        EmitSignal(SignalName.LobbyJoined, lobbyId);
        
        // Refresh lobby members
        RefreshLobbyMembers();
    }
    
    public void LeaveLobby()
    {
        // Returns without emitting when not in a lobby, so LobbyLeft fires once per lobby.
        if (CurrentLobbyId == 0)
            return;
            
        LobbyState = SteamLobbyState.Leaving;
        
        // The id is copied before zeroing so LobbyLeft can report which lobby was left; LobbyState
        // ends as None before the method returns.
        var lobbyId = CurrentLobbyId;
        CurrentLobbyId = 0;
        LobbyState = SteamLobbyState.None;
        LobbyMembers.Clear();
        
        GD.Print($"Left lobby: {lobbyId}");
        EmitSignal(SignalName.LobbyLeft, lobbyId);
    }
    
    public void RefreshLobbyList()
    {
        if (!IsOnline)
            return;
            
        // Previous results are discarded even when the new list is smaller.
        AvailableLobbies.Clear();
        
        // Mock lobby list for demonstration (1-5 fake lobbies)
        for (int i = 0; i < GD.Randi() % 5 + 1; i++)
        {
            // Each generated entry has a ping from 20 to 119, a player count of 1 or 2, a host
            // name suffix from 000 to 998, and about one chance in three of being marked private.
            var lobby = new SteamLobbyInfo
            {
                LobbyId = 76561198000000000ul + GD.Randi(),
                HostName = "Host_" + (GD.Randi() % 999).ToString("D3"),
                GameMode = "DirectFight1",
                PlayerCount = (int)(GD.Randi() % 2) + 1,
                MaxPlayers = 2,
                IsPrivate = GD.Randi() % 3 == 0,
                Ping = (int)(GD.Randi() % 100) + 20
            };
            AvailableLobbies.Add(lobby);
        }
        
        // Emitted after the list is rebuilt, so handlers can read AvailableLobbies directly.
        EmitSignal(SignalName.LobbyListReceived);
    }
    
    private void RefreshLobbyMembers()
    {
        if (CurrentLobbyId == 0)
            return;
            
        // Mock member refresh
        if (LobbyMembers.Count == 1 && GD.Randi() % 2 == 0)
        {
            // Simulate another player joining
            var fakeSteamId = 76561198000000000ul + (GD.Randi() % 1000000ul);
            // A simulated second member is added only when exactly one member is recorded and a
            // random coin flip passes; PlayerJoinedLobby then reports the generated id and name.
            LobbyMembers[fakeSteamId] = new SteamPlayerInfo
            {
                SteamId = fakeSteamId,
                PlayerName = "Player_" + (GD.Randi() % 9999).ToString("D4"),
                IsHost = false
            };
            
            EmitSignal(SignalName.PlayerJoinedLobby, fakeSteamId, LobbyMembers[fakeSteamId].PlayerName);
        }
    }
    
    // Lobby data
    public void SetLobbyData(string key, string value)
    {
        // Calls from non-hosts or from outside a lobby are ignored silently. The value is not
        // stored, and GetLobbyData does not read it.
        if (CurrentLobbyId == 0 || !IsHost())
            return;
            
        // Mock lobby data setting
        GD.Print($"Mock: Lobby data set - {key}: {value}");
        EmitSignal(SignalName.LobbyDataUpdated, CurrentLobbyId);
    }
    
    public string GetLobbyData(string key)
    {
        // Returns an empty string both when not in a lobby and for unknown keys, so callers cannot
        // tell these cases apart.
        if (CurrentLobbyId == 0)
            return "";
            
        // Mock lobby data retrieval
        return key switch
        {
            "game_mode" => "DirectFight1",
            "version" => "1.5",
            "max_players" => "2",
            _ => ""
        };
    }
    
    // Lobby messaging
    public void SendLobbyMessage(string message)
    {
        if (CurrentLobbyId == 0)
            return;
            
        // Mock message sending
        GD.Print($"Mock: Lobby message sent: {message}");
        // The message is echoed back as a LobbyChatMessage from the local id, so the sender's own
        // handlers receive it too.
        EmitSignal(SignalName.LobbyChatMessage, SteamId, message);
    }
    
    // Utility methods
    public bool IsHost()
    {
        if (CurrentLobbyId == 0)
            return false;
            
        // True only for the lobby creator, whose own entry OnLobbyCreated marks as host.
        return LobbyMembers.ContainsKey(SteamId) && LobbyMembers[SteamId].IsHost;
    }
    
    // File sharing (Steam Cloud equivalent)
    public void SaveToCloud(string fileName, byte[] data)
    {
        if (!IsOnline)
        {
            GD.Print($"Offline mode - Cannot save to cloud: {fileName}");
            // Offline saves still emit CloudSaveCompleted with false, so a caller waiting on the
            // signal always gets a reply.
            EmitSignal(SignalName.CloudSaveCompleted, fileName, false);
            return;
        }
        
        // Mock cloud save
        bool success = true;
        // data must be non-null here because its Length is read. Nothing is stored, and success is
        // always true.
        GD.Print($"Mock: Cloud save - {fileName} ({data.Length} bytes)");
        EmitSignal(SignalName.CloudSaveCompleted, fileName, success);
    }
    
    public void LoadFromCloud(string fileName)
    {
        if (!IsOnline)
        {
            GD.Print($"Offline mode - Cannot load from cloud: {fileName}");
            EmitSignal(SignalName.CloudLoadCompleted, fileName, false, new byte[0]);
            return;
        }
        
        // Mock cloud load
        var mockData = System.Text.Encoding.UTF8.GetBytes("Mock cloud data for " + fileName);
        // Returns the UTF-8 bytes of a text built from the file name, whether or not anything was
        // saved under that name.
        GD.Print("Mock: Cloud load - " + fileName);
        EmitSignal(SignalName.CloudLoadCompleted, fileName, true, mockData);
    }
    
    public bool CloudFileExists(string fileName)
    {
        // Always false offline. Online it is true when the name contains "settings" or "stats"
        // with an ordinal, case-sensitive match, so user_stats.dat matches but Settings.cfg does
        // not.
        if (!IsOnline)
            return false;
            
        // Mock cloud file existence check
        return fileName.Contains("settings") || fileName.Contains("stats"); // Mock some common files
    }
    
    // Player management utility methods
    public string GetPlayerName(ulong steamId)
    {
        // Checks the local player first, then lobby members, then builds a name from the id's last
        // four digits, so 76561198000012345 gives Player_2345. Unknown ids therefore always get a
        // name.
        if (steamId == SteamId)
            return PlayerName;
            
        if (LobbyMembers.ContainsKey(steamId))
            return LobbyMembers[steamId].PlayerName;
            
        return "Player_" + (steamId % 10000).ToString("D4");
    }
    
    public int GetPlayerCount()
    {
        // Counts the local player only after creating a lobby, since joining does not add the
        // local player.
        return LobbyMembers.Count;
    }
    
    public List<SteamPlayerInfo> GetLobbyPlayerList()
    {
        // Returns a new list over the current values, so adding or removing entries in it leaves
        // LobbyMembers unchanged.
        return new List<SteamPlayerInfo>(LobbyMembers.Values);
    }
}
