// A stand-in for Kiln and its game, not the real one.
using System.Reflection;

namespace Kiln;

public interface INetMessage<T> where T : INetMessage<T>
{
    void Encode(NetWriter w);
    static abstract T Decode(ref NetReader r);
}

public sealed class NetWriter(BinaryWriter w)
{
    public NetWriter Int64(long v) { w.Write(v); return this; }
    public NetWriter UInt64(ulong v) { w.Write(v); return this; }
    public NetWriter String(string v) { w.Write(v); return this; }
}

public struct NetReader(BinaryReader r)
{
    public long Int64() => r.ReadInt64();
    public ulong UInt64() => r.ReadUInt64();
    public string String(int cap) => r.ReadString() is var s && s.Length > cap ? throw new InvalidDataException("text over " + cap) : s;
}

public enum NetDirection { ClientToServer, ServerToClient }
public enum ToastKind { Info, Success, Warning }
public readonly record struct TickInfo(ulong Step);
public delegate void TickHandler(in TickInfo t);
public sealed class Tick { ulong _step; public event TickHandler? Pre; internal void Fire() => Pre?.Invoke(new TickInfo(++_step)); }
public sealed class SubscribeAttribute : Attribute;
public sealed record NetPeerReadyEvent(Game Peer);

public abstract class Mod
{
    public abstract void OnLoad();
    protected static Game Network => Game.Current;
    protected static Game Context => Game.Current;
}

public static class Log
{
    public static void Info(string text) => Game.Current.Print("info", text);
    public static void Warn(string text) => Game.Current.Print("warn", text);
}
public static class Hud { public static void Toast(string text, ToastKind kind = ToastKind.Info) => Game.Current.Print("toast " + kind, text); }
public static class Ui { public static bool Available => Game.Current.HasUi; }
public static class KeyBindings { public static void Register(string id, string key, Action run, string help) => Game.Current.Keys[key] = run; }

public sealed record NetContext(Game Sender, NetChannel Channel) { public void Reply<T>(T m) where T : INetMessage<T> => Channel.Send(Sender, m); }

public sealed record NetChannel(Game Side, string Name, string Version, bool Negotiate)
{
    readonly Dictionary<Type, Delegate> _handlers = [];

    public NetChannel Register<T>(Action<T, NetContext> handler, NetDirection direction) where T : INetMessage<T>
    {
        _handlers[typeof(T)] = handler;
        return this;
    }

    public bool SendToServer<T>(T m) where T : INetMessage<T> => Send(Side.Server, m);
    public int SendToAll<T>(T m, Game except) where T : INetMessage<T> => Side.Clients.Count(c => c != except && Send(c, m));

    internal bool Send<T>(Game? to, T m) where T : INetMessage<T>
    {
        if (to?.Channels.GetValueOrDefault(Name) is not { } ch) return false;
        var bytes = new MemoryStream();
        m.Encode(new NetWriter(new BinaryWriter(bytes)));
        bytes.Position = 0;
        var r = new NetReader(new BinaryReader(bytes));
        if (ch._handlers.GetValueOrDefault(typeof(T)) is Action<T, NetContext> h) to.As(() => h(T.Decode(ref r), new NetContext(Side, ch)));
        return true;
    }

    public override string ToString() => $"{Name} v{Version}";
}

public sealed class Game(string name, string? kilnVersion = "1.0", bool ui = true)
{
    internal static Game Current = null!;
    public string Name => name;
    public string? KilnVersion => kilnVersion;
    public bool HasUi => ui;
    public bool ServerHasKiln => Server != null;
    public readonly Tick Tick = new();
    public event Action<Game>? ServerReady, ServerVanilla;
    public event Action<string, string[]>? Rejected;
    event Action<object>? Posted;
    internal Game? Server;
    internal readonly List<Game> Clients = [];
    internal readonly Dictionary<string, NetChannel> Channels = [];
    internal readonly Dictionary<string, Action> Keys = [];

    public bool HasChannel(string channel) => Channels.ContainsKey(channel);
    public NetChannel Channel(string channel, string version, bool negotiate) => Channels[channel] = new(this, channel, version, negotiate);

    public Game Load(Mod mod) => As(() =>
    {
        mod.OnLoad();
        foreach (var method in mod.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(m => m.IsDefined(typeof(SubscribeAttribute))))
            Posted += e => { if (method.GetParameters()[0].ParameterType.IsInstanceOfType(e)) method.Invoke(mod, [e]); };
    });

    public void Join(Game server) => As(() =>
    {
        if (server.KilnVersion == null) { ServerVanilla?.Invoke(server); return; }
        var missing = server.Channels.Values.Where(c => c.Negotiate && HasChannel(c.Name) && Channels[c.Name].Version != c.Version).Select(c => c.Name).ToArray();
        if (missing.Length > 0) { Rejected?.Invoke("another version of " + string.Join(", ", missing), missing); return; }
        Server = server;
        server.Clients.Add(this);
        ServerReady?.Invoke(server);
        server.As(() => server.Posted?.Invoke(new NetPeerReadyEvent(this)));
    });

    public void Step() => As(Tick.Fire);
    public void Press(string key) => As(() => Keys.GetValueOrDefault(key)?.Invoke());
    internal void Print(string tag, string text) => Console.WriteLine($"[{name}] {tag}: {text}");

    internal Game As(Action run)
    {
        var was = Current;
        Current = this;
        run();
        Current = was;
        return this;
    }
}
