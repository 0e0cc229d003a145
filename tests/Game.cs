using System;
using System.IO;
using Example;
using Xunit;

// The stand-ins hold static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // A host in a new game folder, with cfg lines written before the plug-in loads.
    public sealed class Game : IDisposable
    {
        public readonly GameHost Host;

        public Game(string cfg = "")
        {
            string folder = Path.Combine(Path.GetTempPath(), "twitchdrones-" + Guid.NewGuid().ToString("N"));
            Host = new GameHost(folder);
            Directory.CreateDirectory(Host.ConfigPath);
            File.WriteAllText(Path.Combine(Host.ConfigPath, "com.user.twitchdrones.cfg"), cfg);
            Host.Load();
            Host.Frame();
        }

        public void Do(string command) => Assert.True(Host.Execute(command));

        // Waits, ticking frames, until the output holds the text.
        public void Expect(string text, float seconds = 5f) =>
            Assert.True(Host.WaitFor(() => Host.Output.Contains(text), seconds), "never saw: " + text + "\n" + Host.Output);

        // Waits for a dialog whose text starts so, and gives its whole line.
        public string Dialog(string start)
        {
            string head = "[dialog] TwitchDrones: " + start;
            Expect(head);
            string output = Host.Output;
            int at = output.LastIndexOf(head);
            return output.Substring(at, output.IndexOf('\n', at) - at);
        }

        public void Dispose()
        {
            Host.Execute("quit");
            Host.Dispose();
            Directory.Delete(Host.GameFolder, true);
        }
    }
}
