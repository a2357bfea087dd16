/*
 * Checks data loading and full duels in the engine, without the board. The shipped data must load
 * with every listed spell effect and with decks of exactly DeckSize cards. A misspelled config key
 * and an unknown deck card must each be rejected with a message naming them. Duels between factory
 * agents must end with a winner or a draw, plus a reason. DataDir is also used by BoardTests to
 * copy the shipped folder.
 */
using System;
using System.IO;
using CardGame.Data;
using CardGame.Engine;
using Xunit;

namespace CardGame.Tests
{
    public class EngineDataTests
    {
        /// <summary>The shipped StreamingAssets/CardGame folder, found from the test's own folder upward.</summary>
        public static string DataDir()
        {
            // Walks up from the test binaries' folder until one contains StreamingAssets. If no
            // folder up to the root has it, Parent becomes null and the loop throws.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "StreamingAssets"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, "StreamingAssets", "CardGame");
        }

        [Fact]
        public void ShippedDataLoadsWithEverySpellEffect()
        {
            GameData data = GameDataLoader.Load(DataDir());
            Assert.True(data.Decks.Count >= 2);
            Assert.NotEmpty(data.Champions);
            // Each listed effect needs at least one spell card that uses it.
            foreach (SpellEffect e in new[] { SpellEffect.Shield, SpellEffect.Heal, SpellEffect.Damage, SpellEffect.HealPlayer, SpellEffect.CostCap })
                Assert.Contains(data.Cards.Values, c => c.Kind == CardKind.Spell && c.Effect == e);
            Assert.All(data.Decks, d => Assert.Equal(data.Config.DeckSize, d.Cards.Count));
        }

        [Fact]
        public void BadFilesAreRejectedWithTheirMessage()
        {
            // A unique temp folder holding copies of the three shipped files.
            string dir = Path.Combine(Path.GetTempPath(), "cg-bad-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string f in new[] { "game_config.json", "cards.json", "decks.json" })
                File.Copy(Path.Combine(DataDir(), f), Path.Combine(dir, f));
            // The misspelled key must be named in the loader's error.
            File.WriteAllText(Path.Combine(dir, "game_config.json"), "{ \"deck_sise\": 30 }");
            var e = Assert.Throws<ArgumentException>(() => GameDataLoader.Load(dir));
            Assert.Contains("Unknown config key 'deck_sise'", e.Message);

            // The good config is put back, so only the deck file is bad on the second load.
            File.Copy(Path.Combine(DataDir(), "game_config.json"), Path.Combine(dir, "game_config.json"), true);
            File.WriteAllText(Path.Combine(dir, "decks.json"), "{ \"decks\": [ { \"id\": \"x\", \"cards\": [ { \"card\": \"nope\" } ] } ] }");
            e = Assert.Throws<ArgumentException>(() => GameDataLoader.Load(dir));
            Assert.Contains("unknown card 'nope'", e.Message);
            Directory.Delete(dir, true);
        }

        [Theory]
        [InlineData("hard", "random", 1UL)]
        [InlineData("aggro", "control", 7UL)]
        public void DuelBetweenFactoryAgentsEndsWithWinnerOrDraw(string a, string b, ulong seed)
        {
            GameData data = GameDataLoader.Load(DataDir());
            // Both agents draw from one Rng built from the same seed as the game.
            var game = new Game(data.Config, data.Decks[0].Cards, data.Decks[1].Cards, seed, true);
            var rng = new Rng(seed);
            game.Run(AgentFactory.Create(a, rng), AgentFactory.Create(b, rng));
            Assert.True(game.IsOver);
            // Winner is -1 for a draw or a seat index of 0 or 1, and every ending must give a
            // reason.
            Assert.InRange(game.Winner, -1, 1);
            Assert.False(string.IsNullOrEmpty(game.EndReason));
        }
    }
}
