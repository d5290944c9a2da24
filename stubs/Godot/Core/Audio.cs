// Stand-in for the Godot engine (GodotSharp 4.4.1): audio buses keep their names, volumes and effects (no sound is
// played), project settings and theme fonts.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public static partial class AudioServer
    {
        sealed class Bus { public string Name; public float Volume; public bool Mute; public string Send = "Master"; public readonly List<AudioEffect> Effects = new(); }
        static readonly List<Bus> s_buses = new() { new Bus { Name = "Master", Send = "" } };
        public static int BusCount
        {
            get => s_buses.Count;
            set { while (s_buses.Count > Math.Max(1, value)) s_buses.RemoveAt(s_buses.Count - 1); while (s_buses.Count < value) s_buses.Add(new Bus { Name = "Bus " + s_buses.Count }); }
        }
        public static void AddBus(int atPosition = -1)
        {
            var b = new Bus { Name = "New Bus" };
            if (atPosition < 0 || atPosition >= s_buses.Count) s_buses.Add(b); else s_buses.Insert(atPosition, b);
        }
        static Bus At(int i) => i >= 0 && i < s_buses.Count ? s_buses[i] : null;
        public static void SetBusName(int busIdx, string name) { if (At(busIdx) is Bus b) b.Name = name; }
        public static string GetBusName(int busIdx) => At(busIdx)?.Name ?? "";
        public static int GetBusIndex(StringName busName) => s_buses.FindIndex(b => b.Name == busName);
        public static void SetBusVolumeDb(int busIdx, float volumeDb) { if (At(busIdx) is Bus b) b.Volume = volumeDb; }
        public static float GetBusVolumeDb(int busIdx) => At(busIdx)?.Volume ?? 0;
        public static void SetBusMute(int busIdx, bool enable) { if (At(busIdx) is Bus b) b.Mute = enable; }
        public static bool IsBusMute(int busIdx) => At(busIdx)?.Mute ?? false;
        public static void SetBusSend(int busIdx, StringName send) { if (At(busIdx) is Bus b) b.Send = send; }
        public static void AddBusEffect(int busIdx, AudioEffect effect, int atPosition = -1)
        {
            if (At(busIdx) is not Bus b || effect == null) return;
            if (atPosition < 0 || atPosition >= b.Effects.Count) b.Effects.Add(effect); else b.Effects.Insert(atPosition, effect);
        }
        public static int GetBusEffectCount(int busIdx) => At(busIdx)?.Effects.Count ?? 0;
        public static AudioEffect GetBusEffect(int busIdx, int effectIdx) => At(busIdx) is Bus b && effectIdx >= 0 && effectIdx < b.Effects.Count ? b.Effects[effectIdx] : null;
    }

    public static partial class ProjectSettings
    {
        static readonly Dictionary<string, Variant> s_settings = new()
        {
            ["application/config/name"] = "DuoBlock2",
            ["display/window/size/viewport_width"] = 1280,
            ["display/window/size/viewport_height"] = 720,
        };
        public static string GlobalizePath(string path) => ProjectSettingsPaths.Globalize(path)?.Replace('\\', '/');
        public static string LocalizePath(string path)
        {
            var res = StandIn.ResDir.TrimEnd('/') + "/";
            return path != null && path.StartsWith(res) ? "res://" + path.Substring(res.Length) : path;
        }
        public static Variant GetSetting(string name, Variant defaultValue = default) => s_settings.TryGetValue(name, out var v) ? v : defaultValue;
        public static void SetSetting(string name, Variant value) => s_settings[name] = value;
        public static bool HasSetting(string name) => s_settings.ContainsKey(name);
    }

    public partial class Control
    {
        /// <summary>
        /// The name and theme type are ignored here; this stub returns the theme's default font or
        /// the fallback font, whereas Godot looks the named font up by theme type through the
        /// control's own and inherited themes.
        /// </summary>
        public Font GetThemeFont(StringName name, StringName themeType = null) => Theme?.DefaultFont ?? ThemeDB.FallbackFont;
        public Font GetThemeDefaultFont() => Theme?.DefaultFont ?? ThemeDB.FallbackFont;
    }

    public partial class CanvasItem
    {
        /// <summary>
        /// Without a viewport this stub returns a fixed 1280x720 rect, whereas Godot requires the
        /// item to be inside the tree and reports an error instead.
        /// </summary>
        public Rect2 GetViewportRect() => GetViewport()?.GetVisibleRect() ?? new Rect2(0, 0, 1280, 720);
    }
}

namespace Godot
{
    public partial class AudioStreamPlayer
    {
        /// <summary>No sound is played; the player only keeps that it is playing.</summary>
        public void Play(float fromPosition = 0) { if (Stream != null) Playing = true; }
        public void Stop() => Playing = false;
    }
}
