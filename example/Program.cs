// Starts the game stand-in with the plug-in: `dotnet run --project example [game folder]`.
// Commands are typed one a line and run between frames; the end of input quits.
using System;
using System.Collections.Concurrent;
using System.Threading;
using Example;
using Twitch;

string folder = args.Length > 0 ? args[0] : "game";
// The Twitch stand-in with the app this copy of the mod is registered as, and the streamer's account.
using var twitch = new TwitchServer("tdstandin0app0client0id000001", "100200300", "streamer", "Streamer");
using var host = new GameHost(folder, twitch);
host.Load();
Console.WriteLine("Commands: options, toggle N, press N, lang en|ru, run [dlc], menu, buy MASTER, screen, quit;\n" +
                  "Twitch: approve, channel, expire, revoke, reconnect, redeem LOGIN REWARD TITLE, chat LOGIN TEXT");

var typed = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.In.ReadLine()) != null) typed.Add(line);
    typed.CompleteAdding();
}) { IsBackground = true }.Start();

while (true)
{
    host.Frame();
    while (typed.TryTake(out string line))
        if (!host.Execute(line)) return;
    if (typed.IsCompleted) { host.Execute("quit"); return; }
    Thread.Sleep(50);
}
