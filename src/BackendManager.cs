using Godot;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

/// <summary>
/// Backend Manager for DuoBlocks Game
/// Handles all communication with the backend API including:
/// - User authentication and management
/// - Statistics tracking and upload
/// - Leaderboard management
/// - Achievement system
/// </summary>
public partial class BackendManager : Node
{
    #region Properties
    
    /// <summary>
    /// Set true only by a login, a successful verify or a successful refresh. Loading a saved token
    /// from disk leaves it false until a verify succeeds, and LogoutUser clears it.
    /// </summary>
    public bool IsLoggedIn { get; private set; } = false;
    public BackendUser CurrentUser { get; private set; } = null;
    /// <summary>
    /// Sent as the Bearer header by MakeAuthenticatedRequest. When it is null or empty, every
    /// authenticated call answers 'Not authenticated' without contacting the server.
    /// </summary>
    public string AuthToken { get; private set; } = null;
    /// <summary>
    /// Mirrors the last ping result from CheckConnectionStatus. It starts false, so anything gated
    /// on it waits for the first successful ping.
    /// </summary>
    public bool IsOnline { get; private set; } = false;
    
    #endregion
    
    #region Signals
    
    /// <summary>
    /// Raised on every login, successful verify and token refresh, so listeners can receive it
    /// several times within one session.
    /// </summary>
    [Signal]
    public delegate void UserLoggedInEventHandler(string username);
    
    /// <summary>
    /// Raised by LogoutUser after the saved file has been removed.
    /// </summary>
    [Signal]
    public delegate void UserLoggedOutEventHandler();
    
    /// <summary>
    /// Raised after a profile fetch, including when the achievements endpoint answers with a
    /// profile instead of a list.
    /// </summary>
    [Signal]
    public delegate void ProfileUpdatedEventHandler(string username);
    
    /// <summary>
    /// Raised only from UploadAchievementUnlock's success callback, with the key parsed from the
    /// server's answer.
    /// </summary>
    [Signal]
    public delegate void AchievementUnlockedEventHandler(string achievementKey);
    
    /// <summary>
    /// Carries the value as text, so UpdateStatistic needs a non-null value to build it.
    /// </summary>
    [Signal]
    public delegate void StatisticUpdatedEventHandler(string statName, string value);
    
    /// <summary>
    /// Carries only the type; listeners read the entries through GetCachedLeaderboard with the same
    /// game mode and page.
    /// </summary>
    [Signal]
    public delegate void LeaderboardUpdatedEventHandler(string leaderboardType);
    
    /// <summary>
    /// OnHttpRequestCompleted emits this for any non-2xx answer, after the callback has run. Some
    /// callbacks also emit it with their own fixed code, so a failed login raises it twice: first
    /// with 401 from the callback, then with the server's code.
    /// </summary>
    [Signal]
    public delegate void BackendErrorEventHandler(string error, int statusCode);
    
    /// <summary>
    /// Raised only when a ping result differs from the previous IsOnline value, not on every ping.
    /// </summary>
    [Signal]
    public delegate void ConnectionStatusChangedEventHandler(bool connected);
    
    #endregion
    
    #region Variables
    
    // Backend configuration
    private string _baseUrl = "https://game-backend.example/api/";
    private string _apiVersion = "v1";
    /// <summary>
    /// Copied into HttpRequest.Timeout once in InitializeHttpClient, so changing this field
    /// afterwards does not affect the node.
    /// </summary>
    private int _timeoutSeconds = 30;
    private int _retryAttempts = 3;
    
    // HTTP request components
    private HttpRequest _httpRequest;
    private Timer _connectionCheckTimer;
    private Timer _statisticsUploadTimer;
    private Timer _tokenRefreshTimer;
    
    // Request management
    private Dictionary<int, Action<BackendResponse<object>>> _pendingCallbacks = new();
    /// <summary>
    /// Held in memory only. SaveLocalData writes the token, user, local statistics and the upload
    /// flag, but none of the pending queues.
    /// </summary>
    private Queue<Dictionary<string, object>> _pendingStatUpdates = new();
    private Queue<Dictionary<string, object>> _pendingAchievements = new();
    /// <summary>
    /// Sessions ended while offline or logged out wait here until UploadPendingData drains them.
    /// </summary>
    private Queue<BackendGameSession> _pendingGameSessions = new();
    
    // Cache management
    private Dictionary<string, object> _cachedLeaderboards = new();
    private DateTime _lastLeaderboardUpdate = DateTime.MinValue;
    /// <summary>
    /// Values are int or float when set during this session, but JsonElement after LoadLocalData,
    /// which is why GetLocalStatistic accepts all three shapes.
    /// </summary>
    private Dictionary<string, object> _localStatistics = new();
    
    // Settings
    private bool _autoUploadStats = true;
    private bool _cacheLeaderboards = true;
    /// <summary>
    /// Read once into the statistics timer's WaitTime in InitializeTimers.
    /// </summary>
    private float _statsUploadInterval = 60.0f; // seconds
    private float _connectionCheckInterval = 30.0f; // seconds
    
    // Token refresh management
    private DateTime _tokenExpiresAt = DateTime.MinValue;
    
    #endregion
    
    #region Public Methods
    
    /// <summary>
    /// Directly log in a user with token and user data (used by SocialCentricUI)
    /// </summary>
    public void LoginUser(string authToken, BackendUser user)
    {
        // Unlike OnUserAuthenticated, this path neither starts the statistics upload timer nor
        // flushes pending uploads. user must not be null, since its Username is read without a
        // guard for the signal.
        GD.Print($"BackendManager: Logging in new user: {user?.Username}");
        
        AuthToken = authToken;
        CurrentUser = user;
        IsLoggedIn = true;
        // Reads the exp claim so CheckTokenRefresh can refresh before expiry. A token that is not
        // a three-part JWT leaves the previous expiry in place.
        TryExtractTokenExpiry();
        
        // Save the new authentication data
        SaveLocalData();
        
        // Start proactive token refresh timer after login
        _tokenRefreshTimer?.Start();
        
        // Emit success signal
        EmitSignal(SignalName.UserLoggedIn, user.Username);
        
        GD.Print($"BackendManager: User {user.Username} logged in successfully");
    }
    
    #endregion
    
    #region Godot Lifecycle
    
    /// <summary>
    /// InitializeHttpClient must run before CheckConnectionStatus, which sends the ping through
    /// _httpRequest. LoadLocalData must run before the AuthToken test below, since it is what fills
    /// the token from disk.
    /// </summary>
    public override void _Ready()
    {
        InitializeHttpClient();
        InitializeTimers();
        LoadLocalData();
        
        // Check initial connection
        CheckConnectionStatus();
        
        // Verify stored token if one was loaded
        if (!string.IsNullOrEmpty(AuthToken))
        {
            // Deferred, so it runs after the ping has been sent. Unless that ping has already been
            // answered, IsOnline is still false and VerifyStoredToken returns early. The real
            // check then comes from CheckConnectionStatus when the first successful ping flips
            // IsOnline.
            CallDeferred(nameof(VerifyStoredToken));
        }
        
        GD.Print("Backend Manager initialized");
    }
    
    #endregion
    
    #region Initialization
    
    private void InitializeHttpClient()
    {
        // One shared HttpRequest serves every call. Because it runs one request at a time, all
        // request code in this class has to cope with being refused while it is busy.
        _httpRequest = new HttpRequest();
        _httpRequest.Timeout = _timeoutSeconds;
        // Subscribed once; OnHttpRequestCompleted matches each answer to its callback through the
        // id stored in node metadata.
        _httpRequest.RequestCompleted += OnHttpRequestCompleted;
        // The node has to be inside the scene tree before Request can send anything.
        AddChild(_httpRequest);
    }
    
    /// <summary>
    /// Each timer is added as a child. Autostart makes the connection and token timers begin
    /// counting once they enter the tree. The statistics timer waits for OnUserAuthenticated or
    /// SetAutoUploadStats to start it.
    /// </summary>
    private void InitializeTimers()
    {
        // Connection check timer
        _connectionCheckTimer = new Timer();
        _connectionCheckTimer.WaitTime = _connectionCheckInterval;
        // Every 30 seconds a ping is sent. If another request is running at that moment, the ping
        // is refused, its callback receives Success false, and IsOnline is set false even though
        // the server may be reachable.
        _connectionCheckTimer.Timeout += CheckConnectionStatus;
        _connectionCheckTimer.Autostart = true;
        AddChild(_connectionCheckTimer);
        
        // Statistics upload timer
        _statisticsUploadTimer = new Timer();
        _statisticsUploadTimer.WaitTime = _statsUploadInterval;
        // Each tick drains only the statistics queue; achievements and game sessions are drained
        // by UploadPendingData.
        _statisticsUploadTimer.Timeout += UploadPendingStatistics;
        _statisticsUploadTimer.Autostart = false;
        AddChild(_statisticsUploadTimer);
        
        // Token refresh timer - check every 60 seconds
        _tokenRefreshTimer = new Timer();
        _tokenRefreshTimer.Timeout += CheckTokenRefresh;
        // CheckTokenRefresh returns early unless logged in and online, so ticks before login cost
        // only that check.
        _tokenRefreshTimer.WaitTime = 60.0f; // 60 seconds
        _tokenRefreshTimer.Autostart = true;
        AddChild(_tokenRefreshTimer);
    }
    
    #endregion
    
    #region Authentication Methods
    
    /// <summary>
    /// Sends the fields as a JSON body to an unauthenticated endpoint; display_name is left out
    /// when null or empty.
    /// </summary>
    public async void RegisterUser(string username, string email, string password, string displayName = null)
    {
        var requestData = new Dictionary<string, object>
        {
            ["username"] = username,
            ["email"] = email,
            ["password"] = password
        };
        
        if (!string.IsNullOrEmpty(displayName))
            requestData["display_name"] = displayName;
        
        await MakeRequest("auth/register.php", "POST", requestData, (response) =>
        {
            if (response.Success)
            {
                // The cast expects Data to be a JsonElement. Any other type throws, which
                // OnHttpRequestCompleted catches by running this same callback again with Success
                // false.
                var dataElement = (System.Text.Json.JsonElement)response.Data;
                
                // Parse user data from nested response
                if (dataElement.TryGetProperty("user", out var userElement))
                {
                    var userJson = userElement.ToString();
                    var user = JsonSerializer.Deserialize<BackendUser>(userJson);
                    
                    // Token may be missing from the response
                    string token = "";
                    // A missing token leaves token empty. OnUserAuthenticated then stores an empty
                    // AuthToken, and authenticated calls answer 'Not authenticated' without a
                    // request until a later login supplies a token.
                    if (dataElement.TryGetProperty("token", out var tokenElement))
                    {
                        token = tokenElement.GetString();
                    }
                    
                    OnUserAuthenticated(user, token);
                }
                else
                {
                    GD.PrintErr("BackendManager: Registration response missing user data");
                    // Reported with 400 even though the HTTP exchange itself returned 2xx.
                    EmitSignal(SignalName.BackendError, "Invalid registration response", 400);
                }
            }
            else
            {
                // Non-2xx answers also reach this branch, so OnHttpRequestCompleted emits a second
                // BackendError with the real status right after this one.
                EmitSignal(SignalName.BackendError, response.Message ?? "Registration failed", 400);
            }
        });
    }
    
    public async void LoginUser(string identifier, string password)
    {
        var loginData = new Dictionary<string, object>
        {
            ["identifier"] = identifier, // Can be username or email
            ["password"] = password
        };
        
        await MakeRequest("auth/login.php", "POST", loginData, (response) =>
        {
            if (response.Success)
            {
                // Data is turned back into JSON text and read as a dictionary whose values are
                // JsonElements. A null Data throws here, and that exception is caught in
                // OnHttpRequestCompleted.
                var dataDict = JsonSerializer.Deserialize<Dictionary<string, object>>(response.Data.ToString());
                
                if (dataDict.ContainsKey("user") && dataDict.ContainsKey("token"))
                {
                    var userJson = dataDict["user"].ToString();
                    var user = JsonSerializer.Deserialize<BackendUser>(userJson);
                    // ToString on a JSON string element returns the text without quotes, so the
                    // token is stored as the bare value.
                    var token = dataDict["token"].ToString();
                    
                    GD.Print($"BackendManager: Parsed login response - User: {user.Username}, Token: {(!string.IsNullOrEmpty(token) ? "Present" : "Missing")}");
                    OnUserAuthenticated(user, token);
                }
                else
                {
                    GD.PrintErr("BackendManager: Invalid login response format");
                    EmitSignal(SignalName.BackendError, "Invalid response format", 500);
                }
            }
            else
            {
                // 401 is used for every failure here, including a refused send ('Request failed')
                // and server errors with other codes.
                EmitSignal(SignalName.BackendError, response.Message ?? "Login failed", 401);
            }
        });
    }
    
    /// <summary>
    /// Asks the server to confirm the current token and reloads the user from its answer. It has no
    /// IsOnline check; any failure other than a refused send, such as a non-2xx answer, logs the
    /// user out.
    /// </summary>
    public async void VerifyToken()
    {
        if (string.IsNullOrEmpty(AuthToken))
            return;
        
        await MakeAuthenticatedRequest("auth/verify.php", "GET", null, (response) =>
        {
            if (response.Success)
            {
                // Unlike VerifyStoredToken, this path does not re-read the token expiry.
                var user = JsonSerializer.Deserialize<BackendUser>(response.Data.ToString());
                CurrentUser = user;
                IsLoggedIn = true;
                EmitSignal(SignalName.UserLoggedIn, user.Username);
            }
            else if (response.Message != "Request failed")
            {
                // A verify refused because another request is still running ("Request failed")
                // was never answered, so the saved login stays.
                LogoutUser();
            }
        });
    }
    
    /// <summary>
    /// Verify the stored authentication token on startup
    /// </summary>
    private async void VerifyStoredToken()
    {
        // Startup and reconnect check. Unlike VerifyToken, it only runs when online and tries one
        // refresh before logging out. CheckConnectionStatus also calls it each time the connection
        // comes back.
        GD.Print($"BackendManager: VerifyStoredToken called - IsOnline: {IsOnline}, HasToken: {!string.IsNullOrEmpty(AuthToken)}");
        
        // With IsOnline false this returns without logging out, so an offline start keeps the
        // saved token for a later attempt.
        if (!IsOnline || string.IsNullOrEmpty(AuthToken))
        {
            GD.Print($"BackendManager: Cannot verify stored token - IsOnline: {IsOnline}, AuthToken: {(string.IsNullOrEmpty(AuthToken) ? "Empty" : "Present")}");
            return;
        }
            
        GD.Print("BackendManager: Verifying stored auth token...");
        
        // The callback is an async lambda passed as an Action, so it runs as fire-and-forget.
        // OnHttpRequestCompleted regains control as soon as the lambda reaches the awaited
        // refresh.
        await MakeAuthenticatedRequest("auth/verify.php", "GET", null, async (response) =>
        {
            if (response.Success)
            {
                var user = JsonSerializer.Deserialize<BackendUser>(response.Data.ToString());
                CurrentUser = user;
                IsLoggedIn = true;
                
                // Extract token expiry time if available
                TryExtractTokenExpiry();
                
                GD.Print($"BackendManager: Stored token verified successfully for user: {user.Username}");
                EmitSignal(SignalName.UserLoggedIn, user.Username);
            }
            else if (response.Message != "Request failed")
            {
                // A failed verify is followed by a refresh with the same token. Logout happens
                // only when that refresh also fails. A verify refused because another request is
                // still running ("Request failed") was never answered and changes nothing.
                GD.Print("BackendManager: Stored token is invalid or expired, attempting refresh...");
                // Try to refresh before giving up
                bool refreshSucceeded = await TryRefreshToken();
                // Logout happens only after both verify and refresh fail; TryRefreshToken sends
                // the same stored token to the refresh endpoint.
                if (!refreshSucceeded)
                {
                    GD.Print("BackendManager: Token refresh failed, user needs to login again");
                    LogoutUser();
                }
            }
        });
    }
    
    /// <summary>
    /// Automatic token refresh to prevent session expiration
    /// Attempts to refresh the token and update authentication state
    /// </summary>
    private async Task<bool> TryRefreshToken()
    {
        if (string.IsNullOrEmpty(AuthToken))
        {
            GD.Print("BackendManager: Cannot refresh token - no token available");
            return false;
        }
            
        GD.Print("BackendManager: Attempting to refresh expired token...");
        
        // MakeAuthenticatedRequest's own task completes on send, so the result comes through this
        // TaskCompletionSource instead. Each path in the callback sets it, and the method awaits
        // tcs.Task.
        var tcs = new TaskCompletionSource<bool>();
        
        // Use MakeAuthenticatedRequest for POST refresh
        await MakeAuthenticatedRequest("auth/refresh.php", "POST", null, (response) =>
        {
            try
            {
                // A refused send or a missing token arrives here synchronously with Success false,
                // so the task is already complete before the await below.
                if (response.Success && response.Data != null)
                {
                    var responseData = JsonSerializer.Deserialize<Dictionary<string, object>>(response.Data.ToString());
                    
                    if (responseData.ContainsKey("token") && responseData.ContainsKey("user"))
                    {
                        AuthToken = responseData["token"].ToString();
                        var userJson = responseData["user"].ToString();
                        var user = JsonSerializer.Deserialize<BackendUser>(userJson);
                        
                        // Update authentication state
                        CurrentUser = user;
                        IsLoggedIn = true;
                        
                        // Update token expiry if provided
                        if (responseData.ContainsKey("expires_at"))
                        {
                            var expiresAtValue = responseData["expires_at"];
                            // expires_at is Unix seconds, read from a JsonElement or any
                            // convertible value. Converting through DateTimeOffset gives the UTC
                            // time that CheckTokenRefresh compares with DateTime.UtcNow. Without
                            // expires_at, the previous expiry stays.
                            var expiresAtUnix = expiresAtValue is JsonElement expiresAtElement ? expiresAtElement.GetInt64() : Convert.ToInt64(expiresAtValue);
                            _tokenExpiresAt = DateTimeOffset.FromUnixTimeSeconds(expiresAtUnix).DateTime;
                        }
                        
                        // Save the new token
                        SaveLocalData();
                        
                        GD.Print($"BackendManager: Token refreshed successfully for user: {user.Username}");
                        // Each refresh raises UserLoggedIn again, proactive ones included.
                        EmitSignal(SignalName.UserLoggedIn, user.Username);
                        tcs.SetResult(true);
                    }
                    else
                    {
                        GD.PrintErr("BackendManager: Invalid refresh response format");
                        tcs.SetResult(false);
                    }
                }
                else
                {
                    GD.Print($"BackendManager: Token refresh failed: {response.Message}");
                    tcs.SetResult(false);
                }
            }
            catch (Exception e)
            {
                GD.PrintErr($"BackendManager: Error processing token refresh: {e.Message}");
                tcs.SetResult(false);
            }
        });
        
        return await tcs.Task;
    }
    
    /// <summary>
    /// Public method to manually trigger token refresh
    /// </summary>
    public async Task<bool> RefreshTokenAsync()
    {
        // Returns false for no token, a refused send, a failed answer or a malformed response
        // alike.
        return await TryRefreshToken();
    }
    
    /// <summary>
    /// Check if token needs refresh and refresh proactively
    /// </summary>
    private async void CheckTokenRefresh()
    {
        // Runs on each 60-second tick of the token timer.
        if (!IsLoggedIn || !IsOnline || string.IsNullOrEmpty(AuthToken))
            return;
        
        // The expiry is held in UTC (from the token's Unix time), so it is compared with UTC.
        var now = DateTime.UtcNow;
        
        // Safety check: Ensure _tokenExpiresAt is not at boundary values that would overflow
        if (_tokenExpiresAt <= DateTime.MinValue.AddHours(1) || 
            _tokenExpiresAt > DateTime.MaxValue.AddHours(-1))
        {
            // _tokenExpiresAt stays at MinValue until an expiry is read, so this also skips tokens
            // whose expiry was never known. The hour of margin keeps AddMinutes(-5) from leaving
            // the DateTime range.
            return; // Skip refresh check if token expiry is invalid
        }
        
        // Safe calculation for refresh window
        var refreshWindow = _tokenExpiresAt.AddMinutes(-5);
        
        // Check if token expires in next 5 minutes (300 seconds)
        if (now >= refreshWindow)
        {
            // Worked example: an expiry of 12:00:00 UTC gives a window from 11:55:00, so the first
            // tick at or after 11:55 refreshes. An already-expired token also qualifies, since now
            // is past the window.
            GD.Print("BackendManager: Token expiring soon, refreshing proactively...");
            // The connection check pings in the same frame (every 30 s against every 60 s), and
            // HttpRequest refuses a request while another one runs, so the refresh waits for it.
            while (_httpRequest.GetHttpClientStatus() != HttpClient.Status.Disconnected)
                await Task.Delay(100);
            // After a successful refresh, an expires_at in the answer moves the window forward, so
            // later ticks return before this point.
            bool refreshed = await TryRefreshToken();
            if (!refreshed)
            {
                // A failed proactive refresh does not log out; the next tick tries again while the
                // window still holds.
                GD.Print("BackendManager: Proactive token refresh failed");
            }
        }
    }
    
    /// <summary>
    /// Extract token expiry time from JWT token for proactive refresh
    /// </summary>
    private void TryExtractTokenExpiry()
    {
        // Reads only the exp claim from the JWT payload; every decode or parse failure lands in
        // the catch below.
        try
        {
            if (string.IsNullOrEmpty(AuthToken))
                return;
                
            // JWT tokens have three parts separated by dots
            var parts = AuthToken.Split('.');
            // A token without exactly three dot-separated parts leaves _tokenExpiresAt unchanged.
            if (parts.Length != 3)
                return;
                
            // Decode the payload (second part)
            var payload = parts[1];
            
            // Add padding if needed for base64 decoding
            while (payload.Length % 4 != 0)
                payload += "=";
                
            // JWT segments use base64url without padding, so '=' is appended to reach a multiple
            // of 4 and '-' and '_' are mapped back to '+' and '/'. For example, a 22-character
            // segment gets two '=' to make 24.
            var payloadBytes = Convert.FromBase64String(payload.Replace('-', '+').Replace('_', '/'));
            var payloadJson = Encoding.UTF8.GetString(payloadBytes);
            
            var payloadData = JsonSerializer.Deserialize<Dictionary<string, object>>(payloadJson);
            
            if (payloadData.ContainsKey("exp"))
            {
                var expValue = payloadData["exp"];
                var expUnix = expValue is JsonElement expElement ? expElement.GetInt64() : Convert.ToInt64(expValue);
                // exp is Unix seconds; the resulting time is UTC, matching the UtcNow comparison
                // in CheckTokenRefresh.
                _tokenExpiresAt = DateTimeOffset.FromUnixTimeSeconds(expUnix).DateTime;
                GD.Print($"BackendManager: Token expires at: {_tokenExpiresAt}");
            }
        }
        catch (Exception e)
        {
            // On any failure the expiry is set an hour ahead, so CheckTokenRefresh attempts a
            // refresh after about 55 minutes.
            GD.PrintErr($"BackendManager: Failed to extract token expiry: {e.Message}");
            // Set a default expiry time as fallback (1 hour from now)
            _tokenExpiresAt = DateTime.UtcNow.AddHours(1);
        }
    }
    
    /// <summary>
    /// Called by the user and by failed verifies. It clears login state and caches, then deletes
    /// the saved file rather than rewriting it, so the next start finds no token. The pending
    /// queues and the token timer are left as they are; the timer's ticks return early while logged
    /// out.
    /// </summary>
    public void LogoutUser()
    {
        GD.Print("BackendManager: Logging out user");
        
        IsLoggedIn = false;
        CurrentUser = null;
        AuthToken = null;
        
        // Clear cached data
        _cachedLeaderboards.Clear();
        _localStatistics.Clear();
        _statisticsUploadTimer?.Stop();
        
        // Clear backend_data.json file completely
        try
        {
            if (Godot.FileAccess.FileExists("user://backend_data.json"))
            {
                // Deleting the file also drops the saved local statistics, matching the cleared
                // dictionary above.
                Godot.DirAccess.RemoveAbsolute("user://backend_data.json");
                GD.Print("BackendManager: Cleared backend_data.json");
            }
        }
        catch (Exception e)
        {
            GD.PrintErr($"BackendManager: Failed to clear backend data: {e.Message}");
        }
        
        EmitSignal(SignalName.UserLoggedOut);
        
        GD.Print("BackendManager: User logged out successfully");
    }
    
    #endregion
    
    #region User Profile Methods
    
    /// <summary>
    /// Sends profileData as the JSON body of a PUT. On success it chains a GET through
    /// GetUserProfile, so CurrentUser and ProfileUpdated come from the server's copy, not from
    /// profileData.
    /// </summary>
    public async void UpdateUserProfile(Dictionary<string, object> profileData)
    {
        if (!IsLoggedIn)
            return;
        
        await MakeAuthenticatedRequest("user/profile.php", "PUT", profileData, (response) =>
        {
            if (response.Success)
            {
                GetUserProfile(); // Refresh profile data
            }
            else
            {
                EmitSignal(SignalName.BackendError, response.Message ?? "Profile update failed", 400);
            }
        });
    }
    
    public async void GetUserProfile()
    {
        if (!IsLoggedIn)
            return;
        
        await MakeAuthenticatedRequest("user/profile.php", "GET", null, (response) =>
        {
            if (response.Success)
            {
                // Replaces CurrentUser wholesale. Failures are silent in this callback, though
                // non-2xx answers still raise BackendError from OnHttpRequestCompleted.
                var user = JsonSerializer.Deserialize<BackendUser>(response.Data.ToString());
                CurrentUser = user;
                EmitSignal(SignalName.ProfileUpdated, user.Username);
            }
        });
    }
    
    #endregion
    
    #region Statistics Methods
    
    public void UpdateStatistic(string statName, object value, bool immediate = false)
    {
        // The local value changes first, even when the upload is deferred, so GetLocalStatistic
        // sees it at once.
        _localStatistics[statName] = value;
        EmitSignal(SignalName.StatisticUpdated, statName, value.ToString());
        
        // Only immediate updates while logged in and online are sent directly. Everything else,
        // including each call from UpdateGameSessionStatistics, is queued with a Unix-seconds
        // timestamp for UploadPendingStatistics.
        if (IsLoggedIn && IsOnline && immediate)
        {
            // Fire-and-forget: the returned task is not awaited, and if the HttpRequest is busy
            // the send is refused and only logged by the callback.
            UploadStatistic(statName, value);
        }
        else
        {
            // Queue for batch upload
            _pendingStatUpdates.Enqueue(new Dictionary<string, object>
            {
                ["stat_name"] = statName,
                ["value"] = value,
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            });
        }
    }
    
    public void IncrementStatistic(string statName, int amount = 1)
    {
        // Reads the current local value (int, truncated float or JSON number, otherwise 0) and
        // stores the sum as an int. For example, a stored 4 with amount 3 stores 7.
        int currentValue = GetLocalStatistic(statName, 0);
        UpdateStatistic(statName, currentValue + amount);
    }
    
    /// <summary>
    /// Uploads only stat_name and value; the timestamp kept in queued entries is not part of the
    /// body.
    /// </summary>
    private async Task UploadStatistic(string statName, object value)
    {
        var requestData = new Dictionary<string, object>
        {
            ["stat_name"] = statName,
            ["value"] = value
        };
        
        await MakeAuthenticatedRequest("user/statistics.php", "POST", requestData, (response) =>
        {
            if (!response.Success)
            {
                GD.PrintErr($"Failed to upload statistic {statName}: {response.Message}");
            }
        });
    }
    
    #endregion
    
    #region Achievement Methods
    
    /// <summary>
    /// Sends at once when logged in and online. Otherwise it queues an 'unlock' entry that
    /// UploadPendingAchievements later dispatches by its action field.
    /// </summary>
    public void UnlockAchievement(string achievementKey)
    {
        if (IsLoggedIn && IsOnline)
        {
            UploadAchievementUnlock(achievementKey);
        }
        else
        {
            _pendingAchievements.Enqueue(new Dictionary<string, object>
            {
                ["achievement_key"] = achievementKey,
                ["action"] = "unlock",
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            });
        }
    }
    
    public void UpdateAchievementProgress(string achievementKey, int progress)
    {
        if (IsLoggedIn && IsOnline)
        {
            UploadAchievementProgress(achievementKey, progress);
        }
        else
        {
            // progress is boxed as an int here, which is what the (int) cast in
            // UploadPendingAchievements unboxes.
            _pendingAchievements.Enqueue(new Dictionary<string, object>
            {
                ["achievement_key"] = achievementKey,
                ["action"] = "progress",
                ["progress"] = progress,
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            });
        }
    }
    
    /// <summary>
    /// On success, AchievementUnlocked carries the key parsed from the server's answer, not the
    /// argument.
    /// </summary>
    private async Task UploadAchievementUnlock(string achievementKey)
    {
        var requestData = new Dictionary<string, object>
        {
            ["achievement_key"] = achievementKey
        };
        
        await MakeAuthenticatedRequest("user/achievements/unlock.php", "POST", requestData, (response) =>
        {
            if (response.Success)
            {
                var achievement = JsonSerializer.Deserialize<BackendAchievement>(response.Data.ToString());
                EmitSignal(SignalName.AchievementUnlocked, achievement.AchievementKey);
            }
        });
    }
    
    private async Task UploadAchievementProgress(string achievementKey, int progress)
    {
        var requestData = new Dictionary<string, object>
        {
            ["achievement_key"] = achievementKey,
            ["progress"] = progress
        };
        
        await MakeAuthenticatedRequest("user/achievements/progress.php", "POST", requestData, (response) =>
        {
            if (response.Success && response.Data != null)
            {
                var responseData = JsonSerializer.Deserialize<Dictionary<string, object>>(response.Data.ToString());
                
                // Only a JSON true under 'unlocked' counts; a string or number does not. Crossing
                // the threshold triggers a refetch of achievements rather than the
                // AchievementUnlocked signal.
                if (responseData.ContainsKey("unlocked") && responseData["unlocked"] is JsonElement unlockedElement && unlockedElement.ValueKind == JsonValueKind.True)
                {
                    GetUserAchievements(); // Refresh achievements
                }
            }
        });
    }
    
    public async void GetUserAchievements()
    {
        if (!IsLoggedIn)
            return;
        
        await MakeAuthenticatedRequest("user/achievements.php", "GET", null, (response) =>
        {
            if (response.Success)
            {
                try 
                {
                    // Handle both wrapped and unwrapped responses
                    var dataElement = (System.Text.Json.JsonElement)response.Data;
                    
                    // Try to parse the expected response format with "achievements" property
                    if (dataElement.TryGetProperty("achievements", out var achievementsElement))
                    {
                        // The parsed list is only counted in the log; it is neither stored nor
                        // signalled.
                        var achievements = JsonSerializer.Deserialize<List<BackendAchievement>>(achievementsElement.ToString());
                        GD.Print($"Retrieved {achievements.Count} user achievements");
                    }
                    // Fallback: Check if it's actually a user profile (current server bug)
                    else if (dataElement.TryGetProperty("user_id", out var _))
                    {
                        GD.Print("GetUserAchievements received user profile instead of achievements - this is likely a server routing issue");
                        // The server returned a profile instead of achievements - treat as profile update
                        var user = JsonSerializer.Deserialize<BackendUser>(response.Data.ToString());
                        CurrentUser = user;
                        EmitSignal(SignalName.ProfileUpdated, user.Username);
                    }
                    else
                    {
                        GD.PrintErr("GetUserAchievements: Unexpected response format");
                    }
                }
                catch (Exception e)
                {
                    // Parse errors are caught here, so they do not reach OnHttpRequestCompleted's
                    // catch, which would rerun this callback.
                    GD.PrintErr($"GetUserAchievements parsing error: {e.Message}");
                }
            }
        });
    }
    
    #endregion
    
    #region Leaderboard Methods
    
    public async void GetLeaderboard(string leaderboardType, string gameMode = null, int page = 1, int perPage = 50)
    {
        // leaderboardType goes into the endpoint unescaped, so MakeRequest appends the other
        // parameters with '&'. For example, type 'score', page 2 and per_page 50 give
        // leaderboards.php?type=score&page=2&per_page=50.
        var endpoint = $"leaderboards.php?type={leaderboardType}";
        var queryParams = new Dictionary<string, object>
        {
            ["page"] = page,
            ["per_page"] = perPage
        };
        
        if (!string.IsNullOrEmpty(gameMode))
            queryParams["game_mode"] = gameMode;
        
        // Uses the unauthenticated request path, so leaderboards load while logged out.
        await MakeRequest(endpoint, "GET", queryParams, (response) =>
        {
            if (response.Success)
            {
                var leaderboard = JsonSerializer.Deserialize<List<BackendLeaderboardEntry>>(response.Data.ToString());
                // The cache key ignores perPage, so two fetches differing only in page size share
                // one slot. With no game mode the key reads, for example, 'score__1'.
                // GetCachedLeaderboard builds the same key.
                var cacheKey = $"{leaderboardType}_{gameMode}_{page}";
                _cachedLeaderboards[cacheKey] = leaderboard;
                _lastLeaderboardUpdate = DateTime.Now;
                
                EmitSignal(SignalName.LeaderboardUpdated, leaderboardType);
                GD.Print($"Retrieved leaderboard: {leaderboardType} with {leaderboard.Count} entries");
            }
        });
    }
    
    #endregion
    
    #region Game Session Methods
    
    /// <summary>
    /// Only logged-in players get a session. The token and game mode are kept as node metadata for
    /// EndGameSession, and starting again overwrites them.
    /// </summary>
    public void StartGameSession(string gameMode)
    {
        if (!IsLoggedIn)
            return;
        
        // A random GUID string serves as the session token.
        var sessionToken = System.Guid.NewGuid().ToString();
        var session = new BackendGameSession
        {
            SessionToken = sessionToken,
            GameMode = gameMode,
            AdditionalData = new Dictionary<string, object>
            {
                ["started_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["platform"] = "godot",
                ["version"] = "1.0.0"
            }
        };
        
        SetMeta("current_session", session.SessionToken);
        SetMeta("current_game_mode", gameMode);
    }
    
    public void EndGameSession(int score, int linesCleared, int levelReached, int playTime, 
        int piecesPlaced = 0, int tetrisCount = 0, int maxCombo = 0, bool completed = true)
    {
        // Does nothing without a session from StartGameSession. It does not re-check login, so a
        // session ended after logout is queued for a later upload.
        if (!HasMeta("current_session"))
            return;
        
        var sessionToken = GetMeta("current_session").AsString();
        if (string.IsNullOrEmpty(sessionToken))
            return;
        
        // Below, only current_session is removed, not current_game_mode, so a second
        // EndGameSession call returns at the check above.
        var gameMode = GetMeta("current_game_mode").AsString();
        var session = new BackendGameSession
        {
            SessionToken = sessionToken,
            GameMode = gameMode,
            Score = score,
            LinesCleared = linesCleared,
            LevelReached = levelReached,
            PlayTime = playTime,
            PiecesPlaced = piecesPlaced,
            TetrisCount = tetrisCount,
            MaxCombo = maxCombo,
            Completed = completed,
            AdditionalData = new Dictionary<string, object>
            {
                ["ended_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            }
        };
        
        if (IsLoggedIn && IsOnline)
        {
            UploadGameSession(session);
        }
        else
        {
            _pendingGameSessions.Enqueue(session);
        }
        
        // Clear session data
        RemoveMeta("current_session");
        
        // Update statistics
        UpdateGameSessionStatistics(session);
    }
    
    /// <summary>
    /// Flattens the session into snake_case fields; for sessions built by EndGameSession,
    /// additional_data carries only ended_at.
    /// </summary>
    private async Task UploadGameSession(BackendGameSession session)
    {
        var requestData = new Dictionary<string, object>
        {
            ["session_token"] = session.SessionToken,
            ["game_mode"] = session.GameMode,
            ["score"] = session.Score,
            ["lines_cleared"] = session.LinesCleared,
            ["level_reached"] = session.LevelReached,
            ["play_time"] = session.PlayTime,
            ["pieces_placed"] = session.PiecesPlaced,
            ["tetris_count"] = session.TetrisCount,
            ["max_combo"] = session.MaxCombo,
            ["completed"] = session.Completed,
            ["additional_data"] = session.AdditionalData
        };
        
        await MakeAuthenticatedRequest("game/session.php", "POST", requestData, (response) =>
        {
            if (response.Success)
            {
                GD.Print("Game session uploaded successfully");
            }
            else
            {
                GD.PrintErr($"Failed to upload game session: {response.Message}");
            }
        });
    }
    
    #endregion
    
    #region Private Methods
    
    /// <summary>
    /// Shared finish of RegisterUser and LoginUser. It sets state, reads the expiry, starts
    /// periodic statistics uploads if enabled, flushes queued work, then saves and announces the
    /// login.
    /// </summary>
    private void OnUserAuthenticated(BackendUser user, string token)
    {
        CurrentUser = user;
        AuthToken = token;
        IsLoggedIn = true;
        // The proactive refresh reads the new token's expiry.
        TryExtractTokenExpiry();
        
        if (_autoUploadStats)
        {
            _statisticsUploadTimer.Start();
        }
        
        // Upload any pending data
        UploadPendingData();
        
        // The save comes after the flush has been started, and it writes the new token and user
        // whether or not those uploads have finished.
        SaveLocalData();
        EmitSignal(SignalName.UserLoggedIn, user.Username);
        
        GD.Print($"User authenticated: {user.Username}");
    }
    
    /// <summary>
    /// Returns the 'token' string when Data is a JsonElement that contains one, and an empty string
    /// otherwise.
    /// </summary>
    private string GetTokenFromResponse(BackendResponse<object> response)
    {
        // Extract token from response data
        if (response.Data is System.Text.Json.JsonElement element)
        {
            if (element.TryGetProperty("token", out var tokenElement))
            {
                return tokenElement.GetString();
            }
        }
        return "";
    }
    
    private void UpdateGameSessionStatistics(BackendGameSession session)
    {
        // Each call goes through UpdateStatistic without immediate, so one finished game adds six
        // entries to the statistics queue. Maxima are compared with the local value: a stored
        // highest_score of 900 and a score of 1200 store 1200, while a score of 800 stores 900
        // again.
        IncrementStatistic("total_games_played", 1);
        IncrementStatistic("total_play_time", session.PlayTime);
        UpdateStatistic("highest_score", Math.Max(GetLocalStatistic("highest_score", 0), session.Score));
        IncrementStatistic("total_lines_cleared", session.LinesCleared);
        IncrementStatistic("tetris_clears", session.TetrisCount);
        UpdateStatistic("max_combo", Math.Max(GetLocalStatistic("max_combo", 0), session.MaxCombo));
    }
    
    private int GetLocalStatistic(string statName, int defaultValue = 0)
    {
        if (_localStatistics.ContainsKey(statName))
        {
            var value = _localStatistics[statName];
            // Handles the three shapes a value can take: an int from this session, a float
            // truncated toward zero (12.7 gives 12), or a JSON number after loading. Other types,
            // or a JSON number with a fraction or outside int range, give defaultValue.
            if (value is int intValue)
                return intValue;
            if (value is float floatValue)
                return (int)floatValue;
            if (value is JsonElement jsonValue && jsonValue.ValueKind == JsonValueKind.Number && jsonValue.TryGetInt32(out var jsonInt))
                return jsonInt;
        }
        return defaultValue;
    }
    
    private async void CheckConnectionStatus()
    {
        var url = _baseUrl + "ping.php";
        GD.Print($"BackendManager: Checking connection to {url}");
        await MakeRequest("ping.php", "GET", null, (response) =>
        {
            var wasOnline = IsOnline;
            // A refused ping (busy HttpRequest) and any non-2xx answer both count as offline.
            IsOnline = response.Success;
            
            if (wasOnline != IsOnline)
            {
                EmitSignal(SignalName.ConnectionStatusChanged, IsOnline);
                
                // Going online re-runs the stored-token check and, if logged in, flushes the
                // queues; going offline only emits the signal.
                if (IsOnline)
                {
                    // Connection restored - verify token and upload pending data
                    VerifyStoredToken();
                    
                    if (IsLoggedIn)
                    {
                        UploadPendingData();
                    }
                }
            }
        });
    }
    
    /// <summary>
    /// The three drain loops are async void, so they all start without waiting for each other and
    /// then take turns on the single HttpRequest.
    /// </summary>
    private void UploadPendingData()
    {
        if (!IsLoggedIn || !IsOnline)
            return;
        
        UploadPendingStatistics();
        UploadPendingAchievements();
        UploadPendingGameSessions();
    }
    
    private async void UploadPendingStatistics()
    {
        // IsOnline is re-read on each pass, so going offline stops the drain and leaves the rest
        // queued.
        while (_pendingStatUpdates.Count > 0 && IsOnline)
        {
            // HttpRequest refuses a request while another one is running, so the next item leaves
            // the queue only once the request before it has been answered.
            if (_httpRequest.GetHttpClientStatus() != HttpClient.Status.Disconnected)
            {
                await Task.Delay(100);
                continue;
            }
            var statData = _pendingStatUpdates.Dequeue();
            // This await ends once the request is sent, not answered; the status check on the next
            // pass is what waits for the answer.
            await UploadStatistic(statData["stat_name"].ToString(), statData["value"]);
            
            // Small delay to avoid overwhelming the server
            await Task.Delay(100);
        }
    }
    
    private async void UploadPendingAchievements()
    {
        while (_pendingAchievements.Count > 0 && IsOnline)
        {
            // As for statistics: the next item waits until the request before it is answered.
            if (_httpRequest.GetHttpClientStatus() != HttpClient.Status.Disconnected)
            {
                await Task.Delay(100);
                continue;
            }
            var achData = _pendingAchievements.Dequeue();
            // Only 'unlock' and 'progress' trigger a request; an entry with any other action is
            // dequeued and skipped.
            var action = achData["action"].ToString();
            var achievementKey = achData["achievement_key"].ToString();
            
            if (action == "unlock")
            {
                await UploadAchievementUnlock(achievementKey);
            }
            else if (action == "progress")
            {
                await UploadAchievementProgress(achievementKey, (int)achData["progress"]);
            }
            
            await Task.Delay(100);
        }
    }
    
    private async void UploadPendingGameSessions()
    {
        while (_pendingGameSessions.Count > 0 && IsOnline)
        {
            // As for statistics: the next item waits until the request before it is answered.
            if (_httpRequest.GetHttpClientStatus() != HttpClient.Status.Disconnected)
            {
                await Task.Delay(100);
                continue;
            }
            var session = _pendingGameSessions.Dequeue();
            await UploadGameSession(session);
            await Task.Delay(100);
        }
    }
    
    #endregion
    
    #region Data Management
    
    private void SaveLocalData()
    {
        try
        {
            // user_data is stored as a JSON string inside the JSON file, so LoadLocalData
            // deserializes it a second time. A null token or user is written as an empty string,
            // which LoadLocalData treats as absent.
            var data = new Dictionary<string, object>
            {
                ["auth_token"] = AuthToken ?? "",
                ["user_data"] = CurrentUser != null ? JsonSerializer.Serialize(CurrentUser) : "",
                ["local_statistics"] = _localStatistics,
                ["auto_upload_stats"] = _autoUploadStats,
                ["last_sync"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            };
            
            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
            // Write mode replaces the whole file; if Open returns null, the save is skipped
            // without an error message.
            using var file = Godot.FileAccess.Open("user://backend_data.json", Godot.FileAccess.ModeFlags.Write);
            if (file != null)
            {
                file.StoreString(json);
                file.Close();
            }
        }
        catch (Exception e)
        {
            GD.PrintErr($"Failed to save local data: {e.Message}");
        }
    }
    
    private void LoadLocalData()
    {
        try
        {
            if (!Godot.FileAccess.FileExists("user://backend_data.json"))
                return;
            
            using var file = Godot.FileAccess.Open("user://backend_data.json", Godot.FileAccess.ModeFlags.Read);
            if (file == null)
                return;
            
            var json = file.GetAsText();
            file.Close();
            
            // Values come back as JsonElements. Their ToString returns the raw text, which is what
            // the nested reads below parse.
            var data = JsonSerializer.Deserialize<Dictionary<string, object>>(json);
            
            // A stored token is loaded without setting IsLoggedIn; the login state waits for a
            // verify.
            if (data.ContainsKey("auth_token") && !string.IsNullOrEmpty(data["auth_token"].ToString()))
            {
                AuthToken = data["auth_token"].ToString();
                GD.Print("BackendManager: Loaded auth token from backend_data.json");
                
                if (data.ContainsKey("user_data") && !string.IsNullOrEmpty(data["user_data"].ToString()))
                {
                    var userDataJson = data["user_data"].ToString();
                    GD.Print($"BackendManager: Raw user_data from file: {userDataJson}");
                    CurrentUser = JsonSerializer.Deserialize<BackendUser>(userDataJson);
                    GD.Print($"BackendManager: Loaded stored auth token for user: '{CurrentUser?.Username}' (DisplayName: '{CurrentUser?.DisplayName}')");
                }
                else
                {
                    GD.Print("BackendManager: Auth token found but no user data");
                }
            }
            else
            {
                GD.Print("BackendManager: No auth token found in backend_data.json");
            }
            
            if (data.ContainsKey("local_statistics"))
            {
                // Replaces the whole statistics dictionary; its values stay JsonElements until
                // this session overwrites them.
                _localStatistics = JsonSerializer.Deserialize<Dictionary<string, object>>(data["local_statistics"].ToString());
            }
            
            if (data.ContainsKey("auto_upload_stats"))
            {
                try
                {
                    // Handle proper JSON boolean conversion
                    if (data["auto_upload_stats"] is System.Text.Json.JsonElement jsonElement)
                    {
                        // GetBoolean throws on anything but a JSON true or false, and the catch
                        // below turns that into true.
                        _autoUploadStats = jsonElement.GetBoolean();
                    }
                    else
                    {
                        _autoUploadStats = (bool)data["auto_upload_stats"];
                    }
                }
                catch (Exception e)
                {
                    GD.PrintErr($"Error parsing auto_upload_stats: {e.Message}");
                    _autoUploadStats = true; // Default fallback
                }
            }
            
            // Verify token if we have one
            if (!string.IsNullOrEmpty(AuthToken))
            {
                // This VerifyToken is deferred before _Ready sends the ping and does not check
                // IsOnline. If that ping is still running when the deferred call runs, the verify
                // is refused and its 'Request failed' branch keeps the saved login.
                CallDeferred(nameof(VerifyToken));
            }
        }
        catch (Exception e)
        {
            GD.PrintErr($"Failed to load local data: {e.Message}");
        }
    }
    
    #endregion
    
    #region HTTP Request Handling
    
    private Task MakeRequest(string endpoint, string method, object data, Action<BackendResponse<object>> callback)
    {
        // Endpoints are relative and are appended as given, for example 'ping.php' after the base
        // URL that SetBackendUrl ends with a slash.
        var url = _baseUrl + endpoint;
        var headers = new string[]
        {
            "Content-Type: application/json",
            "User-Agent: DuoBlocks-Game/1.0.0 (Godot/4.4.1)",
            "Accept: application/json"
        };
        
        GD.Print($"BackendManager: Making {method} request to: {url}");
        
        string body = "";
        if (data != null)
        {
            // For GET, the data becomes an escaped query string and the body stays empty; other
            // methods send it as JSON. A null value in the dictionary throws at ToString.
            if (method == "GET")
            {
                // Add query parameters for GET requests
                var queryParams = new List<string>();
                if (data is Dictionary<string, object> dict)
                {
                    foreach (var kvp in dict)
                    {
                        queryParams.Add($"{kvp.Key}={Uri.EscapeDataString(kvp.Value.ToString())}");
                    }
                }
                if (queryParams.Count > 0)
                {
                    // Appends with '&' when the endpoint already holds a query, as
                    // GetLeaderboard's does.
                    url += (url.Contains("?") ? "&" : "?") + string.Join("&", queryParams);
                }
            }
            else
            {
                body = JsonSerializer.Serialize(data);
            }
        }
        
        // Store callback for this request
        var requestId = GetHashCode() + (int)GD.Randi();
        // The id is the node's hash plus a random uint cast to int, wrapping on overflow. It only
        // has to match the metadata that OnHttpRequestCompleted reads back.
        _pendingCallbacks[requestId] = callback;
        
        // Any method string other than the four listed is sent as POST.
        var httpMethod = method switch
        {
            "GET" => HttpClient.Method.Get,
            "POST" => HttpClient.Method.Post,
            "PUT" => HttpClient.Method.Put,
            "DELETE" => HttpClient.Method.Delete,
            _ => HttpClient.Method.Post
        };
        
        // Request returns an error while another request is in flight. The callback then runs
        // synchronously, before this method returns.
        var error = _httpRequest.Request(url, headers, httpMethod, body);
        if (error != Error.Ok)
        {
            GD.PrintErr($"HTTP request failed: {error}");
            callback?.Invoke(new BackendResponse<object>
            {
                Success = false,
                Message = "Request failed"
            });
        }
        else
        {
            // Only a request that was sent owns the id; a refused one (busy) must not take it
            // from the request still running.
            SetMeta("request_callback_id", requestId);
            SetMeta("request_endpoint", endpoint);
        }
        
        // The task is already complete when returned, so awaiting callers resume without the
        // response; results arrive only through the callback.
        return Task.CompletedTask;
    }
    
    private Task MakeAuthenticatedRequest(string endpoint, string method, object data, Action<BackendResponse<object>> callback)
    {
        // Without a token, the callback runs at once with 'Not authenticated' and nothing is sent.
        if (string.IsNullOrEmpty(AuthToken))
        {
            GD.PrintErr($"BackendManager: MakeAuthenticatedRequest failed - No AuthToken for {endpoint}");
            callback?.Invoke(new BackendResponse<object>
            {
                Success = false,
                Message = "Not authenticated"
            });
            return Task.CompletedTask;
        }
        
        // Verify endpoint is correctly formatted
        var url = _baseUrl + endpoint;
        GD.Print($"BackendManager: MakeAuthenticatedRequest to {url} with bearer token");
        // Same headers as MakeRequest plus a Bearer header built from the current AuthToken, so a
        // refresh that changes AuthToken applies from the next request.
        var authHeaders = new string[]
        {
            "Content-Type: application/json",
            "User-Agent: DuoBlocks-Game/1.0.0 (Godot/4.4.1)",
            "Accept: application/json",
            $"Authorization: Bearer {AuthToken}"
        };
        
        string body = "";
        if (data != null)
        {
            if (method == "GET")
            {
                // Add query parameters for GET requests
                var queryParams = new List<string>();
                if (data is Dictionary<string, object> dict)
                {
                    foreach (var kvp in dict)
                    {
                        queryParams.Add($"{kvp.Key}={Uri.EscapeDataString(kvp.Value.ToString())}");
                    }
                }
                if (queryParams.Count > 0)
                {
                    // Unlike MakeRequest, this always uses '?'; every authenticated GET in this
                    // class passes null data, so no query is added.
                    url += "?" + string.Join("&", queryParams);
                }
            }
            else
            {
                body = JsonSerializer.Serialize(data);
            }
        }
        
        // Store callback for this request
        var requestId = GetHashCode() + (int)GD.Randi();
        _pendingCallbacks[requestId] = callback;
        
        var httpMethod = method switch
        {
            "GET" => HttpClient.Method.Get,
            "POST" => HttpClient.Method.Post,
            "PUT" => HttpClient.Method.Put,
            "DELETE" => HttpClient.Method.Delete,
            _ => HttpClient.Method.Post
        };
        
        var error = _httpRequest.Request(url, authHeaders, httpMethod, body);
        if (error != Error.Ok)
        {
            GD.PrintErr($"HTTP request failed: {error}");
            callback?.Invoke(new BackendResponse<object>
            {
                Success = false,
                Message = "Request failed"
            });
        }
        else
        {
            // Only a request that was sent owns the id; a refused one (busy) must not take it
            // from the request still running.
            SetMeta("request_callback_id", requestId);
            SetMeta("request_endpoint", endpoint);
        }
        
        return Task.CompletedTask;
    }
    
    private void OnHttpRequestCompleted(long result, long responseCode, string[] headers, byte[] body)
    {
        // Without a recorded id the answer is dropped. Only sends that Request accepted set the
        // id, so a completion pairs with the last accepted request.
        if (!HasMeta("request_callback_id"))
            return;
        
        var requestId = GetMeta("request_callback_id").AsInt32();
        var endpoint = GetMeta("request_endpoint").AsString();
        
        // Debug logging for authentication issues
        GD.Print($"BackendManager: HTTP response for {endpoint} - Code: {responseCode}, Result: {result}, BodyLength: {body?.Length ?? 0}");
        
        // A missing callback also drops the answer. The id and callback are removed before the
        // callback runs, so a new request started from inside a callback keeps the id it records.
        if (!_pendingCallbacks.TryGetValue(requestId, out var callback))
            return;
        
        _pendingCallbacks.Remove(requestId);
        RemoveMeta("request_callback_id");
        RemoveMeta("request_endpoint");
        
        try
        {
            // The result argument is not inspected; success or failure rests on responseCode
            // alone.
            if (responseCode >= 200 && responseCode < 300)
            {
                var responseText = Encoding.UTF8.GetString(body);
                GD.Print($"BackendManager: Success response received for {endpoint} ({responseText.Length} chars)");
                
                // Check if response is actually JSON
                if (string.IsNullOrEmpty(responseText) || 
                    (!responseText.TrimStart().StartsWith("{") && !responseText.TrimStart().StartsWith("[")))
                {
                    // For example, an HTML page served with 200 fails the '{' or '[' test and
                    // reaches the callback as a failure, without a BackendError signal.
                    GD.PrintErr($"BackendManager: Invalid JSON response for {endpoint}: '{responseText.Substring(0, Math.Min(responseText.Length, 100))}...'");
                    callback?.Invoke(new BackendResponse<object>
                    {
                        Success = false,
                        Message = "Invalid server response format"
                    });
                    return;
                }
                
                try
                {
                    // The server's envelope is passed on as parsed, so its own Success flag
                    // decides which branch the callback takes, even for a 2xx answer.
                    var response = JsonSerializer.Deserialize<BackendResponse<object>>(responseText);
                    callback?.Invoke(response);
                }
                catch (JsonException jsonException)
                {
                    // This catch also covers a JsonException thrown inside the callback above,
                    // which then runs a second time with Success false.
                    GD.PrintErr($"BackendManager: Failed to parse success response JSON for {endpoint}: {jsonException.Message}");
                    GD.PrintErr($"BackendManager: JSON was: '{responseText}'");
                    callback?.Invoke(new BackendResponse<object>
                    {
                        Success = false,
                        Message = "Failed to parse server response"
                    });
                }
            }
            else
            {
                // The default message is the code alone, for example 'HTTP 404'. A JSON body's
                // Message replaces it when not null.
                var errorMessage = $"HTTP {responseCode}";
                if (body.Length > 0)
                {
                    try
                    {
                        var responseText = Encoding.UTF8.GetString(body);
                        GD.Print($"BackendManager: Error response body for {endpoint}: '{responseText}'");
                        
                        // Check if response is actually JSON before parsing
                        if (responseText.TrimStart().StartsWith("{") || responseText.TrimStart().StartsWith("["))
                        {
                            var errorResponse = JsonSerializer.Deserialize<BackendResponse<object>>(responseText);
                            errorMessage = errorResponse.Message ?? errorMessage;
                        }
                        else
                        {
                            GD.PrintErr($"BackendManager: Non-JSON error response for {endpoint}: '{responseText.Substring(0, Math.Min(responseText.Length, 200))}...'");
                            errorMessage = "Server returned non-JSON response";
                        }
                    }
                    catch (JsonException jsonException)
                    {
                        GD.PrintErr($"BackendManager: Failed to parse error response JSON for {endpoint}: {jsonException.Message}");
                        errorMessage = "Failed to parse server error response";
                    }
                    catch (Exception exception)
                    {
                        GD.PrintErr($"BackendManager: Error processing response for {endpoint}: {exception.Message}");
                        errorMessage = "Unknown error processing response";
                    }
                }
                
                callback?.Invoke(new BackendResponse<object>
                {
                    Success = false,
                    Message = errorMessage
                });
                
                // Emitted after the callback, so any BackendError the callback raises comes first.
                EmitSignal(SignalName.BackendError, errorMessage, (int)responseCode);
            }
        }
        catch (JsonException jsonException)
        {
            // Reached by JsonExceptions not caught above, such as one thrown by a callback invoked
            // from the error branch; that callback then runs again.
            GD.PrintErr($"Failed to process HTTP response for {endpoint}: {jsonException.Message}. Response was not valid JSON.");
            callback?.Invoke(new BackendResponse<object>
            {
                Success = false,
                Message = "Server returned invalid response format"
            });
        }
        catch (Exception e)
        {
            // Any other exception, including one thrown inside a callback, lands here. The same
            // callback then runs again with Success false, after a possibly partly run success
            // branch.
            GD.PrintErr($"Failed to process HTTP response for {endpoint}: {e.Message}");
            callback?.Invoke(new BackendResponse<object>
            {
                Success = false,
                Message = "Failed to process response"
            });
        }
    }
    
    #endregion
    
    #region Configuration
    
    public void SetBackendUrl(string baseUrl)
    {
        // Adds a trailing slash when missing: '…/api' becomes '…/api/', so relative endpoints join
        // without a separator of their own.
        _baseUrl = baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";
        GD.Print($"Backend URL set to: {_baseUrl}");
    }
    
    public void SetAutoUploadStats(bool enabled)
    {
        _autoUploadStats = enabled;
        // The timer runs only while both the flag and the login hold. The flag is persisted, but
        // after a restart the timer starts again only through OnUserAuthenticated or this method.
        if (enabled && IsLoggedIn)
        {
            _statisticsUploadTimer.Start();
        }
        else
        {
            _statisticsUploadTimer.Stop();
        }
        SaveLocalData();
    }
    
    public Dictionary<string, object> GetLocalStatistics()
    {
        // Returns a new dictionary, so callers adding or removing keys do not change the stored
        // statistics.
        return new Dictionary<string, object>(_localStatistics);
    }
    
    /// <summary>Fetch statistics directly from the backend server</summary>
    public async Task FetchUserStatistics(Action<Dictionary<string, object>> onComplete)
    {
        if (!IsLoggedIn)
        {
            onComplete?.Invoke(null);
            return;
        }
        
        // onComplete receives the parsed dictionary, or null on any failure. Awaiting this method
        // does not wait for onComplete, since the request task completes on send.
        await MakeAuthenticatedRequest("user/statistics.php", "GET", null, (response) =>
        {
            if (response.Success && response.Data != null)
            {
                try
                {
                    // Parse the response data directly as a dictionary
                    var statisticsDict = JsonSerializer.Deserialize<Dictionary<string, object>>(response.Data.ToString());
                    onComplete?.Invoke(statisticsDict);
                }
                catch (Exception e)
                {
                    GD.PrintErr($"Failed to parse user statistics: {e.Message}");
                    onComplete?.Invoke(null);
                }
            }
            else
            {
                onComplete?.Invoke(null);
            }
        });
    }
    
    public List<BackendLeaderboardEntry> GetCachedLeaderboard(string leaderboardType, string gameMode = null, int page = 1)
    {
        // Has to be called with the same gameMode and page used in GetLeaderboard; a miss returns
        // a new empty list rather than null.
        var cacheKey = $"{leaderboardType}_{gameMode}_{page}";
        if (_cachedLeaderboards.ContainsKey(cacheKey))
        {
            return _cachedLeaderboards[cacheKey] as List<BackendLeaderboardEntry>;
        }
        return new List<BackendLeaderboardEntry>();
    }
    
    public void ForceSyncAll()
    {
        // Does nothing while offline or logged out; queued items then wait for the next reconnect
        // or login to be flushed.
        if (IsLoggedIn && IsOnline)
        {
            UploadPendingData();
            GD.Print("Forced sync of all pending data");
        }
    }
    
    #endregion
}
