using Godot;
using Godot.Collections;
using System;
using System.Collections.Generic;

/// <summary>
/// Herausforderungen und Tages-Bestenliste für den Einladungs- und den Daily-Dialog, über die
/// eigenen Server: Match-Stand aus match.php (LiveMatchManager), Ablehnen über presence.php,
/// die Daily-Liste aus leaderboard.php. Spieler-Kennung ist die Stimmen-ID.
/// </summary>
public partial class NakamaManager : Node
{
    private const string PresenceUrl = "https://duoblock.example/api/presence.php";
    private const string LeaderboardUrl = "https://duoblock.example/api/leaderboard.php";

    /// <summary>Sitzung des Spielers; user_id ist die Stimmen-ID.</summary>
    public class Session
    {
        public string user_id = "";
    }

    /// <summary>null, solange es keine Stimmen-ID gibt.</summary>
    public Session session
    {
        get
        {
            string voter = CommunityGoalManager.Instance?.VoterId ?? "";
            return voter.Length > 0 ? new Session { user_id = voter } : null;
        }
    }

    /// <summary>Heutige Daily-Challenge-Bestenliste (Rangfolge), gefüllt von RequestDailyStatus.</summary>
    public List<LeaderboardEntry> DailyLeaderboardPlayers { get; private set; } = new List<LeaderboardEntry>();

    /// <summary>
    /// Stand eines Live-Match-Codes aus Sicht des Eingeladenen: "open" (er ist noch nicht drin),
    /// "waiting" (schon beigetreten, Lobby), "playing" (läuft), "finished" (vorbei),
    /// "" (unbekannter Code oder Server nicht erreichbar).
    /// </summary>
    public void ChallengeStatus(string code, Action<string> done)
    {
        var lmm = LiveMatchManager.Instance;
        if (lmm == null) { done?.Invoke(""); return; }
        lmm.State(code, (ok, d) => {
            if (d == null) { done?.Invoke(""); return; }
            if (!ok) {
                string error = d.TryGetValue("error", out Variant e) ? e.AsString() : "";
                done?.Invoke(error == "not found" ? "" : "open");
                return;
            }
            string status = d.TryGetValue("status", out Variant s) ? s.AsString() : "";
            done?.Invoke(status == "running" ? "playing" : status == "done" ? "finished" : "waiting");
        });
    }

    /// <summary>Lehnt die Einladung ab: die offene Einladung im Presence-Dienst wird gelöscht.</summary>
    public void ChallengeDecline(string code)
    {
        if (!PrivacySettings.OnlineAllowed) return;
        var payload = new Dictionary {
            {"action","clear"}, {"code",code}, {"app_key","YOUR_APP_KEY"},
            {"voter",CommunityGoalManager.Instance?.VoterId ?? ""},
        };
        var http = new HttpRequest();
        AddChild(http);
        http.RequestCompleted += (result, code2, headers, body) => http.QueueFree();
        if (http.Request(PresenceUrl, new[] { "Content-Type: application/json" },
            HttpClient.Method.Post, Json.Stringify(payload)) != Error.Ok)
            http.QueueFree();
    }

    /// <summary>Lädt die heutige Daily-Bestenliste neu und nimmt danach die Ladeanzeige weg.</summary>
    public void RequestDailyStatus()
    {
        if (!PrivacySettings.OnlineAllowed) { LoadingOverlay.Hide(); return; }
        string voter = CommunityGoalManager.Instance?.VoterId ?? "";
        var http = new HttpRequest { Timeout = 10 };
        AddChild(http);
        http.RequestCompleted += (result, code, headers, body) => {
            http.QueueFree();
            LoadingOverlay.Hide();
            if (result != (long)HttpRequest.Result.Success || code != 200) return;
            var parsed = Json.ParseString(System.Text.Encoding.UTF8.GetString(body));
            if (parsed.VariantType != Variant.Type.Dictionary) return;
            var d = parsed.AsGodotDictionary();
            if (!d.TryGetValue("entries", out Variant ev) || ev.VariantType != Variant.Type.Array) return;
            var list = new List<LeaderboardEntry>();
            int rank = 0;
            foreach (Variant v in ev.AsGodotArray()) {
                var e = v.AsGodotDictionary();
                string name = e.TryGetValue("name", out Variant n) ? n.AsString() : "";
                string owner = e.TryGetValue("voter", out Variant o) ? o.AsString() : "";
                long score = e.TryGetValue("score", out Variant s) ? (long)s.AsDouble() : 0;
                list.Add(new LeaderboardEntry {
                    Rank = ++rank, Username = name, DisplayName = name, Score = score,
                    FormattedScore = score.ToString("N0"), ownerId = owner, IsCurrentUser = owner == voter,
                });
            }
            DailyLeaderboardPlayers = list;
        };
        if (http.Request(LeaderboardUrl + "?action=list&mode=DailyChallenge&voter=" + Uri.EscapeDataString(voter)) != Error.Ok) {
            http.QueueFree();
            LoadingOverlay.Hide();
        }
    }
}
