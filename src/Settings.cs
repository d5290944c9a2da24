using System;
using System.Collections.Generic;
using Godot;

/// <summary>
/// Globale Spieleinstellungen (Autoload)
/// Verwaltet Audio, Grafik, Gameplay und Eingabe-Einstellungen
/// </summary>
public partial class Settings : Node
{
    // Singleton-Pattern
    private static Settings _instance;
    /// <summary>
    /// Set only in `_Ready` by the first instance to become ready, so it stays null until then.
    /// </summary>
    public static Settings Instance => _instance;
    
    // Audio-Einstellungen
    public float MasterVolume { get; set; } = 1.0f;
    /// <summary>
    /// Volumes are linear factors; `ApplySettings` hands them to the music and SFX managers as they
    /// are.
    /// </summary>
    public float MusicVolume { get; set; } = 0.8f;
    public float SfxVolume { get; set; } = 1.0f;
    
    // Grafik-Einstellungen
    public bool Fullscreen { get; set; } = false;
    public Vector2I Resolution { get; set; } = new Vector2I(1280, 720);
    public bool VSync { get; set; } = true;
    /// <summary>
    /// `LoadSettings` raises any nonzero value below 60 to 60 and keeps 0. For example, a stored 30
    /// becomes 60, while 0 reaches `Engine.MaxFps` unchanged.
    /// </summary>
    public int MaxFps { get; set; } = 60;
    /// <summary>
    /// `ApplySettings` switches screens only when this is between 0 and the screen count minus one,
    /// so -1 leaves the window where it is.
    /// </summary>
    public int MonitorIndex { get; set; } = -1;  // -1 = Standard (primärer Monitor)
    /// <summary>
    /// A value of Zero means no size is stored; `ApplySettings` restores the size only in windowed
    /// mode and only when both parts are positive.
    /// </summary>
    public Vector2I UserWindowSize { get; set; } = Vector2I.Zero;  // Letzte manuelle Fenstergröße
    
    // Gameplay-Einstellungen
    public float DasDelay { get; set; } = 0.167f;  // ~10 Frames
    /// <summary>
    /// Seconds; 0.033 s at 60 frames per second is about 2 frames.
    /// </summary>
    public float ArrRate { get; set; } = 0.033f;   // ~2 Frames
    public bool ShowGhost { get; set; } = true;
    public bool ShowGrid { get; set; } = true;
    public bool AllowSpecialForms { get; set; } = true;
    public bool AllowAreaRotation { get; set; } = true;
    public bool CalmStartEnabled { get; set; } = false;
    public bool FocusAssistEnabled { get; set; } = false;
    public bool DiscoveryCardsEnabled { get; set; } = true;
    public bool MiddleLineWanders { get; set; } = true;
    public bool EffectsEnabled { get; set; } = true;
    public int BackgroundQuality { get; set; } = -1;  // -1=auto, 0=minimal, 1=cheap, 2=medium, 3=rich
    public int BlockStyle { get; set; } = 1;  // 0=Basic (filled), 1=Glossy
    public float UiScale { get; set; } = 0.0f;  // 0.0 = follow window, otherwise 0.75–1.5
    public int MusicStyle { get; set; } = -1;  // -1 = auto (per-level primary), else 0..3
    public int ExperienceLevel { get; set; } = -1;  // -1=auto from score, 0=new,1=learning,2=experienced,3=master
    
    // Sprach-Einstellungen
    public string Language { get; set; } = "de";  // Standard deutsch
    
    // Tastatur-Steuerung Einstellungen
    public Dictionary<InputAction, Godot.Key> KeyboardMappings { get; set; }
    /// <summary>
    /// Both dictionaries stay null until `InitializeDefaultControls` runs. `LoadControlMappings`
    /// then overwrites their entries with values from the file.
    /// </summary>
    public Dictionary<InputAction, JoyButton> GamepadMappings { get; set; }
    
    // Online-Einstellungen
    public bool AllowCrossPlatform { get; set; } = true;
    /// <summary>
    /// Stored under `online.player_name` and readable through `GetSetting`.
    /// </summary>
    public string PlayerName { get; set; } = "Player";
    public bool ShowOnlineStatus { get; set; } = true;
    
    // Datenschutz
    public bool AllowAnalytics { get; set; } = true;
    public bool ShowAds { get; set; } = true;
    
    // Settings-Datei
    private const string SETTINGS_FILE = "user://settings.cfg";
    
    // Events
    [Signal]
    public delegate void SettingsChangedEventHandler(string setting, Variant value);
    
    /// <summary>
    /// The defaults must be in place before `LoadSettings` runs. `LoadControlMappings` calls
    /// `ContainsKey` on the dictionaries and uses the current bindings as fallbacks for keys
    /// missing from the file.
    /// </summary>
    public override void _Ready()
    {
        if (_instance == null)
        {
            _instance = this;
            InitializeDefaultControls();
            LoadSettings();
        }
        else
        {
            // A second instance removes itself, so the singleton keeps its loaded state.
            QueueFree();
        }
    }
    
    /// <summary>
    /// Initialisiert die Standard-Steuerungsmappings
    /// </summary>
    private void InitializeDefaultControls()
    {
        // Standard Tastatur-Mappings
        KeyboardMappings = new Dictionary<InputAction, Key>
        {
            // Spieler 1 (Oberer Teil)
            { InputAction.TopMoveLeft, Key.A },
            { InputAction.TopMoveRight, Key.D },
            { InputAction.TopSoftDrop, Key.S },
            { InputAction.TopHardDrop, Key.W },
            { InputAction.TopRotateLeft, Key.Q },
            { InputAction.TopRotateRight, Key.E },
            
            // Spieler 2 (Unterer Teil)
            { InputAction.BottomMoveLeft, Key.J },
            { InputAction.BottomMoveRight, Key.L },
            { InputAction.BottomSoftDrop, Key.K },
            { InputAction.BottomHardDrop, Key.I },
            { InputAction.BottomRotateLeft, Key.U },
            { InputAction.BottomRotateRight, Key.O },
            
            // Spezial-Aktionen
            { InputAction.SwapPieces, Key.Space },
            // RotateAreas is intentionally not mapped (Touch-only)
            
            // System
            { InputAction.Pause, Key.Escape },
            { InputAction.Restart, Key.R }
        };
        
        // Standard Gamepad-Mappings
        // Oben: D-Pad + LB, Unten: A/B/X/Y + RB
        GamepadMappings = new Dictionary<InputAction, JoyButton>
        {
            // Spieler 1 (Oberer Teil)
            { InputAction.TopMoveLeft, JoyButton.DpadLeft },           // D-Pad Left
            { InputAction.TopMoveRight, JoyButton.DpadRight },         // D-Pad Right
            { InputAction.TopSoftDrop, JoyButton.DpadDown },           // D-Pad Down
            { InputAction.TopHardDrop, JoyButton.DpadUp },             // D-Pad Up
            { InputAction.TopRotateLeft, JoyButton.LeftShoulder },     // LB
            
            // Spieler 2 (Unterer Teil)
            { InputAction.BottomRotateLeft, JoyButton.RightShoulder }, // RB
            { InputAction.BottomMoveLeft, JoyButton.X },               // X button
            { InputAction.BottomMoveRight, JoyButton.B },              // B button
            { InputAction.BottomSoftDrop, JoyButton.A },               // A button
            { InputAction.BottomHardDrop, JoyButton.Y },               // Y button
            
            // Spezial-Aktionen
            { InputAction.SwapPieces, JoyButton.Back },                // Back button
            // RotateAreas is intentionally not mapped (Touch-only)
            
            // System
            { InputAction.Pause, JoyButton.Start }                     // Start button
        };
    }
    
    /// <summary>
    /// Lädt Einstellungen aus der Konfigurationsdatei
    /// </summary>
    public void LoadSettings()
    {
        // The file is in Godot's user data directory.
        var config = new ConfigFile();
        var error = config.Load(SETTINGS_FILE);
        
        // Any result other than Ok counts as "no file", including a file that exists but cannot be
        // read.
        if (error != Error.Ok)
        {
            GD.Print("Keine Settings-Datei gefunden, verwende Standardwerte");
            // A missing or unreadable file is replaced by one holding the current defaults, and
            // those defaults are applied before the method returns.
            SaveSettings();  // Erstelle initiale Datei
            ApplySettings();
            return;
        }
        
        // Audio
        MasterVolume = (float)config.GetValue("audio", "master_volume", 1.0f);
        MusicVolume = (float)config.GetValue("audio", "music_volume", 0.8f);
        SfxVolume = (float)config.GetValue("audio", "sfx_volume", 1.0f);
        
        // Grafik
        Fullscreen = (bool)config.GetValue("graphics", "fullscreen", false);
        // The resolution is stored as a two-element int array, matching what `SaveSettings`
        // writes, and the fallback is 1280 by 720.
        var resArray = (int[])config.GetValue("graphics", "resolution", new int[] { 1280, 720 });
        Resolution = new Vector2I(resArray[0], resArray[1]);
        VSync = (bool)config.GetValue("graphics", "vsync", true);
        MaxFps = (int)config.GetValue("graphics", "max_fps", 60);
        // This clamp runs only when loading; `SetSetting` can still assign values below 60.
        if (MaxFps != 0 && MaxFps < 60) MaxFps = 60;
        MonitorIndex = (int)config.GetValue("graphics", "monitor", -1);
        // A fallback of 0, 0 leaves `UserWindowSize` at Zero, so `ApplySettings` restores no
        // window size.
        var uwArray = (int[])config.GetValue("graphics", "user_window_size", new int[] { 0, 0 });
        UserWindowSize = new Vector2I(uwArray[0], uwArray[1]);
        
        // Gameplay
        DasDelay = (float)config.GetValue("gameplay", "das_delay", 0.167f);
        ArrRate = (float)config.GetValue("gameplay", "arr_rate", 0.033f);
        ShowGhost = (bool)config.GetValue("gameplay", "show_ghost", true);
        ShowGrid = (bool)config.GetValue("gameplay", "show_grid", true);
        AllowSpecialForms = (bool)config.GetValue("gameplay", "allow_special_forms", true);
        AllowAreaRotation = (bool)config.GetValue("gameplay", "allow_area_rotation", true);
        CalmStartEnabled = (bool)config.GetValue("gameplay", "calm_start", false);
        DiscoveryCardsEnabled = (bool)config.GetValue("gameplay", "discovery_cards", true);
        MiddleLineWanders = (bool)config.GetValue("gameplay", "middle_line_wanders", true);
        FocusAssistEnabled = (bool)config.GetValue("gameplay", "focus_assist", false);
        EffectsEnabled = (bool)config.GetValue("gameplay", "effects", true);
        BlockStyle = (int)config.GetValue("gameplay", "block_style", 1);
        // `ui_scale` is read through a double with a double default, then narrowed to float. These
        // four keys sit in the `display`, `audio` and `player` sections rather than `gameplay`, so
        // `SaveSettings` must write them to the same sections.
        UiScale = (float)(double)config.GetValue("display", "ui_scale", 0.0);
        BackgroundQuality = (int)config.GetValue("display", "background_quality", -1);
        MusicStyle = (int)config.GetValue("audio", "music_style", -1);
        ExperienceLevel = (int)config.GetValue("player", "experience_level", -1);

        // Sprache
        Language = (string)config.GetValue("language", "current", "de");
        
        // Online
        AllowCrossPlatform = (bool)config.GetValue("online", "allow_crossplatform", true);
        PlayerName = (string)config.GetValue("online", "player_name", "Player");
        ShowOnlineStatus = (bool)config.GetValue("online", "show_online_status", true);
        
        // Datenschutz
        AllowAnalytics = (bool)config.GetValue("privacy", "allow_analytics", true);
        ShowAds = (bool)config.GetValue("privacy", "show_ads", true);
        
        // Bindings load after the scalar values, and `ApplySettings` comes last so that everything
        // read reaches the engine in one pass.
        LoadControlMappings(config);
        ApplySettings();
    }
    
    /// <summary>
    /// Speichert Einstellungen in die Konfigurationsdatei
    /// </summary>
    public void SaveSettings()
    {
        // A fresh `ConfigFile` is filled from the current properties and saved over the old file,
        // so keys that are not set here do not survive a save.
        var config = new ConfigFile();
        
        // Audio
        config.SetValue("audio", "master_volume", MasterVolume);
        config.SetValue("audio", "music_volume", MusicVolume);
        config.SetValue("audio", "sfx_volume", SfxVolume);
        
        // Grafik
        config.SetValue("graphics", "fullscreen", Fullscreen);
        // `Vector2I` is written as an int array so `LoadSettings` can cast it back to `int[]`.
        config.SetValue("graphics", "resolution", new int[] { Resolution.X, Resolution.Y });
        config.SetValue("graphics", "vsync", VSync);
        config.SetValue("graphics", "max_fps", MaxFps);
        config.SetValue("graphics", "monitor", MonitorIndex);
        config.SetValue("graphics", "user_window_size", new int[] { UserWindowSize.X, UserWindowSize.Y });
        
        // Gameplay
        config.SetValue("gameplay", "das_delay", DasDelay);
        config.SetValue("gameplay", "arr_rate", ArrRate);
        config.SetValue("gameplay", "show_ghost", ShowGhost);
        config.SetValue("gameplay", "show_grid", ShowGrid);
        config.SetValue("gameplay", "allow_special_forms", AllowSpecialForms);
        config.SetValue("gameplay", "allow_area_rotation", AllowAreaRotation);
        config.SetValue("gameplay", "calm_start", CalmStartEnabled);
        config.SetValue("gameplay", "discovery_cards", DiscoveryCardsEnabled);
        config.SetValue("gameplay", "middle_line_wanders", MiddleLineWanders);
        config.SetValue("gameplay", "focus_assist", FocusAssistEnabled);
        config.SetValue("gameplay", "effects", EffectsEnabled);
        config.SetValue("gameplay", "block_style", BlockStyle);
        config.SetValue("display", "ui_scale", UiScale);
        config.SetValue("display", "background_quality", BackgroundQuality);
        config.SetValue("audio", "music_style", MusicStyle);
        config.SetValue("player", "experience_level", ExperienceLevel);

        // Sprache
        config.SetValue("language", "current", Language);
        
        // Online
        config.SetValue("online", "allow_crossplatform", AllowCrossPlatform);
        config.SetValue("online", "player_name", PlayerName);
        config.SetValue("online", "show_online_status", ShowOnlineStatus);
        
        // Datenschutz
        config.SetValue("privacy", "allow_analytics", AllowAnalytics);
        config.SetValue("privacy", "show_ads", ShowAds);
        
        // The bindings go into the same `ConfigFile` before the single `Save` call.
        SaveControlMappings(config);
        var error = config.Save(SETTINGS_FILE);
        // A failed save is only logged, and the in-memory values stay as they are.
        if (error != Error.Ok)
        {
            GD.PrintErr($"Fehler beim Speichern der Settings: {error}");
        }
    }
    
    /// <summary>
    /// Lädt Steuerungsmappings aus der Config-Datei
    /// </summary>
    private void LoadControlMappings(ConfigFile config)
    {
        // Lade Tastatur-Mappings
        foreach (InputAction action in Enum.GetValues<InputAction>())
        {
            // Skip RotateAreas - Keyboard mapping removed (Touch-only)
            if (action == InputAction.RotateAreas)
            {
                // `RotateAreas` is dropped from the dictionary even when the file or the defaults
                // contain it.
                KeyboardMappings.Remove(action);
                continue;
            }

            // The config key is the enum member's name, such as `TopMoveLeft`.
            string key = action.ToString();
            // The fallback is the current binding's name, or an empty string when the action has
            // no default; for example, `Restart` has no gamepad default.
            string keyboardValue = config.GetValue("controls_keyboard", key, KeyboardMappings.ContainsKey(action) ? KeyboardMappings[action].ToString() : "").AsString();
            
            // An empty or unparseable value leaves the current binding as it is, so a mistyped
            // name in the file falls back to the default.
            if (!string.IsNullOrEmpty(keyboardValue) && Enum.TryParse<Key>(keyboardValue, out var keyValue))
            {
                KeyboardMappings[action] = keyValue;
            }
        }
        
        // Lade Gamepad-Mappings
        foreach (InputAction action in Enum.GetValues<InputAction>())
        {
            // Skip RotateAreas - Gamepad mapping removed (Touch-only)
            if (action == InputAction.RotateAreas)
            {
                // As with the keyboard loop, `RotateAreas` is removed from the gamepad bindings.
                GamepadMappings.Remove(action);
                continue;
            }

            string key = action.ToString();
            // The gamepad defaults lack `TopRotateRight`, `BottomRotateRight` and `Restart`, so
            // without file entries these actions stay unbound.
            string gamepadValue = config.GetValue("controls_gamepad", key, GamepadMappings.ContainsKey(action) ? GamepadMappings[action].ToString() : "").AsString();
            
            // Names that are not `JoyButton` members are ignored, and the current binding is kept.
            if (!string.IsNullOrEmpty(gamepadValue) && Enum.TryParse<JoyButton>(gamepadValue, out var buttonValue))
            {
                GamepadMappings[action] = buttonValue;
            }
        }
    }
    
    /// <summary>
    /// Speichert Steuerungsmappings in die Config-Datei
    /// </summary>
    private void SaveControlMappings(ConfigFile config)
    {
        // Speichere Tastatur-Mappings
        foreach (var mapping in KeyboardMappings)
        {
            // Skip RotateAreas - Keyboard mapping removed (Touch-only)
            if (mapping.Key == InputAction.RotateAreas)
            {
                // `RotateAreas` is never written, so it cannot come back through the file.
                continue;
            }

            // Keys are saved as enum names, which `LoadControlMappings` parses back with
            // `Enum.TryParse`.
            config.SetValue("controls_keyboard", mapping.Key.ToString(), mapping.Value.ToString());
        }
        
        // Speichere Gamepad-Mappings
        foreach (var mapping in GamepadMappings)
        {
            // Skip RotateAreas - Gamepad mapping removed (Touch-only)
            if (mapping.Key == InputAction.RotateAreas)
            {
                continue;
            }

            // Buttons are stored as `JoyButton` names in the `controls_gamepad` section.
            config.SetValue("controls_gamepad", mapping.Key.ToString(), mapping.Value.ToString());
        }
    }
    
    /// <summary>
    /// Wendet Einstellungen an
    /// </summary>
    public void ApplySettings()
    {
        // Audio anwenden
        AudioServer.SetBusVolumeDb(
            AudioServer.GetBusIndex("Master"),
            Mathf.LinearToDb(Mathf.Max(0.0001f, MasterVolume))
        );
        // Specialized managers mix on top of the Master bus
        MusicManager.Instance?.SetVolumeLinear(MusicVolume);
        // Above, the Master bus gets its volume in decibels with a floor of 0.0001, so a volume of
        // 0 becomes -80 dB instead of negative infinity. The music and SFX managers are skipped
        // when they have no instance yet, for example during the first `ApplySettings` call from
        // `_Ready`.
        SfxManager.Instance?.SetVolumeLinear(SfxVolume);
        
        // Grafik anwenden
        if (Fullscreen)
        {
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Fullscreen);
        }
        else
        {
            // Leaving fullscreen resets the mode, and then any stored manual size is restored.
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
            
            // Stelle gespeicherte Fenstergröße wieder her (falls vorhanden)
            if (UserWindowSize.X > 0 && UserWindowSize.Y > 0)
            {
                DisplayServer.WindowSetSize(UserWindowSize);
            }
        }
        
        // Monitor-Auswahl anwenden (wenn gültig)
        if (MonitorIndex >= 0 && MonitorIndex < DisplayServer.GetScreenCount())
        {
            // For example, `MonitorIndex` 2 with two screens is outside 0–1, so the current screen
            // stays.
            DisplayServer.WindowSetCurrentScreen(MonitorIndex);
        }
        
        if (VSync)
        {
            DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Enabled);
        }
        else
        {
            DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Disabled);
        }
        
        // In Godot, a `MaxFps` of 0 removes the frame-rate cap.
        Engine.MaxFps = MaxFps;
        
        // Gameplay-Einstellungen anwenden (InputManager)
        var inputManager = GetNodeOrNull<InputManager>("/root/Main/InputManager");
        // The input manager is looked up by absolute path. When it is missing, the bindings are
        // not pushed anywhere, and the rest of the settings still apply.
        if (inputManager != null)
        {
            // Tastatur-Mappings anwenden
            foreach (var mapping in KeyboardMappings)
            {
                // Skip RotateAreas - Keyboard mapping removed (Touch-only)
                if (mapping.Key == InputAction.RotateAreas)
                {
                    continue;
                }

                // The key comes before the action here, the reverse of the dictionary's key and
                // value order.
                inputManager.SetKeyboardMapping(mapping.Value, mapping.Key, false);
            }
            
            // Gamepad-Mappings anwenden
            foreach (var mapping in GamepadMappings)
            {
                // Skip RotateAreas - Gamepad mapping removed (Touch-only)
                if (mapping.Key == InputAction.RotateAreas)
                {
                    continue;
                }

                // Gamepad bindings are pushed the same way: button first, then action.
                inputManager.SetGamepadMapping(mapping.Value, mapping.Key, false);
            }
        }
        
        // Sprache anwenden
        TranslationServer.SetLocale(Language);
    }
    
    /// <summary>
    /// Setzt einzelne Einstellung und speichert
    /// </summary>
    public void SetSetting(string category, string key, Variant value)
    {
        // Category and key match case-insensitively. Only the audio, graphics and listed gameplay
        // keys are assigned, and any other key changes nothing. Even then, the signal below fires
        // and the file is saved and applied.
        switch (category.ToLower())
        {
            case "audio":
                switch (key.ToLower())
                {
                    // For example, `SetSetting("Audio", "MASTER_VOLUME", 0.5f)` sets
                    // `MasterVolume` to 0.5.
                    case "master_volume": MasterVolume = value.AsSingle(); break;
                    case "music_volume": MusicVolume = value.AsSingle(); break;
                    case "sfx_volume": SfxVolume = value.AsSingle(); break;
                }
                break;
                
            case "graphics":
                switch (key.ToLower())
                {
                    case "fullscreen": Fullscreen = value.AsBool(); break;
                    case "vsync": VSync = value.AsBool(); break;
                    // Unlike `LoadSettings`, this assignment does not raise values below 60.
                    case "max_fps": MaxFps = value.AsInt32(); break;
                }
                break;
                
            case "gameplay":
                switch (key.ToLower())
                {
                    case "das_delay": DasDelay = value.AsSingle(); break;
                    case "arr_rate": ArrRate = value.AsSingle(); break;
                    case "show_ghost": ShowGhost = value.AsBool(); break;
                    case "show_grid": ShowGrid = value.AsBool(); break;
                    case "allow_special_forms": AllowSpecialForms = value.AsBool(); break;
                    case "allow_area_rotation": AllowAreaRotation = value.AsBool(); break;
                }
                break;
        }
        
        // The signal carries category and key in the caller's casing, for example
        // "Audio.MASTER_VOLUME", along with the raw `Variant`.
        EmitSignal(SignalName.SettingsChanged, $"{category}.{key}", value);
        // Each call rewrites the whole file and then reapplies every setting, not just the one
        // that changed.
        SaveSettings();
        ApplySettings();
    }
    
    /// <summary>
    /// Holt Einstellungswert
    /// </summary>
    public T GetSetting<T>(string category, string key, T defaultValue = default)
    {
        // Lowercasing both parts lets "Audio" and "MASTER_VOLUME" match "audio.master_volume".
        var path = $"{category.ToLower()}.{key.ToLower()}";
        
        // Each match unboxes the property as `T`, so `T` must be its exact type. For example,
        // `GetSetting<double>` on `master_volume` throws an `InvalidCastException`, because a
        // boxed float cannot be unboxed as double. Any unmatched path returns `defaultValue`.
        return path switch
        {
            "audio.master_volume" => (T)(object)MasterVolume,
            "audio.music_volume" => (T)(object)MusicVolume,
            "audio.sfx_volume" => (T)(object)SfxVolume,
            
            "graphics.fullscreen" => (T)(object)Fullscreen,
            "graphics.vsync" => (T)(object)VSync,
            "graphics.max_fps" => (T)(object)MaxFps,
            
            "gameplay.das_delay" => (T)(object)DasDelay,
            "gameplay.arr_rate" => (T)(object)ArrRate,
            "gameplay.show_ghost" => (T)(object)ShowGhost,
            "gameplay.show_grid" => (T)(object)ShowGrid,
            "gameplay.allow_special_forms" => (T)(object)AllowSpecialForms,
            "gameplay.allow_area_rotation" => (T)(object)AllowAreaRotation,
            
            "language.current" => (T)(object)Language,
            
            "online.allow_crossplatform" => (T)(object)AllowCrossPlatform,
            "online.player_name" => (T)(object)PlayerName,
            
            _ => defaultValue
        };
    }
    
    /// <summary>
    /// Setzt alle Einstellungen zurück
    /// </summary>
    public void ResetToDefaults()
    {
        // These values mirror the property initializers above.
        MasterVolume = 1.0f;
        MusicVolume = 0.8f;
        SfxVolume = 1.0f;
        
        Fullscreen = false;
        Resolution = new Vector2I(1280, 720);
        VSync = true;
        MaxFps = 60;
        MonitorIndex = -1;
        
        DasDelay = 0.167f;
        ArrRate = 0.033f;
        ShowGhost = true;
        ShowGrid = true;
        AllowSpecialForms = true;
        AllowAreaRotation = true;
        EffectsEnabled = true;
        BackgroundQuality = -1;
        BlockStyle = 1;
        UiScale = 0.0f;
        
        // Resetting the language to "de" changes the locale when `ApplySettings` runs below.
        Language = "de";
        
        AllowCrossPlatform = true;
        PlayerName = "Player";
        ShowOnlineStatus = true;
        
        AllowAnalytics = true;
        ShowAds = true;
        
        // Standard-Tastensteuerung wiederherstellen
        InitializeDefaultControls();
        
        // The reset values are written to the file first, then applied through `ApplySettings`,
        // which also pushes the restored bindings to the input manager when it exists.
        SaveSettings();
        ApplySettings();
    }
}
