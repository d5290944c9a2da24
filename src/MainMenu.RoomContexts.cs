/*
 * Handles the menu side of group rooms and tournaments. Each context class holds the widgets and
 * identifiers for one dialog, and its methods are wired to button presses, timers and dialog
 * visibility. Requests go out as action dictionaries through RoomPost or TournamentPost, and a
 * reply is acted on only when the transport flag is true and RoomOk accepts it; the room or
 * tournament dictionary it carries is then drawn. A waiting room counts down to a local deadline
 * and starts the game once. A room remembered from earlier either shows its result or can be
 * resumed: the player's stored moves are collected without gaps from index 0 and handed to
 * GameManager, and then StartRoomGame runs.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class MainMenu : Control
{
    // ── Gruppen-Raum: Warteraum (Countdown, Start, Verlassen) ──
    private sealed partial class RoomLobbyState
    {
        /// <summary>
        /// Pushed room updates are dropped silently when the transport fails or RoomOk rejects the
        /// reply, so the last drawn state stays on screen. The chat is redrawn only when the reply
        /// carries a "chat" key.
        /// </summary>
        internal void OnRoomUpdate(bool ok, Godot.Collections.Dictionary d)
        {
            if (!ok || !MainMenu.RoomOk(d))
            {
                return;
            }
            DrawRoom(d["room"].AsGodotDictionary());
            if (d.ContainsKey("chat"))
            {
                DrawChat(d["chat"]);
            }
        }

        /// <summary>
        /// Does nothing until a positive local deadline has been set, and nothing once the game has
        /// started. Before the deadline it only updates the label; after it, it starts the game.
        /// </summary>
        internal void TickCountdown()
        {
            if (localDeadlineMs <= 0 || started)
            {
                return;
            }
            long remaining = localDeadlineMs - (long)Time.GetTicksMsec();
            if (remaining > 0)
            {
                // Remaining milliseconds are rounded up to whole seconds, so the label never reads
                // 0 before the start. For example, 1200 ms shows 2 and 1 ms shows 1.
                statusLabel.Text = string.Format(Menu.Tr("Start in {0} ..."), (int)Math.Ceiling(remaining / 1000d));
                return;
            }
            if (!started)
            {
                // started is set before the dialog is freed and the game is started. Later ticks
                // then return early, and OnDialogVisibilityChanged, which checks the same flag,
                // does not send a leave for the room being started.
                started = true;
                if (GodotObject.IsInstanceValid(dialog))
                {
                    dialog.QueueFree();
                }
                Menu.StartRoomGame(code, seed, rules);
            }
        }

        /// <summary>
        /// The start button stays disabled until a reply arrives. The reply delegate is created on
        /// the first request and reused for later ones.
        /// </summary>
        internal void RequestStart()
        {
            startButton.Disabled = true;
            if (startReply == null)
            {
                startReply = OnStartReply;
            }
            Menu.RoomPost(new Godot.Collections.Dictionary()
            {
                ["action"] = "start",
                ["code"] = code,
            }, startReply);
        }

        /// <summary>
        /// On success the returned room is drawn and the button is left as it is. On failure the
        /// button is re-enabled, but only if it still exists, because the dialog may have been
        /// freed while the request was pending.
        /// </summary>
        internal void OnStartReply(bool ok, Godot.Collections.Dictionary d)
        {
            if (ok && MainMenu.RoomOk(d))
            {
                DrawRoom(d["room"].AsGodotDictionary());
                return;
            }
            if (GodotObject.IsInstanceValid(startButton))
            {
                startButton.Disabled = false;
            }
        }

        /// <summary>
        /// Runs on every visibility change, and only hiding matters. Hiding before the game has
        /// started counts as leaving: a leave request is sent with a reply that ignores its result,
        /// and the remembered room is forgotten so it is not offered again. The dialog is freed in
        /// either case.
        /// </summary>
        internal void OnDialogVisibilityChanged()
        {
            if (dialog.Visible)
            {
                return;
            }
            if (!started)
            {
                Menu.RoomPost(new Godot.Collections.Dictionary()
                {
                    ["action"] = "leave",
                    ["code"] = code,
                }, (_, _) => { });
                RoomMemory.Forget();
            }
            dialog.QueueFree();
        }

        // This half names the waiting room's parts differently from the half in MainMenu.DialogHandlers.cs:
        // Menu is the menu, DrawRoom draws the room, DrawChat the chat.
        internal MainMenu Menu => menu;

        internal void DrawRoom(Godot.Collections.Dictionary room) => RenderRoom(room);

        internal void DrawChat(Variant chat) => RenderChat(chat);

        /// <summary>Reply handlers kept once and passed to every start or kick request.</summary>
        internal Action<bool, Godot.Collections.Dictionary> startReply;
        internal Action<bool, Godot.Collections.Dictionary> kickReply;

        // Reply of the state poll from OnTick: room and chat are drawn as OnRoomUpdate does.
        internal void OnStateReply(bool ok, Godot.Collections.Dictionary d) => OnRoomUpdate(ok, d);
    }

    // ── Gruppen-Raum: Mitspieler entfernen ──
    private sealed class KickContext
    {
        /// <summary>
        /// One instance per kick button. It ties the button to the voter to remove and to the
        /// waiting room whose code and shared reply handler are used.
        /// </summary>
        public Button kickBtn;
        public string targetVoter;
        public RoomLobbyState room;

        internal void Kick()
        {
            // The button is disabled as soon as the request is built, so a second press cannot
            // send another kick.
            kickBtn.Disabled = true;
            var request = new Godot.Collections.Dictionary()
            {
                ["action"] = "kick",
                ["code"] = room.code,
                ["target"] = targetVoter,
            };
            // The reply handler is created on the first kick and stored on the room, so every
            // later kick in that room reuses it. Failed replies are ignored, and success redraws
            // the room.
            if (room.kickReply == null)
            {
                room.kickReply = (ok, d) =>
                {
                    if (ok && MainMenu.RoomOk(d))
                    {
                        room.DrawRoom(d["room"].AsGodotDictionary());
                    }
                };
            }
            room.Menu.RoomPost(request, room.kickReply);
        }
    }

    // ── Gruppen-Raum lief noch: Ergebnis zeigen oder wieder einsteigen ──
    private sealed class RoomCheckContext
    {
        public MainMenu menu;
        public string code;

        /// <summary>
        /// Checks a room remembered from an earlier session. If the reply fails or is rejected,
        /// nothing is shown. Status "open" means the room never started, so the memory is dropped
        /// and no dialog appears. Any other status opens a result dialog, and "done" selects the
        /// finished-room text over the still-running text.
        /// </summary>
        internal void OnRoomChecked(bool ok, Godot.Collections.Dictionary d)
        {
            var result = new RoomResultContext();
            result.check = this;
            if (!ok || !MainMenu.RoomOk(d))
            {
                return;
            }
            var room = d["room"].AsGodotDictionary();
            string status = room["status"].AsString();
            if (status == "open")
            {
                RoomMemory.Forget();
                return;
            }
            result.dialog = new AcceptDialog()
            {
                Title = menu.Tr("Gruppen-Raum lief noch"),
                OkButtonText = menu.Tr("Verwerfen"),
            };
            MainMenu.StyleMenuDialog(result.dialog);
            menu.AddChild(result.dialog);
            var box = new VBoxContainer()
            {
                CustomMinimumSize = new Vector2(440f, 0f),
            };
            box.AddThemeConstantOverride("separation", 10);
            result.dialog.AddChild(box);
            box.AddChild(MainMenu.MakeWrapLabel(status == "done"
                ? menu.Tr("Dein Gruppen-Raum ist inzwischen fertig — hier ist das Ergebnis:")
                : menu.Tr("Dein Gruppen-Raum läuft noch! Dein Brett kann WIEDERHERGESTELLT werden: Deine Züge liegen auf dem Server und werden nachgespielt — du steigst genau dort ein, wo du warst."),
                420f, 13, new Color(0.85f, 0.89f, 0.97f, 1f)));
            result.list = new VBoxContainer();
            result.list.AddThemeConstantOverride("separation", 2);
            box.AddChild(result.list);
            result.winnerLabel = MainMenu.MakeWrapLabel("", 420f, 13, new Color(1f, 0.84f, 0.42f, 1f));
            box.AddChild(result.winnerLabel);
            result.ShowPlayers(room);
            // resumed starts false, so closing the dialog without resuming forgets the room in
            // OnVisibilityChanged.
            result.resumed = false;
            // Only a running room gets the resume button and the state poll; other statuses just
            // show the list once.
            if (status == "running")
            {
                var resume = new ResumeContext();
                resume.result = result;
                resume.resumeButton = new Button()
                {
                    Text = menu.Tr("🔁 Wieder einsteigen (Brett wiederherstellen)"),
                    CustomMinimumSize = new Vector2(360f, 46f),
                    ThemeTypeVariation = "PrimaryButton",
                };
                var center = new CenterContainer();
                center.AddChild(resume.resumeButton);
                box.AddChild(center);
                resume.resumeButton.Pressed += resume.Resume;
                // The timer is a child of the dialog, so freeing the dialog also frees the timer
                // and ends the polling. Until then, Poll requests the room state every 2 seconds.
                var poll = new Timer()
                {
                    WaitTime = 2d,
                    Autostart = true,
                };
                result.dialog.AddChild(poll);
                poll.Timeout += result.Poll;
            }
            result.dialog.VisibilityChanged += result.OnVisibilityChanged;
            result.dialog.PopupCentered();
            menu.ClampDialogToViewport(result.dialog);
        }
    }

    /// <summary>
    /// Shared state for the result dialog, used by the poll timer, the resume button's context and
    /// the visibility handler. It reaches the menu and the room code through check.
    /// </summary>
    private sealed class RoomResultContext
    {
        public VBoxContainer list;
        public Label winnerLabel;
        public bool resumed;
        public AcceptDialog dialog;
        public RoomCheckContext check;
        public Action<bool, Godot.Collections.Dictionary> stateReply;

        /// <summary>
        /// Rebuilds the player list from scratch on each call. Rank is the player's 1-based
        /// position in the server's players array and is not sorted here. The local player's row is
        /// highlighted by matching voter ids.
        /// </summary>
        internal void ShowPlayers(Godot.Collections.Dictionary room)
        {
            if (!GodotObject.IsInstanceValid(list))
            {
                return;
            }
            // Old rows are queued for freeing rather than removed at once, so they vanish at the
            // end of the frame while the new rows are added.
            foreach (Node child in list.GetChildren())
            {
                child.QueueFree();
            }
            string myVoter = CommunityGoalManager.Instance?.VoterId ?? "";
            int rank = 0;
            long totalLines = 0;
            string winnerName = "";
            string winnerVoter = room.TryGetValue("winner_voter", out var winner) ? winner.AsString() : "";
            if (room.TryGetValue("players", out var players))
            {
                foreach (Variant entry in players.AsGodotArray())
                {
                    rank++;
                    var player = entry.AsGodotDictionary();
                    // totalLines adds up the lines of every listed player. For example, players
                    // with 12 and 30 lines give 42, and that total is reported as the winner's
                    // credit.
                    totalLines += player["lines"].AsInt64();
                    if (player["voter"].AsString() == winnerVoter)
                    {
                        winnerName = player["name"].AsString();
                    }
                    var label = new Label()
                    {
                        Text = string.Format(check.menu.Tr("{0}. {1} — {2:N0} Punkte · {3} Linien"),
                            rank, player["name"].AsString(), player["score"].AsInt64(), player["lines"].AsInt64()),
                    };
                    label.AddThemeFontSizeOverride("font_size", 14);
                    if (player["voter"].AsString() == myVoter)
                    {
                        label.AddThemeColorOverride("font_color", new Color(1f, 0.9f, 0.5f, 1f));
                    }
                    list.AddChild(label);
                }
            }
            // Only a finished room shows the winner line and clears the room memory. The winner
            // line stays empty when no listed player matches winner_voter.
            if (room["status"].AsString() == "done")
            {
                winnerLabel.Text = winnerName.Length > 0
                    ? string.Format(check.menu.Tr("Sieger: {0} — bekommt {1:N0} Linien fürs Community-Ziel gutgeschrieben"), winnerName, totalLines)
                    : "";
                RoomMemory.Forget();
            }
        }

        /// <summary>
        /// The reply delegate is created on the first poll and reused by every later timer tick.
        /// </summary>
        internal void Poll()
        {
            if (stateReply == null)
            {
                stateReply = OnStateReply;
            }
            check.menu.RoomPost(new Godot.Collections.Dictionary()
            {
                ["action"] = "state",
                ["code"] = check.code,
            }, stateReply);
        }

        /// <summary>
        /// A reply is drawn only while the dialog still exists and is visible, so a poll answered
        /// after the dialog closed is ignored.
        /// </summary>
        internal void OnStateReply(bool ok, Godot.Collections.Dictionary d)
        {
            if (ok && MainMenu.RoomOk(d) && GodotObject.IsInstanceValid(dialog) && dialog.Visible)
            {
                ShowPlayers(d["room"].AsGodotDictionary());
            }
        }

        /// <summary>
        /// Hiding without having resumed forgets the room. Resume sets resumed before it frees the
        /// dialog, so the memory is kept for the resumed game.
        /// </summary>
        internal void OnVisibilityChanged()
        {
            if (dialog.Visible)
            {
                return;
            }
            if (!resumed)
            {
                RoomMemory.Forget();
            }
            dialog.QueueFree();
        }
    }

    private sealed class ResumeContext
    {
        public Button resumeButton;
        public RoomResultContext result;

        /// <summary>
        /// While the moves are fetched, the button is disabled and relabelled. after_idx 0 asks for
        /// the player's moves from the very first one.
        /// </summary>
        internal void Resume()
        {
            resumeButton.Disabled = true;
            resumeButton.Text = result.check.menu.Tr("Hole Spielstand ...");
            result.check.menu.RoomPost(new Godot.Collections.Dictionary()
            {
                ["action"] = "myops",
                ["code"] = result.check.code,
                ["after_idx"] = 0,
            }, OnOpsReceived);
        }

        /// <summary>
        /// A failed or rejected reply restores the button's label and enables it, so the player can
        /// try again.
        /// </summary>
        internal void OnOpsReceived(bool ok, Godot.Collections.Dictionary d)
        {
            if (!ok || !MainMenu.RoomOk(d))
            {
                resumeButton.Disabled = false;
                resumeButton.Text = result.check.menu.Tr("🔁 Wieder einsteigen (Brett wiederherstellen)");
                return;
            }
            // Züge lückenlos ab Index 0 einsammeln
            var lines = new List<string>();
            int total = 0;
            if (d.TryGetValue("events", out var events))
            {
                foreach (Variant ev in events.AsGodotArray())
                {
                    var batch = ev.AsGodotDictionary();
                    // Each batch begins at its "from" index. Moves already collected are skipped,
                    // and a gap ends that batch. For example, with total 5, a batch from 3 with
                    // four ops skips 3 and 4, adds 5 and 6, and total becomes 7. A batch from 9
                    // stops at its first op, but later batches are still examined.
                    int from = (int)batch["from"].AsInt64();
                    var ops = batch["ops"].AsGodotArray();
                    for (int i = 0; i < ops.Count; i++)
                    {
                        int index = from + i;
                        if (index < total)
                        {
                            continue;
                        }
                        if (index > total)
                        {
                            break;
                        }
                        lines.Add(ops[i].AsString());
                        total++;
                    }
                }
            }
            // A missing seed becomes 0 and is treated as an incomplete game. The label changes but
            // the button stays disabled, and no game starts.
            int seed = d.TryGetValue("seed", out var seedValue) ? (int)seedValue.AsInt64() : 0;
            // Rules are used only when the value is a dictionary; otherwise an empty rule set is
            // passed on.
            var rules = d.TryGetValue("rules", out var rulesValue) && rulesValue.VariantType == Variant.Type.Dictionary
                ? rulesValue.AsGodotDictionary()
                : new Godot.Collections.Dictionary();
            if (seed == 0)
            {
                resumeButton.Text = result.check.menu.Tr("Spielstand unvollständig");
                return;
            }
            // The collected moves and their count are stored on GameManager before StartRoomGame
            // is called.
            GameManager.PendingRestoreLines = lines;
            GameManager.PendingRestoreTotal = total;
            // resumed is set before the dialog is freed, so its visibility handler keeps the room
            // memory.
            result.resumed = true;
            if (GodotObject.IsInstanceValid(result.dialog))
            {
                result.dialog.QueueFree();
            }
            GD.Print($"🔁 Raum-Wiedereinstieg: {lines.Count} Zeilen geladen (Seed {seed})");
            result.check.menu.StartRoomGame(result.check.code, seed, rules);
        }
    }

    // ── Turnier erstellen / beitreten ──
    private sealed class TournamentEntryContext
    {
        public LineEdit teamEdit;
        public Button createButton;
        public Label statusLabel;
        public MainMenu menu;
        public OptionButton sizeChoice;
        public OptionButton timeChoice;
        public SpinBox taktSpin;
        public CheckBox rebalanceCheck;
        public AcceptDialog dialog;
        public LineEdit codeEdit;
        public Button joinButton;

        /// <summary>
        /// Uses the live-match display name, or "Spieler" when no LiveMatchManager instance exists.
        /// The trimmed partner name is remembered on every call, even when it is empty. A non-empty
        /// partner turns the entry into a team name built from both names.
        /// </summary>
        internal string EntrantName()
        {
            string name = LiveMatchManager.Instance?.PlayerDisplayName() ?? "Spieler";
            string partner = teamEdit.Text.Trim();
            TournamentMemory.RememberPartner(partner);
            if (partner.Length <= 0)
            {
                return name;
            }
            return name + " ＆ " + partner + " 👥";
        }

        /// <summary>
        /// The size cap and time limit come from the selected items' ids, not their positions. The
        /// takt value is truncated to an int. The player's stats are added to the request before it
        /// is posted.
        /// </summary>
        internal void Create()
        {
            createButton.Disabled = true;
            statusLabel.Text = menu.Tr("Erstelle Turnier ...");
            var request = new Godot.Collections.Dictionary()
            {
                ["action"] = "create",
                ["name"] = EntrantName(),
                ["size_cap"] = sizeChoice.GetSelectedId(),
            };
            request["rules"] = new Godot.Collections.Dictionary()
            {
                ["time_limit_min"] = timeChoice.GetSelectedId(),
                ["start_takt"] = (int)taktSpin.Value,
                ["rebalance"] = rebalanceCheck.ButtonPressed,
            };
            menu.RoomAddMyStats(request);
            menu.TournamentPost(request, OnCreated);
        }

        /// <summary>
        /// The create button is re-enabled only on failure. On success the entry dialog is closed,
        /// and the board dialog opens with the returned tournament.
        /// </summary>
        internal void OnCreated(bool ok, Godot.Collections.Dictionary d)
        {
            if (!ok || !MainMenu.RoomOk(d))
            {
                createButton.Disabled = false;
                statusLabel.Text = menu.Tr("Server nicht erreichbar — gleich nochmal versuchen.");
                return;
            }
            if (GodotObject.IsInstanceValid(dialog))
            {
                dialog.Hide();
                dialog.QueueFree();
            }
            menu.ShowTournamentBoardDialog(d["tournament"].AsGodotDictionary());
        }

        internal void Join()
        {
            // The code is trimmed and upper-cased. Codes shorter than 4 characters are rejected
            // locally, and no request is sent.
            string code = codeEdit.Text.Trim().ToUpperInvariant();
            if (code.Length < 4)
            {
                statusLabel.Text = menu.Tr("Bitte den 5-stelligen Code eingeben.");
                return;
            }
            joinButton.Disabled = true;
            statusLabel.Text = menu.Tr("Trete bei ...");
            var request = new Godot.Collections.Dictionary()
            {
                ["action"] = "join",
                ["code"] = code,
                ["name"] = EntrantName(),
            };
            menu.RoomAddMyStats(request);
            menu.TournamentPost(request, OnJoined);
        }

        internal void OnJoined(bool ok, Godot.Collections.Dictionary d)
        {
            // The join button is re-enabled on every reply, successful or not.
            joinButton.Disabled = false;
            if (!ok || !MainMenu.RoomOk(d))
            {
                // d is checked for null before its "error" key is read. Known error strings get
                // specific messages, and anything else falls back to a general join failure.
                string error = d == null || !d.ContainsKey("error") ? "" : d["error"].AsString();
                switch (error)
                {
                    case "not found":
                        statusLabel.Text = menu.Tr("Kein Turnier mit diesem Code gefunden.");
                        break;
                    case "full":
                        statusLabel.Text = menu.Tr("Dieses Turnier ist schon voll.");
                        break;
                    case "already running":
                        statusLabel.Text = menu.Tr("Dieses Turnier läuft bereits.");
                        break;
                    default:
                        statusLabel.Text = menu.Tr("Beitritt fehlgeschlagen — Code prüfen.");
                        break;
                }
                return;
            }
            if (GodotObject.IsInstanceValid(dialog))
            {
                dialog.Hide();
                dialog.QueueFree();
            }
            menu.ShowTournamentBoardDialog(d["tournament"].AsGodotDictionary());
        }

        /// <summary>
        /// Only hiding matters; a hidden entry dialog is freed.
        /// </summary>
        internal void OnDialogVisibilityChanged()
        {
            if (!dialog.Visible)
            {
                dialog.QueueFree();
            }
        }
    }

    // ── Turnier-Tafel ──
    private sealed partial class TournamentBoardView
    {
        /// <summary>
        /// Fields shared by the tournament board's handlers: the tournament code, the dialog and
        /// its content area, the local voter id and the board's controls.
        /// </summary>
        public string code;
        public bool closed;
        public AcceptDialog dialog;
        public VBoxContainer content;
        public CenterContainer actionWrap;
        public string myVoter;
        public MainMenu menu;
        public Label statusLabel;
        public Button leaveButton;
        public bool busy;
        public Action<bool, Godot.Collections.Dictionary> stateReply;

        /// <summary>
        /// Copies the tournament code to the system clipboard so it can be passed on to others.
        /// </summary>
        internal void CopyCode()
        {
            DisplayServer.ClipboardSet(code);
        }
    }
}
