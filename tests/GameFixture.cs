using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Godot;

/// <summary>
/// Starts the game as the host does: a fresh user:// folder, the scene tree and Main under /root,
/// then one frame so that the deferred setup runs. Tests begin behind the alpha-expiry dialog by
/// calling the game's own methods and signals directly.
/// </summary>
public sealed class GameFixture : IDisposable
{
    public readonly SceneTree Tree;
    public readonly Main Main;

    public GameFixture(string httpHost = null, params string[] args)
    {
        StandIn.Reset();
        // Each fixture is a new start of the game: what the game keeps for the whole process goes.
        GameStatics.Restore();
        StandIn.UserDir = Path.Combine(Path.GetTempPath(), "duo-tests-" + Guid.NewGuid().ToString("N"));
        StandIn.HttpHost = httpHost;
        StandIn.CmdlineArgs = args;
        Tree = new SceneTree();
        Main = new Main { Name = "Main" };
        Tree.Root.AddChild(Main);
        Tree.Step();
    }

    public T Get<T>(string name) where T : Node => Main.GetNode<T>(name);

    public void Dispose()
    {
        Tree.Finish();
        GameStatics.Restore();
        try { Directory.Delete(StandIn.UserDir, true); } catch (IOException) { }
    }
}

/// <summary>The server stand-in (stubs/Server) on a free loopback port, for the online tests; with the
/// data folder given, or else the one beside it.</summary>
public sealed class ServerFixture : IDisposable
{
    public readonly string Url;
    private readonly Process _process;

    public ServerFixture(string dataDir = null)
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string dll = Path.Combine(AppContext.BaseDirectory, "server", "Server.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {port}" + (dataDir == null ? "" : $" \"{dataDir}\"")) { RedirectStandardOutput = true, UseShellExecute = false });
        while (_process.StandardOutput.ReadLine() is string line && !line.StartsWith("listening")) { }
        Url = $"http://127.0.0.1:{port}";
    }

    public void Dispose()
    {
        try { _process.Kill(true); } catch (InvalidOperationException) { }
    }
}

/// <summary>
/// The game's static fields as they are when the test assembly loads (a fresh process), put back
/// before each start: a setting, an instance or a run code that one test leaves must not reach the next.
/// </summary>
static class GameStatics
{
    private static readonly List<(FieldInfo field, object value)> Initial = new();

    [ModuleInitializer]
    internal static void Capture()
    {
        foreach (var type in typeof(Main).Assembly.GetTypes())
        {
            if (type.ContainsGenericParameters) continue;
            foreach (var field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!field.IsLiteral && !field.IsInitOnly)
                    Initial.Add((field, field.GetValue(null)));
        }
    }

    public static void Restore()
    {
        foreach (var (field, value) in Initial) field.SetValue(null, value);
    }
}
