/*
 * Keeps an optional account session: a token, email and name are stored in a local config file,
 * read at startup and, if online access is allowed, checked against the server before the player
 * counts as logged in. Every server call goes through PostUrl, which posts JSON and reports back
 * with a success flag, the parsed reply (or null) and the HTTP code, where code 0 means no answer.
 * Successful register and login pass through ApplySession, which saves the session, adopts the
 * server's voter ID in CommunityGoalManager and raises AccountChanged. Logout and a rejected token
 * both end in ClearSession.
 */
using Godot;
using Godot.Collections;
using System.Text;

/// <summary>
/// Freiwilliges Konto (E-Mail + Name + Passwort) — macht Votes, Highscores und
/// spaeteren Koop persistent ueber Geraetewechsel hinweg. Spielen ohne Konto
/// bleibt unveraendert; das Konto verknuepft nur den (bisher anonymen) Voter-
/// Token mit einem Login, damit z.B. Votes die Neuinstallation ueberleben.
/// Online-Endpunkt: api/auth.php.
/// </summary>
public partial class AccountManager : Node
{
    private const string AuthUrl = "https://game-server.example/api/auth.php";
    private const string SavePath = "user://account.cfg";
    private const string SettingsUrl = "https://game-server.example/api/user_settings.php";

    /// <summary>
    /// Set in _Ready, so it stays null until this node has entered the tree.
    /// </summary>
    public static AccountManager Instance { get; private set; }

    [Signal] public delegate void AccountChangedEventHandler();

    public bool IsLoggedIn { get; private set; } = false;
    public string AccountName { get; private set; } = "";
    public string AccountEmail { get; private set; } = "";
    private string _token = "";
    /// <summary>Token der angemeldeten Sitzung; null ohne Anmeldung.</summary>
    public string SessionToken => IsLoggedIn ? _token : null;
    /// <summary>Kennung des Spielers: die (vom Konto übernommene) Stimmen-ID.</summary>
    public string UserId => CommunityGoalManager.Instance?.VoterId ?? "";

    public override void _Ready()
    {
        Instance = this;
        LoadToken();
        // The loaded token alone does not log the player in: IsLoggedIn stays false and
        // SessionToken stays null until Validate gets a positive answer.
        if (_token.Length > 0 && PrivacySettings.OnlineAllowed) Validate();
    }

    private void LoadToken()
    {
        var cfg = new ConfigFile();
        // A missing or unreadable file leaves all three values as empty strings, so _Ready then
        // skips Validate.
        if (cfg.Load(SavePath) != Error.Ok) return;
        _token = (string)cfg.GetValue("account", "token", "");
        AccountEmail = (string)cfg.GetValue("account", "email", "");
        AccountName = (string)cfg.GetValue("account", "name", "");
    }

    private void SaveToken()
    {
        var cfg = new ConfigFile();
        cfg.SetValue("account", "token", _token);
        cfg.SetValue("account", "email", AccountEmail);
        cfg.SetValue("account", "name", AccountName);
        cfg.Save(SavePath);
    }

    /// <summary>
    /// All state is set and saved before the signal fires, so AccountChanged handlers read the new
    /// name, email and login flag.
    /// </summary>
    private void ApplySession(string token, string voterId, string name, string email)
    {
        _token = token;
        AccountName = name;
        AccountEmail = email;
        IsLoggedIn = true;
        SaveToken();
        // An empty voter ID keeps the device's current voter ID.
        if (!string.IsNullOrEmpty(voterId)) CommunityGoalManager.Instance?.AdoptVoterId(voterId);
        EmitSignal(SignalName.AccountChanged);
    }

    private void Post(Dictionary payload, System.Action<bool, Dictionary, long> done)
        => PostUrl(AuthUrl, payload, done);

    private void PostUrl(string url, Dictionary payload, System.Action<bool, Dictionary, long> done)
    {
        // Without online permission the callback runs at once with code 0, which FriendlyError
        // turns into the "server unreachable" message.
        if (!PrivacySettings.OnlineAllowed)
        {
            done?.Invoke(false, null, 0);
            return;
        }
        // This writes into the caller's dictionary, not into a copy.
        payload["app_key"] = "YOUR_APP_KEY";
        // Each call gets its own HttpRequest child node with a 15-second timeout. It is freed
        // either in the completion handler or right away if the request cannot start.
        HttpRequest http = new HttpRequest { Timeout = 15 };
        AddChild(http);
        http.RequestCompleted += (long result, long code, string[] headers, byte[] body) =>
        {
            http.QueueFree();
            Dictionary dict = null;
            // The reply is parsed only after a completed transfer with a non-empty body. JSON that
            // is not an object leaves dict null.
            if (result == (long)HttpRequest.Result.Success && body != null && body.Length > 0)
            {
                Variant parsed = Json.ParseString(Encoding.UTF8.GetString(body));
                if (parsed.VariantType == Variant.Type.Dictionary) dict = parsed.AsGodotDictionary();
            }
            // Success needs HTTP 200, an object reply and a true "success" field. For example, a
            // 200 reply with success false and error "login failed" gives ok false, but dict is
            // still passed on so FriendlyError can read the error.
            bool ok = code == 200 && dict != null && dict.TryGetValue("success", out Variant s) && s.AsBool();
            done?.Invoke(ok, dict, code);
        };
        Error err = http.Request(url, new string[] { "Content-Type: application/json" },
            HttpClient.Method.Post, Json.Stringify(payload));
        // If the request fails to start, callers see code 0, the same as when online access is
        // off.
        if (err != Error.Ok)
        {
            http.QueueFree();
            done?.Invoke(false, null, 0);
        }
    }

    // --- Gastkonto (Koop-Tisch / Familien-Test) -----------------------------
    public void GuestLogin(string email, string password, System.Action<bool, string, Dictionary> done)
    {
        // Sends the same login action as Login but never calls ApplySession. The raw reply goes to
        // the caller, and this device's own session is left unchanged.
        Dictionary payload = new Dictionary { ["action"] = "login", ["email"] = email, ["password"] = password };
        Post(payload, (ok, dict, code) =>
        {
            if (!ok) { done?.Invoke(false, FriendlyError(dict, code), null); return; }
            done?.Invoke(true, "", dict);
        });
    }

    // --- Automatik-Sync freier Einstellungen (DAS/ARR) -----------------------
    public void PushTimingToServer(int dasMs, int arrMs)
    {
        // Skipped without a session. The null callback means the outcome is ignored.
        if (!IsLoggedIn || string.IsNullOrEmpty(_token)) return;
        PostUrl(SettingsUrl, new Dictionary { ["action"] = "set", ["token"] = _token, ["das_ms"] = dasMs, ["arr_ms"] = arrMs }, null);
    }

    public void FetchTiming(string token, System.Action<bool, Dictionary> done)
    {
        // Uses the token it is given, not _token, and does not check IsLoggedIn. The HTTP code is
        // dropped before done is called.
        PostUrl(SettingsUrl, new Dictionary { ["action"] = "get", ["token"] = token }, (ok, dict, _) => done?.Invoke(ok, dict));
    }

    /// <summary>
    /// Uebersetzt Server-Fehlercodes (E-Mail vergeben, zu kurzes Passwort usw.)
    /// in deutsche Klartextmeldungen fuer den Login-Dialog.
    /// </summary>
    private static string FriendlyError(Dictionary dict, long code)
    {
        // A missing reply or missing "error" field leads to the default branch, where code 0 (no
        // server answer) gets a different message from any other failure.
        string err = dict != null && dict.TryGetValue("error", out Variant v) ? v.AsString() : "";
        switch (err)
        {
            case "email in use": return "Diese E-Mail hat schon ein Konto — melde dich einfach an.";
            case "bad email": return "Das sieht nicht nach einer gültigen E-Mail aus.";
            case "password too short": return "Das Passwort braucht mindestens 8 Zeichen.";
            case "name too short": return "Der Name braucht mindestens 3 Zeichen.";
            case "login failed": return "E-Mail oder Passwort stimmen nicht.";
            case "name blocked": return "Dieser Name ist nicht erlaubt — bitte wähl einen anderen.";
            case "rename limited": return "Namensänderung ist nur 1× pro Monat möglich.";
            case "rate limited": return "Zu viele Versuche — bitte kurz warten.";
            default: return code == 0 ? "Server nicht erreichbar — später erneut versuchen."
                   : "Das hat nicht geklappt — später erneut versuchen.";
        }
    }

    public void Register(string email, string password, string name, System.Action<bool, string> done)
    {
        Dictionary payload = new Dictionary
        {
            ["action"] = "register", ["email"] = email, ["password"] = password, ["name"] = name,
            ["voter"] = CommunityGoalManager.Instance?.VoterId ?? ""
        };
        Post(payload, (ok, dict, code) =>
        {
            if (!ok) { done?.Invoke(false, FriendlyError(dict, code)); return; }
            // Without a "voter_id" the empty string keeps the current voter ID. Without a "name"
            // the name the player typed is used.
            ApplySession(dict["token"].AsString(),
                dict.TryGetValue("voter_id", out Variant v) ? v.AsString() : "",
                dict.TryGetValue("name", out Variant n) ? n.AsString() : name, email);
            done?.Invoke(true, "");
        });
    }

    public void Login(string email, string password, System.Action<bool, string> done)
    {
        Dictionary payload = new Dictionary { ["action"] = "login", ["email"] = email, ["password"] = password };
        Post(payload, (ok, dict, code) =>
        {
            if (!ok) { done?.Invoke(false, FriendlyError(dict, code)); return; }
            // Unlike Register, a missing "name" in the reply gives an empty account name.
            ApplySession(dict["token"].AsString(),
                dict.TryGetValue("voter_id", out Variant v) ? v.AsString() : "",
                dict.TryGetValue("name", out Variant n) ? n.AsString() : "", email);
            done?.Invoke(true, "");
        });
    }

    private void Validate()
    {
        Dictionary payload = new Dictionary { ["action"] = "validate", ["token"] = _token };
        Post(payload, (ok, dict, code) =>
        {
            // Only a 401 removes the stored session. Being offline, a timeout or a server error
            // keeps the token for the next start, with IsLoggedIn still false.
            if (!ok) { if (code == 401) ClearSession(); return; }
            IsLoggedIn = true;
            if (dict.TryGetValue("name", out Variant n)) AccountName = n.AsString();
            if (dict.TryGetValue("email", out Variant e)) AccountEmail = e.AsString();
            if (dict.TryGetValue("voter_id", out Variant v))
                CommunityGoalManager.Instance?.AdoptVoterId(v.AsString());
            // Writes the name and email from the server back to the file, so the next start loads
            // them.
            SaveToken();
            EmitSignal(SignalName.AccountChanged);
            GD.Print($"👤 Konto: angemeldet als {AccountName}");
        });
    }

    /// <summary>Konto umbenennen (max. 1×/30 Tage, serverseitig erzwungen).</summary>
    public void ChangeName(string newName)
    {
        if (!IsLoggedIn || string.IsNullOrEmpty(_token)) return;
        Dictionary payload = new Dictionary { ["action"] = "change_name", ["token"] = _token, ["name"] = newName };
        Post(payload, (ok, dict, code) =>
        {
            if (!ok)
            {
                GD.Print($"👤 Konto-Umbenennung abgelehnt (HTTP {code})");
                return;
            }
            // Stores the requested name, not a value from the reply.
            AccountName = newName;
            SaveToken();
            EmitSignal(SignalName.AccountChanged);
        });
    }

    /// <summary>Fordert einen Reset-Code an.</summary>
    public void RequestPasswordReset(string email, System.Action<bool> done)
    {
        Dictionary payload = new Dictionary { ["action"] = "request_reset", ["email"] = email };
        // Only the success flag is passed on, so the dialog cannot tell an unknown email from a
        // network failure.
        Post(payload, (ok, dict, code) => done?.Invoke(ok));
    }

    public void DoPasswordReset(string email, string resetCode, string newPassword, System.Action<bool, string> done)
    {
        Dictionary payload = new Dictionary { ["action"] = "do_reset", ["email"] = email, ["code"] = resetCode, ["new_password"] = newPassword };
        Post(payload, (ok, dict, code) =>
        {
            if (ok) { done?.Invoke(true, ""); return; }
            string err = dict != null && dict.TryGetValue("error", out Variant e) ? e.AsString() : "";
            // "reset failed" gets its own message about the code. Every other error goes through
            // FriendlyError.
            done?.Invoke(false, err == "reset failed"
                ? "Code falsch oder abgelaufen — fordere notfalls einen neuen an."
                : FriendlyError(dict, code));
        });
    }

    public void Logout(System.Action done = null)
    {
        // The token is read into the payload before ClearSession empties it.
        Dictionary payload = new Dictionary { ["action"] = "logout", ["token"] = _token };
        // The logout request is sent without waiting for its answer. The local session is cleared
        // right away, even when offline.
        Post(payload, (ok, dict, code) => { });
        ClearSession();
        done?.Invoke();
    }

    private void ClearSession()
    {
        // Empty values are written rather than the file being deleted. The next LoadToken then
        // reads an empty token, and _Ready skips Validate.
        _token = "";
        IsLoggedIn = false;
        AccountName = "";
        AccountEmail = "";
        SaveToken();
        EmitSignal(SignalName.AccountChanged);
    }
}
