using Godot;

/// <summary>
/// Hintergrundmusik — KEINE Kampfmusik: nur spannender, motivierender Spiel-Loop.
/// Bus 'Music' im Audio-Bus-Layout (sendet an 'Master'). Spielt
/// res://assets/audio/music/*.ogg aus einer Stil-Playlist im Wechsel.
/// Fehlt der Bus, wird er automatisch angelegt. Dynamik-Musik: Tempo, Spannung
/// und Verdunkelung über einen LowPass-Filter auf dem Bus.
/// </summary>
public partial class MusicManager : Node
{
    /// <summary>
    /// Set in _Ready and cleared in _ExitTree only if it still points to this node, so callers must
    /// handle null.
    /// </summary>
    public static MusicManager Instance { get; private set; }

    /// <summary>Style: 0=Sanft, 1=Energetisch, 2=Aus (Stille).</summary>
    public void SetStyle(int style)
    {
        // Out-of-range styles are clamped rather than rejected, so 5 becomes 2 (silence).
        _style = Mathf.Clamp(style, 0, 2);
        _styleBasePitch = _style == 1 ? 1.04f : 1f;
        if (_style == 2)
        {
            Stop();
            return;
        }
        // Reapplies the last tempo step so the pitch target follows the new style's base pitch at
        // once.
        SetTakt(_lastTakt); // Tonhöhe sofort an den neuen Stil anpassen
    }

    private AudioStreamPlayer _player;
    private string _currentTrack = "";
    private float _targetPitch = 1.0f;
    private float _duckDb = 0.0f;
    private float _baseVolumeDb = 0.0f;
    private const float MaxPitch = 1.09f;
    
    // Dynamik-Musik
    private AudioEffectLowPassFilter _darkFilter;
    private float _imbalance;
    private float _currentCutoff = 20500f;
    private int _style = 0;
    private float _styleBasePitch = 1.0f;
    private int _lastTakt = 1;

    private static readonly string[] CalmTracks = { "game_default", "game_nachtwind", "game_stroemung" };
    private static readonly string[] EnergeticTracks = { "game_action_1", "game_action_2", "game_stroemung", "game_default" };
    /// <summary>
    /// Static, so the rotation survives across instances. It starts at -1 so the first advance
    /// lands on index 0.
    /// </summary>
    private static int _gameTrackIndex = -1; // Damit bei jedem Spielbeginn der NÄCHSTE Titel läuft

    public void SetTakt(int takt)
    {
        _lastTakt = takt;
        // Each tempo step above 1 adds 1.5 %, capped at MaxPitch times the style base. For
        // example, energetic at tempo 5 gives 1.04 × 1.06 = 1.1024. From tempo 7 on it stays at
        // 1.04 × 1.09 = 1.1336.
        _targetPitch = Mathf.Min(_styleBasePitch * (1.0f + 0.015f * Mathf.Max(takt - 1, 0)), MaxPitch * _styleBasePitch);
    }

    public void SetTension(bool tense)
    {
        _duckDb = tense ? -2.5f : 0.0f;
    }

    /// <summary>Gold-Verdunkelung: 0 = hell, 1 = extrem verdunkelt.</summary>
    public void SetImbalance(float imbalance01)
    {
        _imbalance = Mathf.Clamp(imbalance01, 0f, 1f);
    }

    public void ResetDynamics()
    {
        _lastTakt = 1;
        _targetPitch = _styleBasePitch;
        _duckDb = 0.0f;
        _imbalance = 0f;
    }

    public override void _Process(double delta)
    {
        if (_player == null)
        {
            return;
        }
        // Frame-rate-scaled smoothing factor. At 60 fps each frame closes about 2.5 % of the
        // remaining gap, so changes glide in over roughly a second or two.
        float lerpSpeed = (float)delta * 1.5f;
        _player.PitchScale = Mathf.Lerp(_player.PitchScale, _targetPitch, lerpSpeed);
        
        // Verdunkelung senkt die Lautstärke um bis zu 1.5 dB
        float imbalanceDb = -1.5f * _imbalance;
        // A muted base (-80 dB) is left untouched, so ducking and darkening can't pull the level
        // back toward audible values.
        if (_baseVolumeDb > -70f)
        {
            _player.VolumeDb = Mathf.Lerp(_player.VolumeDb, _baseVolumeDb + _duckDb + imbalanceDb, lerpSpeed);
        }

        // LowPass-Cutoff je nach Verdunkelung
        if (_darkFilter != null)
        {
            // logarithmische Kurve: 20.5 kHz bei 0 bis 2.4 kHz bei 1
            float targetCutoff = 20500f * Mathf.Pow(2400f / 20500f, _imbalance);
            _currentCutoff = Mathf.Lerp(_currentCutoff, targetCutoff, lerpSpeed);
            _darkFilter.CutoffHz = _currentCutoff;
        }
    }

    public override void _Ready()
    {
        Instance = this;
        
        // Bus 'Music' sicherstellen (für saubere Lautstärke-Regler)
        int idx = AudioServer.GetBusIndex("Music");
        if (idx == -1)
        {
            idx = AudioServer.BusCount;
            AudioServer.AddBus(idx);
            AudioServer.SetBusName(idx, "Music");
            AudioServer.SetBusSend(idx, "Master");
        }

        // Sicherstellen, dass der LowPassFilter auf dem Bus sitzt
        if (AudioServer.GetBusEffectCount(idx) == 0)
        {
            _darkFilter = new AudioEffectLowPassFilter();
            _darkFilter.CutoffHz = 20500f;
            AudioServer.AddBusEffect(idx, _darkFilter);
        }
        else
        {
            var eff = AudioServer.GetBusEffect(idx, 0);
            if (eff is AudioEffectLowPassFilter lp)
            {
                _darkFilter = lp;
            }
        }

        _player = new AudioStreamPlayer();
        _player.Name = "MusicPlayer";
        _player.Bus = "Music";
        AddChild(_player);

        // Lautstärke aus den Einstellungen übernehmen
        if (Settings.Instance != null)
        {
            SetVolumeLinear(Settings.Instance.MusicVolume);
            // Musik-Stil aus den Settings übernehmen; ohne Wahl (-1) gilt
            // der sanfte Spiel-Loop
            SetStyle(Settings.Instance.MusicStyle == -1 ? 0 : Settings.Instance.MusicStyle);
        }
        GD.Print("MusicManager ready (Tracks: res://assets/audio/music/*.ogg, Bus 'Music' + Verdunkelungs-Filter)");
    }

    public override void _ExitTree()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Loop-Musik fürs Spiel: Stil-Playlist zyklisch durch (nächster Track bei
    /// jedem Spielbeginn), Fallback: game_default.
    /// </summary>
    public void PlayGameTrack()
    {
        if (_style == 2)
        {
            Stop();
            return;
        }
        string[] playlist = _style == 1 ? EnergeticTracks : CalmTracks;
        for (int i = 0; i < playlist.Length; i++) // ersten vorhandenen zyklisch nehmen
        {
            // Each pass advances the shared index once and tries every entry at most once. Because
            // the playlists differ in length, switching style continues from whatever index is
            // current.
            _gameTrackIndex = (_gameTrackIndex + 1) % playlist.Length;
            string track = playlist[_gameTrackIndex];
            if (ResourceLoader.Exists("res://assets/audio/music/" + track + ".ogg"))
            {
                PlayTrack(track);
                return;
            }
        }
        PlayTrack("game_default");
    }

    /// <summary>Spielt einen Titel aus res://assets/audio/music/ (Dateiname ohne Endung).</summary>
    public void PlayTrack(string trackName)
    {
        if (_style == 2) return;
        if (string.IsNullOrEmpty(trackName)) return;
        // Re-requesting the running track neither restarts it nor resets dynamics.
        if (trackName == _currentTrack && _player.Playing) return; // schon läuft er

        string path = "res://assets/audio/music/" + trackName + ".ogg";
        if (!ResourceLoader.Exists(path))
        {
            // Fehlt der gewählte Titel → die Spiel-Playlist übernimmt.
            if (trackName != "game_default")
            {
                GD.Print("MusicManager: Track '" + trackName + "' fehlt — Spiel-Playlist übernimmt");
                PlayGameTrack();
                return;
            }
            GD.Print("MusicManager: Track '" + trackName + "' nicht vorhanden (" + path + ") — bleibe still");
            Stop();
            return;
        }
        var stream = GD.Load<AudioStream>(path);
        if (stream is AudioStreamOggVorbis ogg) ogg.Loop = true; // läuft endlos
        _player.Stream = stream;
        // Starts at the style's base pitch so Process only has to glide upward from there.
        _player.PitchScale = _styleBasePitch;
        ResetDynamics();
        _player.Play();
        _currentTrack = trackName;
        GD.Print("MusicManager: Spiele '" + trackName + "'");
    }

    public void Stop()
    {
        _player.Stop();
        _currentTrack = "";
        ResetDynamics();
    }

    /// <summary>Musik-Lautstärke 0..1 (Settings) — setzt die Grundlautstärke des Players.</summary>
    public void SetVolumeLinear(float volume)
    {
        volume = Mathf.Clamp(volume, 0f, 1f);
        // Values near zero map to -80 dB instead of minus infinity. For example, 0.5 gives about
        // -6 dB.
        _baseVolumeDb = volume <= 0.001f ? -80f : Mathf.LinearToDb(volume);
        _player.VolumeDb = _baseVolumeDb;
    }
}
