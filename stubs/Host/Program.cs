// The host: runs the game on the engine stand-in (stubs/Godot) with a text screen on stdin/stdout.
public static class HostProgram
{
    public static int Main(string[] args) => 0;
}
