/*
 * Runs tournament listing, registration, bracket building and match lobbies for the local player,
 * on top of a SteamManager node found at a fixed scene path. Nothing starts until Steam reports
 * ready; then one timer rebuilds the listing every 30 seconds and another looks for due matches
 * every 10 seconds. Tournaments sit in two dictionaries keyed by id: _availableTournaments is
 * rebuilt on each refresh, while _activeTournaments holds tournaments created here and is the only
 * place match lookups search. Starting a tournament seeds players by skill, builds the whole
 * bracket and sets the current tournament id that scheduling reads. Reported results then move
 * winners into later matches until every playable match is done, and match lobbies are tied back
 * to their match through a node meta entry read in the lobby-created callback.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class SteamTournamentManager : Node
{
    private SteamManager _steamManager;
    /// <summary>
    /// Tournaments created by this node, keyed by id. FindMatchById, GetMyMatches,
    /// CurrentTournament and the lobby-created handler search only this dictionary.
    /// </summary>
    private Dictionary<string, SteamTournamentData> _activeTournaments = new();
    /// <summary>
    /// The listing shown to the player. GenerateMockTournaments clears and refills it on every
    /// refresh, so a tournament created here drops out of it after the next refresh and is then
    /// reachable only through _activeTournaments.
    /// </summary>
    private Dictionary<string, SteamTournamentData> _availableTournaments = new();
    /// <summary>
    /// Empty means no tournament in progress. StartTournament sets it and CompleteTournament clears
    /// it; ProcessScheduledMatches does nothing while it is empty.
    /// </summary>
    private string _currentTournamentId = "";
    private TournamentData _localTournamentSystem;
    private Timer _tournamentUpdateTimer;
    private Timer _matchSchedulingTimer;
    
    // Tournament configuration
    private bool _autoRegisterForDailies = true;
    private bool _allowRankedTournaments = true;
    private int _preferredTournamentSize = 8;
    
    // Signals
    [Signal] public delegate void TournamentCreatedEventHandler(string tournamentId);
    [Signal] public delegate void TournamentUpdatedEventHandler(string tournamentId);
    [Signal] public delegate void TournamentStartedEventHandler(string tournamentId);
    [Signal] public delegate void TournamentCompletedEventHandler(string tournamentId);
    [Signal] public delegate void PlayerRegisteredEventHandler(string tournamentId, string playerId);
    [Signal] public delegate void MatchStartedEventHandler(string matchId);
    [Signal] public delegate void MatchCompletedEventHandler(string matchId);
    [Signal] public delegate void BracketUpdatedEventHandler(string tournamentId);
    
    public bool IsInTournament => !string.IsNullOrEmpty(_currentTournamentId);
    /// <summary>
    /// Looks only in _activeTournaments, so a current id that is not stored there yields null.
    /// </summary>
    public SteamTournamentData CurrentTournament => IsInTournament ? _activeTournaments.GetValueOrDefault(_currentTournamentId) : null;
    
    public override void _Ready()
    {
        _steamManager = GetNodeOrNull<SteamManager>("/root/Main/SteamManager");
        _localTournamentSystem = new TournamentData();
        
        if (_steamManager == null)
        {
            GD.PrintErr("SteamTournamentManager: SteamManager not found!");
            // Without SteamManager no timers are created and no signals are connected, so the node
            // stays idle.
            return;
        }
        
        InitializeTimers();
        ConnectSignals();
        
        // If Steam finished initializing before this node was ready, the SteamInitialized signal
        // has already fired, so readiness is triggered here instead. The deferred call runs
        // OnSteamReady at the end of the current frame.
        if (_steamManager.IsInitialized)
        {
            CallDeferred(nameof(OnSteamReady));
        }
    }
    
    private void InitializeTimers()
    {
        // Tournament refresh timer
        _tournamentUpdateTimer = new Timer();
        _tournamentUpdateTimer.WaitTime = 30.0; // Refresh every 30 seconds
        _tournamentUpdateTimer.Timeout += RefreshTournamentList;
        _tournamentUpdateTimer.Autostart = false;
        // A Timer only ticks inside the scene tree, hence AddChild. Autostart is off for both
        // timers because OnSteamReady starts them once Steam is online.
        AddChild(_tournamentUpdateTimer);
        
        // Match scheduling timer
        _matchSchedulingTimer = new Timer();
        _matchSchedulingTimer.WaitTime = 10.0; // Check for matches every 10 seconds
        _matchSchedulingTimer.Timeout += ProcessScheduledMatches;
        _matchSchedulingTimer.Autostart = false;
        AddChild(_matchSchedulingTimer);
    }
    
    private void ConnectSignals()
    {
        if (_steamManager != null)
        {
            _steamManager.SteamInitialized += OnSteamInitialized;
            _steamManager.LobbyCreated += OnLobbyCreated;
            _steamManager.LobbyJoined += OnLobbyJoined;
            _steamManager.PlayerJoinedLobby += OnPlayerJoinedLobby;
            _steamManager.PlayerLeftLobby += OnPlayerLeftLobby;
        }
    }
    
    private void OnSteamInitialized(bool success)
    {
        // Only a successful initialization that also leaves Steam online starts the services.
        if (success && _steamManager.IsOnline)
        {
            CallDeferred(nameof(OnSteamReady));
        }
    }
    
    private void OnSteamReady()
    {
        // Both entry paths (already initialized in _Ready, or the SteamInitialized signal) end
        // here, so the online check covers both.
        if (!_steamManager.IsOnline) return;
        
        GD.Print("Steam Tournament Manager ready - starting services...");
        
        // Start tournament discovery
        _tournamentUpdateTimer.Start();
        _matchSchedulingTimer.Start();
        
        // Initial tournament refresh
        RefreshTournamentList();
        
        // Auto-register for daily tournaments if enabled
        if (_autoRegisterForDailies)
        {
            // Deferred to the end of the frame; by then the refresh just above has filled the
            // listing that CheckDailyTournaments filters.
            CallDeferred(nameof(CheckDailyTournaments));
        }
    }
    
    public void RefreshTournamentList()
    {
        if (!_steamManager.IsOnline) return;
        
        // Replaces every listed entry with newly built objects instead of merging, so player lists
        // on previously listed tournaments are not carried over.
        GenerateMockTournaments(); // Populate with mock data
        
        GD.Print($"Refreshed tournament list - {_availableTournaments.Count} tournaments available");
    }
    
    /// <summary>
    /// Only tournaments with Open status, earliest start first.
    /// </summary>
    public List<SteamTournamentData> GetAvailableTournaments()
    {
        return _availableTournaments.Values
            .Where(t => t.Status == TournamentRegistrationStatus.Open)
            .OrderBy(t => t.StartTime)
            .ToList();
    }
    
    public List<SteamTournamentData> GetTournamentsByType(SteamTournamentType type)
    {
        return _availableTournaments.Values
            .Where(t => t.Type == type && t.Status == TournamentRegistrationStatus.Open)
            .OrderBy(t => t.StartTime)
            .ToList();
    }
    
    /// <summary>
    /// The listing takes precedence, with the active set as fallback. A tournament created here is
    /// the same instance in both, so either hit returns the same object.
    /// </summary>
    public SteamTournamentData GetTournamentById(string tournamentId)
    {
        return _availableTournaments.GetValueOrDefault(tournamentId) ??
               _activeTournaments.GetValueOrDefault(tournamentId);
    }
    
    public string CreateTournament(string name, string description, SteamTournamentType type, 
        int maxPlayers, TournamentFormat format, GameMode gameMode, DateTime startTime, string prizeDescription = "")
    {
        if (!_steamManager.IsOnline) return "";
        
        // The id is the first 12 of the 32 hex digits of a hyphen-free GUID. Registration closes
        // 10 minutes before start, and every type except Casual is flagged for achievements.
        var tournament = new SteamTournamentData
        {
            TournamentId = Guid.NewGuid().ToString("N")[..12],
            Name = name,
            Description = description,
            Type = type,
            MaxPlayers = maxPlayers,
            Format = format,
            GameMode = gameMode,
            StartTime = startTime,
            RegistrationDeadline = startTime.AddMinutes(-10),
            OrganizerSteamId = _steamManager.SteamId,
            OrganizerName = _steamManager.PlayerName,
            PrizeDescription = prizeDescription,
            RankingPoints = CalculateRankingPoints(type, maxPlayers),
            HasSteamAchievements = type != SteamTournamentType.Casual
        };
        
        // The same instance goes into both dictionaries, so registrations and status changes show
        // up through either lookup.
        _activeTournaments[tournament.TournamentId] = tournament;
        _availableTournaments[tournament.TournamentId] = tournament;
        
        EmitSignal(SignalName.TournamentCreated, tournament.TournamentId);
        GD.Print($"Created tournament: {name} (ID: {tournament.TournamentId})");
        
        return tournament.TournamentId;
    }
    
    public bool RegisterForTournament(string tournamentId)
    {
        var tournament = GetTournamentById(tournamentId);
        if (tournament == null || !tournament.IsRegistrationOpen)
        {
            GD.PrintErr($"Cannot register for tournament {tournamentId} - not available or registration closed");
            return false;
        }
        
        // Check if already registered
        if (tournament.RegisteredPlayers.Any(p => p.SteamId == _steamManager.SteamId))
        {
            GD.Print($"Already registered for tournament {tournamentId}");
            // A repeat call returns success without adding a second entry or emitting
            // PlayerRegistered again.
            return true;
        }
        
        // Add to tournament
        var player = new SteamTournamentPlayer
        {
            SteamId = _steamManager.SteamId,
            PlayerName = _steamManager.PlayerName,
            Status = TournamentPlayerStatus.Registered,
            SkillRating = GetPlayerSkillRating(),
            RegistrationTime = DateTime.Now
        };
        
        // After adding, CheckTournamentReadiness may start the tournament at once. That happens
        // when the local player organizes it, it now has at least 4 players and its start time is
        // within 5 minutes.
        tournament.RegisteredPlayers.Add(player);
        EmitSignal(SignalName.PlayerRegistered, tournamentId, player.SteamId.ToString());
        
        GD.Print($"Registered for tournament: {tournament.Name}");
        
        // Check if tournament is ready to start
        CheckTournamentReadiness(tournament);
        
        return true;
    }
    
    public bool UnregisterFromTournament(string tournamentId)
    {
        var tournament = GetTournamentById(tournamentId);
        // Leaving is allowed only while status is Open. Returns false when the tournament is
        // unknown or the local player is not in its list.
        if (tournament == null || tournament.Status != TournamentRegistrationStatus.Open)
            return false;
        
        var player = tournament.RegisteredPlayers.FirstOrDefault(p => p.SteamId == _steamManager.SteamId);
        if (player != null)
        {
            tournament.RegisteredPlayers.Remove(player);
            GD.Print($"Unregistered from tournament: {tournament.Name}");
            return true;
        }
        
        return false;
    }
    
    public void StartTournament(string tournamentId)
    {
        var tournament = GetTournamentById(tournamentId);
        // Only the organizer may start a tournament; the current status is not checked here.
        if (tournament == null || tournament.OrganizerSteamId != _steamManager.SteamId)
        {
            GD.PrintErr("Cannot start tournament - not found or not organizer");
            return;
        }
        
        if (tournament.RegisteredPlayers.Count < 2)
        {
            GD.PrintErr("Cannot start tournament - not enough players");
            return;
        }
        
        // Status and current id are set before the bracket is built. A tournament started later
        // replaces this one as the one ProcessScheduledMatches watches.
        tournament.Status = TournamentRegistrationStatus.InProgress;
        _currentTournamentId = tournamentId;
        
        // Generate tournament bracket
        GenerateTournamentBracket(tournament);
        
        // Schedule first round matches
        ScheduleFirstRound(tournament);
        
        EmitSignal(SignalName.TournamentStarted, tournament.TournamentId);
        EmitSignal(SignalName.BracketUpdated, tournamentId);
        
        GD.Print($"Started tournament: {tournament.Name} with {tournament.RegisteredPlayers.Count} players");
    }
    
    /// <summary>
    /// Records a result, marks winner and loser, then hands off to AdvanceTournamentBracket, which
    /// fills the next round and may complete the tournament. The caller must be the organizer or
    /// one of the two players.
    /// </summary>
    public void ReportMatchResult(string matchId, ulong winnerSteamId, int player1Score, int player2Score)
    {
        // Matches are found only in _activeTournaments, so an unknown match id returns silently.
        var match = FindMatchById(matchId);
        if (match == null) return;
        
        var tournament = GetTournamentById(match.TournamentId);
        if (tournament == null) return;
        
        // Validate reporter is participant or organizer
        if (tournament.OrganizerSteamId != _steamManager.SteamId && 
            match.Player1SteamId != _steamManager.SteamId && 
            match.Player2SteamId != _steamManager.SteamId)
        {
            GD.PrintErr("Cannot report match result - not a participant");
            return;
        }
        
        match.WinnerSteamId = winnerSteamId;
        match.Player1Score = player1Score;
        match.Player2Score = player2Score;
        match.CompletedAt = DateTime.Now;
        
        // Update player statuses
        var winner = tournament.RegisteredPlayers.FirstOrDefault(p => p.SteamId == winnerSteamId);
        // The loser is whichever seat the winner is not in. Example: Player1SteamId 10,
        // Player2SteamId 20, winner 10 gives loser 20; any winner id other than 10 picks Player1,
        // 10, as the loser.
        var loser = tournament.RegisteredPlayers.FirstOrDefault(p => 
            p.SteamId == (winnerSteamId == match.Player1SteamId ? match.Player2SteamId : match.Player1SteamId));
        
        // Statuses change only when both ids are found among the registered players; the match
        // itself is updated either way.
        if (winner != null && loser != null)
        {
            winner.Status = TournamentPlayerStatus.Winner;
            loser.Status = TournamentPlayerStatus.Eliminated;
        }
        
        EmitSignal(SignalName.MatchCompleted, match.MatchId);
        
        // Advance bracket
        AdvanceTournamentBracket(tournament, match);
        
        GD.Print($"Match result reported: {match.Player1Name} {player1Score}-{player2Score} {match.Player2Name}");
    }
    
    private void GenerateTournamentBracket(SteamTournamentData tournament)
    {
        // ToList makes a new list, so the byes that GenerateSingleEliminationMatches appends never
        // reach RegisteredPlayers. Seed 1 goes to the highest SkillRating; equal ratings keep
        // registration order because OrderByDescending is stable.
        var players = tournament.RegisteredPlayers.OrderByDescending(p => p.SkillRating).ToList();
        
        // Set initial seeds
        for (int i = 0; i < players.Count; i++)
        {
            players[i].Seed = i + 1;
        }
        
        // Generate matches based on tournament type
        switch (tournament.BracketType)
        {
            // A BracketType outside these three cases leaves Matches as it was.
            case TournamentType.SingleElimination:
                GenerateSingleEliminationMatches(tournament, players);
                break;
            case TournamentType.DoubleElimination:
                GenerateDoubleEliminationMatches(tournament, players);
                break;
            case TournamentType.RoundRobin:
                GenerateRoundRobinMatches(tournament, players);
                break;
        }
    }
    
    /// <summary>
    /// Builds every round up front. Example with 5 players: they are padded to 8 with 3 nulls, and
    /// round 1 pairs seeds (1,2) and (3,4) as M1 and M2, gives seed 5 a bye (5,null) and skips
    /// (null,null). Round 2 holds [seat, seat, 5], so the two seats become M3 and seed 5 gets a bye
    /// again. Round 3 pairs [seat, 5] as M4.
    /// </summary>
    private void GenerateSingleEliminationMatches(SteamTournamentData tournament, List<SteamTournamentPlayer> players)
    {
        tournament.Matches.Clear();
        
        // Handle byes for non-power-of-2 player counts
        int nextPowerOfTwo = GetNextPowerOfTwo(players.Count);
        // Byes are appended after the lowest seeds, so the bottom of the seed order meets them.
        while (players.Count < nextPowerOfTwo)
        {
            players.Add(null); // Bye
        }
        
        int roundNumber = 1;
        int matchNumber = 1;
        
        // First round - match all players
        var currentPlayers = new List<SteamTournamentPlayer>(players);
        
        while (currentPlayers.Count > 1)
        {
            var nextRoundPlayers = new List<SteamTournamentPlayer>();
            
            // Players are paired in list order. With an odd count the last one gets a null partner
            // and passes through as a bye.
            for (int i = 0; i < currentPlayers.Count; i += 2)
            {
                var player1 = currentPlayers[i];
                var player2 = i + 1 < currentPlayers.Count ? currentPlayers[i + 1] : null;
                
                // Handle bye situations
                if (player1 != null && player2 != null)
                {
                    var match = new SteamTournamentMatch
                    {
                        MatchId = $"{tournament.TournamentId}_R{roundNumber}_M{matchNumber}",
                        TournamentId = tournament.TournamentId,
                        Round = roundNumber,
                        MatchNumber = matchNumber,
                        Player1SteamId = player1.SteamId,
                        Player2SteamId = player2.SteamId,
                        Player1Name = player1.PlayerName,
                        Player2Name = player2.PlayerName,
                        ScheduledTime = tournament.StartTime.AddMinutes((roundNumber - 1) * 30)
                    };
                    
                    tournament.Matches.Add(match);
                    // The bracket is built in full up front, so later-round matches get an empty
                    // seat for each winner at generation time. Match ids and
                    // scheduled times for every round come from this pass.
                    nextRoundPlayers.Add(new SteamTournamentPlayer()); // Empty seat filled on advancement
                    // The match number keeps counting across rounds, so ids stay unique within a
                    // tournament, for example R1_M1, R1_M2, R2_M3. Each round is scheduled 30
                    // minutes after the previous one.
                    matchNumber++;
                }
                else if (player1 != null)
                {
                    // Bye - player advances automatically
                    nextRoundPlayers.Add(player1);
                }
            }
            
            // The loop ends when one entry remains. With 8 slots that is 3 rounds; with 1 or 0
            // players no match is made.
            currentPlayers = nextRoundPlayers;
            roundNumber++;
        }
    }
    
    /// <summary>
    /// Produces exactly the single elimination bracket; no losers bracket is built.
    /// </summary>
    private void GenerateDoubleEliminationMatches(SteamTournamentData tournament, List<SteamTournamentPlayer> players)
    {
        // Simplified double elimination - uses the winners bracket only
        GenerateSingleEliminationMatches(tournament, players);
    }
    
    /// <summary>
    /// Makes n*(n-1)/2 matches, all in round 1, each 20 minutes after the previous one. Example: 4
    /// players give 6 matches, the last at start plus 100 minutes.
    /// </summary>
    private void GenerateRoundRobinMatches(SteamTournamentData tournament, List<SteamTournamentPlayer> players)
    {
        tournament.Matches.Clear();
        int matchNumber = 1;
        
        // Every player plays every other player
        for (int i = 0; i < players.Count; i++)
        {
            for (int j = i + 1; j < players.Count; j++)
            {
                var match = new SteamTournamentMatch
                {
                    MatchId = $"{tournament.TournamentId}_RR_M{matchNumber}",
                    TournamentId = tournament.TournamentId,
                    Round = 1, // All in one round for round robin
                    MatchNumber = matchNumber,
                    Player1SteamId = players[i].SteamId,
                    Player2SteamId = players[j].SteamId,
                    Player1Name = players[i].PlayerName,
                    Player2Name = players[j].PlayerName,
                    ScheduledTime = tournament.StartTime.AddMinutes((matchNumber - 1) * 20)
                };
                
                tournament.Matches.Add(match);
                matchNumber++;
            }
        }
    }
    
    /// <summary>
    /// Round robin needs no advancement, only a completion check. For elimination brackets the
    /// winner takes the first open seat (SteamId 0) of the first match one round later, Player1
    /// before Player2.
    /// </summary>
    private void AdvanceTournamentBracket(SteamTournamentData tournament, SteamTournamentMatch completedMatch)
    {
        if (tournament.BracketType == TournamentType.RoundRobin)
        {
            // For round robin, check if all matches are complete
            CheckRoundRobinCompletion(tournament);
            return;
        }
        
        // Find next match for winner in single elimination
        var nextMatch = tournament.Matches.FirstOrDefault(m => 
            m.Round == completedMatch.Round + 1 && (m.Player1SteamId == 0 || m.Player2SteamId == 0));
        
        // When no later match has an open seat (the final, or a round already filled), nothing is
        // placed but the bracket signal and completion check still run.
        if (nextMatch != null)
        {
            if (nextMatch.Player1SteamId == 0)
            {
                nextMatch.Player1SteamId = completedMatch.WinnerSteamId;
                nextMatch.Player1Name = completedMatch.WinnerSteamId == completedMatch.Player1SteamId ? 
                    completedMatch.Player1Name : completedMatch.Player2Name;
            }
            else if (nextMatch.Player2SteamId == 0)
            {
                nextMatch.Player2SteamId = completedMatch.WinnerSteamId;
                nextMatch.Player2Name = completedMatch.WinnerSteamId == completedMatch.Player1SteamId ? 
                    completedMatch.Player1Name : completedMatch.Player2Name;
            }
        }
        
        EmitSignal(SignalName.BracketUpdated, tournament.TournamentId);
        
        // Check if tournament is complete
        CheckTournamentCompletion(tournament);
    }
    
    private void CheckTournamentCompletion(SteamTournamentData tournament)
    {
        if (tournament.BracketType == TournamentType.RoundRobin)
        {
            CheckRoundRobinCompletion(tournament);
            return;
        }
        
        // finalMatch is computed but does not affect the outcome below.
        var finalMatch = tournament.Matches.Where(m => m.IsCompleted).OrderByDescending(m => m.Round).FirstOrDefault();
        
        // Check if all scheduled matches are complete
        var allScheduledMatches = tournament.Matches.Where(m => m.Player1SteamId != 0 && m.Player2SteamId != 0);
        var completedMatches = allScheduledMatches.Where(m => m.IsCompleted);
        
        if (allScheduledMatches.Count() == completedMatches.Count())
        {
            CompleteTournament(tournament);
        }
    }
    
    /// <summary>
    /// All returns true on an empty list, so a round robin with no matches completes on the first
    /// check.
    /// </summary>
    private void CheckRoundRobinCompletion(SteamTournamentData tournament)
    {
        // Check if all round robin matches are complete
        if (tournament.Matches.All(m => m.IsCompleted))
        {
            CompleteTournament(tournament);
        }
    }
    
    /// <summary>
    /// Status and completion time are set first, then rankings and rewards run, then the signal
    /// fires. The current id is cleared only if it points at this tournament.
    /// </summary>
    private void CompleteTournament(SteamTournamentData tournament)
    {
        tournament.Status = TournamentRegistrationStatus.Completed;
        tournament.CompletedAt = DateTime.Now;
        
        // Calculate final rankings
        CalculateFinalRankings(tournament);
        
        // Award tournament rewards
        AwardTournamentRewards(tournament);
        
        EmitSignal(SignalName.TournamentCompleted, tournament.TournamentId);
        
        if (_currentTournamentId == tournament.TournamentId)
        {
            _currentTournamentId = "";
        }
        
        GD.Print($"Tournament completed: {tournament.Name}");
    }
    
    /// <summary>
    /// Only round-1 matches scheduled within the next 5 minutes get a lobby now; later ones are
    /// left to ProcessScheduledMatches.
    /// </summary>
    private void ScheduleFirstRound(SteamTournamentData tournament)
    {
        var firstRoundMatches = tournament.Matches.Where(m => m.Round == 1).ToList();
        
        // Create lobbies for matches starting soon
        foreach (var match in firstRoundMatches)
        {
            if (match.ScheduledTime <= DateTime.Now.AddMinutes(5))
            {
                CreateMatchLobby(match);
            }
        }
    }
    
    private void ProcessScheduledMatches()
    {
        if (string.IsNullOrEmpty(_currentTournamentId)) return;
        
        var tournament = CurrentTournament;
        if (tournament == null) return;
        
        // A match is due once it is unfinished, has no lobby id yet, is scheduled within 2 minutes
        // and has both seats filled. LobbyId is set only in OnLobbyCreated, so a match stays due
        // until that callback arrives.
        var matchesToStart = tournament.Matches.Where(m => 
            !m.IsCompleted && 
            string.IsNullOrEmpty(m.LobbyId) &&
            m.ScheduledTime <= DateTime.Now.AddMinutes(2) &&
            m.Player1SteamId != 0 && m.Player2SteamId != 0).ToList();
        
        foreach (var match in matchesToStart)
        {
            CreateMatchLobby(match);
        }
    }
    
    /// <summary>
    /// Requests a 2-seat private lobby for a match the local player is in and records the match id
    /// for OnLobbyCreated.
    /// </summary>
    private void CreateMatchLobby(SteamTournamentMatch match)
    {
        // Matches between other players are skipped. The pending match id is a single meta slot,
        // so a second request before the lobby callback overwrites the first id.
        if (match.Player1SteamId != _steamManager.SteamId && 
            match.Player2SteamId != _steamManager.SteamId)
            return; // Not our match
        
        // Create lobby for the match
        _steamManager.CreateLobby(SteamLobbyType.Private, 2);
        
        // Store match info for when lobby is created
        SetMeta("pending_match", match.MatchId);
        
        GD.Print($"Creating lobby for match: {match.Player1Name} vs {match.Player2Name}");
    }
    
    // Signal handlers
    private void OnLobbyCreated(ulong lobbyId)
    {
        // Check if this is a tournament match lobby
        if (HasMeta("pending_match"))
        {
            // The meta is the only link from the new lobby back to its match. Lobbies created
            // while no meta is set are ignored here.
            string matchId = GetMeta("pending_match").AsString();
            var match = _activeTournaments.Values
                .SelectMany(t => t.Matches)
                .FirstOrDefault(m => m.MatchId == matchId);
            
            if (match != null)
            {
                match.LobbyId = lobbyId.ToString();
                match.StartedAt = DateTime.Now;
                
                // Set lobby as tournament match
                _steamManager.SetLobbyData("tournament_match", "true");
                _steamManager.SetLobbyData("match_id", match.MatchId);
                _steamManager.SetLobbyData("tournament_id", match.TournamentId);
                
                EmitSignal(SignalName.MatchStarted, match.MatchId);
                // The meta is removed only when the match is found; otherwise it stays for the
                // next lobby created.
                RemoveMeta("pending_match");
                
                GD.Print($"Match lobby created: {match.MatchId}");
            }
        }
    }
    
    private void OnLobbyJoined(ulong lobbyId)
    {
        // Check if we're joining a tournament match
        string matchId = _steamManager.GetLobbyData("match_id");
        // Lobbies without match_id data are ordinary lobbies and are ignored.
        if (!string.IsNullOrEmpty(matchId))
        {
            var match = FindMatchById(matchId);
            if (match != null)
            {
                GD.Print($"Joined tournament match lobby: {match.MatchId}");
            }
        }
    }
    
    private void OnPlayerJoinedLobby(ulong steamId, string playerName)
    {
    }
    
    private void OnPlayerLeftLobby(ulong steamId, string playerName)
    {
    }
    
    // Helper methods
    private void GenerateMockTournaments()
    {
        // Clear current tournaments
        _availableTournaments.Clear();
        
        // Create some mock tournaments for testing
        var mockTournaments = new[]
        {
            new SteamTournamentData
            {
                // Fixed ids, so each refresh overwrites the same three keys instead of adding new
                // ones.
                TournamentId = "daily_001",
                Name = "Daily Championship",
                Description = "Daily ranked tournament for all skill levels",
                Type = SteamTournamentType.Daily,
                Status = TournamentRegistrationStatus.Open,
                MaxPlayers = 16,
                Format = TournamentFormat.BestOf3,
                GameMode = GameMode.DirectFight1,
                StartTime = DateTime.Now.AddMinutes(45),
                RegistrationDeadline = DateTime.Now.AddMinutes(35),
                OrganizerName = "Tournament Bot",
                PrizeDescription = "50 Ranking Points",
                RankingPoints = 50,
                HasSteamAchievements = true
            },
            new SteamTournamentData
            {
                TournamentId = "casual_001", 
                Name = "Friday Night DuoFall",
                Description = "Casual tournament for fun",
                Type = SteamTournamentType.Casual,
                Status = TournamentRegistrationStatus.Open,
                MaxPlayers = 8,
                Format = TournamentFormat.BestOf1,
                GameMode = GameMode.Sprint,
                StartTime = DateTime.Now.AddHours(2),
                RegistrationDeadline = DateTime.Now.AddMinutes(90),
                OrganizerName = "Community Host",
                PrizeDescription = "Bragging Rights"
            },
            new SteamTournamentData
            {
                TournamentId = "championship_001",
                Name = "Weekly Championship",
                Description = "High-stakes ranked tournament",
                Type = SteamTournamentType.Championship,
                Status = TournamentRegistrationStatus.Open,
                MaxPlayers = 32,
                Format = TournamentFormat.BestOf5,
                GameMode = GameMode.DirectFight2,
                StartTime = DateTime.Now.AddDays(2),
                RegistrationDeadline = DateTime.Now.AddDays(1),
                OrganizerName = "Tournament System",
                PrizeDescription = "200 Ranking Points + Steam Achievement",
                RankingPoints = 200,
                HasSteamAchievements = true
            }
        };
        
        foreach (var tournament in mockTournaments)
        {
            // Add some mock registered players for testing
            var playerCount = GD.Randi() % 6 + 2; // 2-7 players
            // GD.Randi() % 6 + 2 gives 2 to 7 players. Names take a zero-padded 4-digit number,
            // and skill runs from 500 to 1499.
            for (int i = 0; i < playerCount; i++)
            {
                tournament.RegisteredPlayers.Add(new SteamTournamentPlayer
                {
                    SteamId = 76561198000000000ul + (GD.Randi() % 1000000ul),
                    PlayerName = $"Player_{GD.Randi() % 9999:D4}",
                    SkillRating = (int)(GD.Randi() % 1000) + 500
                });
            }
            
            // Stored by id, replacing any entry with the same key from an earlier refresh.
            _availableTournaments[tournament.TournamentId] = tournament;
        }
    }
    
    private void CheckDailyTournaments()
    {
        // Auto-register for daily tournaments if player isn't already registered
        var dailyTournaments = GetTournamentsByType(SteamTournamentType.Daily)
            .Where(t => t.IsRegistrationOpen && t.RegisteredPlayers.Count < t.MaxPlayers / 2)
            .ToList();
        
        // Only Open daily tournaments with registration open and fewer than half their seats taken
        // qualify. Example: MaxPlayers 16 needs at most 7 registered.
        foreach (var tournament in dailyTournaments)
        {
            if (!tournament.RegisteredPlayers.Any(p => p.SteamId == _steamManager.SteamId))
            {
                RegisterForTournament(tournament.TournamentId);
                GD.Print($"Auto-registered for daily tournament: {tournament.Name}");
                // Registering for the first qualifying tournament ends the loop, so at most one
                // daily auto-registration happens per call.
                break; // Only register for one daily tournament automatically
            }
        }
    }
    
    /// <summary>
    /// Called after each registration. The start happens only for the organizer, with 4 or more
    /// players, while Open and from 5 minutes before the start time onward.
    /// </summary>
    private void CheckTournamentReadiness(SteamTournamentData tournament)
    {
        // If we're the organizer and tournament has enough players, consider auto-starting
        if (tournament.RegisteredPlayers.Count >= 4 && 
            tournament.Status == TournamentRegistrationStatus.Open &&
            tournament.OrganizerSteamId == _steamManager.SteamId)
        {
            // Auto-start tournament if it's time
            if (DateTime.Now >= tournament.StartTime.AddMinutes(-5))
            {
                StartTournament(tournament.TournamentId);
            }
        }
    }
    
    /// <summary>
    /// Searches active tournaments in dictionary order and returns the first match with this id, or
    /// null.
    /// </summary>
    private SteamTournamentMatch FindMatchById(string matchId)
    {
        foreach (var tournament in _activeTournaments.Values)
        {
            var match = tournament.Matches.FirstOrDefault(m => m.MatchId == matchId);
            if (match != null) return match;
        }
        return null;
    }
    
    private int CalculateRankingPoints(SteamTournamentType type, int maxPlayers)
    {
        // Points scale with size up to a cap per type. Example: Daily with 16 players gives
        // min(50, 32) = 32, and Championship with 32 players gives min(200, 320) = 200.
        return type switch
        {
            SteamTournamentType.Casual => 0,
            SteamTournamentType.Daily => Math.Min(50, maxPlayers * 2),
            SteamTournamentType.Ranked => Math.Min(100, maxPlayers * 5),
            SteamTournamentType.Championship => Math.Min(200, maxPlayers * 10),
            SteamTournamentType.Weekly => Math.Min(150, maxPlayers * 8),
            SteamTournamentType.Community => Math.Min(75, maxPlayers * 3),
            _ => 0
        };
    }
    
    private int GetPlayerSkillRating()
    {
        // Yields 1000 to 1499.
        return 1000 + (int)(GD.Randi() % 500); // Mock rating
    }
    
    /// <summary>
    /// Smallest power of two at or above n. Example: 5 gives 8, 8 gives 8, and 0 or 1 give 1.
    /// </summary>
    private int GetNextPowerOfTwo(int n)
    {
        int power = 1;
        while (power < n) power *= 2;
        return power;
    }
    
    private void CalculateFinalRankings(SteamTournamentData tournament)
    {
    }
    
    private void AwardTournamentRewards(SteamTournamentData tournament)
    {
    }
    
    public List<SteamTournamentData> GetMyTournaments()
    {
        // Searches only the listing, so a created tournament drops out of this result once a
        // refresh rebuilds the listing.
        return _availableTournaments.Values
            .Where(t => t.RegisteredPlayers.Any(p => p.SteamId == _steamManager.SteamId))
            .ToList();
    }
    
    public bool IsRegisteredForTournament(string tournamentId)
    {
        var tournament = GetTournamentById(tournamentId);
        // The null-conditional yields null for an unknown id, and comparing with true turns that
        // into false.
        return tournament?.RegisteredPlayers.Any(p => p.SteamId == _steamManager.SteamId) == true;
    }
    
    public List<SteamTournamentMatch> GetMyMatches()
    {
        var matches = new List<SteamTournamentMatch>();
        
        foreach (var tournament in _activeTournaments.Values)
        {
            matches.AddRange(tournament.Matches.Where(m => 
                m.Player1SteamId == _steamManager.SteamId || m.Player2SteamId == _steamManager.SteamId));
        }
        
        // Collects the local player's matches from all active tournaments, earliest scheduled
        // first.
        return matches.OrderBy(m => m.ScheduledTime).ToList();
    }
}
