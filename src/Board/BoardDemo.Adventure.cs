/*
 * Runs the adventure side of the board scene within the partial BoardDemo class: it appends an
 * end-of-duel report to the session log, switches between save profiles, seeds a new adventure
 * with starter cards and a starter deck, turns xp into levels, tiers and rewards, and builds and
 * walks the journey map. GenerateMap rebuilds the whole map from save.runSeed, so the node ids
 * kept in save.pos, save.cleared and save.trail keep their meaning only while that seed and the
 * map settings stay the same. Walking goes through AvailableIds, MarkCleared and MoveTo, and after
 * a lost fight FallBackToFork can send the player back along save.trail. StartAdventureDuel checks
 * the active deck, builds a random opponent deck sized and tiered by the node, and hands over to
 * StartMatch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CardGame.Data;
using CardGame.Engine;
using UnityEngine;

namespace CardGame.Board
{
    /// <summary>
    /// Board scene: duels against the AI and the adventure journey.
    /// </summary>
    public partial class BoardDemo : MonoBehaviour
    {
        /// <summary>Writes one .txt with the deck lists and the whole duel log when a duel ends.</summary>
        private void WriteDuelLog(string note)
        {
            // The reference check against loggedGame keeps one game from being reported twice,
            // however many times this is called after it ends.
            if (game == null || loggedGame == game || game.Log == null) return;
            // Set before the write, so a write that throws is not retried for this game either.
            loggedGame = game;
            try
            {
                Directory.CreateDirectory(DuelLogFolder());
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Duel log " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("Game version " + Application.version + (Application.isEditor ? " (editor)" : " (build)"));
                sb.AppendLine("Seed " + seed + ", " + (humanPlays ? "human (seat 0) vs AI (seat 1)" : "AI vs AI")
                    + (advActive ? ", adventure" : ""));
                // Mini boss nodes also carry their number, taken from their position in
                // miniBossRows.
                if (advActive && advNode != null) sb.AppendLine("Node: " + advNode.type + " tier " + advNode.tier + ", opponent deck tier " + advNode.deckTier + (advNode.type == NodeType.MiniBoss ? " (mini boss " + advNode.miniNo + ")" : ""));
                if (humanPlays) sb.AppendLine("Champions: you " + humanChampionId + ", opponent " + oppChampionId);
                if (advActive && save != null) sb.AppendLine("Player: level " + LevelFor(save.xp) + ", xp " + save.xp + ", gold " + save.gold + ", cards owned " + TotalOwned());
                if (advActive) sb.AppendLine("Difficulty: " + CurrentDifficulty() + ", opponent AI: " + DifficultyAgent());
                for (int k = 0; k < SeatCount; k++)
                {
                    DeckDef d = DeckForSeat(k);
                    Dictionary<string, int> counts = new Dictionary<string, int>();
                    // Copies are counted by card name, so the list reads like "3x Name".
                    foreach (CardDef c in d.Cards)
                    {
                        int have;
                        counts.TryGetValue(c.Name, out have);
                        counts[c.Name] = have + 1;
                    }
                    List<string> parts = new List<string>();
                    foreach (KeyValuePair<string, int> pr in counts) parts.Add(pr.Value + "x " + pr.Key);
                    // Sorting compares the whole strings, so entries are ordered by the count text
                    // first and then by name.
                    parts.Sort();
                    sb.AppendLine("Seat " + k + " deck (" + d.Cards.Count + " cards, " + d.Name + "): " + string.Join(", ", parts.ToArray()));
                }
                // A negative Winner on a finished game is reported as a draw.
                string result = game.IsOver
                    ? (game.Winner < 0 ? "draw" : "seat " + game.Winner + " wins") + " by " + game.EndReason
                    : "unfinished";
                sb.AppendLine("Result: " + result + (string.IsNullOrEmpty(note) ? "" : " (" + note + ")") + ", " + game.TurnNumber + " turns");
                for (int k = 0; k < SeatCount; k++)
                    sb.AppendLine("Seat " + k + " at the end: life " + game.Players[k].Life + "/" + game.MaxLife[k]
                        + (game.Players[k].Poison > 0 ? ", poison " + game.Players[k].Poison : "") + ", deck " + game.Players[k].DeckCount
                        + ", fatigue draws " + game.Players[k].FatigueCount);
                sb.AppendLine();
                foreach (string line in game.Log) sb.AppendLine(line);
                // The event line is logged even when there is no session log to append to.
                LogEvent("Duel finished" + (string.IsNullOrEmpty(note) ? "" : " (" + note + ")") + ", full log follows.");
                // With no session log path the built report is dropped.
                if (sessionLogPath == null) return;
                string sep = new string('=', 72);
                // Each report sits between two 72-character rules, so many duels can share one
                // session file.
                File.AppendAllText(sessionLogPath, sep + Environment.NewLine + sb + sep + Environment.NewLine + Environment.NewLine);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("Could not write the duel log: " + ex.Message);
            }
        }

        // ----- Adventure save -----------------------------------------

        private static string PathFor(string file)
        {
            // Saves live under Unity's per-user persistent data folder.
            return Path.Combine(Application.persistentDataPath, file);
        }

        private bool HasAdventureSave()
        {
            return File.Exists(PathFor(AdventureFile));
        }

        /// <summary>Point the save functions at the adventure or the quick-play file.</summary>
        private void SwitchProfile(string file, bool adventure)
        {
            // Clearing save and ownedMap forces EnsureCollection to load again from the new file;
            // StartNewAdventure and ContinueAdventure use save straight after this call.
            collectionFile = file;
            advActive = adventure;
            save = null;
            ownedMap.Clear();
            EnsureCollection();
        }

        /// <summary>Give only the starting cards.</summary>
        private void GiveStarterCard()
        {
            ownedMap.Clear();
            List<CardDef> pool = new List<CardDef>();
            // Only ids that exist in data.Cards are kept; if none remain, tier 1 creatures that
            // are not one-shots are used instead.
            if (starterCardIds != null)
                foreach (string id in starterCardIds)
                {
                    CardDef c;
                    if (!string.IsNullOrEmpty(id) && data.Cards.TryGetValue(id, out c)) pool.Add(c);
                }
            if (pool.Count == 0)
                foreach (CardDef c in data.Cards.Values)
                    if (c.Kind == CardKind.Creature && c.Tier == 1 && !c.OneShot) pool.Add(c);
            // Sorting first gives the shuffle a fixed starting order, whatever order data.Cards
            // enumerates in.
            pool.Sort(CompareCards);
            if (pool.Count == 0) return;
            // Fisher-Yates shuffle with Unity's global random, so each new adventure can get
            // different starter cards.
            for (int i = pool.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                CardDef t = pool[i]; pool[i] = pool[j]; pool[j] = t;
            }
            // Cards are dealt in turn from the shuffled pool. For example, 10 cards from a pool of
            // 4 give 3, 3, 2 and 2 copies, and a copy over MaxCopiesPerCard is skipped, not given
            // to another card.
            int count = Mathf.Max(1, startingCards);
            for (int k = 0; k < count; k++)
            {
                CardDef c = pool[k % pool.Count];
                int have;
                ownedMap.TryGetValue(c.Id, out have);
                if (have < data.Config.MaxCopiesPerCard) ownedMap[c.Id] = have + 1;
            }
        }

        private void StartNewAdventure()
        {
            // A failed delete only logs a warning, and the new profile is still set up.
            try { if (HasAdventureSave()) File.Delete(PathFor(AdventureFile)); }
            catch (Exception ex) { Debug.LogWarning("BoardDemo: could not remove the old adventure save. " + ex.Message); }
            SwitchProfile(AdventureFile, true);
            // All progress fields are reset by hand after the profile switch.
            save.gold = startingGold; save.xp = 0; save.journeysDone = 0; save.deckBonus = 0;
            save.difficulty = "";
            save.decks.Clear();
            // The starter deck is built from whatever the fresh profile reports as owned.
            save.decks.Add(BuildStarterDeck());
            save.activeDeck = 0;
            PickBossMonster();
            NewJourney();
        }

        private void ContinueAdventure()
        {
            LogEvent("Continue adventure.");
            SwitchProfile(AdventureFile, true);
            mainMenuOpen = false;
            menuOpen = false;
            advMessage = "";
            // A runSeed of 0 means no journey has started; NewJourney never draws 0.
            if (save.runSeed == 0) NewJourney();
            else
            {
                // The map is regenerated rather than loaded, relying on the same seed giving the
                // same node ids.
                GenerateMap(save.runSeed);
                // A save whose boss node is already cleared goes to the end screen instead of the
                // map.
                if (JourneyDone()) EnterDemoEnd();
                else advScreen = AdvScreen.Map;
            }
            // Older saves have no champion yet, so ask once, before the first duel.
            if (string.IsNullOrEmpty(save.champion)) BeginChampionPick(false);
        }

        private void NewJourney()
        {
            // Unity's integer Range excludes the upper bound, so the seed is from 1 to
            // int.MaxValue - 1.
            save.runSeed = UnityEngine.Random.Range(1, int.MaxValue);
            // Position -1 stands before the first row, where AvailableIds offers every node of row
            // 0.
            save.pos = -1;
            save.cleared.Clear();
            save.trail.Clear();
            save.firstDuelLosses = 0;
            GenerateMap(save.runSeed);
            // The new seed and the reset route are saved straight away, so continuing rebuilds
            // this same map.
            SaveCollection();
            mainMenuOpen = false;
            menuOpen = false;
            advMessage = "";
            advScreen = AdvScreen.Map;
        }

        private bool JourneyDone()
        {
            // The top row holds the single boss node and is generated last, so the last node in
            // mapNodes is the boss.
            return mapNodes.Count > 0 && save.cleared.Contains(mapNodes[mapNodes.Count - 1].id);
        }

        /// <summary>Starter deck from the owned cards, filled round robin.</summary>
        private SavedDeck BuildStarterDeck()
        {
            SavedDeck deck = new SavedDeck();
            deck.name = "Starter deck";
            List<CardDef> creatures = new List<CardDef>();
            List<CardDef> spells = new List<CardDef>();
            foreach (CardDef c in data.Cards.Values)
            {
                if (Owned(c.Id) <= 0) continue;
                // Every kind that is not a spell is treated as a creature here.
                if (c.Kind == CardKind.Spell) spells.Add(c); else creatures.Add(c);
            }
            creatures.Sort(CompareCards);
            spells.Sort(CompareCards);

            Dictionary<string, int> counts = new Dictionary<string, int>();
            int size = data.Config.DeckSize;
            // Spells go in first up to nine (or the deck size if smaller), then creatures fill up
            // to the deck size, then spells fill any room still left if creatures ran out.
            FillRoundRobin(counts, spells, Mathf.Min(9, size)); // nine spells up front
            FillRoundRobin(counts, creatures, size);
            FillRoundRobin(counts, spells, size);
            foreach (KeyValuePair<string, int> e in counts)
                deck.cards.Add(new OwnedEntry { id = e.Key, count = e.Value });
            return deck;
        }

        private void FillRoundRobin(Dictionary<string, int> counts, List<CardDef> list, int limit)
        {
            bool grew = true;
            // Each pass adds at most one copy of every card, so copies spread evenly. The loop
            // ends when the total reaches the limit or a whole pass adds nothing.
            while (grew && DeckTotal(counts) < limit)
            {
                grew = false;
                foreach (CardDef c in list)
                {
                    int have;
                    counts.TryGetValue(c.Id, out have);
                    // A card may appear at most as many times as the lower of owned copies and
                    // MaxCopiesPerCard.
                    if (have >= Mathf.Min(Owned(c.Id), data.Config.MaxCopiesPerCard)) continue;
                    // DeckTotal covers cards added by earlier calls too, so the limit is a total
                    // for the deck, not a count for this list.
                    if (DeckTotal(counts) >= limit) break;
                    counts[c.Id] = have + 1;
                    grew = true;
                }
            }
        }

        // ----- Levels and discounts ------------------------------------

        /// <summary>Player level for this much xp, 1 at start.</summary>
        private int LevelFor(int xp)
        {
            // Entry i of xpToReachLevel is the xp needed for level i + 1; entry 0 is not read. For
            // example, with thresholds {0, 100, 250}, 120 xp gives level 2.
            int level = 1;
            for (int i = 1; i < xpToReachLevel.Length; i++)
                if (xp >= xpToReachLevel[i]) level = i + 1;
            return level;
        }

        /// <summary>How many discount levels the current level has reached.</summary>
        private int LevelDiscount()
        {
            int level = LevelFor(save.xp);
            int discount = 0;
            // Counts how many entries of discountLevels are at or below the level; for example {3,
            // 6} at level 4 gives 1.
            foreach (int lvl in discountLevels) if (level >= lvl) discount++;
            return discount;
        }

        /// <summary>Effective cost shown in hand and paid.</summary>
        private int ShownCost(CardDef c)
        {
            // During an adventure duel the game's effective cost for cardCostSeat is used;
            // otherwise the printed cost is shown.
            return game != null && advActive ? game.EffectiveCost(cardCostSeat, c) : c.Cost;
        }

        /// <summary>Card tier a player at this level opens booster packs from.</summary>
        private static int TierForLevel(int level)
        {
            // Levels 1 and 2 give tier 1, levels 3 and 4 tier 2, and level 5 and above tier 3.
            if (level <= 2) return 1;
            if (level <= 4) return 2;
            return 3;
        }

        /// <summary>Lowest player level that opens tier {tier} packs.</summary>
        private static int RecLevel(int tier)
        {
            // Searches upward for the first level whose tier reaches the asked tier, so tier 2
            // gives 3 and tier 3 gives 5. A tier of 1 or less gives 1, and so does a tier above 3,
            // since no level reaches it.
            for (int level = 1; level < 30; level++)
                if (TierForLevel(level) >= tier) return level;
            return 1;
        }

        /// <summary>
        /// The level gap is shifted by 2 and clamped to the table, so gap 0 reads index 2 and gap
        /// -2 reads index 0; larger gaps reuse the end entries.
        /// </summary>
        private int WinGold(int gap) { return winGoldByGap[Mathf.Clamp(gap + 2, 0, winGoldByGap.Length - 1)]; }
        private int WinXp(int gap) { return xpByGap[Mathf.Clamp(gap + 2, 0, xpByGap.Length - 1)]; }
        /// <summary>
        /// The loss table is the win table read with the gap reversed: gap 1 reads index 1 instead
        /// of 3.
        /// </summary>
        private int LossGold(int gap) { return WinGold(-gap); }
        /// <summary>Card tier for the current player level.</summary>
        private int PlayerTier()
        {
            return TierForLevel(LevelFor(save.xp));
        }

        private int TotalOwned()
        {
            int total = 0;
            foreach (int v in ownedMap.Values) total += v;
            return total;
        }

        /// <summary>Split the rows in thirds: tier 1, 2 and 3.</summary>
        private int JourneyTier(int row, int rows)
        {
            // Row 0 gives 0 and the last row 1. For example, with 9 rows, rows 0 to 2 are tier 1,
            // rows 3 to 5 tier 2 and rows 6 to 8 tier 3; a single row is tier 3.
            float f = rows <= 1 ? 1f : (float)row / (rows - 1);
            if (f < 1f / 3f) return 1;
            if (f < 2f / 3f) return 2;
            return 3;
        }

        private bool IsMiniRow(int reg)
        {
            // reg counts from the first adventure row, so explore rows give a negative value and
            // never count as mini boss rows.
            if (miniBossRows == null || reg < 0) return false;
            foreach (int r in miniBossRows) if (r == reg) return true;
            return false;
        }

        private int OpponentLifeBonus(MapNode n)
        {
            // A null node also drops the difficulty bonus.
            if (n == null) return 0;
            return (n.type == NodeType.Boss ? bossLifeBonus : n.type == NodeType.MiniBoss ? miniBossLifeBonus : 0)
                + DifficultyOpponentLife();
        }

        private string LifeNote(MapNode n)
        {
            int bonus = OpponentLifeBonus(n);
            // The note shows the opponent's full starting life, for example 30 base plus a bonus
            // of 5 gives 35, and is empty when there is no bonus.
            return bonus > 0
                ? TF("life.note", "  Their life: {0}.", data.Config.PlayerStartingLife + bonus)
                : "";
        }

        private static bool IsFight(NodeType t)
        {
            return t == NodeType.Duel || t == NodeType.Boss || t == NodeType.MiniBoss;
        }

        private void GenerateMap(int mapSeed)
        {
            // Make the scroll glide up from the start of the journey.
            mapScrollFor = -2;
            // The map generator is seeded only from mapSeed, so the same seed and settings always
            // give the same nodes, kinds and edges.
            Rng rng = new Rng(unchecked((ulong)mapSeed * 11400714819323198485UL + 0x1234567UL));
            mapNodes.Clear();
            mapRows.Clear();
            // There are explore + adv + 1 rows in all, since row index rows is the boss row above
            // the rest.
            int adv = Mathf.Max(3, adventureRows);
            int explore = Mathf.Max(0, exploreRows);
            int rows = explore + adv;

            // One node on the top row and on mini boss rows, two or three elsewhere.
            for (int r = 0; r <= rows; r++)
            {
                int width = r == rows || IsMiniRow(r - explore) ? 1 : 2 + rng.Next(2);
                List<int> rowIds = new List<int>();
                for (int c = 0; c < width; c++)
                {
                    MapNode n = new MapNode { id = mapNodes.Count, row = r, col = c };
                    mapNodes.Add(n);
                    rowIds.Add(n.id);
                }
                mapRows.Add(rowIds);
            }

            // Kinds: urns in the explore rows, boss at the top, no station next to another station.
            bool storeBelow = false;
            for (int r = 0; r <= rows; r++)
            {
                bool storeHere = false;
                foreach (int id in mapRows[r])
                {
                    MapNode n = mapNodes[id];
                    // Boss nodes get tier 3 for both the node and its opponent deck.
                    if (r == rows) { n.type = NodeType.Boss; n.tier = 3; n.deckTier = 3; continue; }
                    // Explore rows hold only urns and have tier 0.
                    if (r < explore) { n.type = NodeType.Urn; n.explore = true; n.tier = 0; continue; }
                    int reg = r - explore;
                    n.tier = JourneyTier(reg, adv);
                    n.deckTier = n.tier;
                    if (IsMiniRow(reg))
                    {
                        int mi = Array.IndexOf(miniBossRows, reg);
                        n.type = NodeType.MiniBoss;
                        n.miniNo = mi + 1;
                        // Deck tier comes from miniBossDeckTiers, clamped to 1 to 3, or else is
                        // the mini boss index + 2, capped at 3: 2 for the first, 3 from then on.
                        n.deckTier = miniBossDeckTiers != null && mi < miniBossDeckTiers.Length
                            ? Mathf.Clamp(miniBossDeckTiers[mi], 1, 3)
                            : Mathf.Min(3, mi + 2); // first two fall back to 2, 3
                        continue;
                    }
                    int roll = rng.Next(100);
                    // A roll below 58 gives a duel, below 86 an urn, and otherwise a station.
                    NodeType pick = roll < 58 ? NodeType.Duel : roll < 86 ? NodeType.Urn : NodeType.Station;
                    // The first adventure row is always a duel.
                    if (reg == 0) pick = NodeType.Duel;
                    // Stations are never placed in the first two adventure rows, and never twice
                    // in one row or in the row right above a station row.
                    if (pick == NodeType.Station && (storeHere || storeBelow || reg < 2)) pick = NodeType.Duel;
                    if (pick == NodeType.Station) storeHere = true;
                    n.type = pick;
                }
                // The flag moves up one row, so each row checks only the row directly below it.
                storeBelow = storeHere;
            }

            // At least one station in the journey.
            if (!mapNodes.Exists(delegate(MapNode n) { return n.type == NodeType.Station; }))
            {
                List<MapNode> free = mapNodes.FindAll(delegate(MapNode n)
                {
                    // A station added here goes on a duel node at least two rows into the
                    // adventure and below the boss row. If no such duel exists, the map keeps no
                    // station.
                    return n.type == NodeType.Duel && n.row >= explore + 2 && n.row < rows;
                });
                if (free.Count > 0) free[rng.Next(free.Count)].type = NodeType.Station;
            }
            // At least two urns, regardless of the store rule.
            {
                int urns = mapNodes.FindAll(delegate(MapNode n) { return n.type == NodeType.Urn; }).Count;
                int safety = 0;
                // Tries at most 200 random nodes and converts only duel nodes from the second
                // adventure row up to below the boss row, so the count can still end under two.
                while (urns < 2 && safety++ < 200)
                {
                    MapNode n = mapNodes[rng.Next(mapNodes.Count)];
                    if (n.type != NodeType.Duel || n.row < explore + 1 || n.row >= rows) continue;
                    n.type = NodeType.Urn;
                    urns++;
                }
            }

            // Edges. Every node forward, then every node backward, so nothing is isolated.
            for (int r = 0; r < rows; r++)
            {
                List<int> from = mapRows[r];
                List<int> to = mapRows[r + 1];
                int n = from.Count, m = to.Count;
                for (int i = 0; i < n; i++)
                {
                    // Each node links to the proportionally placed node above. For example, from 2
                    // nodes to 3, node 0 links to 0 and node 1 to 2. A one-node row links only to
                    // the first node above, and a one-node row above receives a link from every
                    // node.
                    int t = n == 1 ? 0 : Mathf.RoundToInt(i * (m - 1f) / (n - 1f));
                    AddEdge(from[i], to[t]);
                    // With a 40 in 100 roll the node also links to a neighbour of that target, if
                    // the neighbour exists.
                    if (m > 1 && rng.Next(100) < 40)
                    {
                        int alt = t + (rng.Next(2) == 0 ? -1 : 1);
                        if (alt >= 0 && alt < m) AddEdge(from[i], to[alt]);
                    }
                }

                // Second pass: any node above still without an incoming link gets one from its
                // proportionally placed node below. From 2 nodes to 3, node 1 uses
                // RoundToInt(0.5), which Unity rounds to the even value 0.
                for (int j = 0; j < m; j++)
                {
                    bool hasIn = false;
                    foreach (int id in from)
                    {
                        if (mapNodes[id].next.Contains(to[j])) { hasIn = true; break; }
                    }
                    if (hasIn) continue;
                    int f = n == 1 ? 0 : Mathf.RoundToInt(j * (n - 1f) / Mathf.Max(1f, m - 1f));
                    AddEdge(from[Mathf.Clamp(f, 0, n - 1)], to[j]);
                }
            }

            // Optional shops: up to storeShare of the urns, spaced out, first one past the explore rows.
            int urnTotal = mapNodes.FindAll(delegate(MapNode n) { return n.type == NodeType.Urn; }).Count;
            List<MapNode> storeFree = mapNodes.FindAll(delegate(MapNode n)
            {
                // storeFirstRow is held at 1 or more, so row 0 never gets a shop.
                return n.type == NodeType.Urn && n.row >= Mathf.Max(1, storeFirstRow);
            });
            // A positive storeShare always asks for at least one shop; for example, 7 urns at 0.3
            // ask for 2.
            int target = storeShare > 0f ? Mathf.Max(1, Mathf.RoundToInt(urnTotal * storeShare)) : 0;
            // Shops use a second generator seeded from the same mapSeed, so their placement
            // repeats for a seed as well.
            Rng sRng = new Rng(unchecked((ulong)mapSeed * 14029467366897019727UL + 334462UL));
            // Shop placement stops once three or fewer candidate urns remain.
            for (int s = 0; s < target && storeFree.Count > 3; s++)
            {
                List<MapNode> ok = storeFree.FindAll(delegate(MapNode u)
                {
                    // A candidate must have no edge to or from an existing shop, and must be far
                    // enough in rows from every shop.
                    return !TouchesStore(u) && FarFromStores(u);
                });
                if (s == 0)
                {
                    // The first shop prefers urns outside the explore rows when any qualify.
                    List<MapNode> upper = ok.FindAll(delegate(MapNode u) { return u.row >= explore; });
                    if (upper.Count > 0) ok = upper;
                }
                if (ok.Count == 0) break;
                MapNode pick = ok[sRng.Next(ok.Count)];
                pick.type = NodeType.Store;
                storeFree.Remove(pick);
            }
        }

        private bool FarFromStores(MapNode u)
        {
            foreach (MapNode o in mapNodes)
                if (o.type == NodeType.Store && Mathf.Abs(o.row - u.row) < Mathf.Max(1, storeMinGap)) return false;
            return true;
        }

        private bool TouchesStore(MapNode u)
        {
            foreach (MapNode o in mapNodes)
            {
                if (o.type != NodeType.Store) continue;
                if (o.next.Contains(u.id) || u.next.Contains(o.id)) return true;
            }
            return false;
        }

        private void AddEdge(int from, int to)
        {
            // Skips duplicates, since both edge passes and the extra neighbour link can reach the
            // same pair.
            if (!mapNodes[from].next.Contains(to)) mapNodes[from].next.Add(to);
        }

        /// <summary>Nodes you may walk to next: the first row, or the nodes linked from where you stand.</summary>
        private List<int> AvailableIds()
        {
            // Returns copies, so callers can change the list without touching the map.
            if (save.pos < 0) return new List<int>(mapRows[0]);
            return new List<int>(mapNodes[save.pos].next);
        }

        private void MarkCleared(MapNode n)
        {
            // Cleared ids are stored once each, in the order they were first cleared.
            if (!save.cleared.Contains(n.id)) save.cleared.Add(n.id);
            // The trail is rebuilt before the new step is added; otherwise an old save would get a
            // trail of just this node.
            EnsureTrail();
            MoveTo(n.id);
            SaveCollection();
        }

        /// <summary>Walking to a node keeps the path you took from the start.</summary>
        private void MoveTo(int id)
        {
            // Repeating the current node does not add a second entry.
            if (save.trail.Count == 0 || save.trail[save.trail.Count - 1] != id) save.trail.Add(id);
            save.pos = id;
        }

        /// <summary>Older saves have no path, start it from the nodes you had cleared.</summary>
        private void EnsureTrail()
        {
            if (save.trail.Count > 0 || save.cleared.Count == 0) return;
            // Clear order is used as the walked path.
            save.trail.AddRange(save.cleared);
        }

        /// <summary>Newest route step with more than one exit, -1 when you are still on the first block.</summary>
        private int LastForkId()
        {
            EnsureTrail();
            // Searches from the newest step back, skipping ids outside the current map, for the
            // latest node with two or more exits.
            for (int i = save.trail.Count - 1; i >= 0; i--)
                if (save.trail[i] >= 0 && save.trail[i] < mapNodes.Count && mapNodes[save.trail[i]].next.Count >= 2)
                    return save.trail[i];
            return -1;
        }

        /// <summary>True when there is a new node to walk to without passing {blocked}.</summary>
        private bool HasOtherWay(int fork, MapNode blocked)
        {
            // Depth-first search from the fork's exits, or from the whole first row when fork is
            // -1.
            List<int> stack = new List<int>(fork < 0 ? mapRows[0] : mapNodes[fork].next);
            HashSet<int> seen = new HashSet<int>();
            while (stack.Count > 0)
            {
                int id = stack[stack.Count - 1];
                stack.RemoveAt(stack.Count - 1);
                // The blocked node is never entered, so routes that only pass through it do not
                // count.
                if (blocked != null && id == blocked.id) continue;
                if (!seen.Add(id)) continue;
                // Passes through cleared nodes and succeeds on the first uncleared node reached.
                // For example, a fork with exits A (blocked) and an uncleared B gives true.
                if (!save.cleared.Contains(id)) return true;
                stack.AddRange(mapNodes[id].next);
            }
            return false;
        }

        /// <summary>Journey lost: go back to the last spot with another route, false if there is none.</summary>
        private bool FallBackToFork(MapNode lostTo, out bool moved)
        {
            moved = false;
            int fork = LastForkId();
            // With no other way, the position and trail stay as they are and the caller gets
            // false.
            if (!HasOtherWay(fork, lostTo)) return false;
            moved = save.pos != fork;
            if (moved)
            {
                // Going back to the start empties the trail, and pos -1 then offers the first row
                // again.
                if (fork < 0) save.trail.Clear();
                else
                {
                    // The trail is cut after the last visit to the fork, so the fork becomes its
                    // newest step.
                    int at = save.trail.LastIndexOf(fork);
                    if (at >= 0 && at < save.trail.Count - 1)
                        save.trail.RemoveRange(at + 1, save.trail.Count - at - 1);
                }
                save.pos = fork;
            }
            return true;
        }

        private static int CostBucket(CardDef c)
        {
            // Costs up to 2 are bucket 0, 3 to 5 bucket 1, and 6 or more bucket 2.
            return c.Cost <= 2 ? 0 : c.Cost <= 5 ? 1 : 2;
        }

        /// <summary>AI deck from common cards up to {maxTier}.</summary>
        private List<CardDef> BuildAiDeck(int maxTier, int size, Rng rng, bool curve = false, bool aggro = false)
        {
            List<CardDef> avail = new List<CardDef>();
            foreach (CardDef c in data.Cards.Values)
                if (!c.Rare && (c.Kind == CardKind.Spell || c.Tier <= maxTier)) avail.Add(c);

            List<CardDef> deck = new List<CardDef>();
            Dictionary<string, int> copies = new Dictionary<string, int>();
            size = Mathf.Clamp(size, 1, DeckLimit());
            // About eight spells in thirty cards, spread over the deck.
            int wantSpells = Mathf.RoundToInt(size * 8f / 30f);
            int guard = 0;
            // The loop ends early when no card has copies left or after 2000 rounds, so the deck
            // can come out smaller than size.
            while (deck.Count < size && guard++ < 2000)
            {
                List<CardDef> pool = avail.FindAll(delegate(CardDef c)
                {
                    int have;
                    copies.TryGetValue(c.Id, out have);
                    return have < data.Config.MaxCopiesPerCard;
                });
                if (pool.Count == 0) break;
                int spells = deck.FindAll(delegate(CardDef c) { return c.Kind == CardKind.Spell; }).Count;
                // A spell is chosen when a draw bounded by the open slots falls below the spells
                // still missing. As the slots run down, spells become more likely, which spreads
                // them through the deck.
                bool wantSpell = spells < wantSpells && rng.Next(size - deck.Count) < wantSpells - spells;
                List<CardDef> kinds = pool.FindAll(delegate(CardDef c) { return (c.Kind == CardKind.Spell) == wantSpell; });
                // If the wanted kind has nothing left, the pick falls back to any card with copies
                // left.
                if (kinds.Count > 0) pool = kinds;
                if (!wantSpell && curve)
                {
                    int creatures = size - wantSpells;
                    float[] target = { 0.4f, 0.35f, 0.25f };
                    int[] have = new int[3];
                    foreach (CardDef c in deck) if (c.Kind == CardKind.Creature) have[CostBucket(c)]++;
                    int best = -1; float bestScore = float.MinValue;
                    for (int b = 0; b < 3; b++)
                    {
                        if (!pool.Exists(delegate(CardDef c) { return c.Kind == CardKind.Creature && CostBucket(c) == b; })) continue;
                        // Picks the cost bucket furthest below its share of the creatures. For
                        // example, with 22 creatures, targets are 8.8, 7.7 and 5.5; holding 5, 2
                        // and 1 scores 3.8, 5.7 and 4.5, so bucket 1 wins.
                        float score = target[b] * creatures - have[b];
                        if (score > bestScore) { bestScore = score; best = b; }
                    }
                    if (best >= 0)
                    {
                        List<CardDef> inBucket = pool.FindAll(
                            delegate(CardDef c) { return c.Kind == CardKind.Creature && CostBucket(c) == best; });
                        if (inBucket.Count > 0) pool = inBucket;
                    }
                }
                if (!wantSpell)
                {
                    List<CardDef> weighted = new List<CardDef>();
                    foreach (CardDef c in pool)
                    {
                        // Entries are repeated to weight the draw. Cards of maxTier count 3, the
                        // tier below 2 and the rest 1, with no weighting when maxTier is 1; aggro
                        // multiplies by AggroWeight.
                        int weight = maxTier == 1 ? 1 : c.Tier == maxTier ? 3 : c.Tier == maxTier - 1 ? 2 : 1;
                        if (aggro) weight *= AggroWeight(c);
                        for (int w = 0; w < weight; w++) weighted.Add(c);
                    }
                    pool = weighted;
                }
                else if (aggro)
                {
                    List<CardDef> weighted = new List<CardDef>();
                    foreach (CardDef c in pool)
                        for (int w = AggroWeight(c); w > 0; w--) weighted.Add(c);
                    pool = weighted;
                }
                // The pick is uniform over the repeated entries, so weights act as relative odds.
                CardDef pick = pool[rng.Next(pool.Count)];
                deck.Add(pick);
                int have2;
                copies.TryGetValue(pick.Id, out have2);
                // Copies are counted per card id and capped by MaxCopiesPerCard through the pool
                // filter above.
                copies[pick.Id] = have2 + 1;
            }
            return deck;
        }

        /// <summary>Favour cheap attackers, one-shots and damage spells; creatures that heal get the lowest weight.</summary>
        private static int AggroWeight(CardDef c)
        {
            double s;
            if (c.Kind == CardKind.Spell)
                s = c.Effect == SpellEffect.Damage ? 3 : 1;
            else if (c.OneShot)
                s = 5;
            else if (c.TurnHeal > 0)
                s = 0.2;
            else
                s = 1 + 0.5 * c.Attack / Mathf.Max(1f, c.Cost * 0.5f + 0.5f);
            // The score is doubled and rounded, with a floor of 1. For example, a damage spell
            // gives 6, a one-shot 10, a healer 1, and a cost 3 attack 4 creature 1 + 0.5 * 4 / 2 =
            // 2, giving 4.
            return Mathf.Max(1, Mathf.RoundToInt((float)s * 2f));
        }

        private SavedDeck ActiveDeck()
        {
            if (save.decks.Count == 0) return null;
            // An out-of-range activeDeck is clamped instead of failing.
            return save.decks[Mathf.Clamp(save.activeDeck, 0, save.decks.Count - 1)];
        }

        private void StartAdventureDuel(MapNode node)
        {
            SavedDeck sd = ActiveDeck();
            if (sd == null)
            {
                advMessage = T("adv.no_deck", "You have no deck yet. Open Decks and build one.");
                return;
            }
            // Decks are trimmed to the owned cards before counting, so the legality check sees
            // what can really be played.
            TrimDecksToOwned();
            Dictionary<string, int> counts = ToCounts(sd);
            string why;
            // An illegal deck stops here with a message, and no duel state has been changed yet.
            if (!IsLegal(counts, out why))
            {
                advMessage = TF("adv.deck_not_ready", "Your active deck is not ready: {0}. Open Decks to fix it.", why);
                return;
            }
            LogEvent("Duel start: " + node.type + " tier " + node.tier + ", opponent deck tier " + node.deckTier
                + ", your deck " + DeckTotal(counts) + " cards, level " + LevelFor(save.xp) + ", gold " + save.gold
                + ", difficulty " + CurrentDifficulty());
            // The duel state is reset and both deck overrides are set before StartMatch, which
            // starts the duel after this.
            advNode = node;
            advPlayerTier = PlayerTier();
            advResolved = false;
            advRunOver = false;
            advOffer = "";
            advWon = false;
            advLines.Clear();
            advMessage = "";
            advScreen = AdvScreen.None;
            humanDeckOverride = MakeDeckDef(sd.name, counts);
            // The opponent deck uses a fresh random seed, so replaying a node gives a different
            // deck.
            Rng rng = new Rng(unchecked((ulong)UnityEngine.Random.Range(1, int.MaxValue)));
            // Late duels bring a bigger opponent deck, deck size grows with the journey.
            float progress = mapRows.Count > 1 ? (float)node.row / (mapRows.Count - 1) : 1f;
            // The opponent deck is the player's size plus a share of oppExtraCardsAtEnd that grows
            // with the row. For example, halfway up with 6 extra, a 30-card player faces 33 cards,
            // clamped to DeckLimit.
            int oppSize = Mathf.Clamp(DeckTotal(counts) + Mathf.RoundToInt(progress * oppExtraCardsAtEnd), 1, DeckLimit());
            opponentDeckOverride = new DeckDef {
                Id = "opponent",
                Name = node.type == NodeType.Boss ? TF("opp.boss", "Boss (tier {0})", node.tier)
                    : node.type == NodeType.MiniBoss ? TF("opp.mini", "Mini boss {0}", node.miniNo)
                    : TF("opp.normal", "Opponent (tier {0})", node.tier),
                Cards = BuildAiDeck(Mathf.Min(3, node.deckTier + DifficultyDeckTierBonus()), oppSize, rng,
                    node.type == NodeType.MiniBoss || node.type == NodeType.Boss,
                    DifficultyAggroDeck())
            };
            deckIndexA = 0;
            deckIndexB = 0;
            // The match seed is drawn separately from the opponent deck's random seed.
            seed = UnityEngine.Random.Range(1, 1000000);
            menuOpen = false;
            mainMenuOpen = false;
            StartMatch();
        }
    }
}
