/*
 * Declares the menu's outgoing signals, which request a game in a given mode, playback or
 * verification of a replay file by path, opening a submenu, or quitting. It also holds fields for
 * player counts, news messages and update text, and two helpers that read numbers from Godot
 * dictionaries.
 */
using Godot;
using System;
using System.Collections.Generic;

/// <summary>
/// Main menu
/// </summary>
public partial class MainMenu : Control
{
    [Signal]
    public delegate void StartGameEventHandler(GameMode mode);

    [Signal]
    public delegate void TutorialRequestedEventHandler();

    [Signal]
    public delegate void ShowSettingsEventHandler();

    [Signal]
    public delegate void ShowStatsEventHandler();

    [Signal]
    public delegate void ShowOnlineMenuEventHandler();

    [Signal]
    public delegate void ShowLocalMultiplayerEventHandler();

    [Signal]
    public delegate void ShowAchievementsEventHandler();

    [Signal]
    public delegate void PlayReplayRequestedEventHandler(string path);

    [Signal]
    public delegate void VerifyReplayRequestedEventHandler(string path);
    [Signal] public delegate void ShowProfileMenuEventHandler();
	[Signal] public delegate void ShowHotSeatEventHandler();
	[Signal] public delegate void ShowTournamentSetupEventHandler();

    [Signal]
    public delegate void QuitGameEventHandler();

    private int _dailyStatsPlayers = -1;
    private Godot.Collections.Array _onlineNow = new Godot.Collections.Array();
    private readonly System.Collections.Generic.List<Godot.Collections.Dictionary> _lastNewsMessages = new();
    private string _updateUrl = "";
    private string _serverLatest = "";
    private string _serverNote = "";

    public MainMenu()
	{
	}
    private static int _tipTickerIndex = -1;
    internal static long ReadLong(Godot.Collections.Dictionary entry, string key)
    {
        // The value is read as a double and cast, which truncates toward zero: 3.9 gives 3. A
        // missing key gives 0.
        return entry.TryGetValue(key, out var v) ? (long)v.AsDouble() : 0L;
    }
    /// <summary>
    /// Works like ReadLong but returns an int, with a fallback the caller picks. For example, a
    /// missing key with fallback 5 returns 5, and a stored 7.6 returns 7.
    /// </summary>
    internal static int ReadInt(Godot.Collections.Dictionary d, string key, int fallback) { return d.TryGetValue(key, out var v) ? (int)v.AsDouble() : fallback; }
}
