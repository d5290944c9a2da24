/*
 * Runs a Godot ENet lobby in which one peer hosts on a fixed port and others join with a lobby
 * code that is used as the host's address. CurrentState gates every public operation. Peer
 * callbacks and RPC handlers move the node between lobby, game, reconnecting and offline states,
 * while signals report each outcome to listeners. _connectedPlayers maps peer ids to names, and
 * _spectators marks which of those ids only watch. When the server drops, a one-shot timer paces a
 * limited run of reconnect attempts to the last lobby address.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class MultiplayerManager : Node
{
    /// <summary>
    /// The server in CreateLobby and every client in JoinLobby and AttemptReconnect use this port,
    /// so host and clients must agree on it.
    /// </summary>
    private const int DEFAULT_PORT = 7777;
    /// <summary>
    /// Passed to CreateServer as the peer limit.
    /// </summary>
    private const int MAX_PLAYERS = 6;
    /// <summary>
    /// Cap on active players used to divert newcomers to spectators in RpcIdSendPlayerInfo and to
    /// refuse promotions in PromoteSpectatorToPlayer.
    /// </summary>
    private const int MAX_ACTIVE_PLAYERS = 2;
    
    /// <summary>
    /// Spaces reconnect attempts RECONNECT_DELAY seconds apart; AttemptReconnect starts it only
    /// when creating a client peer fails.
    /// </summary>
    private Timer _reconnectTimer;
    /// <summary>
    /// Counts attempts in the current reconnect run; StartReconnectAttempts, OnConnectedToServer
    /// and CancelReconnect reset it to zero.
    /// </summary>
    private int _reconnectAttempts = 0;
    private const int MAX_RECONNECT_ATTEMPTS = 5;
    private const float RECONNECT_DELAY = 3.0f;
    /// <summary>
    /// Set by StartGame and cleared by CreateLobby and JoinLobby; it decides whether losing the
    /// server starts a reconnect and whether a successful reconnect restores InGame or InLobby.
    /// </summary>
    private bool _wasInGame = false;
    
    /// <summary>
    /// The code is the host's private IPv4 address, or a random six-digit number when no such
    /// address is found.
    /// </summary>
    [Signal]
    public delegate void LobbyCreatedEventHandler(string lobbyCode);
    
    [Signal]
    public delegate void LobbyJoinedEventHandler(string lobbyCode);
    
    /// <summary>
    /// The reason is either "Invalid lobby code" or "Connection failed".
    /// </summary>
    [Signal]
    public delegate void LobbyJoinFailedEventHandler(string reason);
    
    [Signal]
    public delegate void PlayerJoinedEventHandler(int playerId, string playerName);
    
    /// <summary>
    /// Emitted only for ids that were present in the player table.
    /// </summary>
    [Signal]
    public delegate void PlayerLeftEventHandler(int playerId, string playerName);
    
    [Signal]
    public delegate void GameStartedEventHandler();
    
    [Signal]
    public delegate void ConnectionLostEventHandler();
    
    [Signal]
    public delegate void ChatMessageReceivedEventHandler(string playerName, string message);
    
    /// <summary>
    /// Emitted once when a reconnect run begins, not once per attempt.
    /// </summary>
    [Signal]
    public delegate void ReconnectingEventHandler();
    
    [Signal]
    public delegate void ReconnectedEventHandler();
    
    [Signal]
    public delegate void PlayerBecameSpectatorEventHandler(int playerId, string playerName);
    
    [Signal]
    public delegate void SpectatorBecamePlayerEventHandler(int playerId, string playerName);
    
    [Signal]
    public delegate void PasswordRequiredEventHandler(string lobbyCode);
    
    [Signal]
    public delegate void PasswordRejectedEventHandler();
    
    /// <summary>
    /// CreateLobby and JoinLobby refuse to run unless this is Offline.
    /// </summary>
    public MultiplayerState CurrentState { get; private set; } = MultiplayerState.Offline;
    public string CurrentLobbyCode { get; private set; } = "";
    /// <summary>
    /// Stored trimmed; on the host it is the required password, and on a client it is the password
    /// sent for validation.
    /// </summary>
    public string LobbyPassword { get; private set; } = "";
    public string PlayerName { get; set; } = "Player";
    
    /// <summary>
    /// A password made only of whitespace is trimmed to empty, so the lobby counts as unprotected.
    /// </summary>
    public bool IsPasswordProtected => !string.IsNullOrEmpty(LobbyPassword);
    
    /// <summary>
    /// The host lists itself under peer id 1, so counts taken from this table include the host and
    /// any spectators.
    /// </summary>
    private Dictionary<int, string> _connectedPlayers = new Dictionary<int, string>();
    private System.Collections.Generic.HashSet<int> _spectators = new System.Collections.Generic.HashSet<int>();
    /// <summary>
    /// Survives LeaveLobby, which clears only CurrentLobbyCode, and supplies the address for
    /// reconnect attempts.
    /// </summary>
    private string _lastLobbyCode = "";
    
    public bool IsHost => Multiplayer.IsServer();
    
    public override void _Ready()
    {
        // The handlers must be attached before any peer is assigned, or the first connection
        // events would be lost.
        Multiplayer.PeerConnected += OnPeerConnected;
        Multiplayer.PeerDisconnected += OnPeerDisconnected;
        Multiplayer.ConnectedToServer += OnConnectedToServer;
        Multiplayer.ConnectionFailed += OnConnectionFailed;
        Multiplayer.ServerDisconnected += OnServerDisconnected;
        
        // Setup reconnect timer
        _reconnectTimer = new Timer();
        _reconnectTimer.WaitTime = RECONNECT_DELAY;
        // One-shot, so each failed attempt must restart the timer explicitly rather than firing
        // repeatedly.
        _reconnectTimer.OneShot = true;
        _reconnectTimer.Timeout += OnReconnectTimerTimeout;
        // A Timer counts down only inside the scene tree, so it has to be added as a child.
        AddChild(_reconnectTimer);
        
        // Generate a random player name if not set
        if (string.IsNullOrEmpty(PlayerName))
        {
            PlayerName = "Player" + GD.RandRange(1000, 9999);
        }
        
        GD.Print("MultiplayerManager ready. Player: " + PlayerName);
    }
    
    public bool CreateLobby(string password = "")
    {
        if (CurrentState != MultiplayerState.Offline)
        {
            GD.PrintErr("Cannot create lobby - not offline");
            return false;
        }
        
        // This interim state is rolled back to Offline if the server cannot be created.
        CurrentState = MultiplayerState.HostingLobby;
        
        var peer = new ENetMultiplayerPeer();
        var error = peer.CreateServer(DEFAULT_PORT, MAX_PLAYERS);
        
        if (error != Error.Ok)
        {
            GD.PrintErr($"Failed to create server: {error}");
            CurrentState = MultiplayerState.Offline;
            return false;
        }
        
        // Assigning the peer makes this node's multiplayer API act as the server.
        Multiplayer.MultiplayerPeer = peer;
        
        // Generate IP-based lobby code using actual network IP
        var ipAddress = GetLocalIPv4();
        var lobbyCode = ipAddress ?? GD.RandRange(100000, 999999).ToString();
        
        CurrentLobbyCode = lobbyCode;
        LobbyPassword = password?.Trim() ?? "";
        // Id 1 is the id Godot gives the server peer.
        _connectedPlayers[1] = PlayerName;
        CurrentState = MultiplayerState.InLobby;
        _lastLobbyCode = CurrentLobbyCode;
        _wasInGame = false;
        
        var passwordInfo = IsPasswordProtected ? " (Passwort-geschützt)" : "";
        GD.Print("Lobby created with code: " + CurrentLobbyCode + passwordInfo);
        EmitSignal(SignalName.LobbyCreated, CurrentLobbyCode);
        
        return true;
    }
    
    /// <summary>
    /// Returning true only means a client peer was created; the real outcome arrives later through
    /// OnConnectedToServer, OnConnectionFailed and the password RPCs.
    /// </summary>
    public bool JoinLobby(string lobbyCode, string password = "")
    {
        if (CurrentState != MultiplayerState.Offline)
        {
            GD.PrintErr("Cannot join lobby - not offline");
            return false;
        }
        
        // Accept both 6-digit codes and IP addresses (for compatibility)
        if (string.IsNullOrEmpty(lobbyCode) || (lobbyCode.Length != 6 && !lobbyCode.Contains('.')))
        {
            EmitSignal(SignalName.LobbyJoinFailed, "Invalid lobby code");
            return false;
        }
        
        // State is set before the peer exists so the connection callbacks see JoiningLobby.
        CurrentState = MultiplayerState.JoiningLobby;
        CurrentLobbyCode = lobbyCode;
        _lastLobbyCode = lobbyCode;
        _wasInGame = false;
        LobbyPassword = password?.Trim() ?? "";
        
        var peer = new ENetMultiplayerPeer();
        var hostAddress = GetHostAddressFromCode(lobbyCode);
        // CreateClient only begins the connection, so an Ok result does not mean the host was
        // reached.
        var error = peer.CreateClient(hostAddress, DEFAULT_PORT);
        
        if (error != Error.Ok)
        {
            GD.PrintErr($"Failed to create client: {error}");
            CurrentState = MultiplayerState.Offline;
            EmitSignal(SignalName.LobbyJoinFailed, "Connection failed");
            return false;
        }
        
        Multiplayer.MultiplayerPeer = peer;
        GD.Print("Attempting to join lobby: " + lobbyCode);
        
        // Wait for connection callback
        return true;
    }
    
    public void StartGame()
    {
        // Unlike CanStartGame, the count below includes spectators as well as the host.
        if (!IsHost || CurrentState != MultiplayerState.InLobby)
        {
            GD.PrintErr("Only host can start game when in lobby");
            return;
        }
        
        if (_connectedPlayers.Count < 2)
        {
            GD.PrintErr("Need at least 2 players to start game");
            return;
        }
        
        CurrentState = MultiplayerState.InGame;
        // Recorded so that a later server loss tries to reconnect and the reconnect restores
        // InGame.
        _wasInGame = true;
        
        // Notify all clients that game is starting
        RpcCallStartGame();
        EmitSignal(SignalName.GameStarted);
        GD.Print("Game started!");
    }
    
    /// <summary>
    /// Authority mode lets only the server trigger this on peers, and with CallLocal off the host
    /// does not run it for itself.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false)]
    private void RpcCallStartGame()
    {
        CurrentState = MultiplayerState.InGame;
        EmitSignal(SignalName.GameStarted);
    }
    
    public void LeaveLobby()
    {
        if (CurrentState == MultiplayerState.Offline)
            return;
        
        // The peer is closed and then cleared so later checks see that no connection exists.
        if (Multiplayer.MultiplayerPeer != null)
        {
            Multiplayer.MultiplayerPeer.Close();
            Multiplayer.MultiplayerPeer = null;
        }
        
        _connectedPlayers.Clear();
        CurrentLobbyCode = "";
        CurrentState = MultiplayerState.Offline;
        GD.Print("Left lobby");
    }
    
    private void OnPeerConnected(long id)
    {
        GD.Print($"Peer connected: {id}");
        
        // Only the host records a newly connected peer, at first with an empty name.
        if (IsHost)
        {
            RpcIdSendPlayerInfo((int)id, (int)id, "");
        }
    }
    
    private void OnPeerDisconnected(long id)
    {
        GD.Print($"Peer disconnected: {id}");
        
        // Ids the table never held, such as a peer that was rejected before it was recorded,
        // produce no PlayerLeft signal.
        if (_connectedPlayers.TryGetValue((int)id, out var playerName))
        {
            _connectedPlayers.Remove((int)id);
            EmitSignal(SignalName.PlayerLeft, (int)id, playerName);
        }
    }
    
    private void OnConnectedToServer()
    {
        GD.Print("Connected to server");
        
        // Check if this was a reconnect
        var wasReconnecting = CurrentState == MultiplayerState.Reconnecting;
        
        // Restore state - go back to InLobby if we were in a lobby, or back to InGame if playing
        CurrentState = _wasInGame ? MultiplayerState.InGame : MultiplayerState.InLobby;
        _reconnectAttempts = 0;
        
        var uniqueId = Multiplayer.GetUniqueId();
        // Sends this peer's name and password for the host to check in RpcValidatePassword.
        RpcValidatePassword(uniqueId, PlayerName, LobbyPassword);
        
        if (wasReconnecting)
        {
            GD.Print("Successfully reconnected!");
            EmitSignal(SignalName.Reconnected);
        }
    }
    
    private void OnConnectionFailed()
    {
        GD.Print("Connection failed");
        // The state returns to Offline whatever it was before, including Reconnecting.
        CurrentState = MultiplayerState.Offline;
        EmitSignal(SignalName.LobbyJoinFailed, "Connection failed");
    }
    
    private void OnServerDisconnected()
    {
        GD.Print("Server disconnected");
        // Read before the state changes to Disconnected, because afterwards the earlier state
        // cannot be recovered.
        var wasInLobby = CurrentState == MultiplayerState.InLobby;
        CurrentState = MultiplayerState.Disconnected;
        _connectedPlayers.Clear();
        
        // Try to reconnect if we were in a lobby or game
        if (!string.IsNullOrEmpty(_lastLobbyCode) && (_wasInGame || wasInLobby))
        {
            StartReconnectAttempts();
        }
        else
        {
            EmitSignal(SignalName.ConnectionLost);
        }
    }
    
    [Rpc(MultiplayerApi.RpcMode.Authority)]
    private void RpcIdSendPlayerInfo(int targetId, int playerId, string playerName)
    {
        // An id already in the table is ignored, so repeated calls add nothing and emit no signal.
        if (!_connectedPlayers.ContainsKey(playerId))
        {
            _connectedPlayers[playerId] = playerName;
            
            // Check if this player should be a spectator
            if (_connectedPlayers.Count - _spectators.Count - 1 >= MAX_ACTIVE_PLAYERS && !IsHost)
            {
                _spectators.Add(playerId);
                EmitSignal(SignalName.PlayerBecameSpectator, playerId, playerName);
                GD.Print($"Player joined as spectator: {playerName} (ID: {playerId})");
            }
            else
            {
                EmitSignal(SignalName.PlayerJoined, playerId, playerName);
                GD.Print($"Player joined: {playerName} (ID: {playerId})");
            }
        }
    }
    
    public int GetPlayerCount()
    {
        return _connectedPlayers.Count;
    }
    
    public Dictionary<int, string> GetConnectedPlayers()
    {
        // A copy is returned so callers cannot change the internal table.
        return new Dictionary<int, string>(_connectedPlayers);
    }
    
    public Dictionary<int, string> GetActivePlayers()
    {
        var activePlayers = new Dictionary<int, string>();
        foreach (var player in _connectedPlayers)
        {
            if (!_spectators.Contains(player.Key))
            {
                activePlayers[player.Key] = player.Value;
            }
        }
        return activePlayers;
    }
    
    public Dictionary<int, string> GetSpectators()
    {
        var spectators = new Dictionary<int, string>();
        foreach (var spectatorId in _spectators)
        {
            // Spectator ids that are no longer in the player table are left out.
            if (_connectedPlayers.ContainsKey(spectatorId))
            {
                spectators[spectatorId] = _connectedPlayers[spectatorId];
            }
        }
        return spectators;
    }
    
    public bool IsSpectator(int playerId)
    {
        return _spectators.Contains(playerId);
    }
    
    public bool CanStartGame()
    {
        // For example, three entries with one spectator give two active players, which is enough
        // if this peer is the host and in the lobby.
        var activePlayerCount = _connectedPlayers.Count - _spectators.Count;
        return IsHost && CurrentState == MultiplayerState.InLobby && activePlayerCount >= 2;
    }
    
    public void SendChatMessage(string playerName, string message)
    {
        // Outside a lobby or game the message is dropped without any signal.
        if (CurrentState != MultiplayerState.InLobby && CurrentState != MultiplayerState.InGame)
        {
            return;
        }
        
        // Send chat message to all peers including self
        RpcSendChatMessage(playerName, message);
        // Emitting locally as well gives the sender its own message in the chat.
        EmitSignal(SignalName.ChatMessageReceived, playerName, message);
    }
    
    /// <summary>
    /// Any peer may call this, and the sender's name is taken from the argument rather than from
    /// the sender id.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false)]
    private void RpcSendChatMessage(string playerName, string message)
    {
        // Received chat message from peer
        EmitSignal(SignalName.ChatMessageReceived, playerName, message);
    }
    
    private void StartReconnectAttempts()
    {
        // Guards against starting a second run while one is already active, which would reset the
        // attempt counter.
        if (CurrentState == MultiplayerState.Reconnecting)
            return;
        
        CurrentState = MultiplayerState.Reconnecting;
        _reconnectAttempts = 0;
        GD.Print("Starting reconnect attempts...");
        EmitSignal(SignalName.Reconnecting);
        // The first attempt runs immediately, and only failed attempts wait for the timer.
        AttemptReconnect();
    }

    private static string GetLocalIPv4()
    {
        // Returns the first address, in the order the engine lists them, that matches a
        // private-range prefix; it returns null when none matches, and CreateLobby then falls back
        // to a random code.
        foreach (var addr in IP.GetLocalAddresses())
        {
            // Only use private network IPs (not loopback 127.0.0.1)
            if (addr.StartsWith("192.168.") ||
                addr.StartsWith("10.") ||
                addr.StartsWith("172.16.") ||
                addr.StartsWith("172.17.") ||
                addr.StartsWith("172.18.") ||
                addr.StartsWith("172.19.") ||
                addr.StartsWith("172.2") ||
                addr.StartsWith("172.30.") ||
                addr.StartsWith("172.31."))
            {
                return addr;
            }
        }
        return null;
    }

    private static string GetHostAddressFromCode(string lobbyCode)
    {
        // If code looks like an IP address, use it directly.
        // Otherwise fall back to localhost (6-digit numeric codes are no longer supported).
        if (string.IsNullOrEmpty(lobbyCode) || !lobbyCode.Contains('.'))
            return "127.0.0.1";
        return lobbyCode;
    }
    
    private void AttemptReconnect()
    {
        // With a limit of five, calls one through five each make an attempt, and the sixth call
        // gives up and reports ConnectionLost.
        if (_reconnectAttempts >= MAX_RECONNECT_ATTEMPTS)
        {
            GD.Print("Max reconnect attempts reached, giving up");
            CurrentState = MultiplayerState.Offline;
            EmitSignal(SignalName.ConnectionLost);
            return;
        }
        
        _reconnectAttempts++;
        GD.Print($"Reconnect attempt {_reconnectAttempts}/{MAX_RECONNECT_ATTEMPTS}");
        
        var peer = new ENetMultiplayerPeer();
        var hostAddress = GetHostAddressFromCode(_lastLobbyCode);
        var error = peer.CreateClient(hostAddress, DEFAULT_PORT);
        
        if (error != Error.Ok)
        {
            GD.PrintErr($"Failed to create client for reconnect: {error}");
            // The timer is restarted only when creating the client fails; a peer that is created
            // reports its result through OnConnectedToServer and the other callbacks.
            _reconnectTimer.Start();
            return;
        }
        
        Multiplayer.MultiplayerPeer = peer;
    }
    
    private void OnReconnectTimerTimeout()
    {
        // Stale timeouts are ignored, for example after CancelReconnect or a successful reconnect
        // has changed the state.
        if (CurrentState == MultiplayerState.Reconnecting)
        {
            AttemptReconnect();
        }
    }
    
    public void CancelReconnect()
    {
        if (CurrentState == MultiplayerState.Reconnecting)
        {
            // Stopping the timer prevents a pending timeout from starting another attempt, and no
            // signal is emitted.
            _reconnectTimer.Stop();
            CurrentState = MultiplayerState.Offline;
            _reconnectAttempts = 0;
            GD.Print("Reconnect cancelled by user");
        }
    }
    
    public void PromoteSpectatorToPlayer(int spectatorId)
    {
        if (!IsHost || !_spectators.Contains(spectatorId))
            return;
        
        // Only allow if we have less than 2 active players
        var activePlayerCount = _connectedPlayers.Count - _spectators.Count;
        // For example, three entries with one spectator already give two active players, so the
        // promotion is refused.
        if (activePlayerCount >= MAX_ACTIVE_PLAYERS)
            return;
        
        _spectators.Remove(spectatorId);
        var playerName = _connectedPlayers[spectatorId];
        
        // The host removes the spectator mark first and then tells the other peers to do the same.
        RpcPromoteSpectator(spectatorId);
        EmitSignal(SignalName.SpectatorBecamePlayer, spectatorId, playerName);
        GD.Print($"Promoted spectator {playerName} to active player");
    }
    
    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false)]
    private void RpcPromoteSpectator(int spectatorId)
    {
        // Ids that are not marked as spectators are ignored, so a repeated call does nothing.
        if (_spectators.Contains(spectatorId))
        {
            _spectators.Remove(spectatorId);
            var playerName = _connectedPlayers[spectatorId];
            EmitSignal(SignalName.SpectatorBecamePlayer, spectatorId, playerName);
        }
    }
    
    [Rpc(MultiplayerApi.RpcMode.AnyPeer)]
    private void RpcValidatePassword(int playerId, string playerName, string password)
    {
        // Only the host validates; on any other peer the call returns at once.
        if (!IsHost)
            return;
        
        // A remote request always refers to the peer that sent it
        var senderId = Multiplayer.GetRemoteSenderId();
        // GetRemoteSenderId is 0 outside a remote call, and in that case the id passed in is kept.
        if (senderId != 0)
            playerId = senderId;
        
        // Check password if lobby is password-protected
        if (IsPasswordProtected && password != LobbyPassword)
        {
            GD.Print($"Password rejected for player {playerName}");
            // Send rejection back to player
            RpcIdPasswordRejected(playerId);
            return;
        }
        
        // Password correct or no password - accept player
        RpcIdSendPlayerInfo(playerId, playerId, playerName);
        RpcIdPasswordAccepted(playerId);
    }
    
    [Rpc(MultiplayerApi.RpcMode.Authority)]
    private void RpcIdPasswordAccepted(int targetId)
    {
        // Only the peer whose own id matches the target emits LobbyJoined; other peers ignore the
        // call.
        if (Multiplayer.GetUniqueId() == targetId)
        {
            EmitSignal(SignalName.LobbyJoined, CurrentLobbyCode);
        }
    }
    
    [Rpc(MultiplayerApi.RpcMode.Authority)]
    private void RpcIdPasswordRejected(int targetId)
    {
        if (Multiplayer.GetUniqueId() == targetId)
        {
            // The rejected peer goes back to Offline so it can try JoinLobby again.
            CurrentState = MultiplayerState.Offline;
            EmitSignal(SignalName.PasswordRejected);
        }
    }
    
    /// <summary>
    /// Signals connection status changes.
    /// When disconnected (no internet), leaves any active lobby/game.
    /// </summary>
    public void SetConnectionStatus(bool isOnline)
    {
        GD.Print($"MultiplayerManager: Connection status changed to {(isOnline ? "ONLINE" : "OFFLINE")}");
        
        if (!isOnline)
        {
            // No internet - disconnect from any multiplayer session
            if (CurrentState != MultiplayerState.Offline)
            {
                GD.Print("MultiplayerManager: Disconnecting due to lost internet connection");
                LeaveLobby();
                // LeaveLobby has just set Offline, so this overrides it with Disconnected, which
                // lets the online branch later recognise a session that was lost this way.
                CurrentState = MultiplayerState.Disconnected;
                EmitSignal(SignalName.ConnectionLost);
            }
        }
        else
        {
            // Back online - return to offline state (not auto-reconnect for safety)
            if (CurrentState == MultiplayerState.Disconnected)
            {
                GD.Print("MultiplayerManager: Internet connection restored");
                CurrentState = MultiplayerState.Offline;
            }
        }
    }
    

}
