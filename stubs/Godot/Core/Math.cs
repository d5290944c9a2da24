// Stand-in for the Godot engine (GodotSharp 4.4.1): math value types and Mathf, written from their documented meaning.
using System;
using System.Globalization;
using System.Linq;

namespace Godot
{
    public partial struct Vector2 : IEquatable<Vector2>
    {
        public float X, Y;
        public Vector2(float x, float y) { X = x; Y = y; }
        public static Vector2 Zero => new(0, 0);
        public static Vector2 One => new(1, 1);
        public static Vector2 Inf => new(float.PositiveInfinity, float.PositiveInfinity);
        public static Vector2 Up => new(0, -1);
        public static Vector2 Down => new(0, 1);
        public static Vector2 Left => new(-1, 0);
        public static Vector2 Right => new(1, 0);
        public float this[int index] { readonly get => index == 0 ? X : Y; set { if (index == 0) X = value; else Y = value; } }
        public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
        public readonly float LengthSquared() => X * X + Y * Y;
        public readonly Vector2 Normalized() { var l = Length(); return l == 0 ? this : new(X / l, Y / l); }
        public readonly float DistanceTo(Vector2 to) => (to - this).Length();
        public readonly float DistanceSquaredTo(Vector2 to) => (to - this).LengthSquared();
        public readonly Vector2 DirectionTo(Vector2 to) => (to - this).Normalized();
        public readonly Vector2 Lerp(Vector2 to, float weight) => new(X + (to.X - X) * weight, Y + (to.Y - Y) * weight);
        public readonly Vector2 Rotated(float angle) { float c = MathF.Cos(angle), s = MathF.Sin(angle); return new(X * c - Y * s, X * s + Y * c); }
        public readonly float Angle() => MathF.Atan2(Y, X);
        public readonly float AngleTo(Vector2 to) => MathF.Atan2(Cross(to), Dot(to));
        public readonly float AngleToPoint(Vector2 to) => (to - this).Angle();
        public readonly float Dot(Vector2 with) => X * with.X + Y * with.Y;
        public readonly float Cross(Vector2 with) => X * with.Y - Y * with.X;
        public readonly Vector2 Abs() => new(MathF.Abs(X), MathF.Abs(Y));
        public readonly Vector2 Floor() => new(MathF.Floor(X), MathF.Floor(Y));
        public readonly Vector2 Ceil() => new(MathF.Ceiling(X), MathF.Ceiling(Y));
        public readonly Vector2 Round() => new(MathF.Round(X, MidpointRounding.AwayFromZero), MathF.Round(Y, MidpointRounding.AwayFromZero));
        public readonly Vector2 Sign() => new(MathF.Sign(X), MathF.Sign(Y));
        public readonly Vector2 Clamp(Vector2 min, Vector2 max) => new(Mathf.Clamp(X, min.X, max.X), Mathf.Clamp(Y, min.Y, max.Y));
        public readonly Vector2 LimitLength(float length = 1) { var l = Length(); return l > 0 && length < l ? this / l * length : this; }
        public readonly Vector2 MoveToward(Vector2 to, float delta) { var v = to - this; var l = v.Length(); return l <= delta || l < 1e-5f ? to : this + v / l * delta; }
        public readonly float Aspect() => X / Y;
        public readonly bool IsEqualApprox(Vector2 other) => Mathf.IsEqualApprox(X, other.X) && Mathf.IsEqualApprox(Y, other.Y);
        public readonly bool IsZeroApprox() => Mathf.IsZeroApprox(X) && Mathf.IsZeroApprox(Y);
        public static Vector2 FromAngle(float angle) => new(MathF.Cos(angle), MathF.Sin(angle));
        public readonly void Deconstruct(out float x, out float y) { x = X; y = Y; }
        public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.X + right.X, left.Y + right.Y);
        public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.X - right.X, left.Y - right.Y);
        public static Vector2 operator -(Vector2 vec) => new(-vec.X, -vec.Y);
        public static Vector2 operator *(Vector2 vec, float scale) => new(vec.X * scale, vec.Y * scale);
        public static Vector2 operator *(float scale, Vector2 vec) => new(vec.X * scale, vec.Y * scale);
        public static Vector2 operator *(Vector2 left, Vector2 right) => new(left.X * right.X, left.Y * right.Y);
        public static Vector2 operator /(Vector2 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor);
        public static Vector2 operator /(Vector2 vec, Vector2 divisorv) => new(vec.X / divisorv.X, vec.Y / divisorv.Y);
        public static bool operator ==(Vector2 left, Vector2 right) => left.Equals(right);
        public static bool operator !=(Vector2 left, Vector2 right) => !left.Equals(right);
        public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
        public override readonly bool Equals(object obj) => obj is Vector2 v && Equals(v);
        public override readonly int GetHashCode() => HashCode.Combine(X, Y);
        public override readonly string ToString() => $"({Fmt.F(X)}, {Fmt.F(Y)})";
    }

    public partial struct Vector2I : IEquatable<Vector2I>
    {
        public int X, Y;
        public Vector2I(int x, int y) { X = x; Y = y; }
        public static Vector2I Zero => new(0, 0);
        public static Vector2I One => new(1, 1);
        public static Vector2I Up => new(0, -1);
        public static Vector2I Down => new(0, 1);
        public static Vector2I Left => new(-1, 0);
        public static Vector2I Right => new(1, 0);
        public int this[int index] { readonly get => index == 0 ? X : Y; set { if (index == 0) X = value; else Y = value; } }
        public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
        public readonly int LengthSquared() => X * X + Y * Y;
        public readonly float DistanceTo(Vector2I to) => (to - this).Length();
        public readonly int DistanceSquaredTo(Vector2I to) => (to - this).LengthSquared();
        public readonly Vector2I Abs() => new(Math.Abs(X), Math.Abs(Y));
        public readonly Vector2I Sign() => new(Math.Sign(X), Math.Sign(Y));
        public readonly Vector2I Clamp(Vector2I min, Vector2I max) => new(Math.Clamp(X, min.X, max.X), Math.Clamp(Y, min.Y, max.Y));
        public readonly void Deconstruct(out int x, out int y) { x = X; y = Y; }
        public static Vector2I operator +(Vector2I left, Vector2I right) => new(left.X + right.X, left.Y + right.Y);
        public static Vector2I operator -(Vector2I left, Vector2I right) => new(left.X - right.X, left.Y - right.Y);
        public static Vector2I operator -(Vector2I vec) => new(-vec.X, -vec.Y);
        public static Vector2I operator *(Vector2I vec, int scale) => new(vec.X * scale, vec.Y * scale);
        public static Vector2I operator *(int scale, Vector2I vec) => new(vec.X * scale, vec.Y * scale);
        public static Vector2I operator *(Vector2I left, Vector2I right) => new(left.X * right.X, left.Y * right.Y);
        public static Vector2I operator /(Vector2I vec, int divisor) => new(vec.X / divisor, vec.Y / divisor);
        public static Vector2I operator %(Vector2I vec, int divisor) => new(vec.X % divisor, vec.Y % divisor);
        public static bool operator ==(Vector2I left, Vector2I right) => left.Equals(right);
        public static bool operator !=(Vector2I left, Vector2I right) => !left.Equals(right);
        public static implicit operator Vector2(Vector2I value) => new(value.X, value.Y);
        public static explicit operator Vector2I(Vector2 value) => new((int)value.X, (int)value.Y);
        public readonly bool Equals(Vector2I other) => X == other.X && Y == other.Y;
        public override readonly bool Equals(object obj) => obj is Vector2I v && Equals(v);
        public override readonly int GetHashCode() => HashCode.Combine(X, Y);
        public override readonly string ToString() => $"({X}, {Y})";
    }

    public partial struct Vector3 : IEquatable<Vector3>
    {
        public float X, Y, Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static Vector3 Zero => new(0, 0, 0);
        public static Vector3 One => new(1, 1, 1);
        public readonly float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);
        public static Vector3 operator +(Vector3 l, Vector3 r) => new(l.X + r.X, l.Y + r.Y, l.Z + r.Z);
        public static Vector3 operator -(Vector3 l, Vector3 r) => new(l.X - r.X, l.Y - r.Y, l.Z - r.Z);
        public static Vector3 operator *(Vector3 v, float s) => new(v.X * s, v.Y * s, v.Z * s);
        public static bool operator ==(Vector3 l, Vector3 r) => l.Equals(r);
        public static bool operator !=(Vector3 l, Vector3 r) => !l.Equals(r);
        public readonly bool Equals(Vector3 o) => X == o.X && Y == o.Y && Z == o.Z;
        public override readonly bool Equals(object obj) => obj is Vector3 v && Equals(v);
        public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override readonly string ToString() => $"({Fmt.F(X)}, {Fmt.F(Y)}, {Fmt.F(Z)})";
    }

    public partial struct Vector4 : IEquatable<Vector4>
    {
        public float X, Y, Z, W;
        public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public static Vector4 Zero => new(0, 0, 0, 0);
        public static Vector4 One => new(1, 1, 1, 1);
        public static Vector4 operator +(Vector4 l, Vector4 r) => new(l.X + r.X, l.Y + r.Y, l.Z + r.Z, l.W + r.W);
        public static Vector4 operator -(Vector4 l, Vector4 r) => new(l.X - r.X, l.Y - r.Y, l.Z - r.Z, l.W - r.W);
        public static Vector4 operator *(Vector4 vec, float scale) => new(vec.X * scale, vec.Y * scale, vec.Z * scale, vec.W * scale);
        public static Vector4 operator *(float scale, Vector4 vec) => vec * scale;
        public static bool operator ==(Vector4 l, Vector4 r) => l.Equals(r);
        public static bool operator !=(Vector4 l, Vector4 r) => !l.Equals(r);
        public readonly bool Equals(Vector4 o) => X == o.X && Y == o.Y && Z == o.Z && W == o.W;
        public override readonly bool Equals(object obj) => obj is Vector4 v && Equals(v);
        public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);
        public override readonly string ToString() => $"({Fmt.F(X)}, {Fmt.F(Y)}, {Fmt.F(Z)}, {Fmt.F(W)})";
    }

    public partial struct Rect2 : IEquatable<Rect2>
    {
        Vector2 _position, _size;
        public Rect2(Vector2 position, Vector2 size) { _position = position; _size = size; }
        public Rect2(Vector2 position, float width, float height) : this(position, new Vector2(width, height)) { }
        public Rect2(float x, float y, Vector2 size) : this(new Vector2(x, y), size) { }
        public Rect2(float x, float y, float width, float height) : this(new Vector2(x, y), new Vector2(width, height)) { }
        public Vector2 Position { readonly get => _position; set => _position = value; }
        public Vector2 Size { readonly get => _size; set => _size = value; }
        public Vector2 End { readonly get => _position + _size; set => _size = value - _position; }
        public readonly float Area => _size.X * _size.Y;
        public readonly bool HasPoint(Vector2 point) => point.X >= _position.X && point.Y >= _position.Y && point.X < _position.X + _size.X && point.Y < _position.Y + _size.Y;
        public readonly Rect2 Grow(float by) => new(_position - new Vector2(by, by), _size + new Vector2(by, by) * 2);
        public readonly Rect2 GrowIndividual(float left, float top, float right, float bottom) => new(_position.X - left, _position.Y - top, _size.X + left + right, _size.Y + top + bottom);
        public readonly Vector2 GetCenter() => _position + _size * 0.5f;
        public readonly float GetArea() => Area;
        public readonly bool Intersects(Rect2 b, bool includeBorders = false) =>
            includeBorders ? _position.X <= b.End.X && End.X >= b._position.X && _position.Y <= b.End.Y && End.Y >= b._position.Y
                           : _position.X < b.End.X && End.X > b._position.X && _position.Y < b.End.Y && End.Y > b._position.Y;
        public readonly bool Encloses(Rect2 b) => b._position.X >= _position.X && b._position.Y >= _position.Y && b.End.X <= End.X && b.End.Y <= End.Y;
        public readonly Rect2 Merge(Rect2 b) { var p = new Vector2(MathF.Min(_position.X, b._position.X), MathF.Min(_position.Y, b._position.Y)); var e = new Vector2(MathF.Max(End.X, b.End.X), MathF.Max(End.Y, b.End.Y)); return new(p, e - p); }
        public readonly Rect2 Abs() => new(new Vector2(MathF.Min(_position.X, End.X), MathF.Min(_position.Y, End.Y)), _size.Abs());
        public static bool operator ==(Rect2 l, Rect2 r) => l.Equals(r);
        public static bool operator !=(Rect2 l, Rect2 r) => !l.Equals(r);
        public readonly bool Equals(Rect2 o) => _position == o._position && _size == o._size;
        public override readonly bool Equals(object obj) => obj is Rect2 r && Equals(r);
        public override readonly int GetHashCode() => HashCode.Combine(_position, _size);
        public override readonly string ToString() => $"[P: {_position}, S: {_size}]";
    }

    public partial struct Rect2I : IEquatable<Rect2I>
    {
        Vector2I _position, _size;
        public Rect2I(Vector2I position, Vector2I size) { _position = position; _size = size; }
        public Rect2I(int x, int y, int width, int height) : this(new Vector2I(x, y), new Vector2I(width, height)) { }
        public Rect2I(Vector2I position, int width, int height) : this(position, new Vector2I(width, height)) { }
        public Rect2I(int x, int y, Vector2I size) : this(new Vector2I(x, y), size) { }
        public Vector2I Position { readonly get => _position; set => _position = value; }
        public Vector2I Size { readonly get => _size; set => _size = value; }
        public Vector2I End { readonly get => _position + _size; set => _size = value - _position; }
        public readonly int Area => _size.X * _size.Y;
        public readonly bool HasPoint(Vector2I point) => point.X >= _position.X && point.Y >= _position.Y && point.X < End.X && point.Y < End.Y;
        public readonly Vector2I GetCenter() => _position + _size / 2;
        public readonly Rect2I Grow(int by) => new(_position - new Vector2I(by, by), _size + new Vector2I(by, by) * 2);
        public readonly bool Intersects(Rect2I b) => _position.X < b.End.X && End.X > b._position.X && _position.Y < b.End.Y && End.Y > b._position.Y;
        public static implicit operator Rect2(Rect2I r) => new(r._position, r._size);
        public static explicit operator Rect2I(Rect2 r) => new((Vector2I)r.Position, (Vector2I)r.Size);
        public static bool operator ==(Rect2I l, Rect2I r) => l.Equals(r);
        public static bool operator !=(Rect2I l, Rect2I r) => !l.Equals(r);
        public readonly bool Equals(Rect2I o) => _position == o._position && _size == o._size;
        public override readonly bool Equals(object obj) => obj is Rect2I r && Equals(r);
        public override readonly int GetHashCode() => HashCode.Combine(_position, _size);
        public override readonly string ToString() => $"[P: {_position}, S: {_size}]";
    }

    public partial struct Transform2D : IEquatable<Transform2D>
    {
        public Vector2 X, Y, Origin;
        public Transform2D(Vector2 xAxis, Vector2 yAxis, Vector2 originPos) { X = xAxis; Y = yAxis; Origin = originPos; }
        public Transform2D(float xx, float xy, float yx, float yy, float ox, float oy) { X = new(xx, xy); Y = new(yx, yy); Origin = new(ox, oy); }
        public Transform2D(float rotation, Vector2 origin) { X = new(MathF.Cos(rotation), MathF.Sin(rotation)); Y = new(-MathF.Sin(rotation), MathF.Cos(rotation)); Origin = origin; }
        public static Transform2D Identity => new(1, 0, 0, 1, 0, 0);
        public readonly float Rotation => MathF.Atan2(X.Y, X.X);
        public readonly Vector2 Scale => new(X.Length(), Y.Length());
        public readonly Vector2 BasisXform(Vector2 v) => X * v.X + Y * v.Y;
        public readonly Transform2D Rotated(float angle) { var r = new Transform2D(angle, Vector2.Zero); return r * this; }
        public readonly Transform2D Translated(Vector2 offset) => new(X, Y, Origin + offset);
        public readonly Transform2D Scaled(Vector2 scale) => new(X * scale, Y * scale, Origin * scale);
        public readonly Transform2D AffineInverse()
        {
            // A zero determinant gives an all-zero basis and origin in this stub, where Godot
            // raises an error.
            float det = X.X * Y.Y - X.Y * Y.X; float idet = det == 0 ? 0 : 1 / det;
            var t = new Transform2D(new Vector2(Y.Y, -X.Y) * idet, new Vector2(-Y.X, X.X) * idet, Vector2.Zero);
            t.Origin = -t.BasisXform(Origin); return t;
        }
        public static Vector2 operator *(Transform2D transform, Vector2 vector) => transform.BasisXform(vector) + transform.Origin;
        public static Transform2D operator *(Transform2D left, Transform2D right) => new(left.BasisXform(right.X), left.BasisXform(right.Y), left * right.Origin);
        public static bool operator ==(Transform2D l, Transform2D r) => l.Equals(r);
        public static bool operator !=(Transform2D l, Transform2D r) => !l.Equals(r);
        public readonly bool Equals(Transform2D o) => X == o.X && Y == o.Y && Origin == o.Origin;
        public override readonly bool Equals(object obj) => obj is Transform2D t && Equals(t);
        public override readonly int GetHashCode() => HashCode.Combine(X, Y, Origin);
        public override readonly string ToString() => $"[X: {X}, Y: {Y}, O: {Origin}]";
    }

    public partial struct Color : IEquatable<Color>
    {
        public float R, G, B, A;
        public Color(float r, float g, float b, float a = 1) { R = r; G = g; B = b; A = a; }
        public Color(Color c, float a = 1) { R = c.R; G = c.G; B = c.B; A = a; }
        public Color(uint rgba) { A = (rgba & 0xFF) / 255f; rgba >>= 8; B = (rgba & 0xFF) / 255f; rgba >>= 8; G = (rgba & 0xFF) / 255f; rgba >>= 8; R = (rgba & 0xFF) / 255f; }
        public Color(ulong rgba) { A = (rgba & 0xFFFF) / 65535f; rgba >>= 16; B = (rgba & 0xFFFF) / 65535f; rgba >>= 16; G = (rgba & 0xFFFF) / 65535f; rgba >>= 16; R = (rgba & 0xFFFF) / 65535f; }
        /// <summary>
        /// An empty string or an unknown color name gives a color with every field zero in this
        /// stub, where Godot throws.
        /// </summary>
        public Color(string code) { this = FromString(code, default); }
        public Color(string code, float alpha) { this = FromString(code, default); A = alpha; }

        public int R8 { readonly get => (int)MathF.Round(R * 255f); set => R = value / 255f; }
        public int G8 { readonly get => (int)MathF.Round(G * 255f); set => G = value / 255f; }
        public int B8 { readonly get => (int)MathF.Round(B * 255f); set => B = value / 255f; }
        public int A8 { readonly get => (int)MathF.Round(A * 255f); set => A = value / 255f; }
        public readonly float Luminance => 0.2126f * R + 0.7152f * G + 0.0722f * B;
        public float H
        {
            readonly get { ToHsv(out var h, out _, out _); return h; }
            set { this = FromHsv(value, S, V, A); }
        }
        public float S { readonly get { ToHsv(out _, out var s, out _); return s; } set { this = FromHsv(H, value, V, A); } }
        public float V { readonly get { ToHsv(out _, out _, out var v); return v; } set { this = FromHsv(H, S, value, A); } }

        public readonly void ToHsv(out float hue, out float saturation, out float value)
        {
            float max = MathF.Max(R, MathF.Max(G, B)), min = MathF.Min(R, MathF.Min(G, B)), delta = max - min;
            value = max; saturation = max > 0 ? delta / max : 0; hue = 0;
            if (delta > 0)
            {
                if (R == max) hue = (G - B) / delta; else if (G == max) hue = 2 + (B - R) / delta; else hue = 4 + (R - G) / delta;
                hue /= 6f; if (hue < 0) hue += 1;
            }
        }
        public static Color FromHsv(float hue, float saturation, float value, float alpha = 1)
        {
            if (saturation == 0) return new Color(value, value, value, alpha);
            hue = (hue % 1f + 1f) % 1f * 6f; int i = (int)MathF.Floor(hue); float f = hue - i;
            float p = value * (1 - saturation), q = value * (1 - saturation * f), t = value * (1 - saturation * (1 - f));
            return i switch { 0 => new(value, t, p, alpha), 1 => new(q, value, p, alpha), 2 => new(p, value, t, alpha), 3 => new(p, q, value, alpha), 4 => new(t, p, value, alpha), _ => new(value, p, q, alpha) };
        }
        /// <summary>
        /// Strings that are not valid hex fall back to color names and then to an all-zero color
        /// here, while Godot's FromHtml accepts only hex codes.
        /// </summary>
        public static Color FromHtml(ReadOnlySpan<char> rgba) => FromString(rgba.ToString(), default);
        public static bool HtmlIsValid(ReadOnlySpan<char> color) { var s = color.ToString().TrimStart('#'); return (s.Length is 3 or 4 or 6 or 8) && s.All(Uri.IsHexDigit); }
        public static Color Color8(byte r8, byte g8, byte b8, byte a8 = 255) => new(r8 / 255f, g8 / 255f, b8 / 255f, a8 / 255f);
        public static Color FromString(string str, Color @default)
        {
            if (string.IsNullOrEmpty(str)) return @default;
            var s = str.Trim().TrimStart('#');
            if (HtmlIsValid(s))
            {
                if (s.Length <= 4) s = string.Concat(s.Select(c => new string(c, 2)));
                if (s.Length == 6) s += "ff";
                return new Color(uint.Parse(s, NumberStyles.HexNumber));
            }
            var prop = typeof(Colors).GetProperty(string.Concat(str.Split('_', ' ').Select(p => p.Length > 0 ? char.ToUpperInvariant(p[0]) + p.Substring(1).ToLowerInvariant() : "")));
            return prop != null ? (Color)prop.GetValue(null) : @default;
        }
        public readonly string ToHtml(bool includeAlpha = true) => $"{R8:x2}{G8:x2}{B8:x2}" + (includeAlpha ? $"{A8:x2}" : "");
        public readonly uint ToRgba32() => (uint)R8 << 24 | (uint)G8 << 16 | (uint)B8 << 8 | (uint)A8;
        public readonly Color Lerp(Color to, float weight) => new(R + (to.R - R) * weight, G + (to.G - G) * weight, B + (to.B - B) * weight, A + (to.A - A) * weight);
        public readonly Color Darkened(float amount) => new(R * (1 - amount), G * (1 - amount), B * (1 - amount), A);
        public readonly Color Lightened(float amount) => new(R + (1 - R) * amount, G + (1 - G) * amount, B + (1 - B) * amount, A);
        public readonly Color Inverted() => new(1 - R, 1 - G, 1 - B, A);
        public readonly Color Clamp(Color? min = null, Color? max = null) { var lo = min ?? new Color(0, 0, 0, 0); var hi = max ?? new Color(1, 1, 1, 1); return new(Math.Clamp(R, lo.R, hi.R), Math.Clamp(G, lo.G, hi.G), Math.Clamp(B, lo.B, hi.B), Math.Clamp(A, lo.A, hi.A)); }
        public readonly Color Blend(Color over)
        {
            float sa = 1 - over.A, a = A * sa + over.A;
            return a == 0 ? new Color(0, 0, 0, 0) : new Color((R * A * sa + over.R * over.A) / a, (G * A * sa + over.G * over.A) / a, (B * A * sa + over.B * over.A) / a, a);
        }
        public readonly bool IsEqualApprox(Color o) => Mathf.IsEqualApprox(R, o.R) && Mathf.IsEqualApprox(G, o.G) && Mathf.IsEqualApprox(B, o.B) && Mathf.IsEqualApprox(A, o.A);
        public static Color operator *(Color color, float scale) => new(color.R * scale, color.G * scale, color.B * scale, color.A * scale);
        public static Color operator *(float scale, Color color) => color * scale;
        public static Color operator *(Color left, Color right) => new(left.R * right.R, left.G * right.G, left.B * right.B, left.A * right.A);
        public static Color operator /(Color color, float scale) => new(color.R / scale, color.G / scale, color.B / scale, color.A / scale);
        public static Color operator +(Color left, Color right) => new(left.R + right.R, left.G + right.G, left.B + right.B, left.A + right.A);
        public static Color operator -(Color left, Color right) => new(left.R - right.R, left.G - right.G, left.B - right.B, left.A - right.A);
        public static bool operator ==(Color left, Color right) => left.Equals(right);
        public static bool operator !=(Color left, Color right) => !left.Equals(right);
        public readonly bool Equals(Color o) => R == o.R && G == o.G && B == o.B && A == o.A;
        public override readonly bool Equals(object obj) => obj is Color c && Equals(c);
        public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
        public override readonly string ToString() => $"({Fmt.F(R)}, {Fmt.F(G)}, {Fmt.F(B)}, {Fmt.F(A)})";
    }

    internal static class Fmt
    {
        internal static string F(float f) => f.ToString(CultureInfo.InvariantCulture);
    }

    public static partial class Mathf
    {
        public const float Tau = MathF.Tau, Pi = MathF.PI, E = MathF.E, Sqrt2 = 1.41421356f, Epsilon = 1e-06f, Inf = float.PositiveInfinity, NaN = float.NaN;
        public static float Abs(float s) => MathF.Abs(s);
        public static double Abs(double s) => Math.Abs(s);
        public static int Abs(int s) => Math.Abs(s);
        public static long Abs(long s) => Math.Abs(s);
        public static float Sin(float s) => MathF.Sin(s);
        public static double Sin(double s) => Math.Sin(s);
        public static float Cos(float s) => MathF.Cos(s);
        public static double Cos(double s) => Math.Cos(s);
        public static float Tan(float s) => MathF.Tan(s);
        public static float Asin(float s) => MathF.Asin(s);
        public static float Acos(float s) => MathF.Acos(s);
        public static float Atan(float s) => MathF.Atan(s);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static double Atan2(double y, double x) => Math.Atan2(y, x);
        public static float Sqrt(float s) => MathF.Sqrt(s);
        public static double Sqrt(double s) => Math.Sqrt(s);
        public static float Pow(float x, float y) => MathF.Pow(x, y);
        public static double Pow(double x, double y) => Math.Pow(x, y);
        public static float Exp(float s) => MathF.Exp(s);
        public static double Exp(double s) => Math.Exp(s);
        public static float Log(float s) => MathF.Log(s);
        public static double Log(double s) => Math.Log(s);
        public static float Floor(float s) => MathF.Floor(s);
        public static double Floor(double s) => Math.Floor(s);
        public static float Ceil(float s) => MathF.Ceiling(s);
        public static double Ceil(double s) => Math.Ceiling(s);
        public static float Round(float s) => MathF.Round(s, MidpointRounding.AwayFromZero);
        public static double Round(double s) => Math.Round(s, MidpointRounding.AwayFromZero);
        public static int RoundToInt(float s) => (int)Round(s);
        public static int RoundToInt(double s) => (int)Round(s);
        public static int FloorToInt(float s) => (int)MathF.Floor(s);
        public static int FloorToInt(double s) => (int)Math.Floor(s);
        public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
        public static int CeilToInt(double s) => (int)Math.Ceiling(s);
        public static int Sign(float s) => Math.Sign(s);
        public static int Sign(double s) => Math.Sign(s);
        public static int Sign(int s) => Math.Sign(s);
        public static float Min(float a, float b) => a < b ? a : b;
        public static double Min(double a, double b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static long Min(long a, long b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static double Max(double a, double b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static long Max(long a, long b) => a > b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static long Clamp(long value, long min, long max) => value < min ? min : value > max ? max : value;
        public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
        public static double Lerp(double from, double to, double weight) => from + (to - from) * weight;
        public static float InverseLerp(float from, float to, float weight) => (weight - from) / (to - from);
        public static double InverseLerp(double from, double to, double weight) => (weight - from) / (to - from);
        public static float Remap(float value, float inFrom, float inTo, float outFrom, float outTo) => Lerp(outFrom, outTo, InverseLerp(inFrom, inTo, value));
        public static float SmoothStep(float from, float to, float weight) { if (IsEqualApprox(from, to)) return from; float x = Clamp((weight - from) / (to - from), 0, 1); return x * x * (3 - 2 * x); }
        public static float MoveToward(float from, float to, float delta) => MathF.Abs(to - from) <= delta ? to : from + MathF.Sign(to - from) * delta;
        public static double MoveToward(double from, double to, double delta) => Math.Abs(to - from) <= delta ? to : from + Math.Sign(to - from) * delta;
        public static float DegToRad(float deg) => deg * (Pi / 180f);
        public static double DegToRad(double deg) => deg * (Math.PI / 180);
        public static float RadToDeg(float rad) => rad * (180f / Pi);
        public static double RadToDeg(double rad) => rad * (180 / Math.PI);
        public static float AngleDifference(float from, float to) { float d = (to - from) % Tau; return 2 * d % Tau - d; }
        public static float LerpAngle(float from, float to, float weight) => from + AngleDifference(from, to) * weight;
        public static float LinearToDb(float linear) => MathF.Log(linear) * 8.685889638065037f;
        public static float DbToLinear(float db) => MathF.Exp(db * 0.11512925464970228f);
        public static float PosMod(float a, float b) { float c = a % b; return (c < 0 && b > 0) || (c > 0 && b < 0) ? c + b : c; }
        public static int PosMod(int a, int b) { int c = a % b; return (c < 0 && b > 0) || (c > 0 && b < 0) ? c + b : c; }
        public static float Wrap(float value, float min, float max) { float r = max - min; return IsZeroApprox(r) ? min : min + PosMod(value - min, r); }
        public static int Wrap(int value, int min, int max) { int r = max - min; return r == 0 ? min : min + PosMod(value - min, r); }
        public static float Snapped(float s, float step) => step != 0 ? MathF.Floor(s / step + 0.5f) * step : s;
        public static double Snapped(double s, double step) => step != 0 ? Math.Floor(s / step + 0.5) * step : s;
        public static bool IsEqualApprox(float a, float b) => a == b || MathF.Abs(a - b) < MathF.Max(1e-5f * MathF.Abs(a), 1e-5f);
        public static bool IsEqualApprox(double a, double b) => a == b || Math.Abs(a - b) < Math.Max(1e-14 * Math.Abs(a), 1e-14);
        public static bool IsZeroApprox(float s) => MathF.Abs(s) < 1e-5f;
        public static bool IsZeroApprox(double s) => Math.Abs(s) < 1e-14;
        public static bool IsNaN(float s) => float.IsNaN(s);
        public static bool IsInf(float s) => float.IsInfinity(s);
        public static float Ease(float s, float curve)
        {
            s = Clamp(s, 0, 1);
            if (curve > 0) return curve < 1 ? 1 - MathF.Pow(1 - s, 1 / curve) : MathF.Pow(s, curve);
            if (curve < 0) { float c = -curve; return s < 0.5f ? MathF.Pow(s * 2, c) * 0.5f : (1 - MathF.Pow(1 - (s - 0.5f) * 2, c)) * 0.5f + 0.5f; }
            return 0;
        }
    }
}
