/*
 * Draws the animated board overlays for the enhancement systems, the middle line between the two
 * players' halves, and the text of the HUD stats and time labels. Each enhancement overlay first
 * fetches its system from the game manager's EnhancementManager and does nothing if the system or
 * manager is absent. Types map to fixed colours, widths and pulse speeds. Animation comes from
 * sine waves of Time.GetTicksMsec in seconds, so every frame is drawn from the current clock and
 * no animation state is stored. Per-cell helpers take board grid coordinates and a cell rectangle
 * that the caller has already computed.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class GameRenderer : Control
{
    /// <summary>
    /// Tints one cell when a fusion block covers grid cell (x, y): a pulsing translucent fill, then
    /// a thinner opaque outline in a stronger shade of the same hue.
    /// </summary>
    private void DrawFusionBlockHighlight(Rect2 cellRect, int x, int y)
    {
        if (_gameManager?.EnhancementManager == null) return;

        var fusionSystem = GetFusionBlockSystem();
        if (fusionSystem == null) return;

        // The lookup is by grid coordinates, not pixels, so the caller must pass the cell indices
        // that match cellRect.
        FusionBlockSystem.FusionBlock fusion = fusionSystem.GetFusionAt(new Vector2I(x, y));
        if (fusion == null) return;

        Color fusionColor;
        switch (fusion.Type)
        {
            case FusionBlockSystem.FusionType.Crystal:
                fusionColor = new Color(1.0f, 0.7f, 1.0f, 0.4f);
                break;
            case FusionBlockSystem.FusionType.Alloy:
                fusionColor = new Color(0.7f, 1.0f, 1.0f, 0.4f);
                break;
            case FusionBlockSystem.FusionType.Compound:
                fusionColor = new Color(1.0f, 1.0f, 0.7f, 0.4f);
                break;
            default:
                fusionColor = new Color(1.0f, 1.0f, 1.0f, 0.3f);
                break;
        }

        // Milliseconds become seconds so the sine frequencies below are per second.
        float time = (float)Time.GetTicksMsec() / 1000f;
        // The pulse runs from 0.2 to 1.0, so a Crystal fill's alpha of 0.4 swings between 0.08 and
        // 0.4 roughly every 1.57 seconds.
        float pulse = 0.6f + 0.4f * Mathf.Sin(time * 4.0f);
        fusionColor.A *= pulse;

        // The fill is drawn before the border so the outline stays on top.
        DrawRect(cellRect, fusionColor, true);

        Color borderColor;
        switch (fusion.Type)
        {
            case FusionBlockSystem.FusionType.Crystal:
                borderColor = new Color(1.0f, 0.2f, 1.0f, 0.8f);
                break;
            case FusionBlockSystem.FusionType.Alloy:
                borderColor = new Color(0.2f, 1.0f, 1.0f, 0.8f);
                break;
            case FusionBlockSystem.FusionType.Compound:
                borderColor = new Color(1.0f, 1.0f, 0.2f, 0.8f);
                break;
            default:
                borderColor = new Color(1.0f, 1.0f, 1.0f, 0.6f);
                break;
        }

        DrawRect(cellRect, borderColor, false, 1f);
    }
    
    /// <summary>
    /// Returns null when there is no game manager or EnhancementManager; callers treat null as
    /// "draw nothing".
    /// </summary>
    private FusionBlockSystem GetFusionBlockSystem()
    {
        if (_gameManager?.EnhancementManager == null) return null;
        
        return _gameManager.EnhancementManager.GetSystem<FusionBlockSystem>();
    }
    
    /// <summary>
    /// Walks every resonant line reported by the system and draws one full-width band per entry;
    /// the dictionary key is the board row.
    /// </summary>
    private void DrawLineResonanceOverlays()
    {
        if (_gameManager?.EnhancementManager == null) return;
        
        var lineResonanceSystem = GetLineResonanceSystem();
        if (lineResonanceSystem == null) return;
        
        foreach (var kvp in lineResonanceSystem.GetResonantLines())
        {
            int lineY = kvp.Key;
            var resonance = kvp.Value;
            
            DrawLineResonanceOverlay(lineY, resonance);
        }
    }
    
    /// <summary>
    /// Draws one resonant row as a pulsing band with a type-coloured border, a type label at the
    /// left and the power and score multiplier at the right. Each visual property comes from its
    /// own switch on the same type.
    /// </summary>
    private void DrawLineResonanceOverlay(int lineY, LineResonanceSystem.LineResonance resonance)
    {
        // The band spans the whole board width at row lineY. For example, with a 30 px cell and
        // row 4, it starts 120 px below the board's top offset and is 30 px tall.
        Rect2 lineRect = new Rect2(
            _boardOffsetX,
            _boardOffsetY + lineY * _cellSize,
            GameBoard.BOARD_WIDTH * _cellSize,
            _cellSize);
        
        Color resonanceColor;
        switch (resonance.Type)
        {
            case LineResonanceSystem.ResonanceType.Pure:
                resonanceColor = new Color(1.0f, 0.0f, 1.0f, 0.4f);
                break;
            case LineResonanceSystem.ResonanceType.Dominant:
                resonanceColor = new Color(0.0f, 1.0f, 1.0f, 0.3f);
                break;
            case LineResonanceSystem.ResonanceType.Harmonic:
                resonanceColor = new Color(0.0f, 1.0f, 0.0f, 0.3f);
                break;
            case LineResonanceSystem.ResonanceType.Chaotic:
                resonanceColor = new Color(1.0f, 0.5f, 0.0f, 0.2f);
                break;
            default:
                resonanceColor = new Color(1.0f, 1.0f, 1.0f, 0.2f);
                break;
        }

        // Faster pulse speeds are paired with the stronger types: Pure pulses at 6, Chaotic at
        // 1.5.
        float time = (float)Time.GetTicksMsec() / 1000f;
        float pulseSpeed;
        switch (resonance.Type)
        {
            case LineResonanceSystem.ResonanceType.Pure:
                pulseSpeed = 6.0f;
                break;
            case LineResonanceSystem.ResonanceType.Dominant:
                pulseSpeed = 4.0f;
                break;
            case LineResonanceSystem.ResonanceType.Harmonic:
                pulseSpeed = 2.0f;
                break;
            case LineResonanceSystem.ResonanceType.Chaotic:
                pulseSpeed = 1.5f;
                break;
            default:
                pulseSpeed = 2.0f;
                break;
        }
        
        float pulse = 0.3f + 0.7f * Mathf.Sin(time * pulseSpeed);
        resonanceColor.A *= pulse;

        // The filled band is drawn first so the border and text sit above it.
        DrawRect(lineRect, resonanceColor, true);

        Color borderColor;
        switch (resonance.Type)
        {
            case LineResonanceSystem.ResonanceType.Pure:
                borderColor = new Color(1.0f, 0.0f, 1.0f, 0.9f);
                break;
            case LineResonanceSystem.ResonanceType.Dominant:
                borderColor = new Color(0.0f, 1.0f, 1.0f, 0.8f);
                break;
            case LineResonanceSystem.ResonanceType.Harmonic:
                borderColor = new Color(0.0f, 1.0f, 0.0f, 0.8f);
                break;
            case LineResonanceSystem.ResonanceType.Chaotic:
                borderColor = new Color(1.0f, 0.5f, 0.0f, 0.7f);
                break;
            default:
                borderColor = Colors.White;
                break;
        }

        // The border width shrinks from 5 px for Pure to 2 px for Chaotic and any other type.
        int borderWidth;
        switch (resonance.Type)
        {
            case LineResonanceSystem.ResonanceType.Pure:
                borderWidth = 5;
                break;
            case LineResonanceSystem.ResonanceType.Dominant:
                borderWidth = 4;
                break;
            case LineResonanceSystem.ResonanceType.Harmonic:
                borderWidth = 3;
                break;
            case LineResonanceSystem.ResonanceType.Chaotic:
                borderWidth = 2;
                break;
            default:
                borderWidth = 2;
                break;
        }
        
        DrawRect(lineRect, borderColor, false, borderWidth);

        string resonanceText;
        switch (resonance.Type)
        {
            case LineResonanceSystem.ResonanceType.Pure:
                resonanceText = "PURE RESONANCE";
                break;
            case LineResonanceSystem.ResonanceType.Dominant:
                resonanceText = "DOMINANT";
                break;
            case LineResonanceSystem.ResonanceType.Harmonic:
                resonanceText = "HARMONIC";
                break;
            case LineResonanceSystem.ResonanceType.Chaotic:
                resonanceText = "CHAOTIC";
                break;
            default:
                resonanceText = "RESONANCE";
                break;
        }

        // The baseline is placed 6 px below the row's vertical centre, which roughly centres 14 px
        // text in the row.
        Vector2 textPos = new Vector2(
            lineRect.Position.X + 10,
            lineRect.Position.Y + lineRect.Size.Y / 2 + 6);
        
        // A black copy offset by one pixel is drawn first as a drop shadow, so the white label
        // stays readable over any band colour.
        DrawString(GetThemeDefaultFont(), textPos + Vector2.One, resonanceText,
                   HorizontalAlignment.Left, -1, 14, Colors.Black);
        DrawString(GetThemeDefaultFont(), textPos, resonanceText,
                   HorizontalAlignment.Left, -1, 14, Colors.White);

        // The power value and the multiplier from GetScoreMultiplier are formatted as, for
        // example, "3 (1.5x)".
        string powerText = $"{resonance.ResonancePower} ({resonance.GetScoreMultiplier()}x)";
        // The power text starts a fixed 150 px left of the band's right edge, whatever the text's
        // width.
        Vector2 powerPos = new Vector2(
            lineRect.Position.X + lineRect.Size.X - 150,
            lineRect.Position.Y + lineRect.Size.Y / 2 + 6);
        
        DrawString(GetThemeDefaultFont(), powerPos + Vector2.One, powerText,
                   HorizontalAlignment.Left, -1, 12, Colors.Black);
        // The power text reuses the pulsed fill colour, so its alpha breathes together with the
        // band.
        DrawString(GetThemeDefaultFont(), powerPos, powerText,
                   HorizontalAlignment.Left, -1, 12, resonanceColor);
    }
    
    private LineResonanceSystem GetLineResonanceSystem()
    {
        if (_gameManager?.EnhancementManager == null) return null;
        
        return _gameManager.EnhancementManager.GetSystem<LineResonanceSystem>();
    }
    
    /// <summary>
    /// Draws each ziggurat the system tracks. Only the dictionary values are used and the keys are
    /// ignored.
    /// </summary>
    private void DrawZigguratOverlays()
    {
        if (_gameManager?.EnhancementManager == null) return;
        
        var zigguratSystem = GetZigguratSystem();
        if (zigguratSystem == null) return;
        
        foreach (var kvp in zigguratSystem.GetZiggurats())
        {
            var ziggurat = kvp.Value;
            DrawZigguratOverlay(ziggurat);
        }
    }
    
    /// <summary>
    /// Draws one ziggurat level by level: a pulsing fill, a border that grows with the level number
    /// and an "L" label on wide levels. Then it adds the type, purity and power text on the widest
    /// level, plus a gold halo for a Grand Pure ziggurat.
    /// </summary>
    private void DrawZigguratOverlay(ZigguratSystem.Ziggurat ziggurat)
    {
        Color zigguratColor = GetZigguratColor(ziggurat);
        Color borderColor = GetZigguratBorderColor(ziggurat);
        
        float time = (float)Time.GetTicksMsec() / 1000f;
        // Standard ziggurats pulse at 2 per second, while any other type pulses at 3.
        float pulseSpeed = ziggurat.Type == ZigguratSystem.ZigguratType.Standard ? 2.0f : 3.0f;
        // The pulse lies between -0.2 and 1.0 and is reused later for the gold halo's alpha.
        float pulse = 0.4f + 0.6f * Mathf.Sin(time * pulseSpeed);
        zigguratColor.A *= pulse;

        foreach (var level in ziggurat.Levels)
        {
            // Level positions and sizes are in cells and are converted to pixels with the board
            // offset and cell size.
            Rect2 levelRect = new Rect2(
                _boardOffsetX + level.TopLeft.X * _cellSize,
                _boardOffsetY + level.TopLeft.Y * _cellSize,
                level.Width * _cellSize,
                level.Height * _cellSize);

            DrawRect(levelRect, zigguratColor, true);

            // Border width grows by 2 px per level: level 0 gets 2 px and level 2 gets 6 px.
            int borderWidth = (level.LevelNumber + 1) * 2;
            DrawRect(levelRect, borderColor, false, borderWidth);

            // Levels narrower than three cells get no label.
            if (level.Width >= 3)
            {
                string levelText = $"L{level.LevelNumber}";
                Vector2 textPos = new Vector2(
                    levelRect.Position.X + 5,
                    levelRect.Position.Y + 15);
                
                DrawString(GetThemeDefaultFont(), textPos + Vector2.One, levelText,
                           HorizontalAlignment.Left, -1, 10, Colors.Black);
                DrawString(GetThemeDefaultFont(), textPos, levelText,
                           HorizontalAlignment.Left, -1, 10, Colors.White);
            }
        }

        // The widest level is chosen as the anchor for the summary text. FirstOrDefault yields
        // null when the ziggurat has no levels, and the summary is then skipped.
        var topLevel = ziggurat.Levels.OrderByDescending(l => l.Width).FirstOrDefault();
        if (topLevel != null)
        {
            // Type and purity enum names are upper-cased and joined, for example "GRAND PURE".
            string zigguratText = $"{ziggurat.Type.ToString().ToUpper()} {ziggurat.Purity.ToString().ToUpper()}";
            // The text starts at the pixel centre of the widest level. It is left-aligned, so it
            // extends to the right of the centre rather than being centred on it.
            Vector2 textPos = new Vector2(
                _boardOffsetX + topLevel.TopLeft.X * _cellSize + topLevel.Width * _cellSize / 2,
                _boardOffsetY + topLevel.TopLeft.Y * _cellSize + topLevel.Height * _cellSize / 2);
            
            // The shadow is offset by two pixels here, not one, for the larger heading.
            DrawString(GetThemeDefaultFont(), textPos + Vector2.One * 2, zigguratText,
                       HorizontalAlignment.Left, -1, 12, Colors.Black);
            DrawString(GetThemeDefaultFont(), textPos, zigguratText,
                       HorizontalAlignment.Left, -1, 12, Colors.White);

            string powerText = $"{ziggurat.ZigguratPower} ({ziggurat.GetScoreMultiplier()}x)";
            Vector2 powerPos = new Vector2(textPos.X, textPos.Y + 18);
            
            DrawString(GetThemeDefaultFont(), powerPos + Vector2.One, powerText,
                       HorizontalAlignment.Left, -1, 10, Colors.Black);
            DrawString(GetThemeDefaultFont(), powerPos, powerText,
                       HorizontalAlignment.Left, -1, 10, borderColor);
        }

        // Only the Grand and Pure combination gets the extra halo around each level.
        if (ziggurat.Type == ZigguratSystem.ZigguratType.Grand && ziggurat.Purity == ZigguratSystem.ZigguratPurity.Pure)
        {
            foreach (var level in ziggurat.Levels)
            {
                // Each level rectangle is grown by 3 px on every side, so the halo sits outside
                // the normal border.
                Rect2 levelRect = new Rect2(
                    _boardOffsetX + level.TopLeft.X * _cellSize - 3,
                    _boardOffsetY + level.TopLeft.Y * _cellSize - 3,
                    level.Width * _cellSize + 6,
                    level.Height * _cellSize + 6);
                
                // The halo alpha follows the same pulse as the fill, so the halo fades in step
                // with it.
                Color goldBorder = new Color(1.0f, 0.8f, 0.0f, 0.3f * pulse);
                DrawRect(levelRect, goldBorder, false, 3);
            }
        }
    }
    
    /// <summary>
    /// Builds the fill colour: a base by type, then blended 30% toward gold for Pure or 20% toward
    /// silver for Harmonic. Mixed and any other purity keep the base.
    /// </summary>
    private Color GetZigguratColor(ZigguratSystem.Ziggurat ziggurat)
    {
        Color baseColor;
        switch (ziggurat.Type)
        {
            case ZigguratSystem.ZigguratType.Standard:
                baseColor = new Color(0.2f, 0.6f, 0.8f, 0.4f);
                break;
            case ZigguratSystem.ZigguratType.Grand:
                baseColor = new Color(0.8f, 0.2f, 0.6f, 0.4f);
                break;
            default:
                baseColor = new Color(0.5f, 0.5f, 0.5f, 0.3f);
                break;
        }

        switch (ziggurat.Purity)
        {
            case ZigguratSystem.ZigguratPurity.Pure:
                baseColor = baseColor.Lerp(Colors.Gold, 0.3f);
                break;
            case ZigguratSystem.ZigguratPurity.Harmonic:
                baseColor = baseColor.Lerp(Colors.Silver, 0.2f);
                break;
            case ZigguratSystem.ZigguratPurity.Mixed:
                break;
        }
        
        return baseColor;
    }
    
    /// <summary>
    /// Builds the border colour: the type sets a base, but Pure and Harmonic purity replace it
    /// completely with gold or silver, so purity wins over type.
    /// </summary>
    private Color GetZigguratBorderColor(ZigguratSystem.Ziggurat ziggurat)
    {
        Color baseColor;
        switch (ziggurat.Type)
        {
            case ZigguratSystem.ZigguratType.Standard:
                baseColor = new Color(0.1f, 0.7f, 1.0f, 0.9f);
                break;
            case ZigguratSystem.ZigguratType.Grand:
                baseColor = new Color(1.0f, 0.1f, 0.7f, 0.9f);
                break;
            default:
                baseColor = Colors.White;
                break;
        }

        switch (ziggurat.Purity)
        {
            case ZigguratSystem.ZigguratPurity.Pure:
                baseColor = Colors.Gold;
                break;
            case ZigguratSystem.ZigguratPurity.Harmonic:
                baseColor = Colors.Silver;
                break;
            case ZigguratSystem.ZigguratPurity.Mixed:
                break;
        }
        
        return baseColor;
    }
    
    private ZigguratSystem GetZigguratSystem()
    {
        if (_gameManager?.EnhancementManager == null) return null;
        
        return _gameManager.EnhancementManager.GetSystem<ZigguratSystem>();
    }
    
    /// <summary>
    /// Returns the cell colour shifted toward its age colour, or unchanged when aging data is
    /// unavailable.
    /// </summary>
    private Color ApplyAgingColorEffect(Color originalColor, int x, int y)
    {
        if (_gameManager?.EnhancementManager == null || _gameManager.Board == null)
            return originalColor;
        
        var agingSystem = GetAgingSystem();
        if (agingSystem != null)
        {
            // The move count is the total of stones played by both sides, and this total serves as
            // the clock for all age queries.
            int currentMoveCount = _gameManager.Board.TopPlayedStones + _gameManager.Board.BottomPlayedStones;
            var ageColor = agingSystem.GetAgeColorModifier(new Vector2I(x, y), currentMoveCount);
            
            // White is the modifier's "no effect" value. Any other colour is blended 60% into the
            // original, so a red modifier on a blue cell gives mostly red with some blue left.
            if (ageColor != Colors.White)
            {
                return originalColor.Lerp(ageColor, 0.6f);
            }
        }
        
        return originalColor;
    }
    
    /// <summary>
    /// Marks aged blocks with a dot in the cell's top-right corner. It adds the numeric age for Old
    /// and Ancient blocks and a pulsing glow for Ancient ones.
    /// </summary>
    private void DrawAgingIndicator(Rect2 cellRect, int x, int y)
    {
        if (_gameManager?.EnhancementManager == null || _gameManager.Board == null)
            return;
        
        var agingSystem = GetAgingSystem();
        if (agingSystem != null)
        {
            int currentMoveCount = _gameManager.Board.TopPlayedStones + _gameManager.Board.BottomPlayedStones;
            var agedBlock = agingSystem.GetAgedBlockAt(new Vector2I(x, y), currentMoveCount);
            
            if (agedBlock != null)
            {
                var ageCategory = agedBlock.GetAgeCategory(currentMoveCount);
                int age = agedBlock.GetAge(currentMoveCount);

                // The dot radius is 15% of a cell, for example 4.5 px for a 30 px cell, and its
                // centre is inset one pixel from the top and right edges.
                float indicatorSize = _cellSize * 0.15f;
                Vector2 indicatorPos = cellRect.Position + new Vector2(cellRect.Size.X - indicatorSize - 1, 1);
                
                Color indicatorColor;
                switch (ageCategory)
                {
                    case AgingSystem.AgeCategory.Young:
                        indicatorColor = Colors.Transparent;
                        break;
                    case AgingSystem.AgeCategory.Mature:
                        indicatorColor = Colors.LightBlue;
                        break;
                    case AgingSystem.AgeCategory.Old:
                        indicatorColor = Colors.Orange;
                        break;
                    case AgingSystem.AgeCategory.Ancient:
                        indicatorColor = Colors.Purple;
                        break;
                    default:
                        indicatorColor = Colors.Transparent;
                        break;
                }
                
                // Young and unknown categories map to Transparent, and this check skips all
                // drawing for them.
                if (indicatorColor != Colors.Transparent)
                {

                    DrawCircle(indicatorPos, indicatorSize, indicatorColor);

                    if (ageCategory == AgingSystem.AgeCategory.Old || ageCategory == AgingSystem.AgeCategory.Ancient)
                    {
                        // The age number sits at the bottom-left of the cell in 8 px text, in the
                        // indicator colour.
                        Vector2 textPos = cellRect.Position + new Vector2(1, cellRect.Size.Y - 12);
                        string ageText = age.ToString();
                        
                        DrawString(GetThemeDefaultFont(), textPos, ageText,
                                   HorizontalAlignment.Left, -1, 8, indicatorColor);
                    }

                    if (ageCategory == AgingSystem.AgeCategory.Ancient)
                    {
                        // The sine is mapped into 0 to 1, giving a glow alpha between 0 and 0.5 on
                        // a ring 1.5 times the dot radius.
                        float pulseIntensity = (Mathf.Sin((float)Time.GetTicksMsec() / 1000f * 4.0f) + 1) / 2.0f;
                        Color glowColor = indicatorColor;
                        glowColor.A = pulseIntensity * 0.5f;
                        // The glow is drawn after the dot, on top of it.
                        DrawCircle(indicatorPos, indicatorSize * 1.5f, glowColor);
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Finds the aging system by reading the manager's non-public instance field "_systems" through
    /// reflection and returning the first AgingSystem in it. It returns null if the field is
    /// missing or is not a List&lt;EnhancementSystem&gt;.
    /// </summary>
    private AgingSystem GetAgingSystem()
    {
        if (_gameManager?.EnhancementManager == null) return null;

        var systemsField = _gameManager.EnhancementManager.GetType()
            .GetField("_systems", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        var systems = systemsField?.GetValue(_gameManager.EnhancementManager) as List<EnhancementSystem>;
        
        if (systems != null)
        {
            foreach (var system in systems)
            {
                if (system is AgingSystem agingSystem)
                {
                    return agingSystem;
                }
            }
        }
        
        return null;
    }
    /// <summary>
    /// Draws the middle line as layered strokes with end diamonds and a travelling glint. The
    /// line's colour tracks which side has played more stones. Time-boxed flashes, the balance
    /// hint, the Stille hint, the row chip and the debug label are drawn on top. _gameManager and
    /// its Board must be non-null here, because they are read without a guard.
    /// </summary>
    private void DrawMiddleLine()
    {
        var board = _gameManager.Board;
        int ml = board.MiddleLine;
        // The line sits on the bottom edge of row MiddleLine. For example, row 9 with 30 px cells
        // lies 300 px below the board offset.
        float lineY = _boardOffsetY + (ml + 1) * _cellSize;
        float time = (float)Time.GetTicksMsec() / 1000f;

        int diff = board.TopPlayedStones - board.BottomPlayedStones;
        int absDiff = Mathf.Abs(diff);
        // The threshold state is exactly a two-stone lead for either side.
        bool atThreshold = absDiff == 2;
        bool shiftDenied = board.ShiftBlockedByDeathZone;
        int lvl = _gameManager?.Level ?? 1;
        // The calm pulse speed grows by 0.4 per level from 2.4 at level 1 and is capped at 6.5.
        // Level 5 gives 4.0, and level 12 would give 6.8, so it is held at 6.5.
        float calmSpeed = Mathf.Min(2.4f + 0.4f * (lvl - 1), 6.5f);
        // At the threshold the speed is at least 8, so at level 1 max(8, 4.9) gives 8.
        float pulseSpeed = atThreshold ? Mathf.Max(8f, calmSpeed + 2.5f) : calmSpeed;
        float markerPulse = (Mathf.Sin(time * pulseSpeed) + 1f) / 2f;
        if (atThreshold)
            lineY += Mathf.Sin(time * 30f) * _cellSize * 0.08f;

        var leftPos = new Vector2(_boardOffsetX, lineY);
        var rightPos = new Vector2(_boardOffsetX + GameBoard.BOARD_WIDTH * _cellSize, lineY);

        Color linkColor = new Color(1f, 0.84f, 0.42f);
        
        if (diff != 0)
        {
            // A positive difference means the top side has played more stones and tints the line
            // blue; a negative difference tints it orange.
            Color playerColor = diff > 0
                ? new Color(0.35f, 0.75f, 1f)
                : new Color(1f, 0.55f, 0.2f);  
            // The tint weight is 0.35 for a one-stone lead and 0.7 for two or more, because the
            // lead is capped at 2.
            float bias = Mathf.Min(absDiff, 2) * 0.35f;
            linkColor = linkColor.Lerp(playerColor, bias);
        }
        
        // When a shift is blocked by the death zone, a fast red alarm is layered over the player
        // tint, with a blend weight between 0.4 and 0.8.
        if (shiftDenied)
        {

            float alarm = (Mathf.Sin(time * 10f) + 1f) / 2f;
            linkColor = linkColor.Lerp(new Color(1f, 0.15f, 0.15f), 0.4f + alarm * 0.4f);
        }

        var lineColor = linkColor;
        lineColor.A = linkColor.A * (0.7f + markerPulse * 0.3f);
        // Four strokes are drawn from widest to narrowest, 11, 7, core and 1.5 px, so each
        // narrower one lands on top and forms a soft halo around a bright centre.
        DrawLine(leftPos, rightPos, new Color(1f, 0.55f, 0.35f, lineColor.A * 0.14f), 11f);
        DrawLine(leftPos, rightPos, new Color(1f, 0.84f, 0.42f, lineColor.A * 0.26f), 7f);
        DrawLine(leftPos, rightPos, lineColor, atThreshold || shiftDenied ? 5f : 4f);
        DrawLine(leftPos, rightPos, new Color(1f, 0.96f, 0.85f, lineColor.A * 0.9f), 1.5f);

        // The diamond half-size is 26% of a cell, clamped to 4 to 7 px. A 20 px cell gives 5.2 px,
        // and a 40 px cell gives 10.4 px, which is clamped to 7.
        float dmSize = Mathf.Clamp(_cellSize * 0.26f, 4f, 7f);
        foreach (float nx in new[] { leftPos.X, rightPos.X })
        {
            var diamond = new Vector2[]
            {
                new Vector2(nx, lineY - dmSize),
                new Vector2(nx + dmSize, lineY),
                new Vector2(nx, lineY + dmSize),
                new Vector2(nx - dmSize, lineY)
            };
            DrawColoredPolygon(diamond, new Color(1f, 0.9f, 0.55f, lineColor.A));
            // The first point is repeated so the polyline closes the outline.
            DrawPolyline(new[] { diamond[0], diamond[1], diamond[2], diamond[3], diamond[0] }, new Color(0.55f, 0.4f, 0.12f, lineColor.A), 1f);
        }

        // The glint repeats every 4.5 s and is visible only for the first 35% of each cycle, about
        // 1.6 s, sweeping left to right between the diamonds.
        float cycle = (time % 4.5f) / 4.5f;
        if (cycle < 0.35f)
        {
            float sweep = cycle / 0.35f;
            float glintX = Mathf.Lerp(leftPos.X + dmSize, rightPos.X - dmSize, sweep);
            // The half-sine envelope fades the glint in from 0 to full at mid-sweep and back to 0
            // at the end.
            var envelope = Mathf.Sin(sweep * Mathf.Pi);
            DrawLine(new Vector2(glintX - 14f, lineY), new Vector2(glintX + 14f, lineY),
                new Color(1f, 0.95f, 0.7f, 0.4f * envelope), 2f);
            DrawCircle(new Vector2(glintX, lineY), 3.1f, new Color(1f, 0.98f, 0.85f, 0.7f * envelope));
        }

        if (_mlShiftFlash > 0f)
        {
            // The flash fraction falls from 1 to 0 as _mlShiftFlash runs down, and the stroke
            // narrows from 12 px to 2 px.
            float flash = Mathf.Clamp(_mlShiftFlash / MlShiftFlashSeconds, 0f, 1f);
            DrawLine(leftPos, rightPos, new Color(1f, 0.95f, 0.7f, 0.55f * flash), 2f + 10f * flash);
        }

        if (atThreshold || shiftDenied)
        {
            var glow = lineColor;
            glow.A *= 0.35f;
            DrawLine(leftPos, rightPos, glow, 10f);
        }
        
        // _attackFlashUntil is compared with the same seconds clock, so the flash runs while that
        // deadline is in the future.
        if (_attackFlashUntil > time)
        {
            // The fraction falls from 1 toward 0. The stroke widens from 4 px toward 18 px while
            // its alpha fades.
            float flash = (_attackFlashUntil - time) / AttackFlashDuration;
            Color flashColor = new Color(1f, 0.45f, 0.25f, 0.75f * flash);
            DrawLine(leftPos, rightPos, flashColor, 4f + (1f - flash) * 14f);
        }

        int harmonieLeft = board.HarmonieWindowRemaining;
        int harmonieSide = board.HarmonieBonusSide;
        // The hint shows only while the window has stones left and a bonus side is set. Side 1
        // places it near the top of the board, and any other non-zero side places it near the
        // bottom.
        if (harmonieLeft > 0 && harmonieSide != 0)
        {
            string harmText = string.Format(Tr("⚖️ HIER klären — noch {0} Steine"), harmonieLeft);
            float harmPulse = 0.85f + 0.15f * Mathf.Sin(time * 5f);
            var harmFont = GetThemeDefaultFont();
            // The text is measured first so the backing box can be sized 20 px wider and 8 px
            // taller than the string.
            Vector2 harmSize = harmFont.GetStringSize(harmText, HorizontalAlignment.Left, -1f, 13);
            float harmCx = _boardOffsetX + GameBoard.BOARD_WIDTH * _cellSize / 2f;
            // The top placement is two rows down plus a margin; the bottom placement is a margin
            // above the board's bottom edge. The margin is 20 px for cells of 36 px or more and 14
            // px otherwise.
            float harmY = harmonieSide == 1
                ? _boardOffsetY + 2 * _cellSize + (_cellSize >= 36f ? 20f : 14f)
                : _boardOffsetY + GameBoard.BOARD_HEIGHT * _cellSize - (_cellSize >= 36f ? 20f : 14f);
            Rect2 harmRect = new Rect2(harmCx - harmSize.X / 2f - 10f, harmY - harmSize.Y / 2f - 4f,
                harmSize.X + 20f, harmSize.Y + 8f);

            DrawRect(harmRect, new Color(0.04f, 0.06f, 0.11f, 0.82f), true);
            DrawRect(harmRect, new Color(1f, 0.84f, 0.42f, 0.5f * harmPulse), false, 1.5f);
            DrawString(harmFont, new Vector2(harmRect.Position.X + 10f, harmY + harmSize.Y / 2f - 3f),
                harmText, HorizontalAlignment.Left, -1f, 13, new Color(1f, 0.9f, 0.55f, harmPulse));
        }

        // The hint is hidden while the tutorial's minimal HUD is active.
        if (_gameManager.StilleReady && !TutorialDirector.MinimalHudActive)
        {
            float alpha = 0.6f + 0.2f * Mathf.Sin(time * 2f);
            DrawString(GetThemeDefaultFont(), new Vector2(leftPos.X + 8f, lineY - 10f),
                Tr("🌬️ Stille"), HorizontalAlignment.Left, -1f, 15,
                new Color(0.6f, 0.85f, 1f, alpha));
        }

        // An extra 8 px glow at 30% of the line alpha is added only when the current theme's name
        // equals "Nacht".
        if (_currentTheme?.ThemeName == "Nacht")
        {
            var glowColor = lineColor;
            glowColor.A *= 0.3f;
            DrawLine(leftPos, rightPos, glowColor, 8f);
        }
        

        if (!TutorialDirector.MinimalHudActive)
        {
            // If there is no game manager the start row falls back to the current row, so the
            // trend shows "=".
            int startR = _gameManager?.MiddleLineStart ?? ml;
            // The arrow compares the current row with the starting row: ▲ when the line has moved
            // to a smaller row index, ▼ when it has moved to a larger one.
            string trend = ml < startR ? "▲" : ml > startR ? "▼" : "=";
            string midText = $"{trend} {ml}";
            var midFont = GetThemeDefaultFont();
            Vector2 midSize = midFont.GetStringSize(midText, HorizontalAlignment.Left, -1f, 11);
            float chipW = midSize.X + 12f;
            float chipH = midSize.Y + 4f;
            // The chip is centred horizontally on the line and vertically on lineY, so it covers
            // the middle of the strokes.
            float chipX = (leftPos.X + rightPos.X) / 2f - chipW / 2f;
            float chipY = lineY - chipH / 2f;
            // The chip is drawn at full intensity while a shift flash is active and at 75%
            // otherwise.
            float midIntensity = _mlShiftFlash > 0f ? 1f : 0.75f;
            DrawRect(new Rect2(chipX, chipY, chipW, chipH), new Color(0.04f, 0.06f, 0.11f, 0.85f), true);
            DrawRect(new Rect2(chipX, chipY, chipW, chipH), new Color(1f, 0.84f, 0.42f, 0.5f * midIntensity), false, 1f);
            DrawString(midFont, new Vector2(chipX + 6f, chipY + chipH - 5f), midText,
                HorizontalAlignment.Left, -1f, 11, new Color(1f, 0.84f, 0.42f, midIntensity));
        }

        if (_showDebugHud)
        {

            // The debug row label uses the theme's UI text colour, or yellow when no theme is set,
            // and sits 40 px left of the board.
            Color dbgColor = _currentTheme?.UITextColor ?? Colors.Yellow;
            DrawString(GetThemeDefaultFont(), new Vector2(_boardOffsetX - 40, lineY), $"Y={ml}",
                       HorizontalAlignment.Left, -1, 12, dbgColor);
        }

        
    }
    /// <summary>
    /// Rebuilds the multi-line stats label from the game manager's score, lines, level, elapsed
    /// time and duo value. It returns early when the label or manager is missing or the label's
    /// Godot instance has been freed.
    /// </summary>
    private void UpdateHudStats()
    {
        if (_hudStatsLabel == null || !GodotObject.IsInstanceValid(_hudStatsLabel) || _gameManager == null)
            return;
        var st = _gameManager.GetCurrentStats();
        int duo = _gameManager.ComputeDuoWert();
        // Score uses N0 grouping. The time fields are the quotient and remainder of the elapsed
        // time by LivePauseSeconds, each padded to two digits.
        _hudStatsLabel.Text = string.Format(Tr("Punkte {0:N0}"), _gameManager.Score) + "\n"
                              + string.Format(Tr("Linien {0} · Takt {1}"), _gameManager.Lines, _gameManager.Level) + "\n"
                              + string.Format(Tr("Zeit {0:D2}:{1:D2}"),
                                  (int)(st.Time / LivePauseSeconds), (int)(st.Time % LivePauseSeconds))
                              + (duo > 0 ? "\n" + string.Format(Tr("💠 Duo {0}"), duo) : "");
    }

    /// <summary>
    /// Refreshes the stats label and then the time label. _gameManager and _timeLabel are used here
    /// without a guard, even when UpdateHudStats has returned early.
    /// </summary>
    private void UpdateTimeLabel()
    {

        UpdateHudStats();

        if (_gameManager.IsSprintMode)
        {
            float remaining = _gameManager.SprintTimeRemaining;
            int sMin = (int)(remaining / LivePauseSeconds);
            int sSec = (int)(remaining % LivePauseSeconds);
            // The sprint time turns red once 30 or fewer seconds remain.
            Color sCol = remaining <= 30f ? new Color(1f, 0.2f, 0.2f, 1f) : new Color(1f, 1f, 1f, 1f);
            _timeLabel.Text = string.Format(Tr("Zeit: {0:D2}:{1:D2}"), sMin, sSec);
            // The colour is set as a theme override. The other branch removes it, so leaving
            // sprint mode restores the theme's font colour.
            _timeLabel.AddThemeColorOverride("font_color", sCol);
        }
        else
        {
            var gt = _gameManager.GetCurrentStats();
            int min = (int)(gt.Time / LivePauseSeconds);
            int sec = (int)(gt.Time % LivePauseSeconds);
            _timeLabel.Text = string.Format(Tr("Zeit: {0:D2}:{1:D2}"), min, sec);
            _timeLabel.RemoveThemeColorOverride("font_color");

            if (_gameManager.CurrentMode == GameMode.DailyChallenge)
            {
                // The daily countdown runs to the next UTC midnight from server time. For example,
                // at 21:30 it shows "2h 30m".
                var now = ServerTime.UtcNow;
                var midnight = now.Date.AddDays(1);
                var left = midnight - now;
                // TotalHours is truncated to whole hours and Minutes supplies the rest of the
                // hour.
                _timeLabel.Text += "\n" + string.Format(Tr("⏳ Daily: {0}h {1:D2}m"), (int)left.TotalHours, left.Minutes);
            }
        }
    }
}
