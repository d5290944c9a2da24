/*
 * Sorts the viewport's visible width into four size bands and its width-to-height ratio into three
 * orientation bands, emits a signal when either band changes, and pushes per-band layout settings
 * onto registered Control nodes. _Ready subscribes to the viewport's SizeChanged event and
 * computes the bands once. Each later resize first stores the new bands, then applies the matching
 * ResponsiveLayoutConfig to every registered control that is still valid. A ResponsiveConfig holds
 * an optional layout per band with Default as the fallback. The scale helpers derive sizes, font
 * sizes and margins from the current band.
 */
using Godot;
using System.Collections.Generic;

/// <summary>
/// Menedżer responsywnego layoutu dla różnych rozdzielczości
/// </summary>
public partial class ResponsiveLayoutManager : Node
{
    /// <summary>
    /// Emitted from UpdateScreenMetrics only when the computed band differs from the stored one;
    /// the enum is passed as an int.
    /// </summary>
    [Signal]
    public delegate void ScreenSizeChangedEventHandler(ScreenSize newSize, Vector2I resolution);

    [Signal]
    public delegate void AspectRatioChangedEventHandler(AspectRatio newRatio);

    /// <summary>
    /// GetScreenSizeCategory tests each band with a strict less-than, so a width of exactly 1024
    /// falls in Desktop and a width of exactly 1920 falls in Large.
    /// </summary>
    public enum ScreenSize
    {
        Mobile,     // < 768px width
        Tablet,     // 768px - 1024px width
        Desktop,    // 1024px - 1920px width
        Large       // > 1920px width
    }

    /// <summary>
    /// Chosen from width divided by height: below 0.9 is Portrait, below 1.1 is Square, anything
    /// else is Landscape; 1080x1920 gives 0.5625 (Portrait) and 1000x1000 gives 1.0 (Square).
    /// </summary>
    public enum AspectRatio
    {
        Portrait,   // height > width (9:16, 3:4, etc.)
        Square,     // width = height (1:1)
        Landscape   // width > height (16:9, 4:3, etc.)
    }

    // Current screen properties
    private ScreenSize _currentScreenSize;
    /// <summary>
    /// Before the first UpdateScreenMetrics these hold the enum defaults Mobile and Portrait, so at
    /// startup a 1280x720 view emits both signals while a 600x900 view emits neither.
    /// </summary>
    private AspectRatio _currentAspectRatio;
    private Vector2I _currentResolution;

    // Breakpoints
    private const int MOBILE_MAX_WIDTH = 768;
    private const int TABLET_MAX_WIDTH = 1024;
    private const int DESKTOP_MAX_WIDTH = 1920;

    // Registered UI elements for responsive updates
    private List<ResponsiveElement> _registeredElements = new();

    public ScreenSize CurrentScreenSize => _currentScreenSize;
    public AspectRatio CurrentAspectRatio => _currentAspectRatio;
    public Vector2I CurrentResolution => _currentResolution;

    // Properties
    public bool IsMobile => _currentScreenSize == ScreenSize.Mobile;
    public bool IsTablet => _currentScreenSize == ScreenSize.Tablet;
    public bool IsDesktop => _currentScreenSize == ScreenSize.Desktop;
    public bool IsLarge => _currentScreenSize == ScreenSize.Large;
    public bool IsPortrait => _currentAspectRatio == AspectRatio.Portrait;
    public bool IsLandscape => _currentAspectRatio == AspectRatio.Landscape;

    /// <summary>
    /// Only metrics are computed here; controls registered later get their layout applied at
    /// registration time instead.
    /// </summary>
    public override void _Ready()
    {
        // Connect to viewport size changes
        GetViewport().SizeChanged += OnViewportSizeChanged;

        // Initial setup
        UpdateScreenMetrics();

        GD.Print("ResponsiveLayoutManager initialized");
    }

    public override void _ExitTree()
    {
        // Removes the same handler, so a resize after this node leaves the tree no longer calls
        // into it.
        GetViewport().SizeChanged -= OnViewportSizeChanged;
    }

    private void OnViewportSizeChanged()
    {
        // This must run before ApplyResponsiveLayouts, because GetConfigForCurrentScreen reads the
        // band stored here.
        UpdateScreenMetrics();
        ApplyResponsiveLayouts();
    }

    private void UpdateScreenMetrics()
    {
        var viewport = GetViewport();
        var size = viewport.GetVisibleRect().Size;
        // The cast truncates toward zero, so a width of 767.9 becomes 767 and is classed as
        // Mobile.
        var resolution = new Vector2I((int)size.X, (int)size.Y);

        var newScreenSize = GetScreenSizeCategory(resolution.X);
        var newAspectRatio = GetAspectRatioCategory(resolution);

        bool screenSizeChanged = newScreenSize != _currentScreenSize;
        bool aspectRatioChanged = newAspectRatio != _currentAspectRatio;

        _currentScreenSize = newScreenSize;
        _currentAspectRatio = newAspectRatio;
        _currentResolution = resolution;

        // Emit signals if changed
        if (screenSizeChanged)
        {
            EmitSignal(SignalName.ScreenSizeChanged, (int)_currentScreenSize, _currentResolution);
            GD.Print($"Screen size changed to: {_currentScreenSize} ({_currentResolution.X}x{_currentResolution.Y})");
        }

        if (aspectRatioChanged)
        {
            EmitSignal(SignalName.AspectRatioChanged, (int)_currentAspectRatio);
            GD.Print($"Aspect ratio changed to: {_currentAspectRatio}");
        }
    }

    private ScreenSize GetScreenSizeCategory(int width)
    {
        return width switch
        {
            < MOBILE_MAX_WIDTH => ScreenSize.Mobile,
            < TABLET_MAX_WIDTH => ScreenSize.Tablet,
            < DESKTOP_MAX_WIDTH => ScreenSize.Desktop,
            _ => ScreenSize.Large
        };
    }

    private AspectRatio GetAspectRatioCategory(Vector2I resolution)
    {
        // Float division does not throw: a height of zero gives infinity or NaN, and both fail the
        // two less-than tests, so either case ends as Landscape.
        var ratio = (float)resolution.X / resolution.Y;

        return ratio switch
        {
            < 0.9f => AspectRatio.Portrait,
            < 1.1f => AspectRatio.Square,
            _ => AspectRatio.Landscape
        };
    }

    /// <summary>
    /// Rejestracja elementu UI dla automatycznych aktualizacji layoutu
    /// </summary>
    public void RegisterResponsiveElement(Control element, ResponsiveConfig config)
    {
        // Registering the same control twice adds two entries; both are updated on every resize
        // until UnregisterResponsiveElement removes them together.
        var responsiveElement = new ResponsiveElement
        {
            Element = element,
            Config = config
        };

        _registeredElements.Add(responsiveElement);
        // Applies the current band at once, so the control matches the screen without waiting for
        // a resize.
        ApplyResponsiveLayout(responsiveElement);
    }

    /// <summary>
    /// Wyrejestrowanie elementu UI
    /// </summary>
    public void UnregisterResponsiveElement(Control element)
    {
        _registeredElements.RemoveAll(e => e.Element == element);
    }

    /// <summary>
    /// Zastosowanie responsywnego layoutu dla wszystkich zarejestrowanych elementów
    /// </summary>
    private void ApplyResponsiveLayouts()
    {
        foreach (var element in _registeredElements)
        {
            // Freed controls that were never unregistered stay in the list but are skipped here.
            if (GodotObject.IsInstanceValid(element.Element))
            {
                ApplyResponsiveLayout(element);
            }
        }
    }

    /// <summary>
    /// Zastosowanie responsywnego layoutu dla pojedynczego elementu
    /// </summary>
    private void ApplyResponsiveLayout(ResponsiveElement element)
    {
        var config = GetConfigForCurrentScreen(element.Config);
        // If neither the band's layout nor Default is set, the control keeps its current
        // properties.
        if (config == null) return;

        var control = element.Element;

        // Zastosuj anchory
        if (config.Anchors.HasValue)
        {
            var anchors = config.Anchors.Value;
            // Components map as X left, Y top, Z right, W bottom, each as a fraction of the
            // parent.
            control.AnchorLeft = (float)anchors.X;
            control.AnchorTop = (float)anchors.Y;
            control.AnchorRight = (float)anchors.Z;
            control.AnchorBottom = (float)anchors.W;
        }

        // Zastosuj marginesy
        if (config.Margins.HasValue)
        {
            var margins = config.Margins.Value;
            // Offsets are pixel distances from the anchor points set above, in the same left, top,
            // right, bottom order.
            control.OffsetLeft = (float)margins.X;
            control.OffsetTop = (float)margins.Y;
            control.OffsetRight = (float)margins.Z;
            control.OffsetBottom = (float)margins.W;
        }

        // Zastosuj minimalny rozmiar
        if (config.MinSize.HasValue)
        {
            control.CustomMinimumSize = config.MinSize.Value;
        }

        // Zastosuj size flags
        if (config.SizeFlags.HasValue)
        {
            var flags = config.SizeFlags.Value;
            control.SizeFlagsHorizontal = flags.horizontal;
            control.SizeFlagsVertical = flags.vertical;
        }

        // Zastosuj widoczność
        if (config.Visible.HasValue)
        {
            control.Visible = config.Visible.Value;
        }
    }

    /// <summary>
    /// Pobranie konfiguracji dla aktualnego rozmiaru ekranu
    /// </summary>
    private ResponsiveLayoutConfig GetConfigForCurrentScreen(ResponsiveConfig config)
    {
        // Only Default serves as a fallback: on Tablet, with just Default and Desktop set, Default
        // is used and Desktop is ignored.
        return _currentScreenSize switch
        {
            ScreenSize.Mobile => config.Mobile ?? config.Default,
            ScreenSize.Tablet => config.Tablet ?? config.Default,
            ScreenSize.Desktop => config.Desktop ?? config.Default,
            ScreenSize.Large => config.Large ?? config.Default,
            _ => config.Default
        };
    }

    /// <summary>
    /// Pobranie responsywnego rozmiaru
    /// </summary>
    public Vector2 GetResponsiveSize(Vector2 mobileSize, Vector2 tabletSize, Vector2 desktopSize, Vector2 largeSize)
    {
        // Returns one of the arguments unchanged; it does not blend between bands.
        return _currentScreenSize switch
        {
            ScreenSize.Mobile => mobileSize,
            ScreenSize.Tablet => tabletSize,
            ScreenSize.Desktop => desktopSize,
            ScreenSize.Large => largeSize,
            _ => desktopSize
        };
    }

    /// <summary>
    /// Pobranie responsywnej skali
    /// </summary>
    public float GetResponsiveScale()
    {
        return _currentScreenSize switch
        {
            ScreenSize.Mobile => 0.8f,
            ScreenSize.Tablet => 0.9f,
            ScreenSize.Desktop => 1.0f,
            ScreenSize.Large => 1.2f,
            _ => 1.0f
        };
    }

    /// <summary>
    /// Responsywny rozmiar czcionki
    /// </summary>
    public int GetResponsiveFontSize(int baseFontSize)
    {
        // The scaled value is rounded, so a base of 16 becomes 13 on Mobile (12.8) and 19 on Large
        // (19.2).
        return Mathf.RoundToInt(baseFontSize * GetResponsiveScale());
    }

    /// <summary>
    /// Responsywne marginesy
    /// </summary>
    public Vector4 GetResponsiveMargins(Vector4 baseMargins)
    {
        var scale = GetResponsiveScale();
        // Every component is scaled equally, so (10, 20, 10, 20) on Tablet becomes (9, 18, 9, 18).
        return baseMargins * scale;
    }
}

/// <summary>
/// Klasa reprezentująca element UI z konfiguracją responsywną
/// </summary>
public class ResponsiveElement
{
    /// <summary>
    /// The control whose anchors, offsets, minimum size, size flags and visibility are overwritten.
    /// </summary>
    public Control Element;
    public ResponsiveConfig Config;
}

/// <summary>
/// Konfiguracja responsywna dla różnych rozmiarów ekranu
/// </summary>
public class ResponsiveConfig
{
    /// <summary>
    /// Used for any band whose own field is null.
    /// </summary>
    public ResponsiveLayoutConfig Default;
    public ResponsiveLayoutConfig Mobile;
    public ResponsiveLayoutConfig Tablet;
    public ResponsiveLayoutConfig Desktop;
    public ResponsiveLayoutConfig Large;
}

/// <summary>
/// Konfiguracja layoutu dla konkretnego rozmiaru ekranu
/// </summary>
public class ResponsiveLayoutConfig
{
    /// <summary>
    /// Every field is nullable; only non-null fields are written to the control, and null ones
    /// leave its current value unchanged.
    /// </summary>
    public Vector4? Anchors;        // (left, top, right, bottom)
    public Vector4? Margins;        // (left, top, right, bottom)
    public Vector2? MinSize;        // Minimalny rozmiar
    public (Control.SizeFlags horizontal, Control.SizeFlags vertical)? SizeFlags;
    public bool? Visible;
}
