// The host's part: does what BepInEx and the game do for the plug-in. It sets the folders, adds the
// plug-in to a GameObject, calls its Unity messages, ticks frames and runs typed commands between
// them. Everything printed while it runs is kept in Output.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using RoR2.ExpansionManagement;
using Twitch;
using TwitchDrones;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Holds the plug-in instance and the current player master between calls. The constructor
    /// replaces Console.Out and resets the game's static state, so only one host should be alive at
    /// a time. Load must run before Frame or Execute: until then plugin is null, and Call would
    /// invoke an instance method on null, which throws a TargetException that Call does not catch.
    /// </summary>
    public sealed class GameHost : IDisposable
    {
        public readonly string GameFolder;
        public readonly TwitchServer Twitch;
        /// <summary>
        /// Read when the field is initialised, before the constructor redirects the console, so
        /// this is the original writer that Dispose puts back.
        /// </summary>
        private readonly TextWriter console = Console.Out;
        private readonly StringBuilder output = new StringBuilder();
        /// <summary>
        /// Started with the host while Time.unscaledTime is reset to 0, so the first Frame's
        /// unscaledDeltaTime is the time since construction.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private TwitchDronesPlugin plugin;
        private CharacterMaster player;

        public GameHost(string gameFolder, TwitchServer twitch)
        {
            GameFolder = Path.GetFullPath(gameFolder);
            Twitch = twitch;
            // TextWriter.Synchronized makes each write from any thread run one at a time; the Tee
            // also locks the builder itself, so Output can read it during a write.
            Console.SetOut(TextWriter.Synchronized(new Tee(console, output)));
            // The stand-ins keep static state: each host starts from a game that has just opened.
            ModSettingsManager.options.Clear();
            // Cleared so that handlers a previous host's plug-in added are not fired again for
            // this host.
            RoR2Application.onLoad = null;
            Run.onRunStartGlobal = null;
            // Destroys player-team characters left over from a previous host and clears
            // Run.instance, so no run is active before Load.
            EndRun();
            Language.currentLanguageName = "en";
            Time.unscaledTime = 0f;
            Camera.main = new GameObject("Main Camera").AddComponent<Camera>();
            // The same spot StartRun puts the camera back to: two units up and ten behind the
            // origin, where the player spawns.
            Camera.main.transform.position = new Vector3(0f, 2f, -10f);
        }

        public string ConfigPath => Path.Combine(GameFolder, "BepInEx", "config");
        /// <summary>
        /// Locks the same builder the Tee appends to, so the text is not read halfway through an
        /// append.
        /// </summary>
        public string Output { get { lock (output) return output.ToString(); } }

        // As BepInEx and the game: the folders, the plug-in's Awake, then the game's onLoad.
        public void Load()
        {
            // The paths are set before the plug-in is created, because BaseUnityPlugin's
            // constructor opens its ConfigFile under Paths.ConfigPath.
            Paths.ConfigPath = ConfigPath;
            Application.persistentDataPath = Path.Combine(GameFolder, "persistent");
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Application.persistentDataPath);
            // The plug-in talks to the Twitch stand-in, with its app's client id unless the cfg has one.
            var cfg = new ConfigFile(Path.Combine(Paths.ConfigPath, "com.user.twitchdrones.cfg"));
            // Bind only supplies a default, so a ClientId already in the file is kept.
            cfg.Bind("Twitch", "ClientId", Twitch.ClientId, "");
            // Setting Value overwrites these three addresses on every load, so they always point
            // at this host's TwitchServer. The setter saves the file only when the value changes.
            cfg.Bind("Twitch", "AuthUrl", "", "").Value = Twitch.AuthUrl;
            cfg.Bind("Twitch", "ApiUrl", "", "").Value = Twitch.ApiUrl;
            cfg.Bind("Twitch", "EventSubUrl", "", "").Value = Twitch.EventSubUrl;
            // AddComponent runs the plug-in's constructor, and with it BaseUnityPlugin's config
            // and logger setup, before Awake is called.
            plugin = new GameObject("BepInEx_Manager").AddComponent<TwitchDronesPlugin>();
            Call("Awake");
            // Fired after Awake, so anything the plug-in subscribes in Awake receives it. With no
            // subscriber nothing happens.
            RoR2Application.onLoad?.Invoke();
        }

        public void Frame()
        {
            float now = (float)clock.Elapsed.TotalSeconds;
            // Example: a previous time of 1.00 s and a current time of 1.05 s give a delta of 0.05
            // s.
            Time.unscaledDeltaTime = now - Time.unscaledTime;
            Time.unscaledTime = now;
            Call("Update");
            // One Layout pass and then one Repaint pass, as in Unity's OnGUI.
            Event.current = new Event { type = EventType.Layout };
            Call("OnGUI");
            // Clearing between the passes means that after Frame, GUI.drawn holds only what
            // Repaint drew, which is what the screen command prints.
            GUI.drawn.Clear();
            Event.current = new Event { type = EventType.Repaint };
            Call("OnGUI");
        }

        // Ticks about 20 frames a second until the condition holds or the time is up.
        public bool WaitFor(Func<bool> condition, float seconds)
        {
            var deadline = clock.Elapsed + TimeSpan.FromSeconds(seconds);
            // The condition is checked before each frame, so a condition that already holds
            // returns true without ticking any frame.
            while (!condition())
            {
                if (clock.Elapsed > deadline) return false;
                Frame();
                // The 50 ms sleep, plus the time each frame takes, gives at most about 20 frames a
                // second.
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// The condition never holds, so this always runs until the deadline. For one second that
        /// is about 20 frames.
        /// </summary>
        public void Wait(float seconds) => WaitFor(() => false, seconds);

        // Runs one typed command; false once the game has quit.
        public bool Execute(string line)
        {
            // The split gives at most two pieces. Example: "redeem alice Big Drone" becomes
            // "redeem" and "alice Big Drone". An empty or all-blank line gives no words and is
            // ignored.
            string[] words = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            string rest = words.Length > 1 ? words[1].Trim() : "";
            switch (words[0])
            {
                case "options":
                    // Options are listed from 1, the same numbering Option() turns back into a
                    // list index.
                    for (int i = 0; i < ModSettingsManager.options.Count; i++)
                        Console.WriteLine((i + 1) + ". " + Describe(ModSettingsManager.options[i]));
                    break;
                case "toggle":
                    // Flipping goes through the ConfigEntry setter, which saves the cfg and raises
                    // SettingChanged, as a click in the menu would.
                    if (Option(rest) is CheckBoxOption box) box.entry.Value = !box.entry.Value;
                    else Console.WriteLine("no checkbox " + rest);
                    break;
                case "press":
                    if (Option(rest) is GenericButtonOption button) button.onButtonPressed();
                    else Console.WriteLine("no button " + rest);
                    break;
                case "lang":
                    // Any argument other than exactly "ru", including none, selects English.
                    Language.currentLanguageName = rest == "ru" ? "ru" : "en";
                    break;
                case "run":
                    // Only the argument "dlc" enables the expansions; anything else starts a plain
                    // run.
                    StartRun(rest == "dlc");
                    break;
                case "menu":
                    EndRun();
                    Console.WriteLine("back in the menu");
                    break;
                case "buy":
                    Buy(rest);
                    break;
                case "screen":
                    PrintScreen();
                    break;
                case "approve":
                    Console.WriteLine(Twitch.Approve() ? "the streamer approved the code" : "no code is pending");
                    break;
                case "channel":
                    foreach (var r in Twitch.Rewards)
                        Console.WriteLine("reward \"" + r.Title + "\" cost " + r.Cost + (r.Paused ? " paused" : " active"));
                    foreach (var r in Twitch.Redemptions)
                        Console.WriteLine("redemption: " + r.Viewer.Name + " \"" + r.Reward.Title + "\" " + r.Status);
                    break;
                case "redeem":
                case "chat":
                    // Example: the rest "alice Big Drone" gives login "alice" and title "Big
                    // Drone"; a title may contain spaces.
                    string[] parts = rest.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    // This break sits inside the braces but still leaves the switch, so a short
                    // command prints the usage and reaches Twitch with nothing.
                    if (parts.Length < 2) { Console.WriteLine("usage: " + words[0] + " LOGIN " + (words[0] == "chat" ? "TEXT" : "REWARD TITLE")); break; }
                    if (words[0] == "chat") Twitch.Chat(parts[0], parts[1]);
                    else Console.WriteLine(Twitch.Redeem(parts[0], parts[1]));
                    break;
                case "expire":
                    Twitch.ExpireTokens();
                    Console.WriteLine("the access tokens have expired");
                    break;
                case "revoke":
                    Twitch.Revoke();
                    Console.WriteLine("the streamer disconnected the app");
                    break;
                case "reconnect":
                    Twitch.Reconnect();
                    Console.WriteLine("Twitch asked the sessions to reconnect");
                    break;
                case "quit":
                    // OnApplicationQuit comes before OnDestroy, in Unity's order on quit. The
                    // false result tells the caller to stop its loop.
                    Call("OnApplicationQuit");
                    Call("OnDestroy");
                    return false;
                default:
                    Console.WriteLine("unknown command: " + words[0]);
                    break;
            }
            return true;
        }

        private static BaseOption Option(string number)
        {
            // When the text is not a number, TryParse leaves n at 0. Both that and an out-of-range
            // number give null, which leads to the "no checkbox" or "no button" message.
            int.TryParse(number, out int n);
            return n >= 1 && n <= ModSettingsManager.options.Count ? ModSettingsManager.options[n - 1] : null;
        }

        private static string Describe(BaseOption option)
        {
            if (option is CheckBoxOption box)
                return "[" + (box.entry.Value ? "x" : " ") + "] " + box.entry.Section + ": " + box.name;
            // Every option that is not a checkbox reaches this cast, so any other BaseOption kind
            // in the list makes the options command throw InvalidCastException.
            var button = (GenericButtonOption)option;
            return "(" + button.buttonText + ") " + button.category + ": " + button.name + " - " + button.description;
        }

        // A run with the player's master and body at the origin and the camera behind the player.
        private void StartRun(bool dlc)
        {
            // Clears any earlier run first, so starting twice does not leave the first player's
            // characters registered on the team.
            EndRun();
            var run = new GameObject("Run").AddComponent<Run>();
            // Enables every expansion in the catalog, so Run.IsExpansionEnabled is true for the
            // expansion that ScrapDroneMaster's body requires.
            if (dlc) run.enabledExpansions.UnionWith(ExpansionCatalog.expansionDefs);
            // The prefab is never placed in the world; SpawnBody copies its name token onto a new
            // "CommandoBody(Clone)" object.
            var bodyPrefab = new GameObject("CommandoBody");
            bodyPrefab.AddComponent<CharacterBody>().baseNameToken = "COMMANDO_BODY_NAME";
            player = new GameObject("CommandoMaster").AddComponent<CharacterMaster>();
            player.bodyPrefab = bodyPrefab;
            player.teamIndex = TeamIndex.Player;
            // Added to the static instances list, which EndRun clears.
            PlayerCharacterMasterController.instances.Add(player.gameObject.AddComponent<PlayerCharacterMasterController>());
            // SpawnBody registers the body's TeamComponent under TeamIndex.Player, and that is how
            // EndRun finds it later.
            player.SpawnBody(new Vector3(0f, 0f, 0f), Quaternion.identity);
            Camera.main.transform.position = new Vector3(0f, 2f, -10f);
            // Run.instance is set before onRunStartGlobal fires, so handlers already see the new
            // run.
            Run.instance = run;
            Console.WriteLine("run started" + (dlc ? " with the DLC" : ""));
            Run.onRunStartGlobal?.Invoke(run);
        }

        // The run ends: its characters are destroyed.
        private void EndRun()
        {
            // Drones bought with Buy take the summoner's team, so this loop also removes them.
            // GetTeamMembers first drops members that were already destroyed.
            foreach (var member in TeamComponent.GetTeamMembers(TeamIndex.Player))
            {
                UnityEngine.Object.Destroy(member.body.master.gameObject);
                UnityEngine.Object.Destroy(member.gameObject);
            }
            // Destroyed controllers do not leave this static list on their own, so it is emptied
            // here.
            PlayerCharacterMasterController.instances.Clear();
            Run.instance = null;
            player = null;
        }

        // A drone joins the player's team as if bought in the stage.
        private void Buy(string masterName)
        {
            // Player is null outside a run. The == comparison on the body also treats a destroyed
            // body as null.
            var body = player == null ? null : player.GetBody();
            if (body == null) { Console.WriteLine("not in a run"); return; }
            // The name must match a catalog master exactly, with the same case, such as
            // "Drone1Master".
            var prefab = MasterCatalog.FindMasterPrefab(masterName);
            if (prefab == null) { Console.WriteLine("no such master: " + masterName); return; }
            var summon = new MasterSummon
            {
                masterPrefab = prefab,
                position = body.transform.position + new Vector3(3f, 0f, 0f),
                rotation = Quaternion.identity,
                summonerBodyObject = body.gameObject
            };
            // The summoner's body has a master, so Perform returns a master whose name is the
            // prefab name plus "(Clone)", e.g. "Drone1Master(Clone)".
            Console.WriteLine("bought " + summon.Perform().gameObject.name);
        }

        private static void PrintScreen()
        {
            if (GUI.drawn.Count == 0) Console.WriteLine("(nothing drawn)");
            // The invariant culture keeps the decimal point as "." on any locale; an alpha of 0.5
            // prints as "0.50". Entries without text are textures and print as "[box]".
            foreach (var d in GUI.drawn)
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} at ({1:0},{2:0}) {3:0}x{4:0} alpha {5:0.00}",
                    d.text == null ? "[box]" : "\"" + d.text + "\"", d.rect.x, d.rect.y, d.rect.width, d.rect.height, d.alpha));
        }

        // Unity calls its messages whether they are public or not.
        private void Call(string message)
        {
            // An exception is logged and the game goes on, as in Unity.
            try { typeof(TwitchDronesPlugin).GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Error  :Unity] " + e.InnerException); }
        }

        public void Dispose()
        {
            // Only the console is put back; Output still returns everything captured so far.
            Console.SetOut(console);
        }

        // Writes to the console and keeps a copy.
        private sealed class Tee : TextWriter
        {
            private readonly TextWriter first;
            private readonly StringBuilder copy;
            public Tee(TextWriter first, StringBuilder copy) { this.first = first; this.copy = copy; }
            public override Encoding Encoding => first.Encoding;
            /// <summary>
            /// The base TextWriter sends its other Write and WriteLine overloads through these two
            /// methods, so every write reaches both the console and the copy.
            /// </summary>
            public override void Write(char value) { first.Write(value); lock (copy) copy.Append(value); }
            public override void Write(string value) { first.Write(value); lock (copy) copy.Append(value); }
        }
    }
}
