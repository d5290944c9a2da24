// Stand-in for the Godot engine (GodotSharp 4.4.1): display, fonts and images. Nothing is shown; a 1920x1080 screen is
// reported, text is measured with a fixed advance per character, and images keep their pixels (SavePng writes a real PNG).
using System;
using System.IO;
using System.IO.Compression;

namespace Godot
{
    public static partial class DisplayServer
    {
        static Vector2I s_size = new(1280, 720);
        static WindowMode s_mode = WindowMode.Windowed;
        static string s_clipboard = "";
        /// <summary>
        /// Screen count, DPI and scale are fixed at 1, 96 and 1 for any screen argument, where
        /// Godot reports the connected displays.
        /// </summary>
        public static int GetScreenCount() => 1;
        public static Vector2I ScreenGetSize(int screen = -1) => new(1920, 1080);
        public static int ScreenGetDpi(int screen = -1) => 96;
        public static float ScreenGetScale(int screen = -1) => 1f;
        public static void WindowSetSize(Vector2I size, int windowId = 0) { s_size = size; if (SceneTree.Current?.Root is Window w) w.Size = size; }
        public static Vector2I WindowGetSize(int windowId = 0) => SceneTree.Current?.Root?.Size ?? s_size;
        /// <summary>
        /// This only stores the mode for WindowGetMode and no window changes, unlike Godot, which
        /// applies the mode to the window.
        /// </summary>
        public static void WindowSetMode(WindowMode mode, int windowId = 0) => s_mode = mode;
        public static WindowMode WindowGetMode(int windowId = 0) => s_mode;
        public static void ClipboardSet(string clipboard) => s_clipboard = clipboard ?? "";
        public static string ClipboardGet() => s_clipboard;
    }

    public partial class Font
    {
        public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16,
            TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
            TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
        {
            float w = (text ?? "").Length * fontSize * 0.6f;
            return new Vector2(width > 0 ? Math.Min(w, width) : w, GetHeight(fontSize));
        }
        /// <summary>
        /// The height is a fixed 1.4 times the size, rounded, where Godot returns the font's own
        /// ascent plus descent at that size.
        /// </summary>
        public float GetHeight(int fontSize = 16) => MathF.Round(fontSize * 1.4f);
    }

    public partial class Image
    {
        int _w, _h;
        Color[] _px = System.Array.Empty<Color>();
        public Image() { }
        /// <summary>
        /// Pixels are kept as Color values whatever format and mipmap flag are passed, while Godot
        /// honours both.
        /// </summary>
        public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format) => new Image { _w = width, _h = height, _px = new Color[Math.Max(0, width * height)] };
        public static Image Create(int width, int height, bool useMipmaps, Format format) => CreateEmpty(width, height, useMipmaps, format);
        public int GetWidth() => _w;
        public int GetHeight() => _h;
        public Vector2I GetSize() => new(_w, _h);
        public void Fill(Color color) => System.Array.Fill(_px, color);
        public void FillRect(Rect2I rect, Color color)
        {
            for (int y = Math.Max(0, rect.Position.Y); y < Math.Min(_h, rect.End.Y); y++)
                for (int x = Math.Max(0, rect.Position.X); x < Math.Min(_w, rect.End.X); x++) _px[y * _w + x] = color;
        }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < _w && y < _h) _px[y * _w + x] = color; }
        public Color GetPixel(int x, int y) => x >= 0 && y >= 0 && x < _w && y < _h ? _px[y * _w + x] : default;
        /// <summary>
        /// The interpolation argument is ignored and nearest-neighbour sampling is always used,
        /// where Godot applies the requested mode.
        /// </summary>
        public void Resize(int width, int height, Interpolation interpolation = Interpolation.Bilinear)
        {
            var n = new Color[width * height];
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) n[y * width + x] = _w == 0 || _h == 0 ? default : _px[(y * _h / height) * _w + x * _w / width];
            _w = width; _h = height; _px = n;
        }
        public Error SavePng(string path)
        {
            try
            {
                var p = ProjectSettingsPaths.Globalize(path);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(p)));
                File.WriteAllBytes(p, EncodePng());
                return Error.Ok;
            }
            catch { return Error.CantCreate; }
        }
        public byte[] SavePngToBuffer() => EncodePng();
        byte[] EncodePng()
        {
            var raw = new MemoryStream();
            for (int y = 0; y < _h; y++)
            {
                raw.WriteByte(0);
                for (int x = 0; x < _w; x++) { var c = _px[y * _w + x]; raw.WriteByte((byte)Math.Clamp(c.R8, 0, 255)); raw.WriteByte((byte)Math.Clamp(c.G8, 0, 255)); raw.WriteByte((byte)Math.Clamp(c.B8, 0, 255)); raw.WriteByte((byte)Math.Clamp(c.A8, 0, 255)); }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) raw.WriteTo(zs);
            var o = new MemoryStream();
            o.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            BE(ihdr, 0, (uint)_w); BE(ihdr, 4, (uint)_h); ihdr[8] = 8; ihdr[9] = 6;
            Chunk(o, "IHDR", ihdr); Chunk(o, "IDAT", z.ToArray()); Chunk(o, "IEND", System.Array.Empty<byte>());
            return o.ToArray();
        }
        static void BE(byte[] b, int i, uint v) { b[i] = (byte)(v >> 24); b[i + 1] = (byte)(v >> 16); b[i + 2] = (byte)(v >> 8); b[i + 3] = (byte)v; }
        static void Chunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4]; BE(len, 0, (uint)data.Length); s.Write(len);
            var td = new byte[4 + data.Length]; System.Text.Encoding.ASCII.GetBytes(type).CopyTo(td, 0); data.CopyTo(td, 4); s.Write(td);
            uint crc = 0xFFFFFFFF;
            foreach (var b in td) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1)); }
            var c = new byte[4]; BE(c, 0, ~crc); s.Write(c);
        }
        /// <summary>Stand-in: the size of a PNG file, read from its header.</summary>
        internal static Vector2I PngSize(string realPath)
        {
            try
            {
                using var f = File.OpenRead(realPath); var h = new byte[24];
                if (f.Read(h, 0, 24) == 24 && h[1] == 'P' && h[2] == 'N' && h[3] == 'G')
                    return new Vector2I(h[16] << 24 | h[17] << 16 | h[18] << 8 | h[19], h[20] << 24 | h[21] << 16 | h[22] << 8 | h[23]);
            }
            catch { }
            return new Vector2I(1, 1);
        }
    }

    public partial class Texture2D
    {
        internal Vector2I _texSize = new(1, 1);
        internal Image _image;
        public Vector2 GetSize() => _texSize;
        public int GetWidth() => _texSize.X;
        public int GetHeight() => _texSize.Y;
        public Image GetImage() => _image ??= Image.CreateEmpty(_texSize.X, _texSize.Y, false, Image.Format.Rgba8);
    }

    public partial class ImageTexture
    {
        public ImageTexture() { }
        public static ImageTexture CreateFromImage(Image image) => new ImageTexture { _image = image, _texSize = image?.GetSize() ?? new Vector2I(1, 1) };
        public void SetImage(Image image) { _image = image; _texSize = image?.GetSize() ?? _texSize; }
        public void Update(Image image) => SetImage(image);
    }
}
