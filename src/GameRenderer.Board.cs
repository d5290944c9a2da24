/*
 * Paints a two-part playing board in which rows up to board.MiddleLine belong to the top piece and
 * the rows below belong to the bottom piece, and then paints the active pieces, their ghosts and
 * the fusion-block overlays on top. DrawBoard draws its layers in a fixed order, and each later
 * draw covers the earlier ones: backdrop, grid and proximity glow, ambient corner field, blocks,
 * middle bond band, seam frame with pillars and bonus frame, corner ticks, then the frost halo.
 * Every cell-to-pixel conversion uses _boardOffsetX/_boardOffsetY plus index times _cellSize. The
 * ShowGrid, EffectsEnabled and ShowGhost settings gate individual layers and count as enabled when
 * Settings.Instance is null. Pulsing effects read Time.GetTicksMsec, so they only animate while
 * the control keeps redrawing.
 */
using Godot;
using System.Collections.Generic;

public partial class GameRenderer : Control
{
    /// <summary>
    /// Reads the board and both active pieces from _gameManager each call and keeps no board state
    /// between frames, apart from the pillar texture cache.
    /// </summary>
    private void DrawBoard()
    {
        GameBoard board = _gameManager.Board;
        
        float boardWidthLocalToControl = GameBoard.BOARD_WIDTH * _cellSize;
        float boardHeightLocalToControl = GameBoard.BOARD_HEIGHT * _cellSize;
        
        // The backdrop extends 8 px past the board on every side, which leaves room for the seam
        // frame drawn 3 px outside the board.
        Rect2 boardArea = new Rect2(_boardOffsetX - 8f, _boardOffsetY - 8f, boardWidthLocalToControl + 16f, boardHeightLocalToControl + 16f);
        DrawRect(boardArea, new Color(0.008f, 0.014f, 0.034f, 0.96f));

        // Collects one centroid per active piece, in cell units, for the grid glow below. A
        // missing piece, or one with no cell in rows 0..33, adds nothing.
        var effectPositions = new List<Vector2>(2);
        Tetromino[] pieces = { _gameManager.TopTetromino, _gameManager.BottomTetromino };
        foreach (Tetromino piece in pieces)
        {
            if (piece == null)
            {
                continue;
            }

            Vector2 centroid = Vector2.Zero;
            int validCount = 0;
            foreach (Vector2I cell in piece.GetOccupiedCells())
            {
                if (cell.Y >= 0 && cell.Y < 34)
                {
                    // Cell centers are averaged. For example, cells (4,0),(5,0),(6,0),(5,1) sum to
                    // (22,3) and give a centroid of (5.5,0.75).
                    centroid += new Vector2(cell.X + 0.5f, cell.Y + 0.5f);
                    validCount++;
                }
            }
            if (validCount > 0)
            {
                effectPositions.Add(centroid / validCount);
            }
        }

        // The glow radius is measured in cells, not pixels, because it is compared with distances
        // between centroids and cell centers.
        const float EffectRadius = 4.6f;

        // Grid lines with proximity glow near active pieces
        if (Settings.Instance?.ShowGrid ?? true)
        {
            float bx = _boardOffsetX;
            float by = _boardOffsetY;
            float bw = GameBoard.BOARD_WIDTH * _cellSize;
            float bh = GameBoard.BOARD_HEIGHT * _cellSize;
            // ml is the pixel y of the top edge of row MiddleLine+1. Vertical lines switch from
            // the blue tint to the orange tint there.
            float ml = by + (board.MiddleLine + 1) * _cellSize;

            var baseGridColor = new Color(0.35f, 0.65f, 1f, 0.09f);
            var baseGridColor2 = new Color(1f, 0.62f, 0.25f, 0.09f);

            // Vertical lines
            for (int x = 0; x <= GameBoard.BOARD_WIDTH; x++)
            {
                float lx = bx + x * _cellSize;
                DrawLine(new Vector2(lx, by), new Vector2(lx, ml), baseGridColor, 1f, false);
                DrawLine(new Vector2(lx, ml), new Vector2(lx, by + bh), baseGridColor2, 1f, false);
            }

            // Horizontal lines
            for (int y = 0; y <= GameBoard.BOARD_HEIGHT; y++)
            {
                float ly = by + y * _cellSize;
                // The boundary line at y = MiddleLine+1 fails the test and takes the orange tint,
                // which matches the split used for the vertical lines.
                DrawLine(new Vector2(bx, ly), new Vector2(bx + bw, ly), y <= board.MiddleLine ? baseGridColor : baseGridColor2, 1f, false);
            }

            // Proximity grid glow
            foreach (Vector2 ePos in effectPositions)
            {
                // The cast truncates, so for a centroid x of 6.5 the scanned columns are
                // (int)1.9=1 through (int)11.1=11, clamped to columns 0..12 and rows 0..33.
                int minX = Mathf.Max(0, (int)(ePos.X - EffectRadius));
                int maxX = Mathf.Min(12, (int)(ePos.X + EffectRadius));
                int minY = Mathf.Max(0, (int)(ePos.Y - EffectRadius));
                int maxY = Mathf.Min(33, (int)(ePos.Y + EffectRadius));

                for (int y = minY; y <= maxY; y++)
                {
                    for (int x = minX; x <= maxX; x++)
                    {
                        float closeness = 1f;
                        Vector2 cellCenter = new Vector2(x + 0.5f, y + 0.5f);
                        float distToPiece = cellCenter.DistanceTo(ePos);
                        // Intensity falls linearly from 1 at the centroid to 0 at EffectRadius
                        // cells away. A cell 2.3 cells away gets 1-2.3/4.6=0.5, drawn as an
                        // outline with alpha 0.15.
                        float intensity = Mathf.Clamp((closeness - distToPiece / EffectRadius), 0f, 1f);

                        // The 0.08 cutoff skips cells farther than about 4.23 cells from the
                        // centroid, where the outline would be almost invisible.
                        if (intensity > 0.08f)
                        {
                            var glowCol = y <= board.MiddleLine
                                ? new Color(0.35f, 0.65f, 1f, 1f)
                                : new Color(1f, 0.62f, 0.25f, 1f);
                            Rect2 cellRect = new Rect2(_boardOffsetX + x * _cellSize, _boardOffsetY + y * _cellSize, _cellSize, _cellSize);
                            DrawRect(cellRect, new Color(glowCol.R, glowCol.G, glowCol.B, intensity * 0.3f), false, 1f);
                        }
                    }
                }
            }
        }

        // Ambient proximity field behind sparse halfboards
        if (Settings.Instance?.EffectsEnabled ?? true)
        {
            // Marks grid corners, not cells. The array is one larger than the cell grid in each
            // direction because a cell at (x,y) marks its four corners up to (x+1,y+1).
            bool[,] ambientGlow = new bool[35, 14];

            for (int y = 0; y < GameBoard.BOARD_HEIGHT; y++)
            {
                for (int x = 0; x < GameBoard.BOARD_WIDTH; x++)
                {
                    if (board.GetCellValue(x, y) == 0)
                    {
                        continue;
                    }

                    // The edge tests come first, so by short-circuit the neighbor reads only run
                    // for cells away from columns 0 and 12 and rows 0 and 33. A filled cell counts
                    // as sparse when it is on that edge or touches an empty neighbor.
                    bool isSparse = x == 0 || x == 12 || y == 0 || y == 33 ||
                        board.GetCellValue(x - 1, y) == 0 ||
                        board.GetCellValue(x + 1, y) == 0 ||
                        board.GetCellValue(x, y - 1) == 0 ||
                        board.GetCellValue(x, y + 1) == 0;

                    if (!isSparse)
                    {
                        continue;
                    }

                    // Marking the shared corners means adjacent sparse cells light the same corner
                    // once rather than twice.
                    ambientGlow[y, x] = true;
                    ambientGlow[y, x + 1] = true;
                    ambientGlow[y + 1, x] = true;
                    ambientGlow[y + 1, x + 1] = true;
                }
            }

            // The dot size scales with the cell but never drops below 2 px. For example, a 30 px
            // cell gives 3.6 px, and a 10 px cell gives 2 px.
            float glowSize = Mathf.Max(2f, _cellSize * 0.12f);

            for (int y = 0; y <= GameBoard.BOARD_HEIGHT; y++)
            {
                for (int x = 0; x <= GameBoard.BOARD_WIDTH; x++)
                {
                    if (!ambientGlow[y, x])
                    {
                        continue;
                    }

                    var glowColor = y <= board.MiddleLine
                        ? new Color(0.5f, 0.75f, 1f, 1f)
                        : new Color(1f, 0.7f, 0.35f, 1f);
                    float cx = _boardOffsetX + x * _cellSize;
                    float cy = _boardOffsetY + y * _cellSize;

                    // Each marked corner gets a faint square 3.6 times the dot size, then a
                    // brighter dot of the dot size centered on the same corner.
                    DrawRect(new Rect2(cx - (glowSize * 1.8f), cy - (glowSize * 1.8f), glowSize * 3.6f, glowSize * 3.6f), new Color(glowColor.R, glowColor.G, glowColor.B, 0.1f));
                    DrawRect(new Rect2(cx - (glowSize / 2f), cy - (glowSize / 2f), glowSize, glowSize), new Color(glowColor.R, glowColor.G, glowColor.B, 0.45f));
                }
            }
        }

        // Blocks
        for (int y = 0; y < GameBoard.BOARD_HEIGHT; y++)
        {
            for (int x = 0; x < GameBoard.BOARD_WIDTH; x++)
            {
                Rect2 cellRect = new Rect2(_boardOffsetX + x * _cellSize, _boardOffsetY + y * _cellSize, _cellSize, _cellSize);

                if (board.GetCellValue(x, y) != 0)
                {
                    TetrominoType? cellType = board.GetCellType(x, y);
                    bool special = board.IsCellSpecial(x, y);
                    // The color is built in a fixed order: the type color, or gray when the cell
                    // has no type; the row-based block style; a halfway blend to gold for special
                    // cells; and the aging effect last, so aging modifies the already tinted
                    // color.
                    Color cellColor = cellType.HasValue ? _tetrominoColors[cellType.Value] : new Color(0.52f, 0.55f, 0.61f);
                    cellColor = ApplyBlockStyle(cellColor, y);
                    if (special)
                    {
                        cellColor = cellColor.Lerp(Colors.Gold, 0.5f);
                    }
                    cellColor = ApplyAgingColorEffect(cellColor, x, y);

                    DrawStyledCell(cellRect, cellColor, false);

                    // The keystone fill and its 3 px gold border are drawn after the cell so they
                    // sit on top of it. The aging indicator and fusion highlight then go above
                    // both.
                    if (board.IsCellKeystone(x, y))
                    {
                        DrawRect(cellRect, new Color(1f, 0.85f, 0.2f, 0.35f));
                        DrawRect(cellRect, new Color(1f, 0.85f, 0.2f, 1f), false, 3f);
                    }

                    DrawAgingIndicator(cellRect, x, y);
                    DrawFusionBlockHighlight(cellRect, x, y);
                }
            }
        }

        // Halfboard knitting bond
        float bondInset = _cellSize * 0.15f;
        // The band starts at the vertical middle of row MiddleLine and is one cell tall minus 3
        // px, inset by 15% of a cell on each side.
        Rect2 bondRect = new Rect2(_boardOffsetX + bondInset, _boardOffsetY + (board.MiddleLine + 0.5f) * _cellSize, boardWidthLocalToControl - 2f * bondInset, _cellSize - 3f);
        DrawRect(bondRect, new Color(0.024f, 0.03f, 0.065f, 0.64f));
        DrawRect(bondRect, new Color(0.35f, 0.76f, 1f, 0.34f), false, 1f);
        // Both outlines share the same rectangle, so the orange one, drawn second, sits over the
        // blue one.
        DrawRect(bondRect, new Color(1f, 0.62f, 0.28f, 0.34f), false, 1f);

        // Danger seam aura
        {
            float dzX = _boardOffsetX - 3f;
            float dzY = _boardOffsetY - 3f;
            float dzW = boardWidthLocalToControl + 6f;
            float dzH = boardHeightLocalToControl + 6f;
            // dzMl is the frame's split point at the top of row MiddleLine+1. It is clamped so the
            // side segments stay within the frame even if MiddleLine is out of range.
            float dzMl = Mathf.Clamp(_boardOffsetY + (board.MiddleLine + 1) * _cellSize, dzY, dzY + dzH);

            var dzColBlue = new Color(0.35f, 0.75f, 1f, 0.38f);
            var dzColOrange = new Color(1f, 0.62f, 0.2f, 0.38f);
            var dzColBlueOuter = new Color(dzColBlue.R, dzColBlue.G, dzColBlue.B, 0.1f);
            var dzColOrangeOuter = new Color(dzColOrange.R, dzColOrange.G, dzColOrange.B, 0.1f);

            // Each edge is stroked twice: first a faint 5 px pass, then a 2 px brighter pass on
            // top, which gives a soft halo around a crisp line. The top edge and the upper side
            // segments are blue; the bottom edge and the lower side segments are orange.
            DrawLine(new Vector2(dzX, dzY), new Vector2(dzX + dzW, dzY), dzColBlueOuter, 5f);
            DrawLine(new Vector2(dzX, dzY), new Vector2(dzX, dzMl), dzColBlueOuter, 5f);
            DrawLine(new Vector2(dzX + dzW, dzY), new Vector2(dzX + dzW, dzMl), dzColBlueOuter, 5f);
            DrawLine(new Vector2(dzX, dzY + dzH), new Vector2(dzX + dzW, dzY + dzH), dzColOrangeOuter, 5f);
            DrawLine(new Vector2(dzX, dzMl), new Vector2(dzX, dzY + dzH), dzColOrangeOuter, 5f);
            DrawLine(new Vector2(dzX + dzW, dzMl), new Vector2(dzX + dzW, dzY + dzH), dzColOrangeOuter, 5f);

            DrawLine(new Vector2(dzX, dzY), new Vector2(dzX + dzW, dzY), dzColBlue, 2f);
            DrawLine(new Vector2(dzX, dzY), new Vector2(dzX, dzMl), dzColBlue, 2f);
            DrawLine(new Vector2(dzX + dzW, dzY), new Vector2(dzX + dzW, dzMl), dzColBlue, 2f);
            DrawLine(new Vector2(dzX, dzY + dzH), new Vector2(dzX + dzW, dzY + dzH), dzColOrange, 2f);
            DrawLine(new Vector2(dzX, dzMl), new Vector2(dzX, dzY + dzH), dzColOrange, 2f);
            DrawLine(new Vector2(dzX + dzW, dzMl), new Vector2(dzX + dzW, dzY + dzH), dzColOrange, 2f);


            // Pillars (outer counter frames with doric flutes)
            const float pillarW = 12f;
            const float pillarCap = 7f;

            // _pillarTexChecked makes the resource lookup happen at most once, so a missing image
            // does not trigger an existence check on every frame.
            if (_pillarTex == null && !_pillarTexChecked)
            {
                _pillarTexChecked = true;
                if (ResourceLoader.Exists("res://assets/backgrounds/pillar_art.png"))
                {
                    _pillarTex = GD.Load<Texture2D>("res://assets/backgrounds/pillar_art.png");
                }
            }

            if (_pillarTex != null)
            {
                // pw comes from PillarImageWidth. pillarW and pillarCap are used only by the drawn
                // fallback below.
                float pw = PillarImageWidth;
                float pillarGap = 3f;
                // The tint alpha oscillates between 0.03 and 0.11, with a period of about 5.65 s
                // (2π times 900 ms).
                float topGlow = 0.07f + 0.04f * Mathf.Sin(Time.GetTicksMsec() / 900f);
                // Left pillar
                DrawTextureRect(_pillarTex,
                    new Rect2(dzX - pillarGap - pw, dzY - 12f, pw, dzH + 24f),
                    false);
                // Right pillar
                DrawTextureRect(_pillarTex,
                    new Rect2(dzX + dzW + pillarGap, dzY - 12f, pw, dzH + 24f),
                    false);
                // Top glow accent
                DrawRect(new Rect2(dzX - pillarGap - pw, dzY - 12f, pw, dzH + 24f), new Color(0.95f, 0.78f, 0.35f, topGlow));
                DrawRect(new Rect2(dzX + dzW + pillarGap, dzY - 12f, pw, dzH + 24f), new Color(0.95f, 0.78f, 0.35f, topGlow));

                // Pillar column glow
                if (Settings.Instance?.EffectsEnabled ?? true)
                {
                    for (int py = 0; py < GameBoard.BOARD_HEIGHT; py++)
                    {
                        int rowCount = 0;
                        for (int px = 0; px < GameBoard.BOARD_WIDTH; px++)
                        {
                            if (board.GetCellValue(px, py) != 0)
                                rowCount++;
                        }
                        if (rowCount == 0) continue;
                        // Each row's pillar strip brightens with the number of filled cells in
                        // that row. One cell gives about 0.048, and 13 cells give 0.14. Empty rows
                        // are skipped entirely.
                        float glowAlpha = 0.04f + (rowCount / 13f) * 0.1f;
                        Color glowColor = py <= board.MiddleLine
                            ? new Color(0.4f, 0.68f, 1f, glowAlpha)
                            : new Color(1f, 0.62f, 0.28f, glowAlpha);
                        float glowY = _boardOffsetY + py * _cellSize;
                        DrawRect(new Rect2(dzX - pillarGap - pw, glowY, pw, _cellSize), glowColor);
                        DrawRect(new Rect2(dzX + dzW + pillarGap, glowY, pw, _cellSize), glowColor);
                    }
                }
            }
        else
            {
                Color pillarBaseCol = new Color(0.04f, 0.05f, 0.09f, 0.88f);
                // Without the texture, each pillar is a dark strip 6 px outside the frame. It has
                // two gold edge lines, a fainter center line, and a cap block above and below.
                foreach (float pX in new float[] { dzX - 6f - pillarW, dzX + dzW + 6f })
                {
                    DrawRect(new Rect2(pX, dzY - 10f, pillarW, dzH + 20f), pillarBaseCol);
                    DrawLine(new Vector2(pX + 1.5f, dzY - 10f), new Vector2(pX + 1.5f, dzY + dzH + 10f), new Color(0.95f, 0.78f, 0.35f, 0.5f), 1.4f);
                    DrawLine(new Vector2(pX + pillarW - 1.5f, dzY - 10f), new Vector2(pX + pillarW - 1.5f, dzY + dzH + 10f), new Color(0.95f, 0.78f, 0.35f, 0.5f), 1.4f);
                    DrawLine(new Vector2(pX + pillarW * 0.5f, dzY - 10f), new Vector2(pX + pillarW * 0.5f, dzY + dzH + 10f), new Color(0.95f, 0.78f, 0.35f, 0.18f), 1f);
                    DrawRect(new Rect2(pX - 1.5f, dzY - 14f, pillarW + 3f, pillarCap), new Color(0.95f, 0.78f, 0.35f, 0.5f));
                    DrawRect(new Rect2(pX - 1.5f, dzY + dzH + 10f, pillarW + 3f, pillarCap), new Color(0.95f, 0.78f, 0.35f, 0.5f));

                }
            }

            // Halfboard bonus frame
            int bonusSide = board.HarmonieBonusSide;
            if (bonusSide != 0)
            {
                // A side of 1 frames rows 0..MiddleLine. Any other nonzero value frames rows
                // MiddleLine+1..33. Zero draws no frame.
                int regionStart = bonusSide == 1 ? 0 : board.MiddleLine + 1;
                int regionEnd = bonusSide == 1 ? board.MiddleLine : 33;
                Rect2 regionRect = new Rect2(_boardOffsetX, _boardOffsetY + regionStart * _cellSize, GameBoard.BOARD_WIDTH * _cellSize, (regionEnd - regionStart + 1) * _cellSize);
                // The 3 px outline's alpha pulses between 0.1 and 0.6, with a period of about 1.9
                // s.
                float bonusPulse = 0.35f + 0.25f * Mathf.Sin(Time.GetTicksMsec() / 300f);
                DrawRect(regionRect, new Color(0.5f, 0.85f, 1f, bonusPulse), false, 3f);
            }
        }

        // Die ice knitting web
        if (Settings.Instance?.EffectsEnabled ?? true)
        {
            Vector2 bondCenter = new Vector2(_boardOffsetX + boardWidthLocalToControl * 0.5f, _boardOffsetY + (board.MiddleLine + 0.5f) * _cellSize);
            // A faint line along the middle of the bond band, with short diagonal ticks at each
            // end: up-right from the left end and down-right from the right end.
            DrawLine(new Vector2(_boardOffsetX + 18f, bondCenter.Y), new Vector2(_boardOffsetX + boardWidthLocalToControl - 18f, bondCenter.Y), new Color(0.72f, 0.96f, 1f, 0.18f), 2f);
            DrawLine(new Vector2(_boardOffsetX + 18f, bondCenter.Y), new Vector2(_boardOffsetX + 26f, bondCenter.Y - 6f), new Color(0.55f, 0.9f, 1f, 0.18f), 1f);
            DrawLine(new Vector2(_boardOffsetX + boardWidthLocalToControl - 18f, bondCenter.Y), new Vector2(_boardOffsetX + boardWidthLocalToControl - 10f, bondCenter.Y + 6f), new Color(0.55f, 0.9f, 1f, 0.18f), 1f);
            // This walks corners 0..13 by 0..34 and reads only the cells inside the board that meet at each corner.
            for (int y = 0; y <= GameBoard.BOARD_HEIGHT; y++)
            {
                for (int x = 0; x <= GameBoard.BOARD_WIDTH; x++)
                {
                    var c1 = x > 0 && y > 0 && board.GetCellValue(x - 1, y - 1) != 0;
                    var c2 = x < GameBoard.BOARD_WIDTH && y > 0 && board.GetCellValue(x, y - 1) != 0;
                    var c3 = x > 0 && y < GameBoard.BOARD_HEIGHT && board.GetCellValue(x - 1, y) != 0;
                    var c4 = x < GameBoard.BOARD_WIDTH && y < GameBoard.BOARD_HEIGHT && board.GetCellValue(x, y) != 0;
                    int count = (c1 ? 1 : 0) + (c2 ? 1 : 0) + (c3 ? 1 : 0) + (c4 ? 1 : 0);
                    // A corner touched by exactly one filled cell is an outer corner of a filled
                    // shape, and one touched by three is an inner corner. Counts of 0, 2 or 4
                    // (empty space, straight edge or diagonal pair, interior) get no tick.
                    if (count != 1 && count != 3)
                        continue;

                    float cx = _boardOffsetX + x * _cellSize;
                    float cy = _boardOffsetY + y * _cellSize;
                    // The tick is a small plus sign, 3 px in each direction, centered on the
                    // corner.
                    float tick = 3f;
                    DrawLine(new Vector2(cx - tick, cy), new Vector2(cx + tick, cy), new Color(0.84f, 0.97f, 1f, 0.14f), 1f);
                    DrawLine(new Vector2(cx, cy - tick), new Vector2(cx, cy + tick), new Color(0.84f, 0.97f, 1f, 0.14f), 1f);
                }
            }
        }

        // Breathing frost halo
        if (Settings.Instance?.EffectsEnabled ?? true)
        {
            for (int y = 0; y < GameBoard.BOARD_HEIGHT; y++)
            {
                for (int x = 0; x < GameBoard.BOARD_WIDTH; x++)
                {
                    if (board.GetCellValue(x, y) == 0)
                        continue;

                    var tone = y <= board.MiddleLine ? new Color(0.38f, 0.76f, 1f, 0.2f) : new Color(1f, 0.62f, 0.28f, 0.2f);
                    var cx = _boardOffsetX + x * _cellSize;
                    var cy = _boardOffsetY + y * _cellSize;
                    // Drawn after the blocks, this square extends 1.5 px past each filled cell and
                    // lays a 0.2-alpha tint over it, following the same top/bottom split.
                    DrawRect(new Rect2(cx - 1.5f, cy - 1.5f, _cellSize + 3f, _cellSize + 3f), tone);
                }
            }
        }
    }

    /// <summary>
    /// Ghosts are drawn before the live pieces so that, where they overlap, the live piece covers
    /// its ghost. Cyan and orange are only fallbacks for types missing from _tetrominoColors.
    /// </summary>
    private void DrawCurrentTetromino()
    {
        bool showGhost = Settings.Instance?.ShowGhost ?? true;

        if (showGhost && _gameManager.TopTetromino != null)
        {
            DrawGhostPiece(_gameManager.TopTetromino, true);
        }
        
        if (showGhost && _gameManager.BottomTetromino != null)
        {
            DrawGhostPiece(_gameManager.BottomTetromino, false);
        }
        
        if (_gameManager.TopTetromino != null)
        {
            DrawTetromino(_gameManager.TopTetromino, Colors.Cyan);
        }
        
        if (_gameManager.BottomTetromino != null)
        {
            DrawTetromino(_gameManager.BottomTetromino, Colors.Orange);
        }
    }

    private void DrawTetromino(Tetromino tetromino, Color baseColor)
    {
        Vector2I[] cells = tetromino.GetOccupiedCells();
        // The whole piece uses one style, chosen from the row of its first cell.
        Color color = _tetrominoColors.ContainsKey(tetromino.Type) ? _tetrominoColors[tetromino.Type] : baseColor;
        if (cells.Length > 0)
        {
            color = ApplyBlockStyle(color, cells[0].Y);
        }

        // Aura of energy around active pieces
        if ((Settings.Instance?.EffectsEnabled ?? true) && cells.Length > 0)
        {
            Vector2 centroid = Vector2.Zero;
            int validCount = 0;
            foreach (Vector2I cell in cells)
            {
                if (cell.Y >= 0 && cell.Y < 34)
                {
                    // Unlike the board's glow centroid, this one is computed in pixels, because it
                    // positions the circles directly.
                    centroid += new Vector2(_boardOffsetX + (cell.X + 0.5f) * _cellSize, _boardOffsetY + (cell.Y + 0.5f) * _cellSize);
                    validCount++;
                }
            }
            if (validCount > 0)
            {
                Vector2 pos = centroid / validCount;
                // The scale swings between 0.8 and 1.0, with a period of about 3.9 s.
                float pulseScale = 0.9f + 0.1f * Mathf.Sin((float)Time.GetTicksMsec() / 1000f * 1.6f);
                float maxRadius = _cellSize * 3.6f * pulseScale;
                const int AuraSteps = 9;
                for (int i = 0; i < AuraSteps; i++)
                {
                    // Nine circles are drawn, largest first. The radius shrinks by 0.82 per step,
                    // to about 0.2 of the maximum at the last step, while alpha rises from 0.022
                    // to 0.137. The smaller, brighter circles stack on top and brighten the
                    // center.
                    float t = i / (float)(AuraSteps - 1);
                    float radius = maxRadius * Mathf.Pow(0.82f, i);
                    float alpha = 0.022f + (0.115f * t * t);
                    DrawCircle(pos, radius, new Color(color.R, color.G, color.B, alpha));
                }
            }
        }

        // The gold blend is applied after the aura, so the aura keeps the plain styled color while
        // the cells turn gold.
        if (tetromino.IsSpecial)
        {
            color = color.Lerp(Colors.Gold, 0.5f);
        }
        
        foreach (Vector2I cell in cells)
        {
            // Cells outside columns 0..12 or rows 0..33, for example while a piece is entering,
            // are skipped rather than drawn off the board.
            if (cell.X >= 0 && cell.X < 13 && cell.Y >= 0 && cell.Y < 34)
            {
                Rect2 cellRect = new Rect2(_boardOffsetX + cell.X * _cellSize, _boardOffsetY + cell.Y * _cellSize, _cellSize, _cellSize);
                DrawStyledCell(cellRect, color, true);
            }
        }
    }
    
    private void DrawGhostPiece(Tetromino tetromino, bool isTopArea)
    {
        // The clone is moved freely during the search, so the live piece's position is never
        // changed.
        Tetromino ghostPiece = tetromino.Clone();
        ghostPiece.Rotation = tetromino.Rotation;
        ghostPiece.UpdateShape();
        
        Vector2I ghostPosition = ghostPiece.Position;
        if (isTopArea)
        {
            // The top piece's ghost steps down one row at a time. It stops before any cell would
            // leave columns 0..12, pass below MiddleLine, or land on a filled cell. The
            // middle-line test guarantees the loop ends.
            while (true)
            {
                Vector2I testPos = ghostPosition + Vector2I.Down;
                ghostPiece.Position = testPos;
                
                Vector2I[] cells = ghostPiece.GetOccupiedCells();
                bool canMove = true;
                
                foreach (Vector2I cell in cells)
                {
                    if (cell.X < 0 || cell.X >= 13) { canMove = false; break; }
                    if (cell.Y > _gameManager.Board.MiddleLine) { canMove = false; break; }

                    // Rows outside 0..33 skip the board lookup but are still checked against the
                    // middle line.
                    if (cell.Y >= 0 && cell.Y < 34)
                    {
                        if (_gameManager.Board.GetCellValue(cell.X, cell.Y) != 0)
                        {
                            canMove = false;
                            break;
                        }
                    }
                }
                
                if (!canMove) break;
                ghostPosition = testPos;
            }
            // The clone is left at the last failed test position, so it is reset to the last
            // position that fit.
            ghostPiece.Position = ghostPosition;
        }
        else
        {
            // This is the mirror case: the bottom piece's ghost steps up and stops before any cell
            // would reach row MiddleLine or above, or hit a filled cell.
            while (true)
            {
                Vector2I testPos = ghostPosition + Vector2I.Up;
                ghostPiece.Position = testPos;
                
                Vector2I[] cells = ghostPiece.GetOccupiedCells();
                bool canMove = true;
                
                foreach (Vector2I cell in cells)
                {
                    if (cell.X < 0 || cell.X >= 13) { canMove = false; break; }
                    if (cell.Y <= _gameManager.Board.MiddleLine) { canMove = false; break; }

                    if (cell.Y >= 0 && cell.Y < 34)
                    {
                        if (_gameManager.Board.GetCellValue(cell.X, cell.Y) != 0)
                        {
                            canMove = false;
                            break;
                        }
                    }
                }
                
                if (!canMove) break;
                ghostPosition = testPos;
            }
            ghostPiece.Position = ghostPosition;
        }
        
        // When the piece already rests where it would land, no ghost is drawn, so it does not
        // overlap the piece.
        if (ghostPiece.Position == tetromino.Position) return;
        
        Vector2I[] ghostCells = ghostPiece.GetOccupiedCells();
        Color ghostColor = _tetrominoColors[tetromino.Type];
        if (ghostCells.Length > 0)
        {
            ghostColor = ApplyBlockStyle(ghostColor, ghostCells[0].Y);
        }
        // Alpha is set after styling so the fill and the 1 px outline are both drawn at 0.3,
        // whatever alpha the style produced.
        ghostColor.A = 0.3f;
        
        foreach (Vector2I cell in ghostCells)
        {
            if (cell.X >= 0 && cell.X < 13 && cell.Y >= 0 && cell.Y < 34)
            {
                Rect2 cellRect = new Rect2(_boardOffsetX + cell.X * _cellSize, _boardOffsetY + cell.Y * _cellSize, _cellSize, _cellSize);
                DrawRect(cellRect, ghostColor);
                DrawRect(cellRect, ghostColor, false, 1f);
            }
        }
    }

    private void DrawBankBlockOverlays()
    {
        if (_bankBlockVisualizer != null)
        {
            // Hands the current layout values to the visualizer, which draws onto this control.
            // Nothing is drawn while no visualizer is set.
            _bankBlockVisualizer.DrawBankBlockVisualization(this, _cellSize, _boardOffsetX, _boardOffsetY);
        }
    }
    private void DrawFusionBlockOverlays()
    {
        if (_gameManager?.EnhancementManager == null)
            return;

        // Both the enhancement manager and the fusion system must exist; if either is missing,
        // nothing is drawn.
        FusionBlockSystem fusionSystem = GetFusionBlockSystem();
        if (fusionSystem == null)
            return;

        var fusionBlocks = fusionSystem.GetFusionBlocks();
        foreach (var fusionBlock in fusionBlocks)
        {
            // The collection yields key/value pairs, and only the block values are used.
            DrawFusionBlockOverlay(fusionBlock.Value);
        }
    }

    private void DrawFusionBlockOverlay(FusionBlockSystem.FusionBlock fusionBlock)
    {
        // Each fusion block covers a 2x2 cell square anchored at its TopLeft cell.
        var rect = new Rect2(
            _boardOffsetX + fusionBlock.TopLeft.X * _cellSize,
            _boardOffsetY + fusionBlock.TopLeft.Y * _cellSize,
            2 * _cellSize,
            2 * _cellSize
        );

        Color glowColor = fusionBlock.Type switch
        {
            FusionBlockSystem.FusionType.Crystal => new Color(1f, 0.3f, 1f, 0.3f),
            FusionBlockSystem.FusionType.Alloy => new Color(0.3f, 1f, 1f, 0.3f),
            FusionBlockSystem.FusionType.Compound => new Color(1f, 1f, 0.3f, 0.3f),
            _ => new Color(1f, 1f, 1f, 0.2f)
        };

        float time = (float)Time.GetTicksMsec() / 1000f;
        // The fill alpha is scaled by a pulse running from 0 to 1, with a period of about 2.1 s.
        // The unlisted type starts from 0.2 instead of 0.3.
        float pulse = 0.5f + 0.5f * Mathf.Sin(time * 3f);
        glowColor.A *= pulse;

        DrawRect(rect, glowColor);

        Color borderColor = fusionBlock.Type switch
        {
            FusionBlockSystem.FusionType.Crystal => new Color(1f, 0f, 1f, 1f),
            FusionBlockSystem.FusionType.Alloy => new Color(0f, 1f, 1f, 1f),
            FusionBlockSystem.FusionType.Compound => new Color(1f, 1f, 0f, 1f),
            _ => new Color(1f, 1f, 1f, 1f)
        };
        // The 4 px border uses the full-strength version of the fill color and does not pulse.
        DrawRect(rect, borderColor, false, 4f);

        string fusionText = fusionBlock.Type switch
        {
            FusionBlockSystem.FusionType.Crystal => "CRYS",
            FusionBlockSystem.FusionType.Alloy => "ALLOY",
            FusionBlockSystem.FusionType.Compound => "COMP",
            _ => "FUSION"
        };

        var textPosition = new Vector2(
            rect.Position.X + rect.Size.X / 2,
            rect.Position.Y + rect.Size.Y / 2 - 8
        );
        // A black copy offset by one pixel is drawn first, as a drop shadow under the white label.
        // The label starts at the square's horizontal center, 8 px above its vertical center.
        DrawString(GetThemeDefaultFont(), textPosition + Vector2.One, fusionText,
                  HorizontalAlignment.Left, -1f, 12, Colors.Black);
        DrawString(GetThemeDefaultFont(), textPosition, fusionText,
                  HorizontalAlignment.Left, -1f, 12, Colors.White);

        // The power value is shown 8 px below the center at size 10, with the same shadow and
        // drawn in the border color.
        string powerText = $"{fusionBlock.FusionPower}";
        var powerPosition = new Vector2(
            rect.Position.X + rect.Size.X / 2,
            rect.Position.Y + rect.Size.Y / 2 + 8
        );
        DrawString(GetThemeDefaultFont(), powerPosition + Vector2.One, powerText,
                  HorizontalAlignment.Left, -1f, 10, Colors.Black);
        DrawString(GetThemeDefaultFont(), powerPosition, powerText,
                  HorizontalAlignment.Left, -1f, 10, borderColor);
    }
}
