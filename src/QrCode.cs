using Godot;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// QR-Code-Erzeuger für den Gast-Link (LocalPlayerRoster): Byte-Modus, Fehlerkorrektur M,
/// Versionen 1-10 (bis 213 Bytes), Maske 0. Liefert eine schwarz-weiße Textur mit Ruhezone
/// oder null, wenn der Text zu lang ist.
/// </summary>
public static class QrCode
{
    private const int ModulePx = 6;
    private const int QuietZone = 4;
    // Fehlerkorrektur M, Index = Version
    private static readonly int[] EccPerBlock = { -1, 10, 16, 26, 18, 24, 16, 18, 22, 22, 26 };
    private static readonly int[] NumBlocks = { -1, 1, 1, 1, 2, 2, 4, 4, 4, 5, 5 };

    public static Texture2D Encode(string text)
    {
        byte[] data = Encoding.UTF8.GetBytes(text ?? "");
        int version = 1;
        for (; version <= 10; version++)
        {
            int ccBits = version < 10 ? 8 : 16;
            if (4 + ccBits + data.Length * 8 <= DataCodewords(version) * 8) break;
        }
        if (version > 10) return null;

        // Bitstrom: Modus 0100, Länge, Daten, Terminator, Füllbytes
        var bits = new List<bool>();
        void Append(int val, int len) { for (int i = len - 1; i >= 0; i--) bits.Add(((val >> i) & 1) != 0); }
        Append(4, 4);
        Append(data.Length, version < 10 ? 8 : 16);
        foreach (byte b in data) Append(b, 8);
        int capacity = DataCodewords(version) * 8;
        Append(0, System.Math.Min(4, capacity - bits.Count));
        Append(0, (8 - bits.Count % 8) % 8);
        for (int pad = 0xEC; bits.Count < capacity; pad ^= 0xEC ^ 0x11) Append(pad, 8);
        var codewords = new byte[bits.Count / 8];
        for (int i = 0; i < bits.Count; i++) if (bits[i]) codewords[i >> 3] |= (byte)(1 << (7 - (i & 7)));

        byte[] all = AddEccAndInterleave(codewords, version);

        int size = version * 4 + 17;
        var modules = new bool[size, size];
        var isFunction = new bool[size, size];
        void SetFunction(int x, int y, bool dark) { modules[y, x] = dark; isFunction[y, x] = true; }

        // Timing-Linien, Finder, Ausrichtungsmuster
        for (int i = 0; i < size; i++) { SetFunction(6, i, i % 2 == 0); SetFunction(i, 6, i % 2 == 0); }
        foreach (var (fx, fy) in new[] { (3, 3), (size - 4, 3), (3, size - 4) })
            for (int dy = -4; dy <= 4; dy++)
                for (int dx = -4; dx <= 4; dx++)
                {
                    int dist = System.Math.Max(System.Math.Abs(dx), System.Math.Abs(dy));
                    int xx = fx + dx, yy = fy + dy;
                    if (xx >= 0 && xx < size && yy >= 0 && yy < size) SetFunction(xx, yy, dist != 2 && dist != 4);
                }
        int[] align = AlignmentPositions(version);
        for (int i = 0; i < align.Length; i++)
            for (int j = 0; j < align.Length; j++)
            {
                if ((i == 0 && j == 0) || (i == 0 && j == align.Length - 1) || (i == align.Length - 1 && j == 0)) continue;
                for (int dy = -2; dy <= 2; dy++)
                    for (int dx = -2; dx <= 2; dx++)
                        SetFunction(align[i] + dx, align[j] + dy, System.Math.Max(System.Math.Abs(dx), System.Math.Abs(dy)) != 1);
            }
        DrawFormatBits(SetFunction, size);
        if (version >= 7)
        {
            int rem = version;
            for (int i = 0; i < 12; i++) rem = (rem << 1) ^ ((rem >> 11) * 0x1F25);
            int vbits = version << 12 | rem;
            for (int i = 0; i < 18; i++)
            {
                bool bit = ((vbits >> i) & 1) != 0;
                int a = size - 11 + i % 3, b = i / 3;
                SetFunction(a, b, bit);
                SetFunction(b, a, bit);
            }
        }

        // Daten im Zickzack von rechts unten, dann Maske 0 ((x + y) gerade)
        int bitIndex = 0;
        for (int right = size - 1; right >= 1; right -= 2)
        {
            if (right == 6) right = 5;
            for (int vert = 0; vert < size; vert++)
                for (int j = 0; j < 2; j++)
                {
                    int x = right - j;
                    bool upward = ((right + 1) & 2) == 0;
                    int y = upward ? size - 1 - vert : vert;
                    if (!isFunction[y, x] && bitIndex < all.Length * 8)
                    {
                        modules[y, x] = ((all[bitIndex >> 3] >> (7 - (bitIndex & 7))) & 1) != 0;
                        bitIndex++;
                    }
                }
        }
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                if (!isFunction[y, x] && (x + y) % 2 == 0) modules[y, x] = !modules[y, x];

        int px = (size + QuietZone * 2) * ModulePx;
        var image = Image.CreateEmpty(px, px, false, Image.Format.Rgb8);
        image.Fill(Colors.White);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                if (modules[y, x])
                    image.FillRect(new Rect2I((x + QuietZone) * ModulePx, (y + QuietZone) * ModulePx, ModulePx, ModulePx), Colors.Black);
        return ImageTexture.CreateFromImage(image);
    }

    private static int RawDataModules(int ver)
    {
        int result = (16 * ver + 128) * ver + 64;
        if (ver >= 2)
        {
            int numAlign = ver / 7 + 2;
            result -= (25 * numAlign - 10) * numAlign - 55;
            if (ver >= 7) result -= 36;
        }
        return result;
    }

    private static int DataCodewords(int ver) => RawDataModules(ver) / 8 - EccPerBlock[ver] * NumBlocks[ver];

    private static int[] AlignmentPositions(int ver)
    {
        if (ver == 1) return new int[0];
        int numAlign = ver / 7 + 2;
        int step = (ver * 8 + numAlign * 3 + 5) / (numAlign * 4 - 4) * 2;
        var result = new int[numAlign];
        result[0] = 6;
        for (int i = result.Length - 1, pos = ver * 4 + 17 - 7; i >= 1; i--, pos -= step) result[i] = pos;
        return result;
    }

    private static void DrawFormatBits(System.Action<int, int, bool> set, int size)
    {
        // Fehlerkorrektur M = 00, Maske 0
        int data = 0 << 3 | 0;
        int rem = data;
        for (int i = 0; i < 10; i++) rem = (rem << 1) ^ ((rem >> 9) * 0x537);
        int bits = (data << 10 | rem) ^ 0x5412;
        bool Bit(int i) => ((bits >> i) & 1) != 0;
        for (int i = 0; i <= 5; i++) set(8, i, Bit(i));
        set(8, 7, Bit(6));
        set(8, 8, Bit(7));
        set(7, 8, Bit(8));
        for (int i = 9; i < 15; i++) set(14 - i, 8, Bit(i));
        for (int i = 0; i < 8; i++) set(size - 1 - i, 8, Bit(i));
        for (int i = 8; i < 15; i++) set(8, size - 15 + i, Bit(i));
        set(8, size - 8, true);
    }

    private static byte[] AddEccAndInterleave(byte[] data, int ver)
    {
        int numBlocks = NumBlocks[ver];
        int blockEccLen = EccPerBlock[ver];
        int rawCodewords = RawDataModules(ver) / 8;
        int numShortBlocks = numBlocks - rawCodewords % numBlocks;
        int shortBlockLen = rawCodewords / numBlocks;
        byte[] divisor = RsDivisor(blockEccLen);
        var blocks = new List<byte[]>();
        for (int i = 0, k = 0; i < numBlocks; i++)
        {
            int datLen = shortBlockLen - blockEccLen + (i < numShortBlocks ? 0 : 1);
            var dat = new byte[datLen];
            System.Array.Copy(data, k, dat, 0, datLen);
            k += datLen;
            byte[] ecc = RsRemainder(dat, divisor);
            var block = new byte[shortBlockLen + 1];
            // Kurze Blöcke bekommen an der Stelle shortBlockLen - blockEccLen eine Lücke
            System.Array.Copy(dat, 0, block, 0, datLen);
            System.Array.Copy(ecc, 0, block, shortBlockLen + 1 - blockEccLen, blockEccLen);
            blocks.Add(block);
        }
        var result = new List<byte>();
        for (int i = 0; i < blocks[0].Length; i++)
            for (int j = 0; j < blocks.Count; j++)
                if (i != shortBlockLen - blockEccLen || j >= numShortBlocks)
                    result.Add(blocks[j][i]);
        return result.ToArray();
    }

    private static byte[] RsDivisor(int degree)
    {
        var result = new byte[degree];
        result[degree - 1] = 1;
        int root = 1;
        for (int i = 0; i < degree; i++)
        {
            for (int j = 0; j < result.Length; j++)
            {
                result[j] = (byte)GfMul(result[j], root);
                if (j + 1 < result.Length) result[j] ^= result[j + 1];
            }
            root = GfMul(root, 0x02);
        }
        return result;
    }

    private static byte[] RsRemainder(byte[] data, byte[] divisor)
    {
        var result = new byte[divisor.Length];
        foreach (byte b in data)
        {
            int factor = b ^ result[0];
            System.Array.Copy(result, 1, result, 0, result.Length - 1);
            result[result.Length - 1] = 0;
            for (int i = 0; i < result.Length; i++) result[i] ^= (byte)GfMul(divisor[i], factor);
        }
        return result;
    }

    private static int GfMul(int x, int y)
    {
        int z = 0;
        for (int i = 7; i >= 0; i--)
        {
            z = (z << 1) ^ ((z >> 7) * 0x11D);
            z ^= ((y >> i) & 1) * x;
        }
        return z;
    }
}
