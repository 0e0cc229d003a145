/*
 * Each test builds a Game, sometimes with config text in INI form, drives it with text commands
 * through Do, and checks log lines with Expect, dialog text with Dialog, or the files the game
 * writes. None of these tests calls Authorize, so they cover config loading, the random drone
 * pool, the reset on a new run, the Russian texts and the errors shown before sign-in.
 */
using System.IO;
using Xunit;

namespace Tests
{
    // Jobs that need no Twitch server: load, the random pool, a new run, language, early errors.
    public class GameTests
    {
        [Fact]
        public void LoadBindsConfigAndAddsSettings()
        {
            using var game = new Game();
            game.Expect("TwitchDrones loaded");
            // The loop stops at the first key the written config lacks, so every section must be
            // present in this file, down to the third reward and its Master value.
            string cfg = File.ReadAllText(Path.Combine(game.Host.ConfigPath, "com.user.twitchdrones.cfg"));
            foreach (string key in new[] { "ClientId", "Enable Twitch integration", "ChatterExclude", "MaxDistance", "IgnoreCommands", "RandomExcludeContains", "[Reward3]", "Master = random" })
                Assert.Contains(key, cfg);
            game.Do("options");
            // The options output must hold exactly four lines containing ". [" and two containing
            // ". (".
            Assert.Equal(4, CountLines(game.Host.Output, ". ["));
            Assert.Equal(2, CountLines(game.Host.Output, ". ("));
        }

        /// <summary>
        /// Splits on '\n' only and counts a line once even if the part occurs in it twice.
        /// </summary>
        private static int CountLines(string text, string part)
        {
            int n = 0;
            foreach (string line in text.Split('\n')) if (line.Contains(part)) n++;
            return n;
        }

        [Fact]
        public void RandomDroneListLeavesOutExcludedAndDisabledDlcDrones()
        {
            // The three excluded masters include FlameDroneMaster, whose display name holds
            // 'Incinerator', and DroneBackupMaster; 6 given plus 3 excluded makes the 9 candidates
            // behind the default total of 8.
            using var game = new Game("[Drone]\nRandomExcludeContains = Missile, Incinerator,\n");
            game.Do("press 6");
            string menu = game.Dialog("Drones that can be given, total 6 (DLC not checked");
            Assert.Contains("ScrapDroneMaster", menu);
            Assert.Contains("Excluded (3): MissileDroneMaster (Missile Drone); FlameDroneMaster (Incinerator Drone); DroneBackupMaster (Back-up Drone)", menu);

            // After a run without DLC, ScrapDroneMaster leaves the list (6 becomes 5); with "run
            // dlc" it stays, so enabled DLC is only taken into account once a run exists.
            game.Do("run");
            game.Do("press 6");
            Assert.DoesNotContain("ScrapDroneMaster", game.Dialog("Drones that can be given (with enabled DLC taken into account), total 5:"));

            game.Do("run dlc");
            game.Do("press 6");
            Assert.Contains("ScrapDroneMaster", game.Dialog("Drones that can be given (with enabled DLC taken into account), total 6:"));
        }

        [Fact]
        public void NewRunLogsThePool()
        {
            using var game = new Game();
            game.Do("run");
            // With defaults, 8 candidates before a run minus ScrapDroneMaster without DLC leaves
            // 7.
            game.Expect("Random drone pool (7): Drone1Master (Gunner Drone)");
            game.Expect("Excluded from random (1): DroneBackupMaster");
            game.Expect("New run: drone list cleared");
        }

        [Fact]
        public void RussianGameGivesRussianTexts()
        {
            using var game = new Game();
            game.Do("lang ru");
            // Game time moves on 1.2 seconds before the dialog is opened after the language
            // switch.
            game.Host.Wait(1.2f);
            game.Do("press 6");
            Assert.Contains("Исключены (1): DroneBackupMaster (Резервный дрон)", game.Dialog("Дроны, которые могут выпасть, всего 8 (DLC не проверялось"));
        }

        [Fact]
        public void AuthorizeWithoutClientIdSaysSo()
        {
            using var game = new Game("[Twitch]\nClientId = \n");
            game.Do("press 5");
            game.Dialog("ClientId is not set.");
        }

        [Fact]
        public void EnableWithoutAuthorizationAsksToAuthorize()
        {
            using var game = new Game("[Twitch]\nEnable Twitch integration = true\n");
            game.Expect("Integration is enabled but not authorized");
            game.Do("toggle 1");
            game.Do("toggle 1");
            game.Dialog("First press the Authorize with Twitch button");
        }
    }
}
