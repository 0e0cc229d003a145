/*
 * These tests use a Twitch object, either made by Game.NewTwitch or held by the Game, and check
 * its rewards and redemptions as well as the token file in the game's persistent folder. Until
 * keeps game time running until its condition holds, and Expect, Dialog and Until sometimes take a
 * longer time value. One test shares the same Twitch object and folder between two Game instances
 * to check what a restart keeps, and then deletes the folder itself.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    // Jobs against the Twitch stand-in: sign-in, rewards on the channel, pause, removal, reconnects.
    public class TwitchTests
    {
        [Fact]
        public void AuthorizeSavesBothTokensAndRefusesASecondPress()
        {
            using var game = new Game();
            game.Do("press 5");
            // The second press comes while the first sign-in is still pending, so it is refused
            // with a dialog.
            game.Do("press 5");
            game.Dialog("Authorization is already in progress");
            // Approve is retried until it succeeds, which needs the code requested by the first
            // press.
            game.Until(() => game.Twitch.Approve(), "a code to approve");
            game.Dialog("Twitch connected.");
            string[] tokens = File.ReadAllLines(Path.Combine(game.Host.GameFolder, "persistent", "TwitchDrones.auth"));
            // The auth file holds exactly two lines of 32 characters each, one for each token.
            Assert.Equal(2, tokens.Length);
            Assert.All(tokens, t => Assert.Equal(32, t.Length));
        }

        [Fact]
        public void UnknownClientIdIsRejected()
        {
            using var game = new Game("[Twitch]\nClientId = someoneelsesapp\n");
            game.Do("press 5");
            // The dialog must also pass on Twitch's own error text for the unknown client.
            Assert.Contains("invalid client", game.Dialog("Twitch rejected the authorization request."));
        }

        [Fact]
        public void EnableCreatesRewardsAndARestartAdoptsThem()
        {
            // The Twitch object and the folder are made outside both Game instances so that they
            // outlive the first one.
            using var twitch = Game.NewTwitch();
            string folder = Game.NewFolder();
            using (var game = new Game("[Twitch]\nRemove rewards on game exit = false\n", twitch, folder))
            {
                game.Authorize();
                // The default rewards, in channel order, cost 100, 150 and 250.
                Assert.Equal(new[] { "Gunner Drone 100", "Healing Drone 150", "Random Drone 250" },
                             twitch.Rewards.Select(r => r.Title + " " + r.Cost));
            }
            // Remove rewards on game exit was off: they stay, and the next start takes them over.
            Assert.Equal(3, twitch.Rewards.Count);
            // The second start signs in with the token saved in the shared folder; it takes over
            // the existing rewards instead of creating new ones, so the count stays at 3.
            using (var game = new Game("[Twitch]\nEnable Twitch integration = true\n", twitch, folder))
            {
                game.Expect("Reward 'Random Drone' already exists on the channel");
                game.Expect("Subscribed to chat messages");
                Assert.Equal(3, twitch.Rewards.Count);
            }
            // Now it was on (the default): quitting removed them.
            Assert.Empty(twitch.Rewards);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void RewardsArePausedOutsideARun()
        {
            using var game = new Game();
            game.Authorize();
            // After sign-in the rewards are paused in the menu, become active once a run starts
            // and are paused again when the game returns to the menu.
            game.Until(() => game.Twitch.Rewards.All(r => r.Paused), "paused in the menu");
            game.Do("run");
            game.Until(() => game.Twitch.Rewards.All(r => !r.Paused), "active in a run");
            game.Do("menu");
            game.Until(() => game.Twitch.Rewards.All(r => r.Paused), "paused again in the menu");
        }

        [Fact]
        public void DisableRemovesOnlyTheConfiguredRewards()
        {
            using var game = new Game();
            // A reward created before sign-in does not belong to the game, so disabling removes
            // only the 3 configured rewards and leaves this one.
            game.Twitch.CreateReward("Hydrate", 50);
            game.Authorize();
            game.Do("toggle 1");
            game.Dialog("Integration disabled, rewards removed from the channel: 3");
            Assert.Equal("Hydrate", Assert.Single(game.Twitch.Rewards).Title);
        }

        [Fact]
        public void ExpiredTokenIsRefreshedAndARevokedAppAsksToAuthorizeAgain()
        {
            using var game = new Game();
            game.Authorize();
            string auth = Path.Combine(game.Host.GameFolder, "persistent", "TwitchDrones.auth");
            string before = File.ReadAllText(auth);
            game.Do("expire");
            game.Do("reconnect");
            game.Expect("Twitch asks to reconnect");
            // Splitting on the phrase gives 3 pieces once it has appeared twice, at sign-in and
            // after the reconnect; the changed file shows that the expired token was replaced.
            game.Until(() => game.Host.Output.Split("Subscribed to chat messages").Length == 3, "subscribed again", 25f);
            Assert.NotEqual(before, File.ReadAllText(auth));

            game.Do("revoke");
            game.Expect("Twitch revoked the subscription, reconnecting");
            game.Dialog("Twitch: authorization is needed", 25f);
            // After the revocation the token file is left blank and the dialog asks the streamer
            // to authorize again.
            Assert.Equal("", File.ReadAllText(auth).Trim());
        }
    }
}
