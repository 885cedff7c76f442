using System;
using Kiln;

namespace NetSample;

// Three records carry the whole channel: F9 on a client sends a Ping to the server, which
// replies with a Pong; every client is told about each new client that has netsample.

public sealed record Ping(long SentMs, string Text) : INetMessage<Ping>
{
    public void Encode(NetWriter w) => w.Int64(SentMs).String(Text);
    /// <summary>
    /// Field order and lengths must match Encode exactly; the text is read with a cap of 512.
    /// </summary>
    public static Ping Decode(ref NetReader r) => new(r.Int64(), r.String(512));
}

public sealed record Pong(long SentMs, string Text, string Player, ulong ServerStep) : INetMessage<Pong>
{
    public void Encode(NetWriter w) => w.Int64(SentMs).String(Text).String(Player).UInt64(ServerStep);
    /// <summary>
    /// Reads back in the order Encode wrote: sent time, text, player, step; caps 512 and 128.
    /// </summary>
    public static Pong Decode(ref NetReader r) => new(r.Int64(), r.String(512), r.String(128), r.UInt64());
}

public sealed record Announce(string Text) : INetMessage<Announce>
{
    public void Encode(NetWriter w) => w.String(Text);
    public static Announce Decode(ref NetReader r) => new(r.String(1024));
}

// The shared channel "netsample:main", version "1".
public sealed class NetSampleMod : Mod
{
    private NetChannel _ch = null!;
    private ulong _step;
    private int _pings;

    public override void OnLoad()
    {
        _ch = Network.Channel("netsample:main", "1", negotiate: true)
            // Server: answer a ping from a client.
            .Register<Ping>((m, ctx) =>
            {
                Log.Info($"ping '{m.Text}' from {ctx.Sender.Name}");
                // The sent time is echoed unchanged so the client can measure against its own
                // clock.
                ctx.Reply(new Pong(m.SentMs, m.Text, ctx.Sender.Name, _step));
            }, NetDirection.ClientToServer)
            // Clients: the server's answer.
            .Register<Pong>((m, _) =>
            {
                // SentMs is the client's own TickCount64 echoed back, so the difference is
                // round-trip time on one clock, e.g. sent at 10000, answered at 10042, gives 42
                // ms.
                long ms = Environment.TickCount64 - m.SentMs;
                Log.Info($"pong '{m.Text}' for {m.Player} at server step {m.ServerStep}: {ms} ms");
                Hud.Toast($"pong from the server in {ms} ms (you are {m.Player})", ToastKind.Success);
            }, NetDirection.ServerToClient)
            // Clients: another player with netsample has arrived.
            .Register<Announce>((m, _) => Hud.Toast(m.Text), NetDirection.ServerToClient);

        // Remember the step each tick began on, for the pong.
        Context.Tick.Pre += (in TickInfo t) => _step = t.Step;

        // Tell the player what kind of server this is.
        Network.ServerReady += static server =>
            Hud.Toast($"Kiln server {server.KilnVersion}: press F9 to ping it");
        Network.ServerVanilla += static _ => Hud.Toast("This server has no Kiln: netsample does nothing here", ToastKind.Warning);
        Network.Rejected += (reason, missing) => Log.Warn("refused: " + reason);

        // The hotkey is bound only where a UI exists.
        if (Ui.Available)
            KeyBindings.Register("netsample.ping", "F9", () =>
            {
                // SendToServer returning false means the ping was not sent; the toast then tells
                // apart a server without the channel from no Kiln server.
                if (!_ch.SendToServer(new Ping(Environment.TickCount64, $"ping #{++_pings}")))
                    Hud.Toast(Network.ServerHasKiln
                        ? "the server lacks netsample" : "not connected to a Kiln server", ToastKind.Warning);
            }, "Ping the server");

        Log.Info($"netsample: channel {_ch} open ({(Ui.Available ? "client: F9 pings" : "server")})");
    }

    // Announce each client that has netsample to every other one.
    [Subscribe]
    private void OnClientReady(NetPeerReadyEvent e)
    {
        // Peers without this channel could not decode an Announce, so they are neither announced
        // nor sent one.
        if (!e.Peer.HasChannel("netsample:main")) return;
        // The new peer is excluded, so the count covers only the other clients.
        int told = _ch.SendToAll(new Announce(e.Peer.Name + " joined with Kiln " + e.Peer.KilnVersion), except: e.Peer);
        Log.Info($"{e.Peer.Name} has netsample; announced to {told} other client(s)");
    }
}
