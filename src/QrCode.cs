using Godot;
using QRCoder;

/// <summary>
/// QR-Code für den Gast-Link (LocalPlayerRoster): QRCoder erzeugt die Module (Fehlerkorrektur M,
/// mit Ruhezone), hier werden sie zur schwarz-weißen Textur. Null, wenn der Text zu lang ist.
/// </summary>
public static class QrCode
{
    private const int ModulePx = 6;

    public static Texture2D Encode(string text)
    {
        QRCodeData data;
        try { data = new QRCodeGenerator().CreateQrCode(text ?? "", QRCodeGenerator.ECCLevel.M); }
        catch (QRCoder.Exceptions.DataTooLongException) { return null; }
        var modules = data.ModuleMatrix;
        int px = modules.Count * ModulePx;
        var image = Image.CreateEmpty(px, px, false, Image.Format.Rgb8);
        image.Fill(Colors.White);
        for (int y = 0; y < modules.Count; y++)
            for (int x = 0; x < modules.Count; x++)
                if (modules[y][x])
                    image.FillRect(new Rect2I(x * ModulePx, y * ModulePx, ModulePx, ModulePx), Colors.Black);
        return ImageTexture.CreateFromImage(image);
    }
}
