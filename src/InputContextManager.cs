/*
 * Tracks the current input context and answers whether game or menu input applies. Instance is set
 * in _Ready, so it is null until a node is ready, and a later instance replaces it.
 */
using Godot;

public partial class InputContextManager : Node
{
    private static InputContextManager _instance;
    private InputContext _currentContext;
    
    public static InputContextManager Instance => _instance;
    
    public override void _Ready()
    {
        _instance = this;
        AddToGroup("input_managers");
    }
    
    public void SetContext(InputContext context)
    {
        if (_currentContext != context)
        {
            GD.Print($"InputContext changed: {_currentContext} -> {context}");
            _currentContext = context;
            
            // Broadcasts the new context as an int to each node in the "input_managers" group.
            // Setting the context it already holds sends nothing.
            GetTree().CallGroup("input_managers", "OnContextChanged", (int)context);
        }
    }
    
    public InputContext GetCurrentContext()
    {
        return _currentContext;
    }
    
    public bool ShouldProcessGameInput()
    {
        return _currentContext == InputContext.InGame;
    }
    
    public bool ShouldProcessMenuInput()
    {
        return _currentContext == InputContext.MainMenu || 
               _currentContext == InputContext.ProfileMenu || 
               _currentContext == InputContext.SettingsMenu;
    }
}
