/*
 * Drones collects every ally on the player team that has no player controller; the tests count
 * these bodies and read their names. Redeem returns the status that Twitch ends up recording for
 * the redemption: FULFILLED when a drone was given and CANCELED when it was refused. A viewer may
 * own one drone per run, a bought drone takes the name of a chatter who has no drone yet, and the
 * screen shows a name tag and recent chat above a viewer's drone.
 */
using System.Linq;
using RoR2;
using Xunit;

namespace Tests
{
    // Jobs with viewers: redemptions give drones, bought drones take chatters' names, tags and chat.
    public class ViewerTests
    {
        /// <summary>
        /// Bodies whose master has no playerCharacterMasterController are the AI allies, so the
        /// players themselves are never counted.
        /// </summary>
        private static CharacterBody[] Drones() =>
            TeamComponent.GetTeamMembers(TeamIndex.Player).Select(m => m.body).Where(b => b.master.playerCharacterMasterController == null).ToArray();

        [Fact]
        public void RedemptionGivesOneNamedDronePerViewer()
        {
            // Rewards stay active in the menu so that a redemption can arrive before a run;
            // Reward2 points at a master that does not exist.
            using var game = new Game("[Twitch]\nPause rewards outside a run = false\n[Reward2]\nMaster = NoSuchMaster\n");
            game.Authorize();
            // Made in the menu: it waits for a player body.
            game.Do("redeem carol Gunner Drone");
            game.Host.Wait(1.5f);
            // After 1.5 seconds in the menu the redemption is still open, because no player body
            // exists yet.
            Assert.Equal("UNFULFILLED", game.Twitch.Redemptions[0].Status);
            game.Do("run");
            game.Until(() => game.Twitch.Redemptions[0].Status == "FULFILLED", "carol's drone");

            Assert.Equal("FULFILLED", game.Redeem("alice", "Gunner Drone"));
            // The lowercase login 'alice' is shown as 'Alice'; the drone is a Drone1Master placed
            // at height 2.
            var alice = Assert.Single(Drones(), b => b.baseNameToken == "Alice");
            Assert.StartsWith("Drone1Master", alice.master.gameObject.name);
            Assert.Equal(2f, alice.transform.position.y);
            // Alice already owns a drone, so a second redemption of any reward is refused.
            Assert.Equal("CANCELED", game.Redeem("alice", "Random Drone"));
            // Bob has no drone yet, so this cancel comes from Reward2's missing master; only
            // carol's and alice's drones exist.
            Assert.Equal("CANCELED", game.Redeem("bob", "Healing Drone"));
            Assert.Equal(2, Drones().Length);
        }

        [Fact]
        public void NewRunLetsAViewerHaveADroneAgain()
        {
            using var game = new Game();
            game.Authorize();
            game.Do("run");
            Assert.Equal("FULFILLED", game.Redeem("alice", "Gunner Drone"));
            game.Do("run");
            // A new run clears the owners, so Alice can redeem again.
            Assert.Equal("FULFILLED", game.Redeem("alice", "Gunner Drone"));
        }

        [Fact]
        public void RandomDroneComesFromThePoolOnly()
        {
            using var game = new Game();
            game.Authorize();
            game.Do("run");
            // Fifteen viewers each get one drone; none is the Back-up drone, which is excluded by
            // default, or the Scrap drone, which is left out without DLC.
            for (int i = 0; i < 15; i++) Assert.Equal("FULFILLED", game.Redeem("viewer" + i, "Random Drone"));
            Assert.All(Drones(), b => Assert.DoesNotMatch("Backup|Scrap", b.master.gameObject.name));
            Assert.Equal(15, Drones().Length);
        }

        [Fact]
        public void EmptyRandomPoolCancels()
        {
            // 'Drone' occurs in every master name, so the pool is empty.
            using var game = new Game("[Drone]\nRandomExcludeContains = Drone\n");
            game.Authorize();
            game.Do("run");
            Assert.Equal("CANCELED", game.Redeem("alice", "Random Drone"));
        }

        [Fact]
        public void BoughtDroneTakesAChattersNameOncePerViewer()
        {
            using var game = new Game();
            game.Authorize();
            // The nightbot line leaves Dave as the only chatter who can name a drone.
            game.Do("chat nightbot Use !commands");
            game.Do("chat dave hello");
            game.Do("run");
            game.Do("buy MissileDroneMaster");
            // The chatter list comes a minute after connecting; only Dave may name the drone.
            game.Expect("Drone MissileDroneMaster(Clone) was named after viewer Dave", 75f);
            game.Do("buy FlameDroneMaster");
            game.Host.Wait(2.5f);
            // Dave has already named the first drone, so the second drone keeps its body name
            // token.
            Assert.Equal(new[] { "Dave", "FLAMEDRONE_BODY_NAME" }, Drones().Select(b => b.baseNameToken));
        }

        [Fact]
        public void NameTagShowsAboveTheDrone()
        {
            using var game = new Game();
            game.Authorize();
            game.Do("run");
            game.Redeem("alice", "Gunner Drone");
            game.Host.Wait(0.2f);
            // The tag is a 300x30 box at (810,331) with full alpha.
            Assert.Contains("\"Alice\" at (810,331) 300x30 alpha 1.00", game.Screen());
        }

        [Fact]
        public void ChatLineShowsAboveTheOwnersDrone()
        {
            // Chat lines last 2 seconds and are cut to 12 characters.
            using var game = new Game("[Messages]\nSeconds = 2\nMaxLength = 12\n");
            game.Authorize();
            game.Do("run");
            game.Redeem("alice", "Gunner Drone");
            game.Do("chat bob no drone here");
            game.Do("chat alice hi Kappa there");
            game.Host.Wait(0.3f);
            string screen = game.Screen();
            // Kappa is dropped from the line, and bob's line is not shown because he has no drone.
            Assert.Contains("\"hi there\"", screen);
            Assert.DoesNotContain("no drone", screen);
            game.Do("chat alice !points");
            game.Host.Wait(0.3f);
            // A line starting with '!' is ignored and the previous line stays.
            Assert.Contains("\"hi there\"", game.Screen());
            game.Do("chat alice abcdefghijklmnopqrstuvwxyz");
            game.Host.Wait(0.3f);
            // 26 letters are cut to the first 12 plus an ellipsis.
            Assert.Contains("\"abcdefghijkl…\"", game.Screen());
            game.Host.Wait(1.2f);
            // At about 1.5 of its 2 seconds the line is fading (alpha at most 0.6x), and after 2.5
            // seconds it is gone.
            Assert.Matches("abcdefghijkl….* alpha 0\\.[0-6]", game.Screen());
            game.Host.Wait(1f);
            Assert.DoesNotContain("abc", game.Screen());
        }
    }
}
