// Stand-in for the Godot engine (GodotSharp 4.4.1): GD, Time, OS, files (user:// and res:// on real folders), ConfigFile, Json,
// HashingContext, resources/scenes, Engine, random numbers, translations.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace Godot
{
    public static partial class GD
    {
        static readonly RandomNumberGenerator s_rng = new();
        static GD() { s_rng.Randomize(); }
        static string Join(object[] what) => string.Concat((what ?? System.Array.Empty<object>()).Select(o => o is Variant v ? v.AsString() : o?.ToString() ?? "null"));
        public static void Print(string what) { Console.Out.WriteLine(what); Console.Out.Flush(); }
        public static void Print(params object[] what) => Print(Join(what));
        /// <summary>
        /// Godot turns the BBCode tags into terminal colour codes; this stub removes every
        /// bracketed run of text, so plain square-bracket text such as "[x]" is removed as well.
        /// </summary>
        public static void PrintRich(params object[] what) => Print(System.Text.RegularExpressions.Regex.Replace(Join(what), @"\[/?[^\]]+\]", ""));
        public static void PrintS(params object[] what) => Print(string.Join(" ", what.Select(o => o?.ToString() ?? "null")));
        public static void PrintT(params object[] what) => Print(string.Join("\t", what.Select(o => o?.ToString() ?? "null")));
        public static void PrintErr(string what) { Console.Error.WriteLine(what); }
        public static void PrintErr(params object[] what) => PrintErr(Join(what));
        public static void PushError(string message) => PrintErr("ERROR: " + message);
        public static void PushError(params object[] what) => PushError(Join(what));
        public static void PushWarning(string message) => PrintErr("WARNING: " + message);
        public static void PushWarning(params object[] what) => PushWarning(Join(what));
        public static string Str(params Variant[] what) => string.Concat(what.Select(v => v.AsString()));
        public static string VarToStr(Variant var) => ConfigFile.Write(var);
        public static Variant StrToVar(string str) => ConfigFile.ParseVar(str);
        /// <summary>
        /// Always gives null in this stub, unlike Godot, which returns the live object that has
        /// this instance id.
        /// </summary>
        public static GodotObject InstanceFromId(ulong instanceId) => null;

        public static float Randf() => s_rng.Randf();
        public static uint Randi() => s_rng.Randi();
        public static double RandRange(double from, double to) => s_rng.RandfRange((float)from, (float)to);
        public static int RandRange(int from, int to) => s_rng.RandiRange(from, to);
        public static double Randfn(double mean, double deviation) => s_rng.Randfn((float)mean, (float)deviation);
        public static void Randomize() => s_rng.Randomize();
        public static void Seed(ulong seed) => s_rng.Seed = seed;

        public static Resource Load(string path) => ResourceLoader.Load(path);
        public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);
    }

    public partial class RandomNumberGenerator : RefCounted
    {
        ulong _state = 0x853c49e6748fea9bUL, _inc = 0xda3e39cb94b95bdbUL, _seed;
        public RandomNumberGenerator() { }
        public ulong Seed { get => _seed; set { _seed = value; _state = 0; _inc = (value << 1) | 1; Randi(); _state += value; Randi(); } }
        public ulong State { get => _state; set => _state = value; }
        public void Randomize() => Seed = (ulong)DateTime.UtcNow.Ticks ^ (ulong)Environment.TickCount64 * 6364136223846793005UL;
        public uint Randi()
        {
            ulong old = _state; _state = old * 6364136223846793005UL + _inc;
            uint xs = (uint)(((old >> 18) ^ old) >> 27); int rot = (int)(old >> 59);
            return (xs >> rot) | (xs << ((-rot) & 31));
        }
        public float Randf() => (Randi() >> 8) / 16777216f;
        public float RandfRange(float from, float to) => from + Randf() * (to - from);
        public int RandiRange(int from, int to) { if (from > to) (from, to) = (to, from); return (int)(from + (long)(Randi() % (uint)((long)to - from + 1))); }
        public float Randfn(float mean = 0, float deviation = 1) { float u = 1 - Randf(), v = Randf(); return mean + deviation * MathF.Sqrt(-2 * MathF.Log(u)) * MathF.Cos(MathF.Tau * v); }
    }

    public static partial class Time
    {
        /// <summary>Milliseconds on the main loop's simulated clock.</summary>
        public static ulong GetTicksMsec() => (ulong)(StandIn.Clock * 1000);
        public static ulong GetTicksUsec() => (ulong)(StandIn.Clock * 1000000);
        // The date functions give the real current date and time.
        public static double GetUnixTimeFromSystem() => (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;
        static DateTime Now(bool utc) => utc ? DateTime.UtcNow : DateTime.Now;
        public static string GetDatetimeStringFromSystem(bool utc = false, bool useSpace = false) => Now(utc).ToString(useSpace ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        public static string GetDateStringFromSystem(bool utc = false) => Now(utc).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        public static string GetTimeStringFromSystem(bool utc = false) => Now(utc).ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        static Collections.Dictionary Dict(DateTime d, bool date = true, bool time = true)
        {
            var r = new Collections.Dictionary();
            if (date) { r["year"] = d.Year; r["month"] = d.Month; r["day"] = d.Day; r["weekday"] = (int)d.DayOfWeek; }
            if (time) { r["hour"] = d.Hour; r["minute"] = d.Minute; r["second"] = d.Second; }
            return r;
        }
        public static Collections.Dictionary GetDatetimeDictFromSystem(bool utc = false) { var r = Dict(Now(utc)); r["dst"] = !utc && TimeZoneInfo.Local.IsDaylightSavingTime(DateTime.Now); return r; }
        public static Collections.Dictionary GetDateDictFromSystem(bool utc = false) => Dict(Now(utc), true, false);
        public static Collections.Dictionary GetTimeDictFromSystem(bool utc = false) => Dict(Now(utc), false, true);
        public static Collections.Dictionary GetDatetimeDictFromUnixTime(long unixTimeVal) => Dict(DateTime.UnixEpoch.AddSeconds(unixTimeVal));
        public static Collections.Dictionary GetDateDictFromUnixTime(long unixTimeVal) => Dict(DateTime.UnixEpoch.AddSeconds(unixTimeVal), true, false);
        public static string GetDatetimeStringFromUnixTime(long unixTimeVal, bool useSpace = false) => DateTime.UnixEpoch.AddSeconds(unixTimeVal).ToString(useSpace ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        public static string GetDateStringFromUnixTime(long unixTimeVal) => DateTime.UnixEpoch.AddSeconds(unixTimeVal).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        public static long GetUnixTimeFromDatetimeString(string datetime) =>
            DateTime.TryParse(datetime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? (long)(d - DateTime.UnixEpoch).TotalSeconds : 0;
        public static long GetUnixTimeFromDatetimeDict(Collections.Dictionary datetime)
        {
            int G(string k, int def) => datetime.TryGetValue(k, out var v) ? v.AsInt32() : def;
            var d = new DateTime(G("year", 1970), G("month", 1), G("day", 1), G("hour", 0), G("minute", 0), G("second", 0), DateTimeKind.Utc);
            return (long)(d - DateTime.UnixEpoch).TotalSeconds;
        }
        public static Collections.Dictionary GetTimeZoneFromSystem() => new() { ["bias"] = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes, ["name"] = TimeZoneInfo.Local.StandardName };
    }

    public static partial class OS
    {
        public static string[] GetCmdlineArgs() => StandIn.CmdlineArgs ?? System.Array.Empty<string>();
        /// <summary>
        /// Always empty here, unlike Godot, which returns the arguments placed after "--" on the
        /// command line.
        /// </summary>
        public static string[] GetCmdlineUserArgs() => System.Array.Empty<string>();
        public static string GetUserDataDir() { Directory.CreateDirectory(StandIn.UserDir); return StandIn.UserDir.Replace('\\', '/'); }
        /// <summary>
        /// Fixed to "Linux" whatever the host is, unlike Godot, which reports the platform the game
        /// actually runs on.
        /// </summary>
        public static string GetName() => "Linux";
        /// <summary>
        /// Fixed to "en_US", unlike Godot, which reads the locale from the system.
        /// </summary>
        public static string GetLocale() => "en_US";
        public static string GetLocaleLanguage() => "en";
        /// <summary>
        /// Answers from a fixed list: only pc, linux, x86_64, 64, debug and standalone give true.
        /// Godot instead reports the features of the real platform and build.
        /// </summary>
        public static bool HasFeature(string tagName) => tagName is "pc" or "linux" or "x86_64" or "64" or "debug" or "template" or "standalone" or "editor_hint" ? tagName is not ("editor_hint" or "template") : false;
        /// <summary>
        /// Only prints the URI, unlike Godot, which hands it to the system to open in a browser or
        /// other program.
        /// </summary>
        public static Error ShellOpen(string uri) { GD.Print($"[OS.ShellOpen] {uri}"); return Error.Ok; }
        public static string GetKeycodeString(Key code) => Input.KeyName(code);
        /// <summary>
        /// Always true here, while Godot gives false in release exports.
        /// </summary>
        public static bool IsDebugBuild() => true;
        public static string GetExecutablePath() => Environment.ProcessPath ?? "";
        public static string GetEnvironment(string variable) => Environment.GetEnvironmentVariable(variable) ?? "";
        public static bool HasEnvironment(string variable) => Environment.GetEnvironmentVariable(variable) != null;
        public static void SetEnvironment(string variable, string value) => Environment.SetEnvironmentVariable(variable, value);
        public static int GetProcessorCount() => Environment.ProcessorCount;
        public static string GetUniqueId() => "standin-" + Environment.MachineName;
        public static string GetModelName() => "GenericDevice";
        public static string GetVersion() => Environment.OSVersion.VersionString;
        public static string GetDistributionName() => "Linux";
        public static int GetProcessId() => Environment.ProcessId;
        public static ulong GetStaticMemoryUsage() => (ulong)GC.GetTotalMemory(false);
        /// <summary>
        /// Returns at once, unlike Godot, which blocks the calling thread for the given number of
        /// milliseconds.
        /// </summary>
        public static void DelayMsec(int msec) { }
        /// <summary>
        /// Gives the user folder, unlike Godot, which returns the operating system's shared
        /// application data folder.
        /// </summary>
        public static string GetDataDir() => StandIn.UserDir;
        /// <summary>
        /// Deletes the file, or the folder with all its contents, permanently. Godot moves the item
        /// to the system's recycle bin, so it can be restored.
        /// </summary>
        public static Error MoveToTrash(string path) { try { if (File.Exists(path)) File.Delete(path); else Directory.Delete(path, true); return Error.Ok; } catch { return Error.Failed; } }
        public static bool IsUserfsPersistent() => true;
    }

    public static partial class Engine
    {
        public static int MaxFps { get; set; }
        public static double TimeScale { get; set; } = 1.0;
        public static int PhysicsTicksPerSecond { get; set; } = 60;
        public static bool IsEditorHint() => false;
        /// <summary>
        /// Fixed at 60, unlike Godot, which measures the real frame rate.
        /// </summary>
        public static double GetFramesPerSecond() => 60.0;
        public static ulong GetProcessFrames() => StandIn.Frames;
        /// <summary>
        /// Shares the process frame counter. Godot counts physics ticks separately, so the two
        /// counts can differ there.
        /// </summary>
        public static ulong GetPhysicsFrames() => StandIn.Frames;
        public static Collections.Dictionary GetVersionInfo() => new()
        {
            ["major"] = 4, ["minor"] = 4, ["patch"] = 1, ["hex"] = 0x040401, ["status"] = "stable", ["build"] = "mono", ["hash"] = "", ["timestamp"] = 0, ["string"] = "4.4.1-stable (mono)",
        };
        /// <summary>
        /// No engine singleton is ever reported, and GetSingleton below always gives null, unlike
        /// Godot.
        /// </summary>
        public static bool HasSingleton(StringName name) => false;
        public static GodotObject GetSingleton(StringName name) => null;
        public static MainLoop GetMainLoop() => SceneTree.Current;
    }

    internal static class ProjectSettingsPaths
    {
        /// <summary>Stand-in: maps user:// and res:// to the real folders.</summary>
        public static string Globalize(string path)
        {
            if (path == null) return null;
            if (path.StartsWith("user://")) { Directory.CreateDirectory(StandIn.UserDir); return Path.Combine(StandIn.UserDir, path.Substring(7)); }
            if (path.StartsWith("res://")) return Path.Combine(StandIn.ResDir, path.Substring(6));
            return path;
        }
    }

    public partial class FileAccess : RefCounted
    {
        FileStream _fs;
        string _path;
        static Error s_lastError;
        public FileAccess() { }
        public static FileAccess Open(string path, ModeFlags flags)
        {
            var real = ProjectSettingsPaths.Globalize(path);
            try
            {
                // Missing parent folders are created before writing. Godot's FileAccess.Open fails
                // in that case instead.
                if ((flags & ModeFlags.Write) != 0) Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(real)));
                FileStream fs = flags switch
                {
                    ModeFlags.Read => new FileStream(real, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite | FileShare.Delete),
                    ModeFlags.Write => new FileStream(real, FileMode.Create, System.IO.FileAccess.Write, FileShare.ReadWrite | FileShare.Delete),
                    ModeFlags.ReadWrite => new FileStream(real, FileMode.Open, System.IO.FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete),
                    _ => new FileStream(real, FileMode.Create, System.IO.FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete),
                };
                s_lastError = Error.Ok;
                return new FileAccess { _fs = fs, _path = path };
            }
            catch (FileNotFoundException) { s_lastError = Error.FileNotFound; }
            catch (DirectoryNotFoundException) { s_lastError = Error.FileNotFound; }
            catch (UnauthorizedAccessException) { s_lastError = Error.FileNoPermission; }
            catch (IOException) { s_lastError = Error.FileCantOpen; }
            return null;
        }
        public static Error GetOpenError() => s_lastError;
        public static bool FileExists(string path) => File.Exists(ProjectSettingsPaths.Globalize(path));
        public static ulong GetModifiedTime(string file) { var p = ProjectSettingsPaths.Globalize(file); return File.Exists(p) ? (ulong)(File.GetLastWriteTimeUtc(p) - DateTime.UnixEpoch).TotalSeconds : 0; }
        public static string GetFileAsString(string path) { var p = ProjectSettingsPaths.Globalize(path); return File.Exists(p) ? File.ReadAllText(p) : ""; }
        public static byte[] GetFileAsBytes(string path) { var p = ProjectSettingsPaths.Globalize(path); return File.Exists(p) ? File.ReadAllBytes(p) : System.Array.Empty<byte>(); }
        public bool IsOpen() => _fs != null;
        public string GetPath() => _path;
        public string GetPathAbsolute() => ProjectSettingsPaths.Globalize(_path);
        public ulong GetLength() => (ulong)(_fs?.Length ?? 0);
        public ulong GetPosition() => (ulong)(_fs?.Position ?? 0);
        public void Seek(ulong position) { if (_fs != null) _fs.Position = (long)position; }
        public void SeekEnd(long position = 0) { if (_fs != null) _fs.Position = _fs.Length + position; }
        /// <summary>
        /// True as soon as the position reaches the end, for example right away on an empty file.
        /// Godot only sets this flag after a read has tried to go past the end.
        /// </summary>
        public bool EofReached() => _fs == null || _fs.Position >= _fs.Length;
        public string GetAsText(bool skipCr = false)
        {
            if (_fs == null) return "";
            _fs.Position = 0;
            var bytes = new byte[_fs.Length]; _fs.ReadExactly(bytes);
            var s = new UTF8Encoding(false).GetString(bytes).TrimStart('\uFEFF');
            return skipCr ? s.Replace("\r", "") : s;
        }
        public string GetLine()
        {
            if (_fs == null) return "";
            var bytes = new List<byte>(); int b;
            while ((b = _fs.ReadByte()) >= 0 && b != '\n') bytes.Add((byte)b);
            return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }
        public byte[] GetBuffer(long length) { if (_fs == null) return System.Array.Empty<byte>(); var buf = new byte[Math.Min(length, _fs.Length - _fs.Position)]; _fs.ReadExactly(buf); return buf; }
        public byte GetByte() => (byte)Math.Max(0, _fs?.ReadByte() ?? 0);
        public bool StoreString(string @string) { if (_fs == null) return false; var b = Encoding.UTF8.GetBytes(@string ?? ""); _fs.Write(b); return true; }
        public bool StoreLine(string line) => StoreString((line ?? "") + "\n");
        public bool StoreBuffer(byte[] buffer) { if (_fs == null) return false; _fs.Write(buffer); return true; }
        public bool StoreBuffer(ReadOnlySpan<byte> buffer) { if (_fs == null) return false; _fs.Write(buffer); return true; }
        public bool Store8(byte value) { _fs?.WriteByte(value); return _fs != null; }
        /// <summary>
        /// The result is derived from the position rather than from the last operation, so after a
        /// write at the end this gives FileEof, which Godot would not.
        /// </summary>
        public Error GetError() => _fs == null ? Error.FileCantOpen : (EofReached() ? Error.FileEof : Error.Ok);
        public void Flush() => _fs?.Flush();
        public void Close() { _fs?.Dispose(); _fs = null; }
        protected override void Dispose(bool disposing) { Close(); base.Dispose(disposing); }
    }

    public partial class DirAccess : RefCounted
    {
        string _dir;
        List<string> _listing;
        int _listIdx;
        string _lastEntry;
        public DirAccess() { }
        public static DirAccess Open(string path) { var p = ProjectSettingsPaths.Globalize(path); return Directory.Exists(p) ? new DirAccess { _dir = p } : null; }
        static Error Try(Action a) { try { a(); return Error.Ok; } catch (FileNotFoundException) { return Error.FileNotFound; } catch (UnauthorizedAccessException) { return Error.FileNoPermission; } catch { return Error.Failed; } }
        string Abs(string p) => p.Contains("://") || Path.IsPathRooted(p) ? ProjectSettingsPaths.Globalize(p) : Path.Combine(_dir, p);
        public string[] GetFiles() => Directory.GetFiles(_dir).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal).ToArray();
        public string[] GetDirectories() => Directory.GetDirectories(_dir).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal).ToArray();
        public static string[] GetFilesAt(string path) => Open(path)?.GetFiles() ?? System.Array.Empty<string>();
        public static string[] GetDirectoriesAt(string path) => Open(path)?.GetDirectories() ?? System.Array.Empty<string>();
        /// <summary>
        /// Lists subfolders first, then files, each sorted by ordinal order, and includes hidden
        /// entries. Godot hides hidden entries by default and returns them in file system order.
        /// </summary>
        public Error ListDirBegin() { _listing = GetDirectories().Concat(GetFiles()).ToList(); _listIdx = 0; return Error.Ok; }
        public string GetNext() { if (_listing == null || _listIdx >= _listing.Count) return _lastEntry = ""; return _lastEntry = _listing[_listIdx++]; }
        public bool CurrentIsDir() => !string.IsNullOrEmpty(_lastEntry) && Directory.Exists(Path.Combine(_dir, _lastEntry));
        public void ListDirEnd() { _listing = null; }
        public bool FileExists(string path) => File.Exists(Abs(path));
        public bool DirExists(string path) => Directory.Exists(Abs(path));
        public static bool DirExistsAbsolute(string path) => Directory.Exists(ProjectSettingsPaths.Globalize(path));
        /// <summary>
        /// Also creates any missing parent folders, unlike Godot's MakeDir, which fails when the
        /// parent does not exist.
        /// </summary>
        public Error MakeDir(string path) => Try(() => Directory.CreateDirectory(Abs(path)));
        public Error MakeDirRecursive(string path) => Try(() => Directory.CreateDirectory(Abs(path)));
        public static Error MakeDirAbsolute(string path) => Try(() => Directory.CreateDirectory(ProjectSettingsPaths.Globalize(path)));
        public static Error MakeDirRecursiveAbsolute(string path) => Try(() => Directory.CreateDirectory(ProjectSettingsPaths.Globalize(path)));
        public Error Remove(string path) => RemoveAbsolute(Abs(path));
        public static Error RemoveAbsolute(string path)
        {
            var p = ProjectSettingsPaths.Globalize(path);
            if (File.Exists(p)) return Try(() => File.Delete(p));
            if (Directory.Exists(p)) return Try(() => Directory.Delete(p));
            return Error.Failed;
        }
        public Error Rename(string from, string to) => RenameAbsolute(Abs(from), Abs(to));
        public static Error RenameAbsolute(string from, string to) => Try(() => { var a = ProjectSettingsPaths.Globalize(from); var b = ProjectSettingsPaths.Globalize(to); if (Directory.Exists(a)) Directory.Move(a, b); else File.Move(a, b, true); });
        /// <summary>
        /// chmodFlags is ignored here, while Godot applies those permissions to the copy when the
        /// value is not -1.
        /// </summary>
        public Error Copy(string from, string to, int chmodFlags = -1) => Try(() => File.Copy(Abs(from), Abs(to), true));
        public static Error CopyAbsolute(string from, string to, int chmodFlags = -1) => Try(() => File.Copy(ProjectSettingsPaths.Globalize(from), ProjectSettingsPaths.Globalize(to), true));
        public string GetCurrentDir(bool includeDrive = true) => _dir;
    }

    public partial class HashingContext : RefCounted
    {
        System.Security.Cryptography.IncrementalHash _h;
        public HashingContext() { }
        public Error Start(HashType type)
        {
            // Calling Start again quietly replaces a hash already in progress. Godot refuses and
            // returns ErrAlreadyInUse.
            _h = System.Security.Cryptography.IncrementalHash.CreateHash(type switch { HashType.Md5 => System.Security.Cryptography.HashAlgorithmName.MD5, HashType.Sha1 => System.Security.Cryptography.HashAlgorithmName.SHA1, _ => System.Security.Cryptography.HashAlgorithmName.SHA256 });
            return Error.Ok;
        }
        public Error Update(byte[] chunk) { if (_h == null) return Error.Unconfigured; _h.AppendData(chunk ?? System.Array.Empty<byte>()); return Error.Ok; }
        public Error Update(ReadOnlySpan<byte> chunk) { if (_h == null) return Error.Unconfigured; _h.AppendData(chunk); return Error.Ok; }
        public byte[] Finish() { if (_h == null) return System.Array.Empty<byte>(); var r = _h.GetHashAndReset(); _h.Dispose(); _h = null; return r; }
    }

    public partial class Json : Resource
    {
        public Json() { }
        public Variant Data { get; set; }
        string _err = ""; int _errLine;
        /// <summary>
        /// keepText is ignored, so the parsed source text is not kept as it is in Godot.
        /// </summary>
        public Error Parse(string jsonText, bool keepText = false)
        {
            try
            {
                using var doc = JsonDocument.Parse(jsonText ?? "", new JsonDocumentOptions { AllowTrailingCommas = false });
                Data = FromJson(doc.RootElement); _err = ""; _errLine = 0; return Error.Ok;
            }
            catch (JsonException e) { _err = e.Message; _errLine = (int)(e.LineNumber ?? 0) + 1; return Error.ParseError; }
        }
        public string GetErrorMessage() => _err;
        public int GetErrorLine() => _errLine;
        public static Variant ParseString(string jsonString) { var j = new Json(); return j.Parse(jsonString) == Error.Ok ? j.Data : default; }
        static Variant FromJson(JsonElement e) => e.ValueKind switch
        {
            JsonValueKind.Object => new Collections.Dictionary(e.EnumerateObject().ToDictionary(p => (Variant)p.Name, p => FromJson(p.Value))),
            JsonValueKind.Array => new Collections.Array(e.EnumerateArray().Select(FromJson)),
            JsonValueKind.String => e.GetString(),
            JsonValueKind.Number => e.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => default,
        };
        public static string Stringify(Variant data, string indent = "", bool sortKeys = true, bool fullPrecision = false)
        {
            var sb = new StringBuilder(); Write(sb, data, indent, sortKeys, fullPrecision, "", new HashSet<object>()); return sb.ToString();
        }
        static void Write(StringBuilder sb, Variant v, string indent, bool sort, bool full, string cur, HashSet<object> seen)
        {
            string nl = indent == "" ? "" : "\n", colon = indent == "" ? ":" : ": ";
            switch (v.Obj)
            {
                case null: sb.Append("null"); break;
                case bool b: sb.Append(b ? "true" : "false"); break;
                case long l: sb.Append(l.ToString(CultureInfo.InvariantCulture)); break;
                case double d:
                    if (double.IsNaN(d) || double.IsInfinity(d)) { sb.Append("null"); break; }
                    sb.Append(d == Math.Floor(d) && Math.Abs(d) < 1e15 ? d.ToString("0", CultureInfo.InvariantCulture) + ".0" : d.ToString(full ? "R" : "0.##############", CultureInfo.InvariantCulture)); break;
                case Collections.Array a:
                    if (a.Count == 0) { sb.Append("[]"); break; }
                    sb.Append('[').Append(nl);
                    for (int i = 0; i < a.Count; i++) { sb.Append(cur + indent); Write(sb, a[i], indent, sort, full, cur + indent, seen); if (i < a.Count - 1) sb.Append(','); sb.Append(nl); }
                    sb.Append(cur).Append(']'); break;
                case Collections.Dictionary dct:
                    if (dct.Count == 0) { sb.Append("{}"); break; }
                    sb.Append('{').Append(nl);
                    var keys = dct.Keys.ToList(); if (sort) keys.Sort(Collections.Array.Compare);
                    for (int i = 0; i < keys.Count; i++)
                    {
                        sb.Append(cur + indent); Str(sb, keys[i].AsString()); sb.Append(colon); Write(sb, dct[keys[i]], indent, sort, full, cur + indent, seen);
                        if (i < keys.Count - 1) sb.Append(','); sb.Append(nl);
                    }
                    sb.Append(cur).Append('}'); break;
                case byte[] or int[] or long[] or float[] or double[] or string[]:
                    Write(sb, (Variant)v.AsGodotArray(), indent, sort, full, cur, seen); break;
                default: Str(sb, v.AsString()); break;
            }
        }
        static void Str(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (var c in s)
                switch (c)
                {
                    case '"': sb.Append("\\\""); break; case '\\': sb.Append("\\\\"); break; case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break; case '\t': sb.Append("\\t"); break; case '\b': sb.Append("\\b"); break; case '\f': sb.Append("\\f"); break;
                    default: if (c < 0x20) sb.Append($"\\u{(int)c:x4}"); else sb.Append(c); break;
                }
            sb.Append('"');
        }
    }

    public partial class ConfigFile : RefCounted
    {
        readonly Dictionary<string, Dictionary<string, Variant>> _s = new();
        readonly List<string> _order = new();
        public ConfigFile() { }
        public void SetValue(string section, string key, Variant value)
        {
            if (value.VariantType == Variant.Type.Nil) { if (_s.TryGetValue(section, out var d)) { d.Remove(key); if (d.Count == 0) { _s.Remove(section); _order.Remove(section); } } return; }
            if (!_s.TryGetValue(section, out var sec)) { _s[section] = sec = new(); _order.Add(section); }
            sec[key] = value;
        }
        public Variant GetValue(string section, string key, Variant @default = default)
        {
            if (_s.TryGetValue(section, out var sec) && sec.TryGetValue(key, out var v)) return v;
            if (@default.VariantType == Variant.Type.Nil) GD.PrintErr($"ERROR: Couldn't find the given section \"{section}\" and key \"{key}\", and no default was given.");
            return @default;
        }
        public bool HasSection(string section) => _s.ContainsKey(section);
        public bool HasSectionKey(string section, string key) => _s.TryGetValue(section, out var d) && d.ContainsKey(key);
        public string[] GetSections() => _order.ToArray();
        public string[] GetSectionKeys(string section) => _s.TryGetValue(section, out var d) ? d.Keys.ToArray() : System.Array.Empty<string>();
        public void EraseSection(string section) { _s.Remove(section); _order.Remove(section); }
        public void EraseSectionKey(string section, string key) { if (_s.TryGetValue(section, out var d)) d.Remove(key); }
        public void Clear() { _s.Clear(); _order.Clear(); }
        public Error Save(string path)
        {
            var sb = new StringBuilder();
            foreach (var sec in _order)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append('[').Append(sec).Append("]\n\n");
                foreach (var kv in _s[sec]) sb.Append(kv.Key).Append('=').Append(Write(kv.Value)).Append('\n');
            }
            try { var p = ProjectSettingsPaths.Globalize(path); Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(p))); File.WriteAllText(p, sb.ToString()); return Error.Ok; }
            catch { return Error.FileCantWrite; }
        }
        public Error Load(string path)
        {
            var p = ProjectSettingsPaths.Globalize(path);
            if (!File.Exists(p)) return Error.FileNotFound;
            return ParseText(File.ReadAllText(p));
        }
        public Error Parse(string data) => ParseText(data);
        Error ParseText(string text)
        {
            Clear();
            string sec = "";
            var lines = text.Replace("\r", "").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { sec = line.Substring(1, line.Length - 2); if (!_s.ContainsKey(sec)) { _s[sec] = new(); _order.Add(sec); } continue; }
                int eq = line.IndexOf('='); if (eq < 0) return Error.ParseError;
                string key = line.Substring(0, eq).Trim(), val = lines[i].Substring(lines[i].IndexOf('=') + 1);
                while (!Balanced(val) && i + 1 < lines.Length) val += "\n" + lines[++i];
                try { SetValue(sec, key, ParseVar(val.Trim())); } catch { return Error.ParseError; }
            }
            return Error.Ok;
        }
        static bool Balanced(string s)
        {
            int depth = 0; bool str = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (str) { if (c == '\\') i++; else if (c == '"') str = false; continue; }
                if (c == '"') str = true; else if (c is '[' or '{' or '(') depth++; else if (c is ']' or '}' or ')') depth--;
            }
            return depth <= 0 && !str;
        }

        /// <summary>Writes a value in the engine's text form (as in .cfg/.tscn files).</summary>
        internal static string Write(Variant v) => v.Obj switch
        {
            null => "null",
            bool b => b ? "true" : "false",
            long l => l.ToString(CultureInfo.InvariantCulture),
            double d => Variant.Num(d),
            string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
            StringName sn => "&\"" + sn + "\"",
            NodePath np => "NodePath(\"" + np + "\")",
            Vector2 p => $"Vector2({Fmt.F(p.X)}, {Fmt.F(p.Y)})",
            Vector2I p => $"Vector2i({p.X}, {p.Y})",
            Color c => $"Color({Fmt.F(c.R)}, {Fmt.F(c.G)}, {Fmt.F(c.B)}, {Fmt.F(c.A)})",
            Rect2 r => $"Rect2({Fmt.F(r.Position.X)}, {Fmt.F(r.Position.Y)}, {Fmt.F(r.Size.X)}, {Fmt.F(r.Size.Y)})",
            Collections.Array a => "[" + string.Join(", ", a.Select(Write)) + "]",
            Collections.Dictionary d => d.Count == 0 ? "{}" : "{\n" + string.Join(",\n", d.Select(kv => Write(kv.Key) + ": " + Write(kv.Value))) + "\n}",
            string[] sa => "PackedStringArray(" + string.Join(", ", sa.Select(x => Write(x))) + ")",
            int[] ia => "PackedInt32Array(" + string.Join(", ", ia) + ")",
            long[] la => "PackedInt64Array(" + string.Join(", ", la) + ")",
            float[] fa => "PackedFloat32Array(" + string.Join(", ", fa.Select(x => Variant.Num(x))) + ")",
            double[] da => "PackedFloat64Array(" + string.Join(", ", da.Select(Variant.Num)) + ")",
            byte[] ba => "PackedByteArray(" + string.Join(", ", ba) + ")",
            _ => "\"" + v.AsString() + "\"",
        };

        /// <summary>Reads a value in the engine's text form.</summary>
        internal static Variant ParseVar(string s) { int i = 0; var v = ParseValue(s, ref i); return v; }
        static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
        static Variant ParseValue(string s, ref int i)
        {
            Ws(s, ref i);
            if (i >= s.Length) return default;
            char c = s[i];
            if (c == '"' || (c == '&' && i + 1 < s.Length && s[i + 1] == '"'))
            {
                bool sn = c == '&'; if (sn) i++;
                var sb = new StringBuilder(); i++;
                while (i < s.Length && s[i] != '"')
                {
                    if (s[i] == '\\' && i + 1 < s.Length) { i++; sb.Append(s[i] switch { 'n' => '\n', 't' => '\t', 'r' => '\r', _ => s[i] }); }
                    else sb.Append(s[i]);
                    i++;
                }
                i++;
                return sn ? (Variant)new StringName(sb.ToString()) : sb.ToString();
            }
            if (c == '[')
            {
                i++; var a = new Collections.Array();
                for (Ws(s, ref i); i < s.Length && s[i] != ']'; Ws(s, ref i)) { a.Add(ParseValue(s, ref i)); Ws(s, ref i); if (i < s.Length && s[i] == ',') i++; }
                i++; return a;
            }
            if (c == '{')
            {
                i++; var d = new Collections.Dictionary();
                for (Ws(s, ref i); i < s.Length && s[i] != '}'; Ws(s, ref i))
                {
                    var k = ParseValue(s, ref i); Ws(s, ref i); if (i < s.Length && s[i] == ':') i++;
                    d[k] = ParseValue(s, ref i); Ws(s, ref i); if (i < s.Length && s[i] == ',') i++;
                }
                i++; return d;
            }
            int st = i;
            while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '.' or '-' or '+' or '_')) i++;
            string word = s.Substring(st, i - st);
            Ws(s, ref i);
            if (i < s.Length && s[i] == '(')
            {
                i++; var args = new List<Variant>();
                for (Ws(s, ref i); i < s.Length && s[i] != ')'; Ws(s, ref i)) { args.Add(ParseValue(s, ref i)); Ws(s, ref i); if (i < s.Length && s[i] == ',') i++; }
                i++;
                float F(int k) => args[k].AsSingle();
                // Constructor names not in this list, such as Vector3(1, 2, 3), are read back as a
                // plain array [1, 2, 3]. Godot builds the typed value instead.
                return word switch
                {
                    "Vector2" => new Vector2(F(0), F(1)),
                    "Vector2i" => new Vector2I(args[0].AsInt32(), args[1].AsInt32()),
                    "Color" => new Color(F(0), F(1), F(2), args.Count > 3 ? F(3) : 1),
                    "Rect2" => new Rect2(F(0), F(1), F(2), F(3)),
                    "NodePath" => new NodePath(args[0].AsString()),
                    "PackedStringArray" => args.Select(x => x.AsString()).ToArray(),
                    "PackedInt32Array" => args.Select(x => x.AsInt32()).ToArray(),
                    "PackedInt64Array" => args.Select(x => x.AsInt64()).ToArray(),
                    "PackedFloat32Array" => args.Select(x => x.AsSingle()).ToArray(),
                    "PackedFloat64Array" => args.Select(x => x.AsDouble()).ToArray(),
                    "PackedByteArray" => args.Select(x => (byte)x.AsInt32()).ToArray(),
                    _ => new Collections.Array(args),
                };
            }
            if (word == "true") return true;
            if (word == "false") return false;
            if (word == "null" || word == "") return default;
            if (word is "inf") return double.PositiveInfinity;
            if (word is "nan") return double.NaN;
            if (long.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) return l;
            if (double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out var d2)) return d2;
            return word;
        }
    }

    public static partial class StringExtensions
    {
        public static string StripEdges(this string instance, bool left = true, bool right = true) =>
            left && right ? instance.Trim() : left ? instance.TrimStart() : right ? instance.TrimEnd() : instance;
        public static byte[] ToUtf8Buffer(this string instance) => Encoding.UTF8.GetBytes(instance ?? "");
        public static byte[] ToAsciiBuffer(this string instance) => Encoding.ASCII.GetBytes(instance ?? "");
        public static string GetStringFromUtf8(this byte[] bytes) => Encoding.UTF8.GetString(bytes ?? System.Array.Empty<byte>());
        public static string GetStringFromAscii(this byte[] bytes) => Encoding.ASCII.GetString(bytes ?? System.Array.Empty<byte>());
        public static string HexEncode(this byte[] bytes) => Convert.ToHexString(bytes ?? System.Array.Empty<byte>()).ToLowerInvariant();
        public static string Md5Text(this string instance) => Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(instance ?? ""))).ToLowerInvariant();
        public static string Sha256Text(this string instance) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(instance ?? ""))).ToLowerInvariant();
        public static string Sha1Text(this string instance) => Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(instance ?? ""))).ToLowerInvariant();
        public static byte[] Sha256Buffer(this string instance) => System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(instance ?? ""));
        public static string Capitalize(this string instance) =>
            string.Join(" ", System.Text.RegularExpressions.Regex.Replace(instance ?? "", "([a-z])([A-Z])", "$1 $2").Replace('_', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => char.ToUpperInvariant(w[0]) + w.Substring(1).ToLowerInvariant()));
        public static string ToSnakeCase(this string instance) => System.Text.RegularExpressions.Regex.Replace(instance ?? "", "([a-z0-9])([A-Z])", "$1_$2").ToLowerInvariant();
        public static bool IsValidInt(this string instance) => long.TryParse(instance, NumberStyles.Integer, CultureInfo.InvariantCulture, out _);
        public static bool IsValidFloat(this string instance) => double.TryParse(instance, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        /// <summary>
        /// Stops at the first character that is not a digit, so "1e3" gives 1 here. Godot drops
        /// such characters and keeps reading, giving 13.
        /// </summary>
        public static int ToInt(this string instance) => int.TryParse(new string((instance ?? "").TakeWhile((c, i) => char.IsDigit(c) || (i == 0 && c == '-')).ToArray()), out var r) ? r : 0;
        /// <summary>
        /// Any trailing text makes the result 0 here, so "12xy3" gives 0. Godot parses the leading
        /// number and gives 12.0.
        /// </summary>
        public static float ToFloat(this string instance) => float.TryParse(instance, NumberStyles.Float, CultureInfo.InvariantCulture, out var r) ? r : 0;
        public static string GetFile(this string instance) => instance.Substring(instance.LastIndexOf('/') + 1);
        public static string GetBaseDir(this string instance) { int i = instance.LastIndexOf('/'); return i < 0 ? "" : instance.Substring(0, i).EndsWith(":/") ? instance.Substring(0, i + 1) : instance.Substring(0, i); }
        public static string GetExtension(this string instance) { var f = instance.GetFile(); int i = f.LastIndexOf('.'); return i < 0 ? "" : f.Substring(i + 1); }
        public static string GetBaseName(this string instance) { int i = instance.LastIndexOf('.'); return i < 0 || i < instance.LastIndexOf('/') ? instance : instance.Substring(0, i); }
        public static string PathJoin(this string instance, string file) => instance.EndsWith("/") ? instance + file : instance + "/" + file;
        public static string UriEncode(this string instance) => Uri.EscapeDataString(instance ?? "");
        public static string UriDecode(this string instance) => Uri.UnescapeDataString((instance ?? "").Replace('+', ' '));
        public static string CEscape(this string instance) => (instance ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\t", "\\t").Replace("\"", "\\\"");
        public static string XmlEscape(this string instance, bool escapeQuotes = false) { var s = (instance ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;"); return escapeQuotes ? s.Replace("\"", "&quot;").Replace("'", "&apos;") : s; }
        public static bool IsValidIPAddress(this string instance) => System.Net.IPAddress.TryParse(instance, out _);
        public static string[] Split(this string instance, string delimiter, bool allowEmpty = true, int maxsplit = 0) =>
            maxsplit > 0 ? instance.Split(delimiter, maxsplit + 1, allowEmpty ? StringSplitOptions.None : StringSplitOptions.RemoveEmptyEntries) : instance.Split(delimiter, allowEmpty ? StringSplitOptions.None : StringSplitOptions.RemoveEmptyEntries);
        public static bool BeginsWith(this string instance, string text) => instance.StartsWith(text, StringComparison.Ordinal);
        public static string Left(this string instance, int pos) => pos < 0 ? instance.Substring(0, Math.Max(0, instance.Length + pos)) : instance.Substring(0, Math.Min(pos, instance.Length));
        public static string Right(this string instance, int pos) => pos < 0 ? instance.Substring(Math.Min(-pos, instance.Length)) : instance.Substring(Math.Max(0, instance.Length - pos));
        public static string Repeat(this string instance, int count) => string.Concat(Enumerable.Repeat(instance, Math.Max(0, count)));
        public static string Join(this string instance, IEnumerable<string> parts) => string.Join(instance, parts);
        public static int Count(this string instance, string what, int from = 0, int to = 0, bool caseSensitive = true)
        {
            if (string.IsNullOrEmpty(what)) return 0;
            int c = 0, i = from; var cmp = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            while ((i = instance.IndexOf(what, i, cmp)) >= 0 && (to == 0 || i < to)) { c++; i += what.Length; }
            return c;
        }
        public static bool IsEmpty(this string instance) => string.IsNullOrEmpty(instance);
        public static string Substr(this string instance, int from, int len = -1) => len < 0 || from + len > instance.Length ? instance.Substring(from) : instance.Substring(from, len);
        public static bool Match(this string instance, string expr) => System.Text.RegularExpressions.Regex.IsMatch(instance, "^" + System.Text.RegularExpressions.Regex.Escape(expr).Replace("\\*", ".*").Replace("\\?", ".") + "$");
        public static bool MatchN(this string instance, string expr) => System.Text.RegularExpressions.Regex.IsMatch(instance, "^" + System.Text.RegularExpressions.Regex.Escape(expr).Replace("\\*", ".*").Replace("\\?", ".") + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    public partial class Resource : RefCounted
    {
        public string ResourcePath { get; set; } = "";
        public string ResourceName { get; set; } = "";
        /// <summary>
        /// A shallow copy whatever subresources says, so sub-resources are shared with the
        /// original, and ResourcePath is copied too. Godot leaves the path of the duplicate empty.
        /// </summary>
        public Resource Duplicate(bool subresources = false) { var r = (Resource)MemberwiseClone(); return r; }
        public void EmitChanged() => EmitSignal("changed");
        public event Action Changed;
    }

    public partial class PackedScene : Resource
    {
        public PackedScene() { }
        internal System.Type _rootType;
        /// <summary>Stand-in: the scene file is not read; its root is the game's class named like the file, else <typeparamref name="T"/>.</summary>
        public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class
        {
            var t = _rootType != null && typeof(T).IsAssignableFrom(_rootType) ? _rootType : typeof(T);
            if (t.IsAbstract || t.GetConstructor(System.Type.EmptyTypes) == null) { GD.PrintErr($"ERROR: Can't instantiate '{ResourcePath}' as {typeof(T).Name}."); return null; }
            var o = Activator.CreateInstance(t);
            if (o is Node n)
            {
                n.SceneFilePath = ResourcePath;
                if (string.IsNullOrEmpty(n.Name)) n.Name = _rootType?.Name ?? Path.GetFileNameWithoutExtension(ResourcePath);
            }
            return (T)o;
        }
        public Node Instantiate(GenEditState editState = GenEditState.Disabled) => Instantiate<Node>(editState);
        /// <summary>
        /// Always true here, unlike Godot, which gives false when the scene holds no data.
        /// </summary>
        public bool CanInstantiate() => true;
    }

    public static partial class ResourceLoader
    {
        static readonly Dictionary<string, Resource> s_cache = new();
        static string Norm(string s) => s.Replace("_", "").Replace("-", "").ToLowerInvariant();
        internal static System.Type SceneType(string path)
        {
            var name = Norm(Path.GetFileNameWithoutExtension(path ?? ""));
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a == typeof(Node).Assembly || a.IsDynamic) continue;
                System.Type[] types; try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(x => x != null).ToArray(); }
                var t = types.FirstOrDefault(x => typeof(Node).IsAssignableFrom(x) && !x.IsAbstract && Norm(x.Name) == name);
                if (t != null) return t;
            }
            return null;
        }
        public static bool Exists(string path, string typeHint = "")
        {
            if (File.Exists(ProjectSettingsPaths.Globalize(path))) return true;
            var ext = Path.GetExtension(path);
            return (ext == ".tscn" || ext == ".scn") && SceneType(path) != null;
        }
        public static Resource Load(string path, string typeHint = "", CacheMode cacheMode = CacheMode.Reuse) => Load<Resource>(path, typeHint, cacheMode);
        public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (cacheMode == CacheMode.Reuse && s_cache.TryGetValue(path, out var cached) && cached is T ct) return ct;
            var ext = Path.GetExtension(path).ToLowerInvariant();
            Resource r = null;
            // A scene path gives a PackedScene even when no file exists at that path. Godot
            // reports an error and returns null in that case.
            if (ext is ".tscn" or ".scn" || typeof(T) == typeof(PackedScene))
                r = new PackedScene { ResourcePath = path, _rootType = SceneType(path) };
            else if (File.Exists(ProjectSettingsPaths.Globalize(path)))
            {
                System.Type t = typeof(T);
                if (t == typeof(Resource) || t.IsAbstract || t.GetConstructor(System.Type.EmptyTypes) == null)
                    t = ext switch
                    {
                        ".png" or ".jpg" or ".jpeg" or ".webp" or ".svg" => typeof(ImageTexture),
                        ".wav" => typeof(AudioStreamWav), ".ogg" => typeof(AudioStreamOggVorbis),
                        ".ttf" or ".otf" or ".woff" or ".woff2" => typeof(FontFile),
                        ".gdshader" => typeof(Shader), _ => t,
                    };
                if (typeof(Resource).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(System.Type.EmptyTypes) != null)
                {
                    // The file's contents are never read. Only a .png has its size taken from the
                    // file, and everything else comes back as an empty resource of the matching
                    // type.
                    r = (Resource)Activator.CreateInstance(t);
                    r.ResourcePath = path;
                    if (r is Texture2D tex && ext == ".png") tex._texSize = Image.PngSize(ProjectSettingsPaths.Globalize(path));
                }
            }
            if (r == null) { GD.PrintErr($"ERROR: Resource file not found: {path} (expected type: {typeof(T).Name})"); return null; }
            s_cache[path] = r;
            return r as T;
        }
    }

    public partial class Translation : Resource
    {
        internal readonly Dictionary<string, string> _msgs = new();
        public Translation() { }
        public string Locale { get; set; } = "en";
        /// <summary>
        /// The context argument is ignored here and in the two methods below, so messages differing
        /// only by context overwrite each other, unlike Godot.
        /// </summary>
        public void AddMessage(StringName srcMessage, StringName xlatedMessage, StringName context = null) => _msgs[srcMessage] = xlatedMessage;
        public StringName GetMessage(StringName srcMessage, StringName context = null) => _msgs.TryGetValue(srcMessage, out var m) ? m : "";
        public void EraseMessage(StringName srcMessage, StringName context = null) => _msgs.Remove(srcMessage);
        public int GetMessageCount() => _msgs.Count;
    }

    public static partial class TranslationServer
    {
        static readonly List<Translation> s_tr = new();
        static string s_locale = "en";
        public static void SetLocale(string locale) { s_locale = locale; SceneTree.Current?.Root?.PropagateNotification((int)Node.NotificationTranslationChanged); }
        public static string GetLocale() => s_locale;
        public static void AddTranslation(Translation translation) { if (!s_tr.Contains(translation)) s_tr.Add(translation); }
        public static void RemoveTranslation(Translation translation) => s_tr.Remove(translation);
        public static void Clear() => s_tr.Clear();
        public static string[] GetLoadedLocales() => s_tr.Select(t => t.Locale).Distinct().ToArray();
        public static StringName Translate(StringName message, StringName context = null)
        {
            string m = message ?? "";
            var lang = s_locale.Split('_')[0];
            foreach (var t in s_tr.Where(t => t.Locale == s_locale).Concat(s_tr.Where(t => t.Locale == lang && t.Locale != s_locale)))
                if (t._msgs.TryGetValue(m, out var r)) return r;
            return m;
        }
    }
}
