using System;
using System.IO;
using Example;
using Twitch;
using Xunit;

// The stand-ins hold static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // A host with the plug-in loaded, in a new game folder unless one is given, with cfg lines
    // written before the plug-in loads (null keeps the file as it is).
    public sealed class Game : IDisposable
    {
        public readonly GameHost Host;
        public TwitchServer Twitch => Host.Twitch;
        private readonly bool ownsFolder, ownsTwitch;

        public Game(string cfg = "", TwitchServer twitch = null, string folder = null)
        {
            ownsFolder = folder == null;
            ownsTwitch = twitch == null;
            Host = new GameHost(folder ?? NewFolder(), twitch ?? NewTwitch());
            Directory.CreateDirectory(Host.ConfigPath);
            if (cfg != null) File.WriteAllText(Path.Combine(Host.ConfigPath, "com.user.twitchdrones.cfg"), cfg);
            Host.Load();
            Host.Frame();
        }

        public static string NewFolder() => Path.Combine(Path.GetTempPath(), "twitchdrones-" + Guid.NewGuid().ToString("N"));
        public static TwitchServer NewTwitch() => new TwitchServer("testappclientid", "100200300", "streamer", "Streamer");

        public void Do(string command) => Assert.True(Host.Execute(command));

        // Waits, ticking frames, until the output holds the text.
        public void Expect(string text, float seconds = 5f) =>
            Assert.True(Host.WaitFor(() => Host.Output.Contains(text), seconds), "never saw: " + text + "\n" + Host.Output);

        public void Until(Func<bool> condition, string what, float seconds = 5f) =>
            Assert.True(Host.WaitFor(condition, seconds), "never happened: " + what + "\n" + Host.Output);

        // Waits for a dialog whose text starts so, and gives its whole line.
        public string Dialog(string start, float seconds = 5f)
        {
            string head = "[dialog] TwitchDrones: " + start;
            Expect(head, seconds);
            string output = Host.Output;
            int at = output.LastIndexOf(head);
            return output.Substring(at, output.IndexOf('\n', at) - at);
        }

        // The streamer presses Authorize and approves the code; then, if asked, turns the integration on.
        public void Authorize(bool enable = true)
        {
            Do("press 5");
            Until(() => Twitch.Approve(), "a code to approve");
            Dialog("Twitch connected.");
            if (!enable) return;
            Do("toggle 1");
            Expect("Subscribed to chat messages");
        }

        // A viewer redeems a reward; gives the redemption's status once the plug-in has settled it.
        public string Redeem(string login, string title)
        {
            Do("redeem " + login + " " + title);
            int count = Twitch.Redemptions.Count;
            Until(() => Twitch.Redemptions[count - 1].Status != "UNFULFILLED", login + "'s redemption settled");
            return Twitch.Redemptions[count - 1].Status;
        }

        // What the last frame drew, as the screen command prints it.
        public string Screen()
        {
            int before = Host.Output.Length;
            Do("screen");
            return Host.Output.Substring(before);
        }

        public void Dispose()
        {
            Host.Execute("quit");
            Host.Dispose();
            if (ownsTwitch) Twitch.Dispose();
            if (ownsFolder) Directory.Delete(Host.GameFolder, true);
        }
    }
}
