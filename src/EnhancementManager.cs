/*
 * Keeps an ordered list of enhancement systems and passes game events on to the enabled ones.
 * Systems are registered first and then switched on or off by type. Tetromino placements,
 * per-frame updates and line-score changes reach only enabled systems, in registration order,
 * while Reset reaches every registered system.
 */
using Godot;
using System.Collections.Generic;

public partial class EnhancementManager : RefCounted
{
    /// <summary>
    /// Registration order sets the order in which systems receive events and apply their score
    /// changes.
    /// </summary>
    private readonly List<EnhancementSystem> _systems = new List<EnhancementSystem>();
    
    public void RegisterSystem(EnhancementSystem system)
    {
        // Nothing checks for duplicates, so a system registered twice handles each event twice.
        _systems.Add(system);
        GD.Print("Registered enhancement system: " + system.SystemName);
    }
    
    public void EnableSystem<T>() where T : EnhancementSystem
    {
        GD.Print("🔄 Trying to enable system of type: " + typeof(T).Name);
        bool found = false;
        foreach (var system in _systems)
        {
            // The `is` test also matches subclasses of T, and only the first match is enabled.
            if (system is T)
            {
                system.IsEnabled = true;
                GD.Print("✅ Enabled system: " + system.SystemName);
                found = true;
                break;
            }
        }
        if (!found)
        {
            GD.Print("❌ System of type " + typeof(T).Name + " NOT FOUND in registered systems!");
            // Prints the type names of all registered systems so a missing registration is easy to
            // spot.
            GD.Print("   Available systems: " + string.Join(", ", _systems.ConvertAll(s => s.GetType().Name)));
        }
    }
    
    public void DisableSystem<T>() where T : EnhancementSystem
    {
        foreach (var system in _systems)
        {
            if (system is T)
            {
                system.IsEnabled = false;
                // Disabling also resets the system, which enabling does not do.
                system.Reset();
                GD.Print("Disabled system: " + system.SystemName);
                return;
            }
        }
    }
    
    public void OnTetrominoPlaced(GameBoard board, Tetromino tetromino, Vector2I position, bool isTopArea)
    {
        foreach (var system in _systems)
        {
            if (system.IsEnabled)
            {
                system.OnTetrominoPlaced(board, tetromino, position, isTopArea);
            }
        }
    }
    
    public int ModifyLineScore(GameBoard board, List<int> clearedLines, int baseScore)
    {
        int score = baseScore;
        foreach (var system in _systems)
        {
            if (system.IsEnabled)
            {
                // Each enabled system receives the previous system's result, so order matters:
                // base 100, then a doubling system gives 200, then a +50 system gives 250.
                score = system.ModifyLineScore(board, clearedLines, score);
            }
        }
        return score;
    }
    
    public void Update(double deltaTime)
    {
        foreach (var system in _systems)
        {
            if (system.IsEnabled)
            {
                system.Update(deltaTime);
            }
        }
    }
    
    public void Reset()
    {
        foreach (var system in _systems)
        {
            // Disabled systems are reset too.
            system.Reset();
        }
    }
    
    public T GetSystem<T>() where T : EnhancementSystem
    {
        foreach (var system in _systems)
        {
            if (system is T typedSystem)
            {
                return typedSystem;
            }
        }
        // Returns null when no registered system is a T, so callers must check the result.
        return null;
    }
}
