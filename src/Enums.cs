/// <summary>
/// Declares the value sets used across the game: achievements, sign-in, controllers, daily
/// objectives, game modes and states, input, leaderboards, layouts, local and online multiplayer,
/// tournaments, pieces, time and weather. No member has an explicit number, so each one takes its
/// zero-based position in the list as its value. Any code that stores, compares or casts these
/// values depends on the order in which the members are declared.
/// </summary>
public enum AchievementCategory
{
    Gameplay,
    Scoring,
    Speed,
    Social,
    Collection,
    Special,
    Hidden
}

public enum AchievementRarity
{
    Common,
    Uncommon,
    Rare,
    Epic,
    Legendary
}

public enum AchievementType
{
    Counter,
    Milestone,
    Conditional,
    Progressive,
    Instant
}

/// <summary>
/// None comes first, so it is the zero value that an unassigned AuthProvider field holds.
/// </summary>
public enum AuthProvider
{
    None,
    Email,
    Google,
    Apple,
    GameCenter,
    Steam,
    Guest
}

public enum ControllerType
{
    Generic,
    Xbox,
    PlayStation,
    SwitchPro,
    Steam
}

/// <summary>
/// Running is first, so a new or unassigned status reads as Running.
/// </summary>
public enum DailyObjectiveStatus
{
    Running,
    Won,
    Failed
}

public enum DailyObjectiveType
{
    ScoreTarget,
    TetrisHunt,
    Cleanup,
    ClearSide,
    Balance,
    Minimalist,
    SteadyHands
}

public enum GameMode
{
    Marathon,
    Sprint,
    PointTarget,
    Challenge,
    DirectFight1,
    DirectFight2,
    DailyChallenge,
    TimeAttack,
    Zen
}

/// <summary>
/// Menu is the zero value, so an unassigned GameState reads as Menu.
/// </summary>
public enum GameState
{
    Menu,
    Playing,
    Paused,
    GameEnded
}

public enum HotSeatMode
{
    AlternateEveryPiece,
    AlternateEveryRound,
    AlternateOnGameOver,
    AlternateEveryTime
}

/// <summary>
/// The Top and Bottom members form two matching sets of seven, one set per play area. None is first
/// and is the zero default.
/// </summary>
public enum InputAction
{
    None,
    TopMoveLeft,
    TopMoveRight,
    TopSoftDrop,
    TopHardDrop,
    TopRotateLeft,
    TopRotateRight,
    TopMoveStop,
    BottomMoveLeft,
    BottomMoveRight,
    BottomSoftDrop,
    BottomHardDrop,
    BottomRotateLeft,
    BottomRotateRight,
    BottomMoveStop,
    RotateAreas,
    HardDropBoth,
    SwapPieces,
    CycleTheme,
    CycleWeather,
    ToggleEnhancedGraphics,
    Pause,
    Restart
}

public enum InputContext
{
    MainMenu,
    InGame,
    ProfileMenu,
    SettingsMenu,
    Paused,
    GameOver
}

public enum LeaderboardType
{
    HighScore,
    SprintTime,
    MarathonLines,
    MultplayerRating
}

public enum LevelLayoutType
{
    Classic,
    Fortress,
    Tunnel,
    Pyramid,
    Random
}

public enum LocalMultiplayerMode
{
    SplitScreenVertical,
    SplitScreenHorizontal,
    SingleFieldDual,
    FourPlayerGrid,
    SixPlayerGrid,
    EightPlayerGrid,
    FlexibleGrid
}

/// <summary>
/// Pending is first, so an unassigned MatchState reads as Pending.
/// </summary>
public enum MatchState
{
    Pending,
    InProgress,
    Completed,
    Walkover
}

public enum MultiplayerState
{
    Offline,
    HostingLobby,
    JoiningLobby,
    InLobby,
    InGame,
    Disconnected,
    Reconnecting
}

public enum SteamLobbyState
{
    None,
    Creating,
    Joining,
    InLobby,
    InGame,
    Leaving
}

public enum SteamLobbyType
{
    Private,
    FriendsOnly,
    Public,
    Invisible
}

/// <summary>
/// NotInitialized is first, so it is the zero default.
/// </summary>
public enum SteamStatus
{
    NotInitialized,
    Initializing,
    Ready,
    Failed,
    Offline
}

public enum SteamTournamentType
{
    Casual,
    Ranked,
    Championship,
    Daily,
    Weekly,
    Community
}

public enum TetrominoSize
{
    Normal,
    Double
}

/// <summary>
/// ZigguratSystem groups placed cells by these seven values. A pyramid read as one type is Pure,
/// two types make it Harmonic, and three or more make it Mixed.
/// </summary>
public enum TetrominoType
{
    I,
    O,
    T,
    S,
    Z,
    J,
    L
}

public enum TimeOfDay
{
    Morning,
    Day,
    Evening,
    Night
}

public enum TimePeriod
{
    AllTime,
    Monthly,
    Weekly,
    Daily
}

public enum TournamentFormat
{
    BestOf1,
    BestOf3,
    BestOf5,
    BestOf7
}

public enum TournamentPlayerStatus
{
    Registered,
    CheckedIn,
    Playing,
    Eliminated,
    Winner,
    Disqualified
}

public enum TournamentRegistrationStatus
{
    Open,
    Closed,
    InProgress,
    Completed,
    Cancelled
}

public enum TournamentType
{
    SingleElimination,
    DoubleElimination,
    RoundRobin
}

public enum WeatherCondition
{
    Clear,
    Clouds,
    Rain,
    Drizzle,
    Thunderstorm,
    Snow,
    Mist,
    Fog,
    Haze,
    Unknown
}

public enum WeatherIntensity
{
    Light,
    Moderate,
    Heavy
}
