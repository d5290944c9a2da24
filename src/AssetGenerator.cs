/*
 * Builds each background image in memory from fixed seeds, noise and simple shapes, and passes it
 * to Save. Save skips existing paths, creates the folder, writes a PNG and returns 1 or 0, which
 * _Ready adds up. The generators keep no state, so the same seeds give the same pictures on every
 * run. _Ready does all the work in one call and then frees the node.
 */
using Godot;
using System;

/// <summary>
/// Erzeugt beim ersten Start die Hintergrund-Grafiken unter res://assets/backgrounds/ (Bergfront in drei
/// Tiefen, Himmel, Wolken, Vordergrund, animierte Elemente), die AssetBackgroundRenderer lädt. Main fügt
/// ihn nur hinzu, wenn mountain_far_1.png fehlt; vorhandene Dateien bleiben unangetastet. Schreibt nur,
/// wo res:// beschreibbar ist (Editor/Entwicklung), und entfernt sich danach selbst.
/// </summary>
public partial class AssetGenerator : Node
{
    private const string BaseDir = "res://assets/backgrounds/";

    public override void _Ready()
    {
        GD.Print("🎨 AssetGenerator: erzeuge Hintergrund-Grafiken...");
        int written = 0;
        // Each mountain depth and cloud layer gets two variants; adding i to each layer's seed
        // base (101/102, 201/202, …) gives every image its own noise.
        for (int i = 1; i <= 2; i++)
        {
            written += Save("mountains/mountain_far_" + i + ".png", Ridge(new Color(0.6f, 0.7f, 0.8f), 0.20f, 0.35f, 100 + i));
            written += Save("mountains/mountain_mid_" + i + ".png", Ridge(new Color(0.45f, 0.55f, 0.68f), 0.40f, 0.60f, 200 + i));
            written += Save("mountains/mountain_near_" + i + ".png", Ridge(new Color(0.28f, 0.36f, 0.46f), 0.60f, 0.80f, 300 + i));
            written += Save("sky/clouds_" + i + ".png", Clouds(512, 256, 400 + i));
        }
        written += Save("sky/sky_gradient.png", SkyGradient());
        written += Save("foreground/trees_silhouette.png", Trees(new Color(0.1f, 0.2f, 0.1f), 20, 500));
        written += Save("foreground/grass_silhouette.png", Ridge(new Color(0.12f, 0.25f, 0.1f), 0.08f, 0.18f, 600));
        written += Save("animated/cloud_small.png", Clouds(128, 64, 700));
        written += Save("animated/bird.png", Bird());
        GD.Print($"🎨 AssetGenerator: {written} Dateien geschrieben");
        QueueFree();
    }

    private static int Save(string relPath, Image image)
    {
        string path = BaseDir + relPath;
        // An existing file is never overwritten and counts as 0 written, whether the resource
        // loader knows it or only the raw file is there.
        if (ResourceLoader.Exists(path) || FileAccess.FileExists(path)) return 0;
        DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath(path.GetBaseDir()));
        Error err = image.SavePng(path);
        if (err != Error.Ok)
        {
            GD.PrintErr($"AssetGenerator: {path} nicht geschrieben ({err})");
            return 0;
        }
        return 1;
    }

    /// <summary>Bergsilhouette: Kamm aus Rauschen zwischen minHeight und maxHeight (Anteil der Bildhöhe), nach unten dunkler.</summary>
    private static Image Ridge(Color color, float minHeight, float maxHeight, int seed)
    {
        var image = Image.CreateEmpty(512, 256, false, Image.Format.Rgba8);
        var noise = new FastNoiseLite { Seed = seed, Frequency = 0.01f };
        int width = image.GetWidth(), height = image.GetHeight();
        for (int x = 0; x < width; x++)
        {
            // Noise of roughly -1..1 is mapped to 0..1 and scaled into [min, max]; e.g. noise 0 on
            // a far ridge gives 0.20 + 0.5·0.15 = 0.275, so top = 256 − 70 = 186.
            float h = Mathf.Clamp(minHeight + (noise.GetNoise1D(x) + 1f) * 0.5f * (maxHeight - minHeight), 0f, 1f);
            int top = height - (int)(height * h);
            for (int y = top; y < height; y++)
            {
                // Darkens linearly from full colour at the crest to just above 70% at the bottom
                // row; the divisor is kept at least 1.
                float shade = 1f - 0.3f * (y - top) / Math.Max(1f, height - top);
                image.SetPixel(x, y, new Color(color.R * shade, color.G * shade, color.B * shade, 1f));
            }
        }
        return image;
    }

    private static Image SkyGradient()
    {
        var image = Image.CreateEmpty(4, 256, false, Image.Format.Rgba8);
        var top = new Color(0.25f, 0.45f, 0.75f);
        var horizon = new Color(0.75f, 0.85f, 0.95f);
        for (int y = 0; y < 256; y++)
        {
            var c = top.Lerp(horizon, y / 255f);
            for (int x = 0; x < 4; x++) image.SetPixel(x, y, c);
        }
        return image;
    }

    private static Image Clouds(int width, int height, int seed)
    {
        var image = Image.CreateEmpty(width, height, false, Image.Format.Rgba8);
        var noise = new FastNoiseLite { Seed = seed, Frequency = 0.02f };
        for (int x = 0; x < width; x++)
            for (int y = 0; y < height; y++)
            {
                float n = noise.GetNoise2D(x, y);
                // Only noise above 0.3 is drawn, with alpha rising from 0 at the threshold to 0.6
                // at noise 1; e.g. noise 0.65 gives 0.6·0.35/0.7 = 0.3.
                if (n > 0.3f) image.SetPixel(x, y, new Color(1f, 1f, 1f, 0.6f * (n - 0.3f) / 0.7f));
            }
        return image;
    }

    private static Image Trees(Color color, int count, int seed)
    {
        var image = Image.CreateEmpty(512, 256, false, Image.Format.Rgba8);
        var rng = new RandomNumberGenerator { Seed = (ulong)seed };
        int width = image.GetWidth(), height = image.GetHeight();
        for (int i = 0; i < count; i++)
        {
            int treeX = rng.RandiRange(0, width - 1);
            int treeHeight = rng.RandiRange(height / 3, height);
            int halfWidth = rng.RandiRange(10, 30);
            // The lowest third of each tree is trunk; e.g. treeHeight 150 puts the tip at row 106
            // and the crown base at row 206.
            int crownBottom = height - treeHeight / 3;
            for (int y = height - treeHeight; y < height; y++)
            {
                float rel = (float)(y - (height - treeHeight)) / Math.Max(1, crownBottom - (height - treeHeight));
                // The crown widens linearly from a single pixel at the tip to halfWidth at
                // crownBottom; below that the trunk is a fixed 9 pixels wide (reach 4 on each
                // side).
                int reach = y < crownBottom ? (int)(halfWidth * rel) : 4;
                for (int x = Math.Max(0, treeX - reach); x <= Math.Min(width - 1, treeX + reach); x++)
                    image.SetPixel(x, y, color);
            }
        }
        return image;
    }

    private static Image Bird()
    {
        var image = Image.CreateEmpty(32, 16, false, Image.Format.Rgba8);
        var c = new Color(0.1f, 0.1f, 0.12f, 1f);
        for (int x = 0; x < 16; x++)
        {
            // Each half draws a V that steps one row every two columns, with tips at row 4 and its
            // low point at row 8 (x = 8, mirrored to x = 23), so the outline has two wings.
            int y = 4 + Math.Abs(x - 8) / 2;
            image.SetPixel(x, 12 - y, c);
            image.SetPixel(31 - x, 12 - y, c);
        }
        return image;
    }
}
