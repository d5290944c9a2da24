/*
 * Holds the game's input configuration, which is keyboard and gamepad bindings plus timing, stick,
 * vibration, touch and buffer values, and stores it as JSON through Godot's FileAccess. The
 * constructor fills the default binding profiles, so a new instance is always usable. LoadFromFile
 * either reads the file or, on first run, creates and saves defaults, then rewrites an older swap
 * binding in the loaded data. The conversion methods turn the stored binding strings into Godot
 * Key and JoyButton values and back.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Godot;

/// <summary>
/// Configuration settings for the input system
/// </summary>
public class InputSettings
{
    /// <summary>
    /// Outer key is a profile name ("SinglePlayer", "Player1", "Player2"); inner map goes from
    /// action name to a Godot Key enum name such as "Space" or "Kp4".
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> KeyboardMappings { get; set; } = new();
    /// <summary>
    /// Outer key is a layout name ("Default", "Alternative"); inner values are button names and, in
    /// the alternative layout, stick-direction and trigger names.
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> GamepadMappings { get; set; } = new();
    
    public int GamepadLayout { get; set; } = 0;
    public float DasDelay { get; set; } = 0.167f; // 10 frames at 60 FPS
    public float ArrRate { get; set; } = 0.033f; // 2 frames at 60 FPS
    public bool AllowSimultaneousInputs { get; set; } = false;
    public float DeadZone { get; set; } = 0.2f;
    public bool VibrationEnabled { get; set; } = true;
    public float VibrationStrength { get; set; } = 1.0f;
    public bool TouchEnabled { get; set; } = true;
    public float TouchSensitivity { get; set; } = 1.0f;
    public float GestureThreshold { get; set; } = 50.0f;
    public bool HapticFeedback { get; set; } = true;
    public bool EnableInputBuffer { get; set; } = true;
    public int InputBufferSize { get; set; } = 3;
    
    /// <summary>
    /// Defaults are filled here, so the JSON deserializer, which uses this constructor, starts from
    /// them.
    /// </summary>
    public InputSettings()
    {
        InitializeDefaultMappings();
    }
    
    private void InitializeDefaultMappings()
    {
        // Player1 is then built as a separate copy of this map, so editing one profile does not
        // change the other.
        KeyboardMappings["SinglePlayer"] = new Dictionary<string, string>
        {
            ["TopMoveLeft"] = "A",
            ["TopMoveRight"] = "D",
            ["TopSoftDrop"] = "S",
            ["TopHardDrop"] = "W",
            ["TopRotateLeft"] = "Q",
            ["TopRotateRight"] = "E",
            ["BottomMoveLeft"] = "J",
            ["BottomMoveRight"] = "L",
            ["BottomSoftDrop"] = "K",
            ["BottomHardDrop"] = "I",
            ["BottomRotateLeft"] = "U",
            ["BottomRotateRight"] = "O",
            ["HardDropBoth"] = "T",
            ["SwapPieces"] = "Space",
            ["Pause"] = "Escape",
            ["Restart"] = "R"
        };

        // Player1 gleich SinglePlayer
        KeyboardMappings["Player1"] = new Dictionary<string, string>(KeyboardMappings["SinglePlayer"]);

        // Player 2: Pfeiltasten, 0/P und der Ziffernblock (O gehört Spieler 1)
        KeyboardMappings["Player2"] = new Dictionary<string, string>
        {
            ["TopMoveLeft"] = "Left",
            ["TopMoveRight"] = "Right",
            ["TopSoftDrop"] = "Down",
            ["TopHardDrop"] = "Up",
            ["TopRotateLeft"] = "Key0",
            ["TopRotateRight"] = "P",
            ["BottomMoveLeft"] = "Kp4",
            ["BottomMoveRight"] = "Kp6",
            ["BottomSoftDrop"] = "Kp5",
            ["BottomHardDrop"] = "Kp8",
            ["BottomRotateLeft"] = "Kp7",
            ["BottomRotateRight"] = "Kp9",
            ["HardDropBoth"] = "Kp0",
            ["SwapPieces"] = "Shift",
            ["Pause"] = "Escape"
        };
        
        // Gamepad default mappings (Xbox-style)
        GamepadMappings["Default"] = new Dictionary<string, string>
        {
            ["TopMoveLeft"] = "DpadLeft",
            ["TopMoveRight"] = "DpadRight",
            ["TopSoftDrop"] = "DpadDown",
            ["TopHardDrop"] = "DpadUp",
            ["TopRotateLeft"] = "LeftShoulder",
            ["BottomRotateLeft"] = "RightShoulder",
            ["BottomMoveLeft"] = "X",
            ["BottomMoveRight"] = "B",
            ["BottomSoftDrop"] = "A",
            ["BottomHardDrop"] = "Y",
            ["HardDropBoth"] = "LeftStick",
            ["SwapPieces"] = "RightStick",
            ["Pause"] = "Start"
        };
        
        // Alternative gamepad mappings
        GamepadMappings["Alternative"] = new Dictionary<string, string>
        {
            ["TopMoveLeft"] = "LeftStickLeft",
            ["TopMoveRight"] = "LeftStickRight",
            ["TopSoftDrop"] = "LeftStickDown",
            ["TopHardDrop"] = "LeftStickUp",
            ["TopRotateLeft"] = "LeftShoulder",
            ["TopRotateRight"] = "RightShoulder",
            ["BottomMoveLeft"] = "RightStickLeft",
            ["BottomMoveRight"] = "RightStickRight",
            ["BottomSoftDrop"] = "RightStickDown",
            ["BottomHardDrop"] = "RightStickUp",
            ["BottomRotateLeft"] = "LeftTrigger",
            ["BottomRotateRight"] = "RightTrigger",
            ["HardDropBoth"] = "Y",
            ["SwapPieces"] = "X",
            ["Pause"] = "Start"
        };
    }
    
    /// <summary>
    /// Errors are logged rather than thrown, so callers cannot tell whether the save succeeded.
    /// </summary>
    public void SaveToFile(string fileName = "user://input_settings.json")
    {
        try
        {
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            
            // Writes every public read/write property, including both mapping dictionaries; the
            // camelCase policy renames properties only, so profile and action keys keep their
            // case.
            string jsonString = JsonSerializer.Serialize(this, options);
            
            using var file = FileAccess.Open(fileName, FileAccess.ModeFlags.Write);
            // FileAccess.Open returns null when the path cannot be opened; then nothing is written
            // and nothing is printed.
            if (file != null)
            {
                file.StoreString(jsonString);
                file.Close();
                GD.Print($"Input settings saved to {fileName}");
            }
        }
        catch (Exception e)
        {
            GD.PrintErr($"Failed to save input settings: {e.Message}");
        }
    }
    
    public static InputSettings LoadFromFile(string fileName = "user://input_settings.json")
    {
        try
        {
            // On first run the defaults are written out, so later loads read the file instead.
            if (!FileAccess.FileExists(fileName))
            {
                GD.Print("No input settings file found, creating default settings");
                InputSettings defaultSettings = new InputSettings();
                defaultSettings.SaveToFile(fileName);
                return defaultSettings;
            }
            
            using var file = FileAccess.Open(fileName, FileAccess.ModeFlags.Read);
            // An unopenable file gives fresh defaults without overwriting it.
            if (file == null)
            {
                return new InputSettings();
            }
            
            string jsonString = file.GetAsText();
            file.Close();
            
            // Must match the policy used when saving: property matching is case-sensitive by
            // default, so "dasDelay" would not bind to DasDelay and the value would silently stay
            // at its default.
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            
            // Properties absent from the JSON keep their constructor values, while a mapping
            // dictionary present in the JSON replaces the default one completely. A JSON literal
            // null yields null here.
            InputSettings? settings = JsonSerializer.Deserialize<InputSettings>(jsonString, options);
            GD.Print($"Input settings loaded from {fileName}");
            if (settings != null)
            {
                SanitizeLegacyDefaults(settings);
            }
            return settings ?? new InputSettings();
        }
        catch (Exception e)
        {
            // Malformed JSON ends up here; defaults are returned and the file stays as it was
            // until the next save.
            GD.PrintErr($"Failed to load input settings: {e.Message}");
            return new InputSettings();
        }
    }

    /// <summary>
    /// Korrigiert veraltete Alt-Defaults (Tausch auf X) in gespeicherten Dateien.
    /// </summary>
    private static void SanitizeLegacyDefaults(InputSettings settings)
    {
        // Only these two keyboard profiles are checked; Player2 and the gamepad maps are left
        // alone.
        foreach (var profile in new[] { "SinglePlayer", "Player1" })
        {
            // Each step guards against a profile or entry that the loaded file may lack or set to
            // null; the comparison is exact, so "x" is not rewritten.
            if (settings.KeyboardMappings != null
                && settings.KeyboardMappings.TryGetValue(profile, out var map)
                && map != null
                && map.TryGetValue("SwapPieces", out var swap)
                && swap == "X")
            {
                // The change is in memory only; the file keeps "X" until SaveToFile is called.
                map["SwapPieces"] = "Space";
                GD.Print($"InputSettings: Alt-Default saniert ({profile}: Tausch X → Space; X bleibt Zweitbelegung)");
            }
        }
    }
    
    /// <summary>
    /// Uses the same literals as the property initializers.
    /// </summary>
    public void ResetToDefaults()
    {
        DasDelay = 0.167f;
        ArrRate = 0.033f;
        DeadZone = 0.2f;
        VibrationEnabled = true;
        VibrationStrength = 1.0f;
        TouchEnabled = true;
        TouchSensitivity = 1.0f;
        GestureThreshold = 50.0f;
        HapticFeedback = true;
        AllowSimultaneousInputs = false;
        EnableInputBuffer = true;
        InputBufferSize = 3;
        
        // Clearing drops profiles that InitializeDefaultMappings does not create, such as ones
        // loaded from a file, before the defaults are rebuilt.
        KeyboardMappings.Clear();
        GamepadMappings.Clear();
        InitializeDefaultMappings();
    }
    
    /// <summary>
    /// TryParse without ignoreCase is case-sensitive: "Space" gives Key.Space, but "space" gives
    /// Key.None.
    /// </summary>
    public Key StringToKey(string keyString)
    {
        if (Enum.TryParse<Key>(keyString, out Key result))
        {
            return result;
        }
        return Key.None;
    }
    
    /// <summary>
    /// "DpadLeft" gives JoyButton.DpadLeft; names like "LeftStickLeft" or "LeftTrigger" are not
    /// JoyButton members and give Invalid.
    /// </summary>
    public JoyButton StringToJoyButton(string buttonString)
    {
        if (Enum.TryParse<JoyButton>(buttonString, out JoyButton result))
        {
            return result;
        }
        return JoyButton.Invalid;
    }
    
    /// <summary>
    /// Produces the enum member name, so the result parses back through StringToKey; for example,
    /// Key.Kp4 becomes "Kp4".
    /// </summary>
    public string KeyToString(Key key)
    {
        return key.ToString();
    }
    
    public string JoyButtonToString(JoyButton button)
    {
        return button.ToString();
    }
}
