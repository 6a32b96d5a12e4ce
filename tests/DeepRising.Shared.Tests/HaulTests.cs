/*
 * Exercises the haul minigame. A seeded HaulGame is advanced one Step at a time with a pull from 0
 * to 255, and those pulls are carried to the server as hex text. Replay then plays the same rules
 * and pulls again to reach the outcome. The tests rely on a game being fully determined by its
 * rules, seed included, and its list of pulls.
 */
using System.Collections.Generic;
using DeepRising.Shared;
using Xunit;

namespace DeepRising.Shared.Tests
{
    public class HaulTests
    {
        /// <summary>
        /// Default FishHaul out of the sun; only the seed varies between games.
        /// </summary>
        private static HaulGameRules Rules(uint seed = 12345) =>
            HaulRules.GameFor(new FishHaul(), inSun: false, seed);

        // Pulls while the marker is under the fish, as a player keeping it on.
        private static List<int> PlayKeepingOn(HaulGame game)
        {
            var pulls = new List<int>();
            while (game.Outcome == HaulOutcome.Unfinished)
            {
                // A full pull while the marker sits below the fish, none otherwise.
                var pull = game.Marker < game.Fish ? HaulGame.FullPull : 0;
                pulls.Add(pull);
                game.Step(pull);
            }
            return pulls;
        }

        [Fact]
        public void AHaulPlayedIsReplayedToTheSameOutcomeThroughChat()
        {
            var game = new HaulGame(Rules());
            var pulls = PlayKeepingOn(game);
            Assert.Equal(HaulOutcome.Boated, game.Outcome);

            // Sent in parts of at most 160 steps, read back, replayed by the server.
            var heard = new List<int>();
            for (int sent = 0; sent < pulls.Count; sent += 160)
            {
                // Each part holds at most 160 steps, written as hex without spaces.
                var text = HaulInput.ToText(pulls, sent, System.Math.Min(160, pulls.Count - sent));
                Assert.DoesNotContain(" ", text);
                // The allowance shrinks by the steps already heard, capping the whole answer at
                // 900 steps.
                Assert.True(HaulInput.TryParse(text, 900 - heard.Count, out var part));
                heard.AddRange(part);
            }
            Assert.Equal(HaulOutcome.Boated, HaulGame.Replay(Rules(), heard, out var used));
            // The replay uses every step sent, so no pull after the catch is left over.
            Assert.Equal(pulls.Count, used);
        }

        [Fact]
        public void TheSeedDecidesHowTheFishSwims()
        {
            var one = new HaulGame(Rules(1));
            var other = new HaulGame(Rules(2));
            for (int i = 0; i < 100; i++) { one.Step(0); other.Step(0); }
            Assert.NotEqual(one.Fish, other.Fish);
            // With no pull the marker stays at 0.
            Assert.Equal(0f, one.Marker);
        }

        [Fact]
        public void ALineLeftSlackBreaksAndPullsThatRunOutLetGo()
        {
            var slack = new HaulGame(Rules());
            while (slack.Outcome == HaulOutcome.Unfinished) slack.Step(0);
            Assert.Equal(HaulOutcome.LineBreak, slack.Outcome);
            // An all-slack line breaks after 10 to 12 seconds of steps.
            Assert.InRange(slack.Steps * HaulGame.StepSeconds, 10f, 12f);

            // The pulls end before the fish is boated, and running out of input after all 3 steps
            // counts as letting go.
            Assert.Equal(HaulOutcome.LetGo, HaulGame.Replay(Rules(), new List<int> { 255, 0, 255 }, out var used));
            Assert.Equal(3, used);
        }

        [Fact]
        public void TheFishWinsWhenTheTimeRunsOut()
        {
            var rules = Rules();
            rules.TimeLimit = 2f;
            var game = new HaulGame(rules);
            PlayKeepingOn(game);
            // With a 2 second limit the game stops after 40 steps, which puts a step at 0.05
            // seconds, with no time left.
            Assert.Equal((HaulOutcome.TimedOut, 40, 0f), (game.Outcome, game.Steps, game.SecondsLeft));
        }

        [Fact]
        public void TheSunAndTheReelShortenTheHaul()
        {
            var haul = new FishHaul { Seconds = 10f, SunFactor = 0.5f };
            // 10 seconds times the sun factor 0.5 times the reel's 0.7 gives 3.5.
            Assert.Equal(3.5f, HaulRules.GameFor(haul, inSun: true, 1, 0.7f).Seconds, 4);
            Assert.Equal(HaulState.TooWeak, HaulRules.StateOf(haul, 0.2f, 0f));
            Assert.Equal(HaulState.TooFar, HaulRules.StateOf(haul, 1f, 16f));
            // A strength of 0.2 is too weak; at full strength a distance of 15 still holds and 16
            // is too far.
            Assert.Equal(HaulState.Holding, HaulRules.StateOf(haul, 1f, 15f));
        }

        [Fact]
        public void AnswerTextIsReadOnlyWhenItIsStepsThatFit()
        {
            Assert.Equal("-", HaulInput.ToText(new List<int>(), 0, 0));
            Assert.True(HaulInput.TryParse("-", 0, out var none));
            Assert.Empty(none);
            // Two hex digits per step: 00, 80 and FF read as 0, 128 and 255.
            Assert.Equal(new[] { 0, 128, 255 }, HaulInput.TryParse("0080FF", 3, out var steps) ? steps : null);
            // Three steps against a limit of 2 are refused, as are spaces, an odd digit count,
            // non-hex text and null.
            Assert.False(HaulInput.TryParse("0080FF", 2, out _));
            Assert.False(HaulInput.TryParse("00 8", 5, out _));
            Assert.False(HaulInput.TryParse("zz", 5, out _));
            Assert.False(HaulInput.TryParse(null, 5, out _));
            // PullOf clamps to 0 and 255, and 0.5 gives 128.
            Assert.Equal((0, 128, 255), (HaulGame.PullOf(-1f), HaulGame.PullOf(0.5f), HaulGame.PullOf(2f)));
        }
    }
}
