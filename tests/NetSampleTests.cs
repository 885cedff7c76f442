using Kiln;
using NetSample;
using Xunit;

namespace NetSample.Tests;

// One class, so the tests that read the shared console run one at a time.
public class NetSampleTests
{
    static Game Modded(string name, bool ui = true)
    {
        var game = new Game(name, ui: ui);
        game.Load(new NetSampleMod());
        return game;
    }

    static string Output(Action run)
    {
        var output = new StringWriter();
        Console.SetOut(output);
        run();
        return output.ToString();
    }

    [Fact]
    public void F9PingsTheServerWhichAnswersWithItsStep()
    {
        var server = Modded("server", ui: false);
        var alice = Modded("alice");
        var log = Output(() => { alice.Join(server); server.Step(); server.Step(); alice.Press("F9"); });
        Assert.Contains("[server] info: ping 'ping #1' from alice", log);
        Assert.Matches(@"\[alice\] info: pong 'ping #1' for alice at server step 2: \d+ ms", log);
    }
}
