/*
 * Keeps the signed-in player profile for the game: it logs in as guest or through the backend,
 * restores the last session at start-up, and keeps a local JSON copy in user storage. _Ready
 * connects to the backend's login, profile and error events and then restores a session, so the
 * player always ends up either restored or logged in as guest. Email login only starts a backend
 * request; the profile is built later in OnBackendUserLoggedIn and filled in by
 * OnBackendProfileUpdated. Every change to the profile, stats or achievements writes the save file
 * and emits ProfileUpdated. Guests get a separate save file and are never sent to the backend.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

public partial class ProfileManager : Node
{
    // Signals
    [Signal]
    public delegate void UserLoggedInEventHandler(string userId, string displayName);
    
    [Signal]
    public delegate void UserLoggedOutEventHandler();
    
    [Signal]
    public delegate void LoginErrorEventHandler(string error);
    
    [Signal]
    public delegate void ProfileUpdatedEventHandler(string userId, string displayName);

    // Managers
    private BackendManager _backendManager;
    /// <summary>
    /// Stays null when no SteamManager node exists, and Steam is then left out of
    /// GetAvailableProviders.
    /// </summary>
    private SteamManager _steamManager;
    
    // Properties
    public bool IsLoggedIn { get; private set; } = false;
    /// <summary>
    /// Null while logged out; the update methods return early unless IsLoggedIn is set and this is
    /// non-null.
    /// </summary>
    public UserProfile CurrentUser { get; private set; }
    /// <summary>
    /// Chooses the save file in SaveProfile, and when it is Guest, backend calls are skipped.
    /// </summary>
    public AuthProvider CurrentProvider { get; private set; } = AuthProvider.None;
    
    // Platform checks
    private bool IsAndroid => OS.HasFeature("android");
    private bool IsIOS => OS.HasFeature("ios");
    private bool IsDesktop => OS.HasFeature("pc") || OS.HasFeature("macos") || OS.HasFeature("linux");
    /// <summary>
    /// Only the "pc" feature tag is checked, so a Steam login also needs a SteamManager node.
    /// </summary>
    private bool IsSteamAvailable => OS.HasFeature("pc"); // Steam only on PC
    
    // Save/Load paths
    private const string PROFILE_SAVE_FILE = "user://user_profile.save";
    /// <summary>
    /// Guest and account profiles use separate files, so logging out of an account never touches
    /// the guest's progress and a later guest login resumes it.
    /// </summary>
    private const string GUEST_PROFILE_FILE = "user://guest_profile.save";
    
    public override void _Ready()
    {
        // The backend node is looked up by absolute path; the later null check lets the manager
        // keep working, offline and guest-only, when it cannot be found.
        _backendManager = GetNode<BackendManager>("/root/Main/BackendManager");
        if (HasNode("/root/Main/SteamManager"))
        {
            _steamManager = GetNode<SteamManager>("/root/Main/SteamManager");
        }
        
        // Connect to BackendManager signals
        if (_backendManager != null)
        {
            // Handlers are connected before TryRestoreSession, so backend events raised during
            // session restore are already routed here.
            _backendManager.UserLoggedIn += OnBackendUserLoggedIn;
            _backendManager.ProfileUpdated += OnBackendProfileUpdated;
            _backendManager.BackendError += OnBackendError;
        }
        
        // Try to restore previous session
        TryRestoreSession();
        
        GD.Print("ProfileManager initialized");
    }
    
    // ============ MULTI-PLATFORM LOGIN ============
    public Task<bool> LoginWithEmail(string email, string password)
    {
        // An empty or null email or password fails at once with LoginError and never reaches the
        // backend.
        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
        {
            EmitSignal(SignalName.LoginError, "Email und Passwort sind erforderlich");
            return Task.FromResult(false);
        }
        
        // Login über BackendManager
        try
        {
            // A true result only means the request was sent; the real outcome arrives later as
            // UserLoggedIn via OnBackendUserLoggedIn or as LoginError via OnBackendError.
            if (_backendManager != null)
            {
                // BackendManager führt den Login asynchron durch
                _backendManager.LoginUser(email, password);
                
                // Wir warten hier nicht auf das Ergebnis, da das asynchron im BackendManager passiert
                // Das Ergebnis wird über Events behandelt (UserLoggedIn oder BackendError)
                return Task.FromResult(true);
            }
            else
            {
                EmitSignal(SignalName.LoginError, "Backend-Verbindung nicht verfügbar");
                return Task.FromResult(false);
            }
        }
        catch (Exception ex)
        {
            GD.PrintErr($"Email login error: {ex.Message}");
            EmitSignal(SignalName.LoginError, "Anmeldung fehlgeschlagen");
            return Task.FromResult(false);
        }
    }
    
    public Task<bool> LoginWithGoogle()
    {
        // Each platform login first checks the OS feature tag, and on any other platform it fails
        // with LoginError and returns false.
        if (!IsAndroid)
        {
            EmitSignal(SignalName.LoginError, "Google-Anmeldung nur auf Android verfügbar");
            return Task.FromResult(false);
        }
        
        try
        {
            EmitSignal(SignalName.LoginError, "Google-Anmeldung noch nicht implementiert");
            
            return Task.FromResult(false);
        }
        catch (Exception ex)
        {
            GD.PrintErr($"Google login error: {ex.Message}");
            EmitSignal(SignalName.LoginError, "Google-Anmeldung fehlgeschlagen");
            return Task.FromResult(false);
        }
    }
    
    public Task<bool> LoginWithApple()
    {
        if (!IsIOS)
        {
            EmitSignal(SignalName.LoginError, "Apple-Anmeldung nur auf iOS verfügbar");
            return Task.FromResult(false);
        }
        
        try
        {
            EmitSignal(SignalName.LoginError, "Apple-Anmeldung noch nicht implementiert");
            
            return Task.FromResult(false);
        }
        catch (Exception ex)
        {
            GD.PrintErr($"Apple login error: {ex.Message}");
            EmitSignal(SignalName.LoginError, "Apple-Anmeldung fehlgeschlagen");
            return Task.FromResult(false);
        }
    }
    
    public Task<bool> LoginWithGameCenter()
    {
        if (!IsIOS)
        {
            EmitSignal(SignalName.LoginError, "Game Center nur auf iOS verfügbar");
            return Task.FromResult(false);
        }
        
        try
        {
            EmitSignal(SignalName.LoginError, "Game Center-Anmeldung noch nicht implementiert");
            
            return Task.FromResult(false);
        }
        catch (Exception ex)
        {
            GD.PrintErr($"Game Center login error: {ex.Message}");
            EmitSignal(SignalName.LoginError, "Game Center-Anmeldung fehlgeschlagen");
            return Task.FromResult(false);
        }
    }
    
    public Task<bool> LoginWithSteam()
    {
        // Needs both the "pc" feature tag and a found SteamManager node.
        if (!IsSteamAvailable || _steamManager == null)
        {
            EmitSignal(SignalName.LoginError, "Steam nicht verfügbar");
            return Task.FromResult(false);
        }
        
        try
        {
            EmitSignal(SignalName.LoginError, "Steam-Anmeldung noch nicht implementiert");
            
            return Task.FromResult(false);
        }
        catch (Exception ex)
        {
            GD.PrintErr($"Steam login error: {ex.Message}");
            EmitSignal(SignalName.LoginError, "Steam-Anmeldung fehlgeschlagen");
            return Task.FromResult(false);
        }
    }
    
    public void LoginAsGuest()
    {
        try
        {
            // Reuses the saved guest file when it can be read, so the same guest id and stats come
            // back; otherwise a fresh guest is created.
            var guestProfile = LoadOrCreateGuestProfile();
            SetCurrentUser(guestProfile, AuthProvider.Guest);
            
            GD.Print("Logged in as guest");
            EmitSignal(SignalName.UserLoggedIn, guestProfile.UserId, guestProfile.DisplayName);
        }
        catch (Exception ex)
        {
            GD.PrintErr($"Guest login error: {ex.Message}");
            EmitSignal(SignalName.LoginError, "Gast-Anmeldung fehlgeschlagen");
        }
    }
    
    // ============ PROFILE MANAGEMENT ============
    public void Logout()
    {
        // Does nothing when no one is logged in, so UserLoggedOut is never raised twice in a row.
        if (IsLoggedIn)
        {
            SaveProfile();
            var previousProvider = CurrentProvider;
            // Deleting the account save file stops TryRestoreSession from signing this account
            // back in on the next start; the guest file is kept.
            if (previousProvider != AuthProvider.Guest && FileAccess.FileExists(PROFILE_SAVE_FILE))
            {
                DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(PROFILE_SAVE_FILE));
            }
            CurrentUser = null;
            CurrentProvider = AuthProvider.None;
            IsLoggedIn = false;
            
            // Logout über BackendManager
            if (_backendManager != null && previousProvider != AuthProvider.Guest)
            {
                // The previous provider is saved above because CurrentProvider is already reset to
                // None by this point.
                _backendManager.LogoutUser();
            }
            
            GD.Print("User logged out");
            EmitSignal(SignalName.UserLoggedOut);
        }
    }
    
    public void UpdateProfile(string displayName, string avatarUrl = null)
    {
        // Changes made while logged out are silently dropped.
        if (!IsLoggedIn || CurrentUser == null) return;
        
        CurrentUser.DisplayName = displayName;
        // A null or empty avatarUrl leaves the local avatar as it is, while the backend payload
        // below carries an empty string in that case.
        if (!string.IsNullOrEmpty(avatarUrl))
            CurrentUser.AvatarUrl = avatarUrl;
        CurrentUser.LastLogin = DateTime.Now;
        
        // Profil an den Backend-Server senden
        if (_backendManager != null && CurrentProvider != AuthProvider.Guest)
        {
            // The backend receives only the name and avatar, using snake_case keys.
            var profileData = new Dictionary<string, object>
            {
                { "display_name", displayName },
                { "avatar_url", avatarUrl ?? "" }
            };
            _backendManager.UpdateUserProfile(profileData);
        }
        
        SaveProfile();
        EmitSignal(SignalName.ProfileUpdated, CurrentUser.UserId, CurrentUser.DisplayName);
    }
    
    public void UpdateGameStats(Dictionary<string, object> newStats)
    {
        // A null newStats throws when iterated, since nothing here catches it.
        if (!IsLoggedIn || CurrentUser == null) return;
        
        foreach (var stat in newStats)
        {
            // Raw values are stored first, overwriting entries with the same key, and the derived
            // totals below are computed from them.
            CurrentUser.GameStats[stat.Key] = stat.Value;
        }
        
        // Update derived stats
        if (newStats.ContainsKey("score"))
        {
            // Example: with score 120, TotalScore goes up by 120 and BestScore becomes 120 if it
            // was lower. A value that Convert cannot turn into an int throws out of this method.
            int score = Convert.ToInt32(newStats["score"]);
            CurrentUser.TotalScore += score;
            if (score > CurrentUser.BestScore)
                CurrentUser.BestScore = score;
        }
        
        if (newStats.ContainsKey("gameTime"))
        {
            CurrentUser.TotalPlayTime += Convert.ToSingle(newStats["gameTime"]);
        }
        
        // The game count goes up on every call, even when neither score nor gameTime is present,
        // so callers should report once per finished game.
        CurrentUser.TotalGamesPlayed++;
        
        // Stats an den Backend-Server senden
        if (_backendManager != null && CurrentProvider != AuthProvider.Guest)
        {
            // Each stat is sent as its own backend call, with the same keys and raw values as the
            // local copy.
            foreach (var stat in newStats)
            {
                _backendManager.UpdateStatistic(stat.Key, stat.Value, false);
            }
        }
        
        SaveProfile();
        EmitSignal(SignalName.ProfileUpdated, CurrentUser.UserId, CurrentUser.DisplayName);
    }
    
    public void UnlockAchievement(string achievementId)
    {
        if (!IsLoggedIn || CurrentUser == null) return;
        
        // Unlocking an achievement twice does nothing: no save, no backend call and no
        // ProfileUpdated.
        if (!CurrentUser.Achievements.Contains(achievementId))
        {
            CurrentUser.Achievements.Add(achievementId);
            
            // Achievement an den Backend-Server senden
            if (_backendManager != null && CurrentProvider != AuthProvider.Guest)
            {
                _backendManager.UnlockAchievement(achievementId);
            }
            
            SaveProfile();
            EmitSignal(SignalName.ProfileUpdated, CurrentUser.UserId, CurrentUser.DisplayName);
        }
    }
    
    // ============ HELPER METHODS ============
    public List<AuthProvider> GetAvailableProviders()
    {
        // Guest and Email are always offered and always come first; on iOS, for example, the list
        // is Guest, Email, Apple, GameCenter.
        var providers = new List<AuthProvider> { AuthProvider.Guest, AuthProvider.Email };
        
        if (IsAndroid)
            providers.Add(AuthProvider.Google);
            
        if (IsIOS)
        {
            providers.Add(AuthProvider.Apple);
            providers.Add(AuthProvider.GameCenter);
        }
            
        if (IsSteamAvailable && _steamManager != null)
            providers.Add(AuthProvider.Steam);
            
        return providers;
    }
    
    public string GetProviderDisplayName(AuthProvider provider)
    {
        // Only Email, Guest and the fallback go through Localization.T; the brand names stay as
        // they are. None falls into the fallback.
        return provider switch
        {
            AuthProvider.Email => Localization.T("E-Mail"),
            AuthProvider.Google => "Google",
            AuthProvider.Apple => "Apple",
            AuthProvider.GameCenter => "Game Center",
            AuthProvider.Steam => "Steam",
            AuthProvider.Guest => Localization.T("Gast"),
            _ => Localization.T("Unbekannt")
        };
    }
    
    // ============ PRIVATE METHODS ============
    private void SetCurrentUser(UserProfile profile, AuthProvider provider)
    {
        // Only sets the state and stamps LastLogin; callers save the profile and emit the signals
        // themselves.
        CurrentUser = profile;
        CurrentProvider = provider;
        IsLoggedIn = true;
        CurrentUser.LastLogin = DateTime.Now;
    }
    
    /// <summary>
    /// A new guest id is "guest_" plus the first 8 hex characters of a GUID in "N" format, for
    /// example "guest_3f2a9c1b". A read or parse failure is logged and also leads to a new guest.
    /// </summary>
    private UserProfile LoadOrCreateGuestProfile()
    {
        // Try to load existing guest profile
        if (FileAccess.FileExists(GUEST_PROFILE_FILE))
        {
            try
            {
                using var file = FileAccess.Open(GUEST_PROFILE_FILE, FileAccess.ModeFlags.Read);
                var jsonString = file.GetAsText();
                var profile = JsonSerializer.Deserialize<UserProfile>(jsonString);
                return profile;
            }
            catch (Exception ex)
            {
                GD.PrintErr($"Failed to load guest profile: {ex.Message}");
            }
        }
        
        // Create new guest profile
        return new UserProfile
        {
            UserId = "guest_" + Guid.NewGuid().ToString("N").Substring(0, 8),
            DisplayName = "Gast-Spieler",
            Provider = AuthProvider.Guest,
            CreatedAt = DateTime.Now,
            LastLogin = DateTime.Now
        };
    }
    
    private void SaveProfile()
    {
        if (CurrentUser == null) return;
        
        try
        {
            // The file is chosen by provider, so a guest never overwrites the account save file.
            string saveFile = CurrentProvider == AuthProvider.Guest ? GUEST_PROFILE_FILE : PROFILE_SAVE_FILE;
            var jsonString = JsonSerializer.Serialize(CurrentUser);
            // Opening for write replaces the old file contents; any exception, including one from
            // a failed open, is only logged, so the in-memory profile and the file can drift
            // apart.
            using var file = FileAccess.Open(saveFile, FileAccess.ModeFlags.Write);
            file.StoreString(jsonString);
            GD.Print($"Profile saved to {saveFile}");
        }
        catch (Exception ex)
        {
            GD.PrintErr($"Failed to save profile: {ex.Message}");
        }
    }
    
    private void TryRestoreSession()
    {
        // After a guest session no account file exists, so start-up goes to LoginAsGuest, which
        // reloads the guest file.
        if (FileAccess.FileExists(PROFILE_SAVE_FILE))
        {
            try
            {
                using var file = FileAccess.Open(PROFILE_SAVE_FILE, FileAccess.ModeFlags.Read);
                var jsonString = file.GetAsText();
                var profile = JsonSerializer.Deserialize<UserProfile>(jsonString);
                
                // The provider comes from the saved JSON. A null result from deserialization
                // throws on this line and falls into the guest fallback.
                SetCurrentUser(profile, profile.Provider);
                GD.Print($"Restored session for DisplayName: '{profile.DisplayName}', UserId: '{profile.UserId}', Provider: {profile.Provider}");
                
                // Versuche, eine Backend-Session für Email-Nutzer wiederherzustellen
                if (profile.Provider == AuthProvider.Email && !string.IsNullOrEmpty(profile.Email))
                {
                    TryRestoreBackendSession(profile);
                }
                
                // Emit the signal to dismiss login overlay
                EmitSignal(SignalName.UserLoggedIn, profile.UserId, profile.DisplayName);
            }
            catch (Exception ex)
            {
                // Any failure to read, parse or apply the saved profile falls back to a guest
                // login, so start-up always ends logged in.
                GD.PrintErr($"Failed to restore session: {ex.Message}");
                LoginAsGuest();
            }
        }
        else
        {
            LoginAsGuest();
        }
    }
    
    /// <summary>
    /// This method is async void and started without being awaited, so UserLoggedIn is emitted by
    /// the caller before the token check finishes, and the local session stays in place whatever
    /// the result.
    /// </summary>
    private async void TryRestoreBackendSession(UserProfile profile)
    {
        var backendManager = GetNodeOrNull<BackendManager>("/root/Main/BackendManager");
        if (backendManager == null) return;
        
        GD.Print($"Attempting to restore backend session for {profile.Email}");
        
        // Da wir den Token nicht im UserProfile speichern, versuchen wir, den Token aus dem BackendManager zu holen
        
        if (!string.IsNullOrEmpty(backendManager.AuthToken))
        {
            GD.Print("Found saved auth token, attempting to verify with backend...");
            try
            {
                // The answer is read once, after a fixed one-second timer; a reply that arrives
                // later is treated as an invalid token in the log.
                backendManager.VerifyToken();
                
                // Warte kurz, um die Antwort zu bekommen
                await ToSignal(GetTree().CreateTimer(1.0), SceneTreeTimer.SignalName.Timeout);
                
                // Prüfe den Status
                if (backendManager.IsLoggedIn)
                {
                    GD.Print($"Backend session successfully restored for {profile.DisplayName}");
                }
                else
                {
                    GD.Print("Auth token is invalid or expired. User needs to log in again.");
                }
            }
            catch (Exception ex)
            {
                GD.PrintErr($"Failed to verify auth token: {ex.Message}");
                GD.Print("Backend session restoration requires user to log in again for security");
            }
        }
        else
        {
            GD.Print("No auth token found. User needs to log in to access backend features.");
            GD.Print("Backend session restoration requires user to log in again for security");
        }
    }
    
    private void OnBackendUserLoggedIn(string username)
    {
        // An empty username with an active session, as after a token check, keeps the current
        // profile. An empty username with no session falls through and creates a profile with an
        // empty UserId and the name "User".
        GD.Print($"ProfileManager: Backend user logged in: '{username}'");
        
        // If username is empty, this might be a token verification response
        if (string.IsNullOrEmpty(username) && IsLoggedIn && CurrentUser != null)
        {
            GD.Print($"ProfileManager: Backend login with empty username - keeping existing session: '{CurrentUser.DisplayName}'");
            
            // Trigger a fresh profile fetch to get the correct username
            if (_backendManager != null)
            {
                GD.Print("ProfileManager: Fetching full profile from backend...");
                // Only the full-profile request is sent here; its reply updates the session in
                // OnBackendProfileUpdated.
                _backendManager.GetUserProfile();
            }
            
            return; // Don't create new profile
        }
        
        // Signing in again to the account this device already holds keeps its saved profile and
        // totals; any other account gets a basic user profile from backend data
        var userProfile = IsLoggedIn && CurrentUser != null && CurrentProvider == AuthProvider.Email &&
            (CurrentUser.UserId == username || CurrentUser.UserId == _backendManager?.CurrentUser?.UserId.ToString())
            ? CurrentUser
            : new UserProfile
        {
            UserId = username,
            DisplayName = !string.IsNullOrEmpty(username) ? username : "User",
            Email = "", // Will be filled by GetUserProfile
            Provider = AuthProvider.Email,
            CreatedAt = DateTime.Now,
            LastLogin = DateTime.Now
        };
        
        GD.Print($"ProfileManager: Created profile with DisplayName: '{userProfile.DisplayName}'");
        
        // The profile is saved and UserLoggedIn emitted before the full profile arrives, so
        // listeners of a new profile first see the username as both id and display name.
        SetCurrentUser(userProfile, AuthProvider.Email);
        // Saved before the full profile arrives, so a restart in between restores the placeholder
        // name.
        SaveProfile();
        
        GD.Print($"User authenticated: {userProfile.DisplayName}");
        EmitSignal(SignalName.UserLoggedIn, userProfile.UserId, userProfile.DisplayName);
        
        // Fetch complete profile data from backend
        if (_backendManager != null)
        {
            GD.Print("ProfileManager: Fetching full profile from backend...");
            _backendManager.GetUserProfile();
        }
    }
    
    private void OnBackendProfileUpdated(string username)
    {
        // Ignored while logged out or before the backend has a CurrentUser.
        if (_backendManager != null && _backendManager.CurrentUser != null && IsLoggedIn)
        {
            GD.Print($"ProfileManager: Backend profile updated for {username}");
            
            var backendUser = _backendManager.CurrentUser;
            
            // Properly update all fields from backend response
            if (!string.IsNullOrEmpty(backendUser.DisplayName))
            {
                // An empty backend name keeps the local one, so the placeholder username from
                // login is not blanked.
                CurrentUser.DisplayName = backendUser.DisplayName;
            }
            else
            {
                GD.Print($"ProfileManager: Backend DisplayName is empty, keeping local: '{CurrentUser.DisplayName}'");
            }
            
            // Email, id and last-login time are always copied, even when empty.
            CurrentUser.Email = backendUser.Email;
            // The id is replaced with the backend's id, so the username-based id set at login
            // changes here; this is why the login handler also matches on the backend user id.
            CurrentUser.UserId = backendUser.UserId.ToString();
            CurrentUser.LastLogin = backendUser.LastLogin;
            
            SaveProfile();
            EmitSignal(SignalName.ProfileUpdated, CurrentUser.UserId, CurrentUser.DisplayName);
            
            GD.Print($"ProfileManager: Profile updated - DisplayName: {CurrentUser.DisplayName}, Email: {CurrentUser.Email}");
        }
    }
    
    private void OnBackendError(string error, int statusCode)
    {
        // Every backend error, not only login errors, is passed on as LoginError; the status code
        // only appears in the log.
        GD.PrintErr($"Backend error: {error} (Status: {statusCode})");
        EmitSignal(SignalName.LoginError, error);
    }
}
