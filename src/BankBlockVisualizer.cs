using Godot;
using System;
using System.Collections.Generic;
using System.Reflection;

public partial class BankBlockVisualizer : Control
{
    // Referencias a otros sistemas (se asignarán desde Main.cs)
    private GameManager _gameManager;
    private GameBoard _gameBoard;

    // Configuración visual
    private float _cellSize = 20f;
    private float _boardOffsetX = 50f;
    private float _boardOffsetY = 50f;

    // Colores para Bank Blocks
    private readonly Color _bankBlockColor = DuoBlockColors.BankBlock;
    private readonly Color _bankBlockBorder = Colors.Gold;

    // Para animación
    private float _pulseTime = 0f;
    private readonly List<Vector2> _pendingCreationParticles = new List<Vector2>();

    // Método para configurar referencias
    public void SetGameComponents(GameManager gameManager, GameBoard gameBoard)
    {
        _gameManager = gameManager;
        _gameBoard = gameBoard;
    }

    public void SetRenderSettings(float cellSize, float offsetX, float offsetY)
    {
        _cellSize = cellSize;
        _boardOffsetX = offsetX;
        _boardOffsetY = offsetY;
    }

    public override void _Ready()
    {
        // Establecer ZIndex para asegurar que se dibuje por encima de otros elementos
        ZIndex = 10;
    }

    public override void _Process(double delta)
    {
        _pulseTime += (float)delta;
        // The overlay has no change detection, so it is redrawn every frame to keep the pulse
        // moving.
        QueueRedraw(); // Redibujar cada frame para animaciones
    }

    public override void _Draw()
    {
        // Nothing is drawn until SetGameComponents has supplied both references.
        if (_gameBoard == null || _gameManager == null)
            return;

        DrawBankBlockOverlays();
        DrawBankBlockEffects();

        foreach (var particleOrigin in _pendingCreationParticles)
            CreateBankCreationParticles(particleOrigin);
        _pendingCreationParticles.Clear();
    }

    // ========================================
    // MÉTODOS DE DIBUJO ESPECÍFICOS
    // ========================================

    private void DrawBankBlockOverlays()
    {
        // Dibujar overlays sobre las posiciones de bank blocks del tablero
        for (int y = 0; y < GameBoard.BOARD_HEIGHT; y++)
        {
            // The loop bounds assume a board of 13 columns by 34 rows; a board of another size is
            // clipped or queried out of range.
            for (int x = 0; x < GameBoard.BOARD_WIDTH; x++)
            {
                if (!_gameBoard.IsCellBankBlock(x, y))
                    continue;

                DrawBankBlockCell(x, y);
            }
        }
    }

    private void DrawBankBlockCell(int x, int y)
    {
        Vector2 cellPos = new Vector2(
            _boardOffsetX + x * _cellSize,
            _boardOffsetY + y * _cellSize
        );
        Vector2 cellSize = new Vector2(_cellSize, _cellSize);

        // Efecto de pulso más brillante
        float pulse = (float)(Math.Sin(_pulseTime * 3.0) * 0.2 + 0.8);
        var pulseColor = new Color(
            _bankBlockColor.R * pulse,
            _bankBlockColor.G * pulse,
            _bankBlockColor.B * pulse,
            0.6f
        );

        // Fondo del bank block
        DrawRect(new Rect2(cellPos, cellSize), pulseColor);

        // Borde dorado brillante
        DrawRect(new Rect2(cellPos, cellSize), _bankBlockBorder, false, 2);

        // Símbolo de moneda en el centro
        var iconCenter = cellPos + (cellSize * 0.3f);
        var iconSize = cellSize * 0.4f;
        DrawRect(new Rect2(iconCenter, iconSize), Colors.Gold);
       

        // Si es la celda superior izquierda del bank block, mostrar los puntos
        if (IsTopLeftCellOfBankBlock(x, y))
        {
            DrawBankPointsText(cellPos, x, y);
        }
    }

    private bool IsTopLeftCellOfBankBlock(int x, int y)
    {
        // Verificar si es la celda principal de un bloque 3x3
        // Los bank blocks se ubican en posiciones x%4==0,1,2 y y%4==0,1,2
        var modX = x % 4;
        var modY = y % 4;

        // Only the diagonal residues (0,0), (1,1) and (2,2) of a 4-cell period count, so cell
        // (4,8) qualifies while (1,0) does not; the label is drawn only on cells matching this
        // pattern.
        return (modX == 0 && modY == 0) ||
               (modX == 1 && modY == 1) ||
               (modX == 2 && modY == 2);
    }

    private void DrawBankPointsText(Vector2 cellPos, int x, int y)
    {
        // Obtener el sistema de bank block para los puntos actuales
        var bankSystem = _gameManager?.EnhancementManager != null ?
            GetBankBlockSystem() : null;

        if (bankSystem != null)
        {
            var bankBlocks = bankSystem.GetBankBlocks();
            foreach (var kvp in bankBlocks)
            {
                var bankBlock = kvp.Value;
                // The first bank block containing this cell supplies the value, and the break
                // below stops after one label, so overlapping blocks show a single label.
                if (bankBlock.ContainsPosition(new Vector2I(x, y)))
                {
                    var pointsText = $"💰{bankBlock.CurrentValue}";
                    // The label sits 20 pixels above the cell, so on the top row it extends above
                    // the board area.
                    var textPos = cellPos + new Vector2(0, -20);

                    // Fondo del texto
                    var textSize = GetThemeDefaultFont().GetStringSize(
                        pointsText,
                        HorizontalAlignment.Left,
                        -1,
                        14
                    );

                    DrawRect(new Rect2(
                        textPos - new Vector2(2, 2),
                        textSize + new Vector2(4, 4)),
                        new Color(0, 0, 0, 0.7f)
                    );

                    // Texto de puntos
                    DrawString(
                        GetThemeDefaultFont(),
                        textPos,
                        pointsText,
                        HorizontalAlignment.Left,
                        -1,
                        14,
                        Colors.Gold
                    );

                    break;
                }
            }
        }
    }

    private BankBlockSystem GetBankBlockSystem()
    {
        if (_gameManager?.EnhancementManager == null)
            return null;

        var enhancementManager = _gameManager.EnhancementManager;
        // Reads the EnhancementManager's private "_systems" field by reflection, so renaming that
        // field or changing its type to anything other than List<EnhancementSystem> makes this
        // return null and the points labels silently disappear.
        var fieldInfo = enhancementManager.GetType().GetField("_systems",
            BindingFlags.NonPublic | BindingFlags.Instance);
        var systems = fieldInfo?.GetValue(enhancementManager) as List<EnhancementSystem>;

        if (systems != null)
        {
            // Returns the first BankBlockSystem in the list; any later ones are never consulted.
            foreach (var system in systems)
            {
                if (system is BankBlockSystem bankSystem)
                    return bankSystem;
            }
        }

        return null;
    }

    private void DrawBankBlockEffects()
    {
        if (_gameManager.EnhancementManager == null)
            return;

        _ = _gameManager.EnhancementManager;
    }

    // ========================================
    // MÉTODOS PÚBLICOS PARA EFECTOS ESPECIALES
    // ========================================

    public void ShowBankBlockCreationEffect(Vector2I boardPos)
    {
        var worldPos = new Vector2(
            _boardOffsetX + boardPos.X * _cellSize,
            _boardOffsetY + boardPos.Y * _cellSize
        );

        // Efecto de creación de bank block
        _pendingCreationParticles.Add(worldPos);
        QueueRedraw();
    }

    private void CreateBankCreationParticles(Vector2 pos)
    {
        // Crear efecto de partículas doradas que se expanden
        // como si la moneda se estuviera desarrollando ante nuestros ojos

        // Implementación simple con partículas circulares
        for (int i = 0; i < 8; i++)
        {
            // Eight evenly spaced angles, 45 degrees apart, give a ring of radius 30 around the
            // cell's top-left corner.
            float angle = i * Mathf.Pi * 2 / 8;
            var offset = new Vector2(
                Mathf.Cos(angle) * 30,
                Mathf.Sin(angle) * 30
            );
            var particlePos = pos + offset;

            // Dibujar partícula
            DrawCircle(particlePos, 3, Colors.Gold);
        }
    }

    // ========================================
    // MÉTODOS DE INTEGRACIÓN CON EFFECTSMANAGER
    // ========================================

    /// <summary>
    /// Método para integrar con el EffectsManager existente
    /// Esto podría ser llamado desde EffectsManager para feedback visual específico de bank blocks
    /// </summary>
    public void DrawBankBlockVisualization(CanvasItem target,
        float cellSize, float offsetX, float offsetY)
    {
        if (_gameBoard == null)
            return;

        // These overwrite the values from SetRenderSettings, so the node's own _Draw uses them
        // from then on.
        _cellSize = cellSize;
        _boardOffsetX = offsetX;
        _boardOffsetY = offsetY;

        // Este método podría ser invocado por EffectsManager durante DrawActiveEffects
        for (int y = 0; y < GameBoard.BOARD_HEIGHT; y++)
        {
            for (int x = 0; x < GameBoard.BOARD_WIDTH; x++)
            {
                if (!_gameBoard.IsCellBankBlock(x, y))
                    continue;

                Vector2 cellPos = new Vector2(
                    offsetX + x * cellSize,
                    offsetY + y * cellSize
                );
                Vector2 cellSize_v = new Vector2(cellSize, cellSize);

                // Efecto de pulso más brillante
                float pulse = (float)(Math.Sin(_pulseTime * 3.0) * 0.2 + 0.8);
                var pulseColor = new Color(
                    _bankBlockColor.R * pulse,
                    _bankBlockColor.G * pulse,
                    _bankBlockColor.B * pulse,
                    0.5f
                );

                // Fondo del bank block
                target.DrawRect(new Rect2(cellPos, cellSize_v), pulseColor);

                // Borde dorado brillante (más grueso)
                target.DrawRect(new Rect2(cellPos, cellSize_v), Colors.Gold, false, 3);

                // Símbolo de moneda en el centro
                var iconCenter = cellPos + (cellSize_v * 0.25f);
                var iconSize = cellSize_v * 0.5f;
                target.DrawRect(new Rect2(iconCenter, iconSize), Colors.Gold);
            }
        }
    }
}
