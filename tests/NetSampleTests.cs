/*
 * Exercises NetSampleMod by loading it into Game objects, joining them, stepping and pressing
 * keys, then searching the console text those games print. xUnit builds a new instance for each
 * test, so the constructor points Console at a fresh StringWriter and Log holds only that test's
 * lines.
 */
using Kiln;
using Xunit;

namespace NetSample.Tests;

// One class: the tests share the console.
public class NetSampleTests
{
    readonly StringWriter _out = new();
    public NetSampleTests() => Console.SetOut(_out);
    string Log => _out.ToString();

    static Game Modded(string name, bool ui = true) => new Game(name, ui: ui).Load(new NetSampleMod());

    [Fact]
    public void F9PingsTheServerWhichAnswersWithItsStep()
    {
        var server = Modded("server", false);
        var alice = Modded("alice");
        alice.Join(server);
        server.Step();
        // Two server steps before the press make the expected pong carry step 2, while the ping is
        // still numbered 1.
        server.Step();
        alice.Press("F9");
        Assert.Contains("ping 'ping #1' from alice", Log);
        Assert.Contains("pong 'ping #1' for alice at server step 2", Log);
    }

    [Fact]
    public void PlayerIsToldWhatKindOfServerThisIs()
    {
        var v2 = new Game("v2");
        v2.Channel("netsample:main", "2", true);
        var alice = Modded("alice");
        // Three servers in turn: one with a null Kiln version, one with Kiln but no channels, and
        // one offering netsample:main at version 2 with negotiation on.
        alice.Join(new Game("vanilla", null));
        alice.Press("F9");
        alice.Join(new Game("bare"));
        alice.Press("F9");
        alice.Join(v2);
        Assert.Contains("toast Warning: This server has no Kiln", Log);
        Assert.Contains("toast Warning: not connected", Log);
        Assert.Contains("toast Warning: the server lacks", Log);
        Assert.Contains("warn: refused: ", Log);
    }

    [Fact]
    public void JoinAnnouncesModdedClientsToTheOtherModdedOnes()
    {
        var server = Modded("server", false);
        Modded("alice").Join(server);
        // carol loads no mod, so her name must never show and bob's arrival should be announced to
        // alice alone.
        new Game("carol").Join(server);
        Modded("bob").Join(server);
        Assert.Contains("[alice] toast Info: bob joined", Log);
        Assert.DoesNotContain("[bob] toast Info: bob", Log);
        Assert.DoesNotContain("carol", Log);
        Assert.Contains("announced to 1 other", Log);
    }

    [Fact]
    public void PingTextOverItsCapIsNotDecoded()
    {
        var bytes = new MemoryStream();
        // The 513-character text is expected to exceed the cap that Ping.Decode passes to
        // NetReader.String, which throws InvalidDataException.
        new Ping(0, new string('x', 513)).Encode(new NetWriter(new BinaryWriter(bytes)));
        bytes.Position = 0;
        var reader = new NetReader(new BinaryReader(bytes));
        Assert.Throws<InvalidDataException>(() => Ping.Decode(ref reader));
    }
}
