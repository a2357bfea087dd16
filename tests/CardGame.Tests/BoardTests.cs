/*
 * Drives BoardDemo end to end through the host's Board helper. Each test starts a board, steps
 * frames, presses buttons by their drawn caption and reads what the GUI drew. Where a screen can't
 * show some state, it reaches private fields and methods by reflection. BoardTestBase holds the
 * started board and the shared walkers: StepUntil waits for a caption, PlayHumanToEnd plays a duel
 * from the human seat, and PassScreen and Travel move through adventure screens and the map. Every
 * test must call Start before it touches board, Game or Save, and Dispose quits the run after each
 * test.
 */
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
        /// <summary>
        /// Reflection flags wide enough to reach public, private, instance and static members of
        /// BoardDemo, so Get, Set and Call find a member whatever its access.
        /// </summary>
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Set by Start. The reflection helpers read and write this instance, so they only work
        /// after Start has run.
        /// </summary>
        protected BoardDemo board;

        /// <summary>
        /// Unity's random generator is seeded before the board is built, so draws and choices
        /// repeat from run to run. The data path is assigned after starting but before the first
        /// Step. The data-folder test relies on this order to see its edited strings on the menu. A
        /// null data argument leaves the path as it was.
        /// </summary>
        protected BoardDemo Start(bool humanPlays = true, string save = null, string data = null)
        {
            UnityEngine.Random.InitState(7);
            board = HostBoard.Start(save, humanPlays);
            if (data != null) Application.streamingAssetsPath = data;
            HostBoard.Step();
            return board;
        }

        /// <summary>
        /// Get, Set and Call look members up by name. If a name doesn't exist, GetField or
        /// GetMethod returns null and the call fails with a null reference. Get's cast throws if
        /// the stored value has another type.
        /// </summary>
        protected T Get<T>(string field) => (T)typeof(BoardDemo).GetField(field, All).GetValue(board);
        protected void Set(string field, object value) => typeof(BoardDemo).GetField(field, All).SetValue(board, value);
        protected object Call(string method, params object[] args) => typeof(BoardDemo).GetMethod(method, All).Invoke(board, args);
        /// <summary>
        /// Read from the board's private field on every access, so it always gives the game the
        /// board currently holds.
        /// </summary>
        protected Game Game => Get<Game>("game");
        /// <summary>
        /// Needs an exact match of the whole drawn text; captions that go on past a known part need
        /// StartsWith, as PressPrefix does.
        /// </summary>
        protected static bool Shown(string text) => GUI.Drawn.Exists(d => d.text == text);

        /// <summary>Steps until one of the texts is drawn; returns it, or null when the frames run out.</summary>
        protected static string StepUntil(int frames, params string[] texts)
        {
            // The check runs before each Step, so a text already drawn is returned without
            // stepping. With frames set to 1 it checks the current frame, then steps once. Texts
            // are tried in the given order, so an earlier one wins when several are drawn.
            for (int i = 0; i < frames; i++, HostBoard.Step())
                foreach (string t in texts) if (Shown(t)) return t;
            // None of the texts appeared within the given number of frames.
            return null;
        }

        /// <summary>
        /// Plays the human seat from the board's own buttons to the end: each turn the cards the
        /// engine allows are played from the hand, a target being picked on the board where one is
        /// asked for, then everyone eligible attacks, each attacker at the other side's first creature.
        /// </summary>
        protected string PlayHumanToEnd(int frames = 40000)
        {
            // Each pass checks one frame and makes at most one move, so frames bounds both the
            // time and the number of moves.
            for (int i = 0; i < frames; i++)
            {
                // Result captions are listed first, so the end of the game is caught before any
                // prompt drawn on the same frame.
                string seen = StepUntil(1, "Victory", "Defeat", "Draw", "Your turn", "Pick your attackers", "Pick a target (Esc / right-click cancels)");
                if (seen == "Victory" || seen == "Defeat" || seen == "Draw") return seen;
                // Selects every eligible creature, then confirms the attack.
                if (seen == "Pick your attackers") { HostBoard.Press("Select all"); HostBoard.Press("Attack"); continue; }
                // Any prompt starting with 'Pick who ' is answered by pressing the name of seat
                // 1's first board creature. That creature must exist, or the index throws.
                if (GUI.Drawn.Exists(d => d.text.StartsWith("Pick who "))) { HostBoard.Press(Game.Players[1].Board[0].Def.Name); continue; }
                if (seen != null && seen.StartsWith("Pick a target"))
                {
                    // The first option the board offers is taken. Players are pressed by the fixed
                    // captions 'Opponent' and 'You'. A creature is pressed by the name of the card
                    // with that id, on seat 0 for own creatures and on seat 1 otherwise.
                    GameAction t = Get<List<GameAction>>("targetOptions")[0];
                    HostBoard.Press(t.Target == TargetKind.EnemyPlayer ? "Opponent" : t.Target == TargetKind.OwnPlayer ? "You"
                        : Game.Players[t.Target == TargetKind.OwnCreature ? 0 : 1].Board.First(c => c.Id == t.TargetId).Def.Name);
                    continue;
                }
                // Any other prompt, including none at all, just moves on to the next frame.
                if (seen != "Your turn") continue;
                // Only actions that come from the hand and are not DoneMain count. The first such
                // action the engine lists is played by pressing its card's name in seat 0's hand.
                GameAction play = Game.GetLegalActions().FirstOrDefault(a => a.Kind != ActionKind.DoneMain && a.HandIndex >= 0);
                if (play.Kind != ActionKind.DoneMain && HostBoard.Press(Game.Players[0].Hand[play.HandIndex].Name)) continue;
                // When nothing was played, the turn goes to the attack phase if that button
                // exists. Otherwise it ends through whichever end-turn caption is drawn.
                if (!HostBoard.Press("Attack phase")) HostBoard.Press(Shown("End turn") ? "End turn" : "End turn (no attack)");
            }
            // The frame budget ran out before a result caption appeared.
            return null;
        }

        /// <summary>Presses the first drawn text that starts with prefix (a button row whose caption carries a number).</summary>
        protected static bool PressPrefix(string prefix)
        {
            // Only enabled items count, so a greyed-out row with the same prefix is passed over.
            GuiItem item = GUI.Drawn.FirstOrDefault(d => d.enabled && d.text.StartsWith(prefix));
            // Only the caption's first line is pressed, so text on later lines need not be known.
            return item != null && HostBoard.Press(item.text.Split('\n')[0]);
        }

        /// <summary>From the main menu: a new adventure with the first difficulty and champion, through the intro to the map.</summary>
        protected void BeginAdventure()
        {
            // PressWhenShown waits for the menu; each later press expects its screen to appear
            // straight after the one before. The first Choose takes the difficulty and the second
            // the champion. Next, Next and Begin then pass the intro.
            Assert.True(HostBoard.PressWhenShown("New adventure"));
            Assert.True(HostBoard.Press("Choose"));
            Assert.True(Shown("Choose your champion"));
            Assert.True(HostBoard.Press("Choose"));
            Assert.True(HostBoard.Press("Next") && HostBoard.Press("Next") && HostBoard.Press("Begin"));
        }

        /// <summary>
        /// Read fresh on every access. Tests assign its fields through this reference to change the
        /// board's save directly.
        /// </summary>
        protected CollectionSave Save => Get<CollectionSave>("save");

        /// <summary>
        /// One step of a walk that is not on the map: an encounter is fought, a duel played to its end
        /// and its result taken, a reward's first card kept, a found card accepted. False on the map.
        /// </summary>
        protected bool PassScreen()
        {
            // Buttons that continue, leave or start a fight are tried first, and the first press
            // that succeeds ends this step.
            if (HostBoard.Press("Fight") || HostBoard.Press("Continue") || HostBoard.Press("Back to the map") || HostBoard.Press("Keep trying")
                || HostBoard.Press("Claim your reward") || HostBoard.Press("Leave the store") || HostBoard.Press("Leave the station")) return true;
            // A reward keeps the first card in the board's private choice list, pressed by its
            // name.
            if (GUI.Drawn.Exists(d => d.text.StartsWith("Choose a card to keep"))) return HostBoard.Press(Get<List<CardDef>>("advChoices")[0].Name);
            // With no coin flip shown, none of these screens is up, which is treated as being on
            // the map.
            if (!Shown("Coin flip")) return false;
            HostBoard.PressWhenShown("Click anywhere to start");
            // The duel must end within PlayHumanToEnd's budget. Whatever the result, the next call
            // presses that result screen's button.
            Assert.NotNull(PlayHumanToEnd());
            return true;
        }

        /// <summary>Clicks the first reachable map node of the first kind that has one (kinds by their label's first line).</summary>
        protected bool Travel(params string[] kinds)
        {
            // Ids of the map nodes the board currently lets the player reach.
            var open = (List<int>)Call("AvailableIds");
            // Maps each node type's enum name to the first line of its map label. A type missing
            // from this map makes the lookup throw.
            var names = new Dictionary<string, string> { { "Duel", "Duel" }, { "Urn", "Urn" }, { "Station", "Fusion" }, { "Store", "Store" }, { "MiniBoss", "Mini boss" }, { "Boss", "Boss" } };
            foreach (string kind in kinds)
            {
                // k counts nodes of this kind in mapNodes order, reachable or not, because map
                // buttons are named by label and running number. For example, if the third Duel in
                // the list is the first reachable one, the press is 'Duel#3'.
                int k = 0;
                foreach (object node in Get<System.Collections.IList>("mapNodes"))
                {
                    // The node's type and id are read by reflection through fields named 'type'
                    // and 'id'.
                    if (names[node.GetType().GetField("type").GetValue(node).ToString()] != kind) continue;
                    k++;
                    // Kinds are tried in the caller's order, so the list works as a preference.
                    // The first kind that has any reachable node wins, and within it the earliest
                    // such node.
                    if (open.Contains((int)node.GetType().GetField("id").GetValue(node))) return HostBoard.Press(kind + "#" + k);
                }
            }
            // No listed kind has a reachable node.
            return false;
        }

        /// <summary>
        /// Quits the Unity run after every test. Tests that restart partway through also call Quit
        /// before their second Start.
        /// </summary>
        public void Dispose() => UnityEngine.Host.Quit();
    }

    public class BoardTests : BoardTestBase
    {
        [Fact]
        public void WatchedGamePlaysOutBetweenTwoAgentsAndDrawsTheResult()
        {
            // A temp save folder, so the duel log written during the game can be read back below.
            string save = Directory.CreateTempSubdirectory("cg-watch").FullName;
            // The played-sound list is static, so sounds from earlier tests are skipped by
            // counting them first.
            int played = AudioSource.Played.Count;
            // With humanPlays false both seats are agents, so stepping alone plays the game
            // through.
            Start(humanPlays: false, save: save);
            Assert.NotNull(Game);
            string result = null;
            // Steps until a result line appears or 40000 frames pass. The line reads 'Player N
            // wins  (' or 'Draw  (', with two spaces before the parenthesis.
            for (int i = 0; i < 40000 && result == null; i++, HostBoard.Step())
                result = GUI.Drawn.Select(d => d.text).FirstOrDefault(t => t.StartsWith("Player ") && t.Contains(" wins  (") || t.StartsWith("Draw  ("));
            Assert.True(Game.IsOver);
            // The engine counts seats from 0 and the screen counts from 1, so a Winner of 1 shows
            // as 'Player 2 wins'. A negative Winner is a draw. Only the text before the two spaces
            // is compared.
            Assert.Equal(Game.Winner < 0 ? "Draw" : "Player " + (Game.Winner + 1) + " wins", result.Substring(0, result.IndexOf("  (")));
            Assert.Contains(GUI.Drawn, d => d.text.Contains("== Game over"));
            Assert.Contains("sfx card_play", AudioSource.Played.Skip(played));
            // Every file in duel_logs is joined together, so the check doesn't depend on the log's
            // file name. The log names seats from 0.
            string log = string.Concat(Directory.GetFiles(Path.Combine(save, "duel_logs")).Select(File.ReadAllText));
            Assert.Contains("Result: " + (Game.Winner < 0 ? "draw" : "seat " + Game.Winner + " wins"), log);
        }

        [Fact]
        public void StringsAndIntroComeFromTheDataFolderAndTheMenuPlaysItsMusic()
        {
            // Copies the shipped data into a temp folder laid out as folder/CardGame, then changes
            // one menu string and one intro string. The menu and intro can show the changed text
            // only if they read this folder.
            string data = Directory.CreateTempSubdirectory("cg-data").FullName;
            Directory.CreateDirectory(Path.Combine(data, "CardGame"));
            foreach (string f in Directory.GetFiles(EngineDataTests.DataDir()))
                File.Copy(f, Path.Combine(data, "CardGame", Path.GetFileName(f)));
            string strings = Path.Combine(data, "CardGame", "strings.json"), intro = Path.Combine(data, "CardGame", "intro.json");
            // Plain text replacement: if the quoted English text isn't found, the file stays
            // unchanged and the later asserts fail.
            File.WriteAllText(strings, File.ReadAllText(strings).Replace("\"Practice duel\"", "\"Duel d'essai\""));
            File.WriteAllText(intro, File.ReadAllText(intro).Replace("\"Welcome\"", "\"Bienvenue\""));
            int played = AudioSource.Played.Count;

            Start(data: data);
            Assert.True(HostBoard.PressWhenShown("Duel d'essai"));
            Assert.True(HostBoard.PressWhenShown("< Menu"));
            Assert.True(HostBoard.PressWhenShown("Replay intro"));
            Assert.True(Shown("Bienvenue"));
            // The intro's page counter; Next moves it from page 1 to page 2 of 3.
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
            // Five presses add only three copies: the caption stops at 3, the number owned.
            // Pressing 'x3' then takes one out, leaving 2.
            for (int i = 0; i < 5; i++) HostBoard.Press("Shell#1");
            Assert.True(Shown("in deck 3 / own 3"));
            Assert.True(HostBoard.Press("x3"));
            Assert.True(Shown("in deck 2 / own 3"));
            Assert.True(HostBoard.Press("Save"));
            Assert.True(Shown("Saved."));
            // The saved collection file must contain the card's id.
            Assert.Contains("\"shell\"", File.ReadAllText(Path.Combine(save, "card_collection.json")));
            // On a short screen, with the grid scrolled so that a hidden card lies under Save,
            // the click goes to Save and the deck is left as it was.
            Screen.height = 600;
            // A scroll-wheel event over the grid scrolls it. builderMessage is cleared so the
            // later 'Saved.' check can only pass from this second save.
            HostBoard.Step(new Event { type = EventType.ScrollWheel, screenMouse = new Vector2(133, 300), delta = new Vector2(0, 2) });
            Set("builderMessage", null);
            // The card total before the press. If it is unchanged afterwards, the click did not
            // reach the hidden card.
            int cards = Get<Dictionary<string, int>>("editCounts").Values.Sum();
            // The height is restored in finally, so a failing press doesn't leave the short screen
            // in place.
            try { Assert.True(HostBoard.Press("Save")); }
            finally { Screen.height = 1080; }
            Assert.True(Shown("Saved."));
            Assert.Equal(cards, Get<Dictionary<string, int>>("editCounts").Values.Sum());
            // Quits and starts again on the same save folder, so the deck seen in the editor must
            // come from the file.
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
            // Growth is picked as the deck. The log asserts below need the human seat to have
            // attacked, played, bought a shield and cast a spell in this seeded game.
            Assert.True(HostBoard.PressWhenShown("Growth"));
            Assert.True(Shown("Coin flip"));
            Assert.True(HostBoard.PressWhenShown("Click anywhere to start"));
            string result = PlayHumanToEnd();
            Assert.True(Game.IsOver);
            // The shown result must match both the board's HumanResultText and the engine's
            // Winner, with seat 0 as the human.
            Assert.Equal(result, Call("HumanResultText"));
            Assert.Equal(Game.Winner < 0 ? "Draw" : Game.Winner == 0 ? "Victory" : "Defeat", result);
            Assert.Contains(Game.Log, l => l.Contains("p0 attacks with"));
            Assert.Contains(Game.Log, l => l.Contains("p0 plays"));
            Assert.Contains(Game.Log, l => l.Contains("p0 buys ") && l.Contains("shield"));
            Assert.Contains(Game.Log, l => l.Contains("p0 casts"));
        }

        [Fact]
        public void TargetsAreMatchedByKindAndIdAndThePickHandsTheEngineTheLargestAmount()
        {
            Start();
            // The two own-player options differ only in the third argument, 1 and 3. A third
            // option targets own creature 5.
            Set("targetOptions", new List<GameAction>
            {
                new GameAction(ActionKind.CastSpell, 2, 1, TargetKind.OwnPlayer, 0),
                new GameAction(ActionKind.CastSpell, 2, 3, TargetKind.OwnPlayer, 0),
                new GameAction(ActionKind.CastSpell, 2, 1, TargetKind.OwnCreature, 5),
            });
            // Kind and id must both match. Id 5 as an enemy creature, or own creature 6, is not a
            // target.
            Assert.True((bool)Call("IsTarget", TargetKind.OwnPlayer, 0));
            Assert.True((bool)Call("IsTarget", TargetKind.OwnCreature, 5));
            Assert.False((bool)Call("IsTarget", TargetKind.EnemyCreature, 5));
            Assert.False((bool)Call("IsTarget", TargetKind.EnemyPlayer, 0));
            Assert.False((bool)Call("IsTarget", TargetKind.OwnCreature, 6));

            // A pick that matches no option leaves humanAction unset.
            Call("PickTarget", TargetKind.EnemyPlayer, 0);
            Assert.Null(Get<GameAction?>("humanAction"));
            // Of the two own-player options, the one with 3 is handed over. The pick then empties
            // the options and sets targetingHand back to -1.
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
            // Legal actions are set directly. Hand slot 0 has a creature play with no target, and
            // slot 1 has only spells that need a target.
            var playCreature = new GameAction(ActionKind.PlayCreature, 0);
            var targets = new List<GameAction>
            {
                new GameAction(ActionKind.CastSpell, 1, 0, TargetKind.EnemyCreature, 9),
                new GameAction(ActionKind.CastSpell, 1, 0, TargetKind.EnemyPlayer, 0),
            };
            Set("humanLegal", new List<GameAction>(targets) { playCreature });

            // A slot whose legal action needs no target is chosen at once.
            Call("OnHandCardClicked", 0);
            Assert.Equal(playCreature, Get<GameAction?>("humanAction"));

            Set("humanAction", null);
            // A slot with targeted actions enters Targeting mode with all of them as options;
            // nothing is chosen yet.
            Call("OnHandCardClicked", 1);
            Assert.Null(Get<GameAction?>("humanAction"));
            Assert.Equal(1, Get<int>("targetingHand"));
            Assert.Equal(targets, Get<List<GameAction>>("targetOptions"));
            Assert.Equal("Targeting", Get<object>("hmode").ToString());

            // A card the player can't afford: the player is told why, and nothing is played.
            Call("CancelTargeting");
            // Cleared so the assert below can only see the message from this click.
            Set("humanMessage", "");
            PlayerState me = Game.Players[0];
            // Searches from slot 2, past the two slots given actions above, for a card that costs
            // more than current mana. The seeded hand must hold one, or First throws.
            int dear = Enumerable.Range(2, me.HandCount - 2).First(i => me.Hand[i].Cost > me.Mana);
            // That slot has no entry in humanLegal. The board stays in Main mode and reports the
            // mana reason instead of playing.
            Call("OnHandCardClicked", dear);
            Assert.Null(Get<GameAction?>("humanAction"));
            Assert.Equal("Main", Get<object>("hmode").ToString());
            Assert.Equal("Not enough mana", Get<string>("humanMessage"));
        }

        [Fact]
        public void LevelsAndPackTiersFollowTheXpTable()
        {
            Start();
            // xp[i] is the XP needed to reach level i+1. Exactly xp[1] gives level 2, and xp[2]-1
            // still gives 2. Any XP past the last entry stays at the top level, xp.Length.
            int[] xp = board.xpToReachLevel;
            Assert.Equal(1, Call("LevelFor", 0));
            Assert.Equal(2, Call("LevelFor", xp[1]));
            Assert.Equal(2, Call("LevelFor", xp[2] - 1));
            Assert.Equal(xp.Length, Call("LevelFor", xp[xp.Length - 1] + 1000));
            // Levels 1 and 2 give tier 1, levels 3 and 4 give tier 2, and levels 5 and 9 give tier
            // 3.
            Assert.Equal(new[] { 1, 1, 2, 2, 3, 3 }, new[] { 1, 2, 3, 4, 5, 9 }.Select(l => (int)Call("TierForLevel", l)));
        }

        [Fact]
        public void TheJourneyMapDependsOnlyOnItsSeed()
        {
            Start();
            // Regenerates the map and serializes the node list, so maps are compared as JSON text.
            // The same seed must give the same text, and a different seed different text.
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
            // Counts copies per card id in the first shipped deck, which must be legal.
            foreach (CardDef c in data.Decks[0].Cards) counts[c.Id] = counts.TryGetValue(c.Id, out int n) ? n + 1 : 1;
            // IsLegal reports its reason through an out parameter. Reflection writes it back into
            // args[1]. counts stays the same dictionary object, so later edits to it are seen.
            object[] args = { counts, null };
            Assert.True((bool)Call("IsLegal", args));
            // The most-copied card loses one copy, so the deck is one short. With a DeckSize of 30
            // the reason would read 'needs 30 cards (has 29)'.
            string top = counts.OrderByDescending(kv => kv.Value).First().Key;
            counts[top]--;
            Assert.False((bool)Call("IsLegal", args));
            Assert.Equal($"needs {data.Config.DeckSize} cards (has {data.Config.DeckSize - 1})", args[1]);
            // The size is kept at DeckSize, so only the copies rule is broken.
            for (int extra = data.Config.MaxCopiesPerCard - counts[top]; extra > 0; extra--)
                counts[counts.Keys.First(k => k != top && counts[k] > 0)]--;
            // For example, with a copy limit of 3 and top down to 2, one copy is taken from
            // another card, then top goes from 2 to 4. That leaves the total at DeckSize with top
            // one over the limit.
            counts[top] = data.Config.MaxCopiesPerCard + 1;
            Assert.False((bool)Call("IsLegal", args));
            Assert.StartsWith("too many copies", (string)args[1]);

            CardDef card = data.Cards[top];
            var edit = Get<Dictionary<string, int>>("editCounts");
            // CanAdd refuses once the deck being edited already holds the maximum number of
            // copies.
            edit[top] = data.Config.MaxCopiesPerCard;
            Assert.False((bool)Call("CanAdd", card));
            edit.Clear();
            // With an empty edit, adding is allowed exactly when the save owns at least one copy.
            Assert.Equal(Get<CollectionSave>("save").owned.Exists(e => e.id == top && e.count > 0), (bool)Call("CanAdd", card));
        }

        [Fact]
        public void ParticleCurvesAndGradientsComeBackFromTheirSerializableForm()
        {
            // Tangents, both wrap modes and a keyframe left at its defaults go through the
            // serializable form and must come back equal.
            var curve = new AnimationCurve(new Keyframe(0f, 1f, 0.5f, -0.5f), new Keyframe(0.7f, 3f)) { preWrapMode = WrapMode.PingPong, postWrapMode = WrapMode.Loop };
            AnimationCurve back = new SerializableAnimationCurve(curve).GetAnimationCurve();
            Assert.Equal(curve.keys, back.keys);
            Assert.Equal(WrapMode.PingPong, back.preWrapMode);
            Assert.Equal(WrapMode.Loop, back.postWrapMode);

            // Fixed mode, color keys, and an alpha below 1 at a middle position must all come back
            // from the serializable form.
            var gradient = new Gradient { mode = GradientMode.Fixed };
            gradient.SetKeys(new[] { new GradientColorKey(Color.red, 0f), new GradientColorKey(new Color(0.1f, 0.2f, 0.3f, 1f), 1f) },
                             new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.25f, 0.6f) });
            Gradient g = new SerializableGradient(gradient).GetGradient();
            Assert.Equal(gradient.colorKeys, g.colorKeys);
            Assert.Equal(gradient.alphaKeys, g.alphaKeys);
            Assert.Equal(GradientMode.Fixed, g.mode);
        }
    
        [Fact]
        public void AdventureMapUrnShopAndSaveAreKeptAcrossProfiles()
        {
            string dir = Directory.CreateTempSubdirectory("cg-adv").FullName;
            Start(save: dir);
            BeginAdventure();
            Assert.Equal("knight", Save.champion);
            Assert.NotEqual("", Save.difficulty);
            // The map's drawn text is kept so the number of Duel nodes can be compared after
            // reloading.
            string map = HostBoard.Text();
            // Seed and total owned cards are the baselines. The urn and the shop each add one
            // card.
            int seed = Save.runSeed, cards = (int)Call("TotalOwned");

            Assert.True(HostBoard.Press("Urn"));
            Assert.True(Shown("You open the urn"));
            HostBoard.Press("Continue");
            Assert.Equal(cards + 1, (int)Call("TotalOwned"));
            // The urn's node joins the cleared list at the current position.
            Assert.Contains(Save.cleared, id => id == Save.pos);

            int gold = Save.gold;
            Assert.True(HostBoard.Press("Wandering shop"));
            // Matched by prefix because the row's caption goes on past this text.
            Assert.True(PressPrefix("Random tier 1 creature"));
            Assert.True(Save.gold < gold);
            Assert.Equal(cards + 2, (int)Call("TotalOwned"));
            HostBoard.PressWhenShown("Leave the shop");

            // Practice uses its own collection file; the adventure comes back from its save.
            Assert.True(HostBoard.Press("Main menu"));
            Assert.True(HostBoard.Press("Practice duel"));
            // Practice makes the board hold a save with another runSeed. Continuing the adventure
            // brings back the seed and the cards.
            Assert.NotEqual(seed, Save.runSeed);
            HostBoard.Press("< Menu");
            Assert.True(HostBoard.Press("Continue adventure"));
            Assert.Equal(seed, Save.runSeed);
            Assert.Equal(cards + 2, (int)Call("TotalOwned"));
            // The seed must also appear in adventure_save.json in the profile folder, written with
            // a space after the colon.
            Assert.Contains("\"runSeed\": " + seed, File.ReadAllText(Path.Combine(dir, "adventure_save.json")));
            // After reloading, the urn still shows as done and the number of Duel labels on the
            // map is unchanged.
            Assert.True(Shown("Urn\ndone"));
            Assert.Equal(map.Split(" | ").Count(t => t.StartsWith("Duel")), HostBoard.Text().Split(" | ").Count(t => t.StartsWith("Duel")));
        }

        [Fact]
        public void AdventureDuelIsPlayedAndItsResultPaysGoldAndXp()
        {
            Start();
            // The board's minimum card count for a duel is set to 1 before the run begins.
            board.minCardsForDuel = 1;
            BeginAdventure();
            // Walks the first rows until a duel is reachable.
            for (int i = 0; i < 20 && !Shown("Fight") && !Shown("Coin flip"); i++)
                if (!HostBoard.Press("Continue") && !HostBoard.Press("Leave the store") && !HostBoard.Press("Leave the station"))
                    Travel("Duel", "Urn", "Store", "Fusion");
            // Read after the walk, so only the duel's result can change them.
            int gold = Save.gold, xp = Save.xp;
            // The walk may stop at the fight screen or already at the coin flip.
            if (Shown("Fight")) HostBoard.Press("Fight");
            Assert.True(HostBoard.PressWhenShown("Click anywhere to start"));
            string result = PlayHumanToEnd();
            Assert.NotNull(result);
            // A victory must raise both gold and XP and lead to a card choice that adds one copy
            // of the chosen card. Any other result must not raise gold.
            if (result == "Victory")
            {
                Assert.True(Save.gold > gold && Save.xp > xp);
                Assert.True(HostBoard.Press("Continue"));
                Assert.True(Shown("Choose a card to keep"));
                CardDef pick = Get<List<CardDef>>("advChoices")[0];
                int owned = (int)Call("Owned", pick.Id);
                Assert.True(HostBoard.Press(pick.Name));
                Assert.Equal(owned + 1, (int)Call("Owned", pick.Id));
            }
            else
            {
                Assert.True(Save.gold <= gold);
                Assert.True(HostBoard.Press("Back to the map"));
            }
            // Whatever the result, the duel's node counts as cleared.
            Assert.Contains(Save.cleared, id => id == Save.pos);
        }
    
        [Fact]
        public void AdventureStoreSellsAndTheStationFusesAPair()
        {
            Start();
            BeginAdventure();
            // Enough gold for a purchase. The first creature with a next card in its line gets two
            // extra copies, so a fusion is possible.
            Save.gold = 1000;
            var data = Get<CardGame.Data.GameData>("data");
            CardDef pair = data.Cards.Values.First(c => c.Kind == CardKind.Creature && Call("NextInLine", c) != null);
            CardDef fused = (CardDef)Call("NextInLine", pair);
            board.GrantCard(pair.Id, 2);
            bool store = false, station = false;
            // Up to 200 steps, until one store purchase and one fusion have both happened. Each is
            // done once, then the screen is left.
            for (int i = 0; i < 200 && !(store && station); i++)
            {
                if (Shown("Leave the store"))
                {
                    int gold = Save.gold, cards = (int)Call("TotalOwned");
                    // Buys the first enabled button whose caption ends with ' gold'.
                    Assert.True(HostBoard.Press(GUI.Drawn.First(d => d.kind == "button" && d.enabled && d.text.EndsWith(" gold")).text));
                    Assert.True(Save.gold < gold);
                    Assert.Equal(cards + 1, (int)Call("TotalOwned"));
                    store = HostBoard.Press("Leave the store");
                }
                else if (Shown("Leave the station"))
                {
                    int had = (int)Call("Owned", pair.Id), hadFused = (int)Call("Owned", fused.Id);
                    // Fusing takes two copies of the pair card and adds one copy of the next card
                    // in its line.
                    Assert.True(PressPrefix("Fuse 2 x " + pair.Name + " "));
                    Assert.Equal(had - 2, (int)Call("Owned", pair.Id));
                    Assert.Equal(hadFused + 1, (int)Call("Owned", fused.Id));
                    station = HostBoard.Press("Leave the station");
                }
                else if (!PassScreen())
                    Assert.True(Travel(store ? "Fusion" : "Store", "Urn", store ? "Store" : "Fusion", "Duel", "Mini boss"), HostBoard.Text());
            }
            Assert.True(store && station);
        }
    
        [Fact]
        public void AdventureRunEndsWhenTheBossIsBeaten()
        {
            string dir = Directory.CreateTempSubdirectory("cg-run").FullName;
            Start(save: dir);
            BeginAdventure();
            // With plenty of gold, up to twelve random tier 1 creatures are bought from the
            // opening shop before setting out.
            Save.gold = 5000;
            HostBoard.Press("Wandering shop");
            for (int i = 0; i < 12; i++) PressPrefix("Random tier 1 creature");
            HostBoard.Press("Leave the shop");
            // Each step passes a non-map screen or travels, preferring Boss, then Mini boss, then
            // any other node, until advScreen reads Done.
            for (int i = 0; i < 600 && Get<object>("advScreen").ToString() != "Done"; i++)
                if (!PassScreen()) Assert.True(Travel("Boss", "Mini boss", "Duel", "Urn", "Store", "Fusion"), HostBoard.Text());
            Assert.True(Get<object>("advScreen").ToString() == "Done", Get<object>("advScreen") + " :: " + HostBoard.Text());
            // Beating the boss counts as one finished journey in the save.
            Assert.Equal(1, Save.journeysDone);
        }
    }
}
