/*
 * Synthesizes a fixed set of named sound effects at startup from decaying three-partial tones,
 * layers some of them at millisecond offsets, and converts each result into a 16-bit mono WAV
 * stream. _Ready creates four child players, fills the sound table, then applies the saved volume;
 * SetVolumeLinear and Play both index _players, so they need _Ready to have run first. Play hands
 * the looked-up stream to the next player in turn, so up to four sounds can overlap. The static
 * Instance and Muted fields are shared with callers outside the class.
 */
using Godot;
using System.Collections.Generic;

/// <summary>
/// Retro sound effects — generated programmatically (no audio assets).
/// Sine-based plucks / hits / fanfares.
/// </summary>
public partial class SfxManager : Node
{
    public static SfxManager Instance { get; private set; }
    private const int SampleRate = 44100;

    private readonly Dictionary<string, AudioStreamWav> _sounds = new();
    private AudioStreamPlayer[] _players;
    private int _nextPlayer;
    public static bool Muted = false;
    public void SetVolumeLinear(float volume)
    {
        volume = Mathf.Clamp(volume, 0f, 1f);
        // Levels at or below 0.001 become -80 dB; others are offset from the -8 dB baseline, so
        // 1.0 gives -8 dB and 0.5 gives about -8 + -6.02 = -14 dB.
        float db = volume <= 0.001f ? -80f : -8f + Mathf.LinearToDb(volume);
        foreach (var p in _players)
            if (p != null)
                p.VolumeDb = db;
    }

    public override void _Ready()
    {
        Instance = this;
        _players = new AudioStreamPlayer[4];
        for (int i = 0; i < _players.Length; i++)
        {
            _players[i] = new AudioStreamPlayer();
            _players[i].Name = $"SfxPlayer{i}";
            _players[i].VolumeDb = -8f;
            AddChild(_players[i]);
        }
        GenerateSounds();
        if (Settings.Instance != null)
            SetVolumeLinear(Settings.Instance.SfxVolume);
        GD.Print($"SfxManager ready ({_sounds.Count} prozedurale Retro-Sounds)");
    }

    public override void _ExitTree()
    {
        // Clears the shared reference only if no newer instance has replaced it.
        if (Instance == this)
            Instance = null;
    }
    public void Play(string name, float pitch = 1f)
    {
        if (Muted)
            return;
        // Unknown names are ignored without any message.
        if (!_sounds.TryGetValue(name, out var stream))
            return;
        var player = _players[_nextPlayer];
        // The index cycles 0,1,2,3,0, so a fifth call restarts the player used four calls earlier,
        // cutting off its sound.
        _nextPlayer = (_nextPlayer + 1) % _players.Length;
        player.Stream = stream;
        player.PitchScale = pitch;
        player.Play();
    }

    private void GenerateSounds()
    {
        _sounds["move"] = ToWav(PanHit(880f, 0.05f, 0.30f));
        _sounds["rotate"] = ToWav(PanHit(587.33f, 0.08f, 0.38f));
        _sounds["lock"] = ToWav(PanHit(146.83f, 0.30f, 1.0f));
        _sounds["harddrop"] = ToWav(Mix(
            (PanHit(146.83f, 0.32f, 1.0f), 0),
            (PanHit(220.0f, 0.26f, 0.7f), 40)));
        _sounds["swap"] = ToWav(Mix(
            (PanHit(440.0f, 0.12f, 0.6f), 0),
            (PanHit(293.66f, 0.20f, 0.8f), 90)));
        _sounds["lineclear"] = ToWav(Mix(
            (PanHit(293.66f, 0.35f, 0.9f), 0),
            (PanHit(440.0f, 0.30f, 0.6f), 15)));
        _sounds["tetris"] = ToWav(Mix(
            (PanHit(293.66f, 0.30f, 0.9f), 0),
            (PanHit(349.23f, 0.30f, 0.85f), 90),
            (PanHit(440.0f, 0.30f, 0.80f), 180),
            (PanHit(587.33f, 0.42f, 0.9f), 270)));
        _sounds["levelup"] = ToWav(Mix(
            (PanHit(220.0f, 0.28f, 0.8f), 0),
            (PanHit(329.63f, 0.36f, 0.9f), 110)));
        _sounds["mlshift"] = ToWav(Mix(
            (PanHit(220.0f, 0.16f, 0.5f), 0),
            (PanHit(146.83f, 0.24f, 0.7f), 70)));
        _sounds["gameover"] = ToWav(Mix(
            (PanHit(293.66f, 0.50f, 0.9f), 0),
            (PanHit(261.63f, 0.50f, 0.85f), 260),
            (PanHit(220.00f, 0.55f, 0.8f), 520),
            (PanHit(146.83f, 0.95f, 1.0f), 800)));
    }

    /// <summary>Additive 3-partial env hit (fundamental + slightly detuned 2nd and 3rd partials).</summary>
    private static float[] PanHit(float freq, float duration, float vel)
    {
        int n = (int)(SampleRate * duration);
        var data = new float[n];
        // Decay time constant in samples, shrinking with the square root of frequency: 200 Hz
        // gives 0.5 s (22050 samples), 800 Hz gives 0.25 s.
        float tau = 0.5f * Mathf.Sqrt(200.0f / freq) * SampleRate;
        float w = 2f * Mathf.Pi * freq / SampleRate;
        float w2 = 2f * Mathf.Pi * freq * 1.997f / SampleRate;
        float w3 = 2f * Mathf.Pi * freq * 2.99f / SampleRate;
        // The envelope ramps linearly from zero over the first 176 samples, about 4 ms.
        int attack = 176;
        for (int i = 0; i < n; i++)
        {
            float env = Mathf.Exp(-i / tau);
            if (i < attack)
                env *= i / (float)attack;
            // The second and third partials carry extra decay terms, so overall they fade at 1.7
            // and 2.5 times the base rate; the sum peaks near 1.65 before scaling.
            float val = Mathf.Sin(w * i) + 0.5f * Mathf.Sin(w2 * i) * Mathf.Exp(-i / tau * 0.7f) + 0.15f * Mathf.Sin(w3 * i) * Mathf.Exp(-i / tau * 1.5f);
            data[i] = val * env * 0.30f * vel;
        }
        return data;
    }

    private static float[] Mix(params (float[] data, int offsetMs)[] parts)
    {
        int total = 0;
        foreach (var (d, o) in parts)
            total = Mathf.Max(total, o * SampleRate / 1000 + d.Length);
        var outArr = new float[total];
        foreach (var (d, o) in parts)
        {
            int off = o * SampleRate / 1000;
            for (int i = 0; i < d.Length; i++)
                outArr[off + i] += d[i];
        }
        for (int i = 0; i < outArr.Length; i++)
            outArr[i] = Mathf.Clamp(outArr[i], -0.9f, 0.9f);
        return outArr;
    }

    private static AudioStreamWav ToWav(float[] samples)
    {
        var bytes = new byte[samples.Length * 2];
        for (int i = 0; i < samples.Length; i++)
        {
            // Each sample becomes a signed 16-bit value, stored low byte first.
            short s = (short)(Mathf.Clamp(samples[i], -1f, 1f) * 32767);
            bytes[i * 2] = (byte)(s & 0xFF);
            bytes[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
        }
        return new AudioStreamWav
        {
            Data = bytes,
            Format = AudioStreamWav.FormatEnum.Format16Bits,
            MixRate = SampleRate,
            Stereo = false
        };
    }
}
