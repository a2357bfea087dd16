using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CardGame.Board;
using CardGame.Engine;
using GAP_ParticleSystemController;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;
using HostBoard = CardGame.Host.Board;

// The Unity stand-in keeps one player loop and one GUI for the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CardGame.Tests
{
    /// <summary>Each test starts BoardDemo through the host example and ends Unity's run afterwards.</summary>
    public abstract class BoardTestBase : IDisposable
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        protected BoardDemo board;

        protected BoardDemo Start(bool humanPlays = true, string save = null, string data = null)
        {
            UnityEngine.Random.InitState(7);
            board = HostBoard.Start(save, humanPlays);
            if (data != null) Application.streamingAssetsPath = data;
            HostBoard.Step();
            return board;
        }

        protected T Get<T>(string field) => (T)typeof(BoardDemo).GetField(field, All).GetValue(board);
        protected void Set(string field, object value) => typeof(BoardDemo).GetField(field, All).SetValue(board, value);
        protected object Call(string method, params object[] args) => typeof(BoardDemo).GetMethod(method, All).Invoke(board, args);
        protected Game Game => Get<Game>("game");
        protected static bool Shown(string text) => GUI.Drawn.Exists(d => d.text == text);

        /// <summary>Steps until one of the texts is drawn; returns it, or null when the frames run out.</summary>
        protected static string StepUntil(int frames, params string[] texts)
        {
            for (int i = 0; i < frames; i++, HostBoard.Step())
                foreach (string t in texts) if (Shown(t)) return t;
            return null;
        }

        /// <summary>
        /// Plays the human seat from the board's own buttons to the end: each turn the first creature
        /// the engine allows is played from the hand, then everyone eligible attacks.
        /// </summary>
        protected string PlayHumanToEnd(int frames = 40000)
        {
            for (int i = 0; i < frames; i++)
            {
                string seen = StepUntil(1, "Victory", "Defeat", "Draw", "Your turn", "Pick your attackers");
                if (seen == "Victory" || seen == "Defeat" || seen == "Draw") return seen;
                if (seen == "Pick your attackers") { HostBoard.Press("Select all"); HostBoard.Press("Attack"); continue; }
                if (GUI.Drawn.Exists(d => d.text.StartsWith("Pick who "))) { HostBoard.Press("Most HP first for the rest"); continue; }
                if (seen != "Your turn") continue;
                GameAction play = Game.GetLegalActions().FirstOrDefault(a => a.Kind == ActionKind.PlayCreature);
                if (play.Kind == ActionKind.PlayCreature && HostBoard.Press(Game.Players[0].Hand[play.HandIndex].Name)) continue;
                if (!HostBoard.Press("Attack phase")) HostBoard.Press(Shown("End turn") ? "End turn" : "End turn (no attack)");
            }
            return null;
        }

        public void Dispose() => UnityEngine.Host.Quit();
    }

    public class BoardTests : BoardTestBase
    {
        [Fact]
        public void WatchedGamePlaysOutBetweenTwoAgentsAndDrawsTheResult()
        {
            string save = Directory.CreateTempSubdirectory("cg-watch").FullName;
            int played = AudioSource.Played.Count;
            Start(humanPlays: false, save: save);
            Assert.NotNull(Game);
            string result = null;
            for (int i = 0; i < 40000 && result == null; i++, HostBoard.Step())
                result = GUI.Drawn.Select(d => d.text).FirstOrDefault(t => t.StartsWith("Player ") && t.Contains(" wins  (") || t.StartsWith("Draw  ("));
            Assert.True(Game.IsOver);
            Assert.Equal(Game.Winner < 0 ? "Draw" : "Player " + (Game.Winner + 1) + " wins", result.Substring(0, result.IndexOf("  (")));
            Assert.Contains(GUI.Drawn, d => d.text.Contains("== Game over"));
            Assert.Contains("sfx card_play", AudioSource.Played.Skip(played));
            string log = string.Concat(Directory.GetFiles(Path.Combine(save, "duel_logs")).Select(File.ReadAllText));
            Assert.Contains("Result: " + (Game.Winner < 0 ? "draw" : "seat " + Game.Winner + " wins"), log);
        }

        [Fact]
        public void StringsAndIntroComeFromTheDataFolderAndTheMenuPlaysItsMusic()
        {
            string data = Directory.CreateTempSubdirectory("cg-data").FullName;
            Directory.CreateDirectory(Path.Combine(data, "CardGame"));
            foreach (string f in Directory.GetFiles(EngineDataTests.DataDir()))
                File.Copy(f, Path.Combine(data, "CardGame", Path.GetFileName(f)));
            string strings = Path.Combine(data, "CardGame", "strings.json"), intro = Path.Combine(data, "CardGame", "intro.json");
            File.WriteAllText(strings, File.ReadAllText(strings).Replace("\"Practice duel\"", "\"Duel d'essai\""));
            File.WriteAllText(intro, File.ReadAllText(intro).Replace("\"Welcome\"", "\"Bienvenue\""));
            int played = AudioSource.Played.Count;

            Start(data: data);
            Assert.True(HostBoard.PressWhenShown("Duel d'essai"));
            Assert.True(HostBoard.PressWhenShown("< Menu"));
            Assert.True(HostBoard.PressWhenShown("Replay intro"));
            Assert.True(Shown("Bienvenue"));
            Assert.True(Shown("1 / 3"));
            HostBoard.Press("Next");
            Assert.True(Shown("2 / 3"));
            Assert.Contains("music theme", AudioSource.Played.Skip(played));
        }

        [Fact]
        public void DeckBuilderAddsWithinTheRulesSavesAndReadsTheDeckBack()
        {
            string save = Directory.CreateTempSubdirectory("cg-coll").FullName;
            Start(save: save);
            HostBoard.PressWhenShown("Practice duel");
            Assert.True(HostBoard.PressWhenShown("Build a new deck"));
            for (int i = 0; i < 5; i++) HostBoard.Press("Shell");
            Assert.True(Shown("in deck 3 / own 3"));
            Assert.True(HostBoard.Press("x3"));
            Assert.True(Shown("in deck 2 / own 3"));
            Assert.True(HostBoard.Press("Save"));
            Assert.True(Shown("Saved."));
            Assert.Contains("\"shell\"", File.ReadAllText(Path.Combine(save, "card_collection.json")));
            UnityEngine.Host.Quit();

            Start(save: save);
            HostBoard.PressWhenShown("Practice duel");
            Assert.True(HostBoard.PressWhenShown("Deck 1"));
            Assert.True(HostBoard.Press("Edit"));
            Assert.True(Shown("in deck 2 / own 3"));
        }

        [Fact]
        public void PracticeDuelPlaysFromTheMenuToItsResult()
        {
            Start();
            Assert.True(Shown("logo placeholder"));
            Assert.True(HostBoard.PressWhenShown("Practice duel"));
            Assert.True(HostBoard.PressWhenShown("Growth"));
            Assert.True(Shown("Coin flip"));
            Assert.True(HostBoard.PressWhenShown("Click anywhere to start"));
            string result = PlayHumanToEnd();
            Assert.True(Game.IsOver);
            Assert.Equal(result, Call("HumanResultText"));
            Assert.Equal(Game.Winner < 0 ? "Draw" : Game.Winner == 0 ? "Victory" : "Defeat", result);
            Assert.Contains(Game.Log, l => l.Contains("p0 attacks with"));
            Assert.Contains(Game.Log, l => l.Contains("p0 plays"));
        }

        [Fact]
        public void TargetsAreMatchedByKindAndIdAndThePickHandsTheEngineTheLargestAmount()
        {
            Start();
            Set("targetOptions", new List<GameAction>
            {
                new GameAction(ActionKind.CastSpell, 2, 1, TargetKind.OwnPlayer, 0),
                new GameAction(ActionKind.CastSpell, 2, 3, TargetKind.OwnPlayer, 0),
                new GameAction(ActionKind.CastSpell, 2, 1, TargetKind.OwnCreature, 5),
            });
            Assert.True((bool)Call("IsTarget", TargetKind.OwnPlayer, 0));
            Assert.True((bool)Call("IsTarget", TargetKind.OwnCreature, 5));
            Assert.False((bool)Call("IsTarget", TargetKind.EnemyCreature, 5));
            Assert.False((bool)Call("IsTarget", TargetKind.EnemyPlayer, 0));
            Assert.False((bool)Call("IsTarget", TargetKind.OwnCreature, 6));

            Call("PickTarget", TargetKind.EnemyPlayer, 0);
            Assert.Null(Get<GameAction?>("humanAction"));
            Call("PickTarget", TargetKind.OwnPlayer, 0);
            Assert.Equal(new GameAction(ActionKind.CastSpell, 2, 3, TargetKind.OwnPlayer, 0), Get<GameAction?>("humanAction"));
            Assert.Empty(Get<List<GameAction>>("targetOptions"));
            Assert.Equal(-1, Get<int>("targetingHand"));
        }

        [Fact]
        public void HandClicksPlayAtOnceAskForATargetOrSayWhyNot()
        {
            Start();
            HostBoard.PressWhenShown("Practice duel");
            HostBoard.PressWhenShown("Growth");
            var playCreature = new GameAction(ActionKind.PlayCreature, 0);
            var targets = new List<GameAction>
            {
                new GameAction(ActionKind.CastSpell, 1, 0, TargetKind.EnemyCreature, 9),
                new GameAction(ActionKind.CastSpell, 1, 0, TargetKind.EnemyPlayer, 0),
            };
            Set("humanLegal", new List<GameAction>(targets) { playCreature });

            Call("OnHandCardClicked", 0);
            Assert.Equal(playCreature, Get<GameAction?>("humanAction"));

            Set("humanAction", null);
            Call("OnHandCardClicked", 1);
            Assert.Null(Get<GameAction?>("humanAction"));
            Assert.Equal(1, Get<int>("targetingHand"));
            Assert.Equal(targets, Get<List<GameAction>>("targetOptions"));
            Assert.Equal("Targeting", Get<object>("hmode").ToString());

            // A card the engine offers nothing for: the player is told why, and nothing is played.
            Call("CancelTargeting");
            Set("humanMessage", "");
            Call("OnHandCardClicked", 2);
            Assert.Null(Get<GameAction?>("humanAction"));
            Assert.Equal("Main", Get<object>("hmode").ToString());
            bool poor = Game.Players[0].Hand[2].Cost > Game.Players[0].Mana;
            Assert.Equal(poor ? "Not enough mana" : "You can't play that now", Get<string>("humanMessage"));
        }

        [Fact]
        public void LevelsAndPackTiersFollowTheXpTable()
        {
            Start();
            int[] xp = board.xpToReachLevel;
            Assert.Equal(1, Call("LevelFor", 0));
            Assert.Equal(2, Call("LevelFor", xp[1]));
            Assert.Equal(2, Call("LevelFor", xp[2] - 1));
            Assert.Equal(xp.Length, Call("LevelFor", xp[xp.Length - 1] + 1000));
            Assert.Equal(new[] { 1, 1, 2, 2, 3, 3 }, new[] { 1, 2, 3, 4, 5, 9 }.Select(l => (int)Call("TierForLevel", l)));
        }

        [Fact]
        public void TheJourneyMapDependsOnlyOnItsSeed()
        {
            Start();
            string Map(int seed) { Call("GenerateMap", seed); return JsonConvert.SerializeObject(Get<object>("mapNodes")); }
            string first = Map(42);
            Assert.Contains("\"type\":3", first);
            Assert.Equal(first, Map(42));
            Assert.NotEqual(first, Map(43));
        }

        [Fact]
        public void DeckRulesCheckSizeCopiesAndOwnership()
        {
            Start();
            Call("EnsureCollection");
            var data = Get<CardGame.Data.GameData>("data");
            var counts = new Dictionary<string, int>();
            foreach (CardDef c in data.Decks[0].Cards) counts[c.Id] = counts.TryGetValue(c.Id, out int n) ? n + 1 : 1;
            object[] args = { counts, null };
            Assert.True((bool)Call("IsLegal", args));
            string top = counts.OrderByDescending(kv => kv.Value).First().Key;
            counts[top]--;
            Assert.False((bool)Call("IsLegal", args));
            Assert.Equal($"needs {data.Config.DeckSize} cards (has {data.Config.DeckSize - 1})", args[1]);
            // The size is kept at DeckSize, so only the copies rule is broken.
            for (int extra = data.Config.MaxCopiesPerCard - counts[top]; extra > 0; extra--)
                counts[counts.Keys.First(k => k != top && counts[k] > 0)]--;
            counts[top] = data.Config.MaxCopiesPerCard + 1;
            Assert.False((bool)Call("IsLegal", args));
            Assert.StartsWith("too many copies", (string)args[1]);

            CardDef card = data.Cards[top];
            var edit = Get<Dictionary<string, int>>("editCounts");
            edit[top] = data.Config.MaxCopiesPerCard;
            Assert.False((bool)Call("CanAdd", card));
            edit.Clear();
            Assert.Equal(Get<CollectionSave>("save").owned.Exists(e => e.id == top && e.count > 0), (bool)Call("CanAdd", card));
        }

        [Fact]
        public void ParticleCurvesAndGradientsComeBackFromTheirSerializableForm()
        {
            var curve = new AnimationCurve(new Keyframe(0f, 1f, 0.5f, -0.5f), new Keyframe(0.7f, 3f)) { preWrapMode = WrapMode.PingPong, postWrapMode = WrapMode.Loop };
            AnimationCurve back = new SerializableAnimationCurve(curve).GetAnimationCurve();
            Assert.Equal(curve.keys, back.keys);
            Assert.Equal(WrapMode.PingPong, back.preWrapMode);
            Assert.Equal(WrapMode.Loop, back.postWrapMode);

            var gradient = new Gradient { mode = GradientMode.Fixed };
            gradient.SetKeys(new[] { new GradientColorKey(Color.red, 0f), new GradientColorKey(new Color(0.1f, 0.2f, 0.3f, 1f), 1f) },
                             new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.25f, 0.6f) });
            Gradient g = new SerializableGradient(gradient).GetGradient();
            Assert.Equal(gradient.colorKeys, g.colorKeys);
            Assert.Equal(gradient.alphaKeys, g.alphaKeys);
            Assert.Equal(GradientMode.Fixed, g.mode);
        }
    }
}
