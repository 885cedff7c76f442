// Plays the game's part: a server and one client per name given, each running NetSampleMod.
using Kiln;
using NetSample;

var server = new Game("server", ui: false).Load(new NetSampleMod());
foreach (var name in args)
{
    var client = new Game(name).Load(new NetSampleMod());
    client.Join(server);
    server.Step();
    client.Press("F9");
}
