using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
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
        // DiscoveryManager keeps what it loaded from user://; Settings keeps its first node as the instance.
        typeof(DiscoveryManager).GetField("_cfg", BindingFlags.NonPublic | BindingFlags.Static)?.SetValue(null, null);
        typeof(DiscoveryManager).GetField("_cardOpen", BindingFlags.NonPublic | BindingFlags.Static)?.SetValue(null, false);
        typeof(Settings).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static)?.SetValue(null, null);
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
        try { Directory.Delete(StandIn.UserDir, true); } catch (IOException) { }
    }
}

/// <summary>The server stand-in (stubs/Server) on a free loopback port, for the online tests.</summary>
public sealed class ServerFixture : IDisposable
{
    public readonly string Url;
    private readonly Process _process;

    public ServerFixture()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string dll = Path.Combine(AppContext.BaseDirectory, "server", "Server.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {port}") { RedirectStandardOutput = true, UseShellExecute = false });
        while (_process.StandardOutput.ReadLine() is string line && !line.StartsWith("listening")) { }
        Url = $"http://127.0.0.1:{port}";
    }

    public void Dispose()
    {
        try { _process.Kill(true); } catch (InvalidOperationException) { }
    }
}
