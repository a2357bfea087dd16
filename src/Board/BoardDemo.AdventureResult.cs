/*
 * Settles an adventure duel's outcome and runs the screens that follow it. ResolveAdventureMatch
 * runs once per duel and fills advLines while setting advWon, advOffer or advRunOver.
 * DrawAdventureResult reads those fields to choose which buttons lead on to AcceptDrop,
 * DeclineDrop, LeaveDuelToMap or LeaveRunToMenu, and LeaveDuelToMap opens the reward pick after a
 * win. The reward, urn and fusion code rolls cards from data.Cards, grants them to the collection,
 * adds them to the active deck while it is short, and saves through SaveCollection. The rest are
 * IMGUI drawing helpers: the main menu, the adventure screen switch, the XP bar, nine-slice
 * panels, lines and filled rectangles.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using CardGame.Engine;
using Debug = UnityEngine.Debug;
namespace CardGame.Board {
public partial class BoardDemo : MonoBehaviour {
        // === Adventure path: one corridor, winnable fights, conditional branches ===
        private void ResolveAdventureMatch(bool forfeit) {
            // Both AdventureResultHeight and DrawAdventureResult call this on every GUI pass, so
            // this flag makes the gold, XP and difficulty changes apply only once per duel instead
            // of on each repaint.
            if (advResolved) return;
            advResolved = true;
            advLines.Clear();
            // The opponent deck's tier minus the player's tier, kept within -2..2, sets the size
            // of the gold and XP payouts and the loss penalty. For example, a tier 5 deck against
            // a tier 1 player gives 4, which is clamped to 2.
            int levelGap = Mathf.Clamp(advNode.deckTier - advPlayerTier, -2, 2);
            // A win needs Winner == 0 and no forfeit. A negative Winner is a draw. A forfeit, a
            // missing game or any other winner counts as a loss.
            bool won = !forfeit && game != null && game.Winner == 0;
            bool draw = !forfeit && game != null && game.Winner < 0;
            advWon = won;
            if (won) {
                // The level is taken before and after the XP is added. A level-up message, and a
                // tier-up message when the new level reaches a higher card tier, appear only when
                // the level went up.
                int levelBefore = LevelFor(save.xp);
                int gold = WinGold(levelGap);
                int xp = WinXp(levelGap);
                save.gold += gold;
                save.xp += xp;
                advLines.Add(TF("result.win", "+{0} gold    +{1} XP", gold, xp));
                int levelNow = LevelFor(save.xp);
                bool leveled = levelNow > levelBefore;
                if (leveled) PlaySfxDelayed("level_up", 1.2f);
                if (leveled) advLines.Add(TF("result.level_up", "Level {0}!", levelNow));
                if (leveled && TierForLevel(levelNow) > TierForLevel(levelBefore)) {
                    advLines.Add(TF("result.tier_up", "Tier {0} cards are now at your level.", TierForLevel(levelNow)).Trim());
                }
                // Only a win clears the node. After a draw or a loss the node stays open, so the
                // player can fight it again.
                MarkCleared(advNode);
                // A boss win adds deckSlotsPerBoss to deckBonus, and a negative setting adds
                // nothing. DeckLimit counts this bonus only while an adventure is active.
                if (advNode.type == NodeType.Boss) {
                    save.journeysDone++;
                    save.deckBonus += Mathf.Max(0, deckSlotsPerBoss);
                    if (deckSlotsPerBoss > 0) advLines.Add(TF("result.deck_limit", "Deck limit +{0} (now {1} cards)", deckSlotsPerBoss, DeckLimit()));
                }
            }
            else if (draw) {
                advLines.Add(T("result.draw", "A draw. Nothing changes; the way ahead is still open."));
            }
            else {
                string diff = CurrentDifficulty();
                if (diff == "hard") {
                    // On Hard the first duel has a small tries budget; after that a loss in the first
                    // duel or the first mini boss offers a drop to Medium, and anything else ends the character.
                    bool firstDuel = advNode.type == NodeType.Duel && !save.cleared.Exists(delegate(int cid) { return IsFight(mapNodes[cid].type); });
                    bool firstMiniBoss = advNode.type == NodeType.MiniBoss && advNode.miniNo == 1;
                    // The loss is counted before the check. With hardFirstDuelTries = 3, losses 1
                    // and 2 give a retry and loss 3 moves on to the offer. A setting of 0 or 1
                    // acts as 1, so the first loss never retries.
                    if (firstDuel) save.firstDuelLosses++;
                    bool retry = firstDuel && save.firstDuelLosses < Mathf.Max(1, hardFirstDuelTries);
                    // The retry branch saves and returns on its own, so it skips the shared
                    // summary log at the end of the method.
                    if (retry) {
                        advLines.Add(forfeit ? T("result.retreated", "You retreated. ") : T("result.beaten", "You were beaten."));
                        advLines.Add(TF("result.hard_tries", "Hard mode: try again ({0} of {1} tries used).", save.firstDuelLosses, Mathf.Max(1, hardFirstDuelTries)));
                        LogEvent("Duel result: LOST on Hard (first duel, try " + save.firstDuelLosses + ") - try again.");
                        SaveCollection();
                        return;
                    } else if ((firstDuel || firstMiniBoss) && !forfeit) {
                        advOffer = "hard"; // "drop to medium or end run?"
                        advLines.Add(T("result.run_over_a", "You have fallen."));
                        advLines.Add(T("result.offer_hard_a", "Hard mode is proving too much."));
                        advLines.Add(T("result.offer_hard_b", "Drop to Medium, or end your run?"));
                        LogEvent("Duel result: LOST on Hard (" + (firstDuel ? "first duel, try " + save.firstDuelLosses : "first mini boss") + ") - offered a drop to Medium. Level " + LevelFor(save.xp) + ", gold " + save.gold);
                        SaveCollection();
                        return;
                    } else {
                        advRunOver = true;
                        advLines.Add(forfeit ? T("result.run_retreat", "You retreated.") : T("result.run_over_a", "You have fallen."));
                        advLines.Add(T("result.run_over_b", "Hard mode: your journey ends here."));
                        try { if (HasAdventureSave()) System.IO.File.Delete(PathFor(AdventureFile)); } catch (Exception ex) { Debug.LogWarning("BoardDemo: could not remove the adventure save. " + ex.Message); }
                        LogEvent("Duel result: LOST on Hard" + (forfeit ? " (retreated)" : "") + " - the run is over and the save was erased. Level " + LevelFor(save.xp) + ", gold " + save.gold);
                        return;
                    }
                } else {
                    // The loss is capped at the gold on hand, so gold never goes negative. For
                    // example, with 30 gold and a LossGold of 50, the player loses 30.
                    int lost = Mathf.Min(save.gold, LossGold(levelGap));
                    save.gold -= lost;
                    advLines.Add((forfeit ? T("result.retreated", "You retreated. ") : "") + TF("result.loss", "-{0} gold", lost));
                    bool dropMedium = false;
                    // According to the log text below, a false result from FallBackToFork means
                    // nothing new can be reached from the last fork. Only on Medium, without a
                    // forfeit, does that offer a drop to Easy. Otherwise back decides whether the
                    // message says the player fell back to the fork.
                    if (!FallBackToFork(advNode, out bool back)) {
                        if (diff == "medium" && !forfeit) {
                            advOffer = "easy";
                            dropMedium = true;
                            advLines.Add(T("result.offer_easy_a", "Nothing new is left on this road."));
                            advLines.Add(T("result.offer_easy_b", "Drop to Easy, or keep trying?"));
                        } else advLines.Add(T("result.try_again", "The way ahead is still open: try again."));
                    } else advLines.Add(back ? T("result.fork_back", "You fall back to the last fork in the road.") : T("result.try_again", "The way ahead is still open: try again."));
                    if (dropMedium) LogEvent("Lost on Medium with nothing new reachable from the last fork - offered a drop to Easy.");
                }
            }
            // This one summary line is logged for wins, draws and non-Hard losses. Every Hard loss
            // branch returns before reaching it.
            LogEvent("Duel result: " + (won ? "WON" : draw ? "draw" : "LOST") + (forfeit ? " (retreated)" : "") + " | " + string.Join("; ", advLines.ToArray()) + " | level " + LevelFor(save.xp) + ", xp " + save.xp + ", gold " + save.gold);
            SaveCollection();
        }
        private void AcceptDrop() {
            // Every path that sets advOffer comes from a loss, so after a drop LeaveDuelToMap
            // returns to the map and does not open a reward.
            bool toMedium = advOffer == "hard"; // Hard -> Medium, otherwise Medium -> Easy
            save.difficulty = toMedium ? "medium" : "easy";
            advOffer = "";
            LogEvent("Difficulty dropped to " + save.difficulty + ".");
            // Only Hard to Medium falls back here. A Medium loss has already called FallBackToFork
            // while the result was being resolved.
            if (toMedium) FallBackToFork(advNode, out _);
            SaveCollection();
            LeaveDuelToMap();
            // The message is set after LeaveDuelToMap so that it shows on the map screen.
            advMessage = TF("result.dropped", "Difficulty is now {0}.", save.difficulty == "easy" ? T("diff.easy", "Easy") : T("diff.medium", "Medium"));
        }
        private void DeclineDrop() {
            // Turning down Medium ends the run and erases the save, as a Hard defeat does. Turning
            // down Easy keeps the Medium difficulty and returns to the map.
            bool fromHard = advOffer == "hard";
            advOffer = "";
            if (fromHard) {
                advRunOver = true;
                try { if (HasAdventureSave()) System.IO.File.Delete(PathFor(AdventureFile)); } catch (Exception ex) { Debug.LogWarning("BoardDemo: could not remove the adventure save. " + ex.Message); }
                LogEvent("Declined the drop to Medium: the run is over and the save was erased.");
                LeaveRunToMenu();
                return;
            }
            LogEvent("Declined the drop to Easy: keep trying on Medium.");
            LeaveDuelToMap();
        }
/// <summary>
/// Tears down the duel and view state and clears advRunOver, then shows the main menu with no
/// adventure screen.
/// </summary>
private void LeaveRunToMenu() {
            EndDuel();
            advRunOver = false;
            mainMenuOpen = true;
            advScreen = AdvScreen.None;
        }

        /// <summary>
        /// Does the same teardown as LeaveRunToMenu but stays in the adventure. A win starts the
        /// reward pick with bossCards picks for a boss, miniBossCards for a mini boss and one
        /// otherwise. BeginReward raises any count below 1 to 1.
        /// </summary>
        private void LeaveDuelToMap() {
            EndDuel();
            if (advWon) {
                if (advNode != null && advNode.type == NodeType.Boss) BeginReward(bossCards);
                else if (advNode != null && advNode.type == NodeType.MiniBoss) BeginReward(miniBossCards);
                else BeginReward(1);
            } else advScreen = AdvScreen.Map;
        }

        /// <summary>
        /// The duel log is written first. A duel that is still running is resolved as a forfeit. A
        /// duel that is already over keeps the result it already has, because of the advResolved
        /// guard.
        /// </summary>
        private void AbandonAdventureDuel() {
            WriteDuelLog("abandoned");
            if (game != null && !game.IsOver) ResolveAdventureMatch(true); // leaving counts as conceding
            if (advRunOver) {
                LeaveRunToMenu();
            } else {
                LeaveDuelToMap();
                // The first result line, such as the gold lost, is carried over to the map as
                // advMessage.
                if (advLines.Count > 0) advMessage = advLines[0];
            }
        }
        private float AdvLineHeight(string line, float w) {
            // Measures the line at the same inner width (w - 40) that DrawAdventureResult uses for
            // the label, with a floor of 26, so the measured height and the drawn height agree.
            return Mathf.Max(26f, bannerStyle.CalcHeight(new GUIContent(line), w - 40f));
        }

        private float AdventureResultHeight(float w) {
            // Resolving here fills advLines before measuring, in case the height is asked for
            // before the panel is drawn.
            ResolveAdventureMatch(false);
            float h = 0f;
            foreach (string l in advLines) h += AdvLineHeight(l, w) + 2f;
            // The height is a 150 header, each line plus a 2 gap, 10 padding and the 86 button
            // strip, with a minimum of 330. For example, three 26-high lines give 84, and 150 + 84
            // + 10 + 86 = 330.
            return Mathf.Max(330f, 150f + h + 10f + 86f);
        }

        private void DrawAdventureResult(Rect r, float w) {
            EnsureDeckStyles();
            ResolveAdventureMatch(false);
            // Lines start 150 below the panel top, matching the header offset in
            // AdventureResultHeight.
            float y = r.y + 150f;
            foreach (string l in advLines) {
                float lh = AdvLineHeight(l, w);
                GUI.Label(new Rect(r.x + 20f, y, w - 40f, lh), l, bannerStyle);
                y += lh + 2f;
            }
            // The buttons are checked in order of priority: a finished run offers only the main
            // menu, a pending drop offer shows two choices, and otherwise a single continue button
            // is shown.
            if (advRunOver) {
                if (GUI.Button(new Rect(r.x + 90f, r.y + r.height - 86f, w - 180f, 56f), T("common.main_menu", "Main menu"), deckBtnBrown)) LeaveRunToMenu();
                return;
            }
            if (advOffer != "") {
                bool fromHard = advOffer == "hard";
                // Two buttons of equal width share the row with a 40 margin on each side and a 20
                // gap between them. For example, w = 500 gives bw = 200, with the buttons at
                // 40..240 and 260..460.
                float bw = (w - 100f) / 2f;
                string take = fromHard ? T("result.drop_medium", "Drop to Medium") : T("result.drop_easy", "Drop to Easy");
                string decline = fromHard ? T("result.end_run", "End my run") : T("result.keep_trying", "Keep trying");
                if (GUI.Button(new Rect(r.x + 40f, r.y + r.height - 86f, bw, 56f), take, deckBtnGreen)) AcceptDrop();
                if (GUI.Button(new Rect(r.x + 60f + bw, r.y + r.height - 86f, bw, 56f), decline, deckBtnBrown)) DeclineDrop();
                return;
            }
            // advNode is read only when advWon is true, because a win always comes from a resolved
            // node.
            string btn = advWon ? (advNode.type == NodeType.Boss ? T("result.claim", "Claim your reward") : T("common.continue", "Continue")) : T("common.back_map", "Back to the map");
            if (GUI.Button(new Rect(r.x + 90f, r.y + r.height - 86f, w - 180f, 56f), btn, deckBtnGreen)) LeaveDuelToMap();
        }

        // === Rewards ===
        private CardDef RollUrnCard(bool higher) {
            // With probability rareUrnChance the card is drawn evenly from all rare cards. When no
            // rare cards exist, it falls back to an ordinary RollCard.
            if (UnityEngine.Random.value < rareUrnChance) {
                List<CardDef> rares = new List<CardDef>();
                foreach (CardDef c in data.Cards.Values) if (c.Rare) rares.Add(c);
                if (rares.Count > 0) return rares[UnityEngine.Random.Range(0, rares.Count)];
            }
            return RollCard(higher);
        }

        /// <summary>higher: draw from the cards above your tier (when there are any).</summary>
        private CardDef RollCard(bool higher) {
            // Rare cards are left out of both pools. Spells always go in the at-tier pool whatever
            // their tier, and only units above the player's tier form the higher pool.
            int tier = PlayerTier();
            List<CardDef> here = new List<CardDef>(), above = new List<CardDef>();
            foreach (CardDef c in data.Cards.Values) {
                if (c.Rare) continue;
                if (c.Kind == CardKind.Spell || c.Tier <= tier) here.Add(c);
                else above.Add(c);
            }
            // Asking for a higher card when no unit is above the player's tier falls back to the
            // at-tier pool.
            List<CardDef> pool = (higher && above.Count > 0) ? above : here;
            return pool[UnityEngine.Random.Range(0, pool.Count)];
        }

        /// <summary>Adds owned cards to the active deck (cheapest first, up to the copy limit)
        /// until it reaches the starting deck size.</summary>
        private void TopUpActiveDeck() {
            SavedDeck d = ActiveDeck();
            if (d == null) return;
            Dictionary<string, int> counts = ToCounts(d);
            int total = DeckTotal(counts);
            // The target is the smaller of minCardsForDuel and the current deck limit, so the
            // top-up never pushes past the limit.
            int want = Mathf.Min(minCardsForDuel, DeckLimit());
            if (total >= want) return;
            List<CardDef> adds = new List<CardDef>();
            foreach (KeyValuePair<string, int> kv in ownedMap) {
                CardDef c;
                if (kv.Value <= 0 || !data.Cards.TryGetValue(kv.Key, out c)) continue;
                counts.TryGetValue(kv.Key, out int n);
                // The copies still free are the owned copies capped by MaxCopiesPerCard, minus
                // those already in the deck. For example, with 3 owned, a limit of 2 and 1 in the
                // deck, one copy is free.
                int spare = Mathf.Min(kv.Value, data.Config.MaxCopiesPerCard) - n;
                for (int j = 0; j < spare; j++) adds.Add(c);
            }
            if (adds.Count == 0) return;
            // Cards are sorted cheapest first, and among equal costs the higher tier comes first.
            adds.Sort(delegate(CardDef a, CardDef b) { return a.Cost != b.Cost ? a.Cost.CompareTo(b.Cost) : b.Tier.CompareTo(a.Tier); });
            for (int j = 0; j < adds.Count && total < want; j++, total++) {
                counts.TryGetValue(adds[j].Id, out int n);
                counts[adds[j].Id] = n + 1;
            }
            // The deck list is rebuilt from the counts dictionary, so entry order follows the
            // dictionary and not the old list.
            d.cards.Clear();
            foreach (KeyValuePair<string, int> kv in counts) d.cards.Add(new OwnedEntry { id = kv.Key, count = kv.Value });
            SaveCollection();
        }

        private bool GrantAdventureCard(CardDef c) {
            // The card always goes to the collection first, so the Owned check below already
            // includes the new copy.
            GrantCard(c.Id, 1);
            SavedDeck d = ActiveDeck();
            if (d == null) return false;
            Dictionary<string, int> counts = ToCounts(d);
            // A card is added to the deck only while the deck is below minCardsForDuel, not the
            // larger DeckLimit. The method returns true only when the card was added to the deck.
            if (DeckTotal(counts) >= minCardsForDuel) return false;
            counts.TryGetValue(c.Id, out int n);
            if (n >= data.Config.MaxCopiesPerCard || n >= Owned(c.Id)) return false;
            counts[c.Id] = n + 1;
            d.cards.Clear();
            foreach (KeyValuePair<string, int> kv in counts) d.cards.Add(new OwnedEntry { id = kv.Key, count = kv.Value });
            SaveCollection();
            return true;
        }

        /// <summary>
        /// Runs the same deck-size and copy-limit tests as GrantAdventureCard but skips the owned
        /// check, since the card is not granted yet. OpenUrn uses it to reroll for an addable card.
        /// </summary>
        private bool CanAutoAdd(CardDef c) {
            SavedDeck d = ActiveDeck();
            if (d == null) return false;
            Dictionary<string, int> counts = ToCounts(d);
            counts.TryGetValue(c.Id, out int n);
            return DeckTotal(counts) < minCardsForDuel && n < data.Config.MaxCopiesPerCard;
        }

        /// <summary>Max cards in the active deck = the preset size, plus the deck bonus earned from bosses
        /// while on an adventure.</summary>
        private int DeckLimit() { return data.Config.DeckSize + ((advActive && save != null) ? Mathf.Max(0, save.deckBonus) : 0); }

        /// <summary>
        /// Gives 0 when there is no active deck.
        /// </summary>
        private int ActiveDeckCount() { SavedDeck d = ActiveDeck(); return d != null ? DeckTotal(ToCounts(d)) : 0; }

        private void BeginReward(int picks) {
            // The total and the remaining picks both start at the clamped count. The reward screen
            // is then opened by RollRewardChoices.
            advPicksTotal = Mathf.Max(1, picks);
            advPicksLeft = advPicksTotal;
            RollRewardChoices();
        }

        private void RollRewardChoices() {
            advChoices.Clear();
            int guard = 0;
            // The loop collects distinct cards up to rewardChoices, which is at least 1. Each roll
            // decides separately, with higherCardChance, whether to draw from above the player's
            // tier. The 200-try guard ends the loop with fewer choices when the pool holds fewer
            // distinct cards than wanted.
            while (advChoices.Count < Mathf.Max(1, rewardChoices) && guard++ < 200) {
                CardDef c = RollCard(UnityEngine.Random.value < higherCardChance);
                if (!advChoices.Contains(c)) advChoices.Add(c);
            }
            advScreen = AdvScreen.Reward;
        }

        // === The urn of Edam ===
        private void OpenUrn(MapNode n) {
            advLines.Clear();
            // The urn is marked cleared before anything is rolled, so it cannot be opened twice
            // whatever it holds.
            MarkCleared(n);
            CardDef c = null;
            // Explore urns always hold a card when exploreUrnsHoldCard is set. Other urns hold one
            // with probability urnCardChance.
            if ((exploreUrnsHoldCard && n.explore) || UnityEngine.Random.value < urnCardChance) {
                c = RollUrnCard(UnityEngine.Random.value < higherCardChance);
                // On explore nodes the card is rerolled up to 40 times to find one that can go
                // straight into the deck. If none is found, the last roll is kept.
                if (n.explore) for (int guard = 0; guard < 40 && !CanAutoAdd(c); guard++) c = RollUrnCard(UnityEngine.Random.value < higherCardChance);
                // When this sets the card to null, the urn gives gold instead.
                if (c.Rare && Owned(c.Id) > 0) c = null; // a rare you already hold is not given again
            }
            if (c != null) {
                bool added = GrantAdventureCard(c);
                advLines.Add(TF("urn.card", "Inside the urn: {0}", c.Name) + ((c.Kind == CardKind.Creature) ? TF("urn.tier", " (tier {0})", c.Tier) : (c.Rare ? T("urn.rare", " (rare spell!)") : T("urn.spell", " (spell)"))));
                if (added) advLines.Add(T("urn.added", "Added to your deck."));
            } else {
                // The integer Random.Range leaves out its upper bound, so the +1 makes urnGoldMax
                // reachable. For example, 10..20 becomes Range(10, 21).
                int g = UnityEngine.Random.Range(urnGoldMin, urnGoldMax + 1);
                save.gold += g;
                SaveCollection();
                advLines.Add(TF("urn.gold", "Inside the urn: {0} gold", g));
            }
            LogEvent("Urn: " + string.Join("; ", advLines.ToArray()));
            advScreen = AdvScreen.Found;
        }

        // === Card station: fusion ===
        private CardDef NextInLine(CardDef c) {
            // Returns the first unit of the same family one tier up, in dictionary order, or null
            // when the card is at the top of its line.
            foreach (CardDef o in data.Cards.Values)
                if (o.Kind == CardKind.Creature && o.Family == c.Family && o.Tier == c.Tier + 1) return o;
            return null;
        }
        /// <summary>
        /// Tier 1 and lower cost fusionCostTier1, and any higher tier costs fusionCostTier2.
        /// </summary>
        private int FusionCost(CardDef c) { return c.Tier > 1 ? fusionCostTier2 : fusionCostTier1; }

        /// <summary>Pulls cards you no longer own out of your decks, so saved decks stay buildable.</summary>
        private void TrimDecksToOwned() {
            bool changed = false;
            foreach (SavedDeck d in save.decks) {
                // The loop walks backwards so that RemoveAt does not skip the next entry. Every
                // saved deck is checked, not only the active one. Counts above the owned number
                // are cut down to it, and entries with no copies owned are removed.
                for (int i = d.cards.Count - 1; i >= 0; i--) {
                    OwnedEntry e = d.cards[i];
                    int own = Owned(e.id);
                    if (e.count <= own) continue;
                    changed = true;
                    if (own <= 0) d.cards.RemoveAt(i);
                    else e.count = own;
                }
            }
            if (changed) SaveCollection();
        }

        private void Fuse(CardDef from, CardDef to, int cost) {
            // Fusing needs two copies of the lower card and enough gold. Otherwise nothing
            // changes.
            if (Owned(from.Id) < 2 || save.gold < cost) return;
            SavedDeck d = ActiveDeck();
            int inDeck = 0;
            if (d != null) ToCounts(d).TryGetValue(from.Id, out inDeck);
            // If the deck used more of the lower copies than are left, the higher card takes their place.
            bool pullOut = d != null && inDeck > Owned(from.Id) - 2;
            if (Owned(from.Id) - 2 <= 0) ownedMap.Remove(from.Id); else ownedMap[from.Id] = Owned(from.Id) - 2;
            save.gold -= cost;
            // Trimming after the removal cuts every deck down to the copies that remain.
            TrimDecksToOwned();
            if (pullOut) {
                GrantCard(to.Id, 1);
                Dictionary<string, int> counts = ToCounts(d);
                counts.TryGetValue(to.Id, out int n);
                // A replacement card is added only within the copy limit, its owned count and the
                // full DeckLimit. When pullOut is false, GrantAdventureCard adds the card only
                // while the deck is below minCardsForDuel.
                if (n < Mathf.Min(Owned(to.Id), data.Config.MaxCopiesPerCard) && DeckTotal(counts) < DeckLimit()) {
                    counts[to.Id] = n + 1; d.cards.Clear();
                    foreach (KeyValuePair<string, int> kv in counts) d.cards.Add(new OwnedEntry { id = kv.Key, count = kv.Value });
                    SaveCollection();
                }
            } else GrantAdventureCard(to);
            advMessage = TF("fuse.done", "Fused two {0} into {1}.", from.Name, to.Name);
            LogEvent("Fusion: two " + from.Name + " into " + to.Name + " for " + cost + " gold (gold now " + save.gold + ")");
        }

        // === Adventure UI ===
        private void EnsureAdvStyles() {
            EnsureHumanStyles();
            EnsureOverStyles();
            EnsureDeckStyles();
            // The other style sets are checked on every call, and the title style is built once,
            // using null as the marker. GUI.skin is read here, so this must run inside OnGUI.
            if (advTitleStyle != null) return;
            advTitleStyle = new GUIStyle(GUI.skin.label) { fontSize = 28, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            advTitleStyle.normal.textColor = Color.white;
        }

        private Rect AdvPanel(float w, float h) {
            // Centres the panel on the screen. For example, a 520 x 484 panel on a 1920 x 1080
            // screen starts at (700, 298).
            Rect r = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);
            GUI.Box(r, GUIContent.none, overPanelStyle);
            return r;
        }

        /// <summary>The title on the menus: the title image when set, otherwise bold red lettering
        /// with a dark outline.</summary>
        private void DrawMenuTitle(Rect r, string text) {
            if (menuTitleImage != null) { GUI.DrawTexture(r, menuTitleImage, ScaleMode.ScaleToFit, true); return; }
            if (menuTitleStyle == null) menuTitleStyle = new GUIStyle(GUI.skin.label) { fontSize = 42, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Overflow };
            Color fill = new Color(0.86f, 0.14f, 0.10f, 1f), edge = new Color(0.22f, 0.03f, 0.02f, 1f);
            menuTitleStyle.normal.textColor = edge;
            // The dark outline comes from drawing the text eight times, at offsets of -2, 0 and +2
            // on each axis without the centre. The red fill is then drawn on top at the exact
            // spot.
            for (int outline = -2; outline <= 2; outline += 2)
                for (int outline2 = -2; outline2 <= 2; outline2 += 2)
                    if (outline != 0 || outline2 != 0) GUI.Label(new Rect(r.x + outline, r.y + outline2, r.width, r.height), text, menuTitleStyle);
            menuTitleStyle.normal.textColor = fill;
            GUI.Label(r, text, menuTitleStyle);
        }

        private void DrawMainMenu() {
            EnsureAdvStyles();
            bool hasRun = HasAdventureSave();
            float w = 520f;
            // The panel is 60 taller when a saved run exists, to make room for the Continue
            // button.
            float panelH = hasRun ? 544f : 484f;
            Rect p = AdvPanel(w, panelH);
            DrawMenuTitle(new Rect(p.x + 70f, p.y + 20f, w - 140f, 72f), T("menu.title", "Thornwick"));
            float y = p.y + 100f;
            float bw = w - 180f, bh = 52f;
            if (hasRun && GUI.Button(new Rect(p.x + 90f, y, bw, bh), T("menu.continue", "Continue adventure"), deckBtnGreen)) { ContinueAdventure(); return; }
            if (hasRun) y += 64f;
            string newLabel = hasRun ? (confirmNewAdventure ? T("menu.confirm_new", "Click again to erase and restart") : T("menu.new", "New adventure")) : T("menu.new", "New adventure");
            // With a saved run, New adventure needs two clicks. The first click sets
            // confirmNewAdventure, which changes the label and shows the erase warning. Every
            // other button clears the flag, and each one returns at once after acting.
            if (GUI.Button(new Rect(p.x + 90f, y, bw, bh), newLabel, hasRun ? deckBtnBrown : deckBtnGreen)) {
                if (hasRun && !confirmNewAdventure) confirmNewAdventure = true;
                else { confirmNewAdventure = false; StartNewAdventure(); BeginDifficultyPick(); return; }
            }
            y += 64f;
            if (GUI.Button(new Rect(p.x + 90f, y, bw, bh), T("menu.practice", "Practice duel"), deckBtnBrown)) { confirmNewAdventure = false; SwitchProfile("card_collection.json", false); opponentDeckOverride = null; mainMenuOpen = false; menuOpen = true; return; }
            y += 64f;
            if (GUI.Button(new Rect(p.x + 90f, y, bw, bh), T("menu.replay_intro", "Replay intro"), deckBtnBrown)) { confirmNewAdventure = false; BeginIntro(true); return; }
            y += 64f;
            if (GUI.Button(new Rect(p.x + 90f, y, bw, bh), T("menu.logs", "Open log folder"), deckBtnBrown)) { confirmNewAdventure = false; OpenLogFolder(); return; }
            y += 64f;
            if (GUI.Button(new Rect(p.x + 90f, y, bw, bh), T("menu.quit", "Quit"), deckBtnBrown)) { Application.Quit(); return; }
            if (hasRun && confirmNewAdventure) GUI.Label(new Rect(p.x + 20f, p.yMax - 52f, w - 40f, 24f), T("menu.erase_warning", "Starting over erases your adventure cards, gold and level."), overSubStyle);
            // Version stamp, bottom-left.
            if (menuVersionStyle == null) { menuVersionStyle = new GUIStyle(GUI.skin.label) { fontSize = 26, fontStyle = FontStyle.Bold, alignment = TextAnchor.LowerLeft }; menuVersionStyle.normal.textColor = new Color(BombModelMin, BombModelMin, BombModelMin, 1f); }
            GUI.Label(new Rect(20f, Screen.height - 56f, 500f, 40f), TF("menu.version", "v{0} alpha", Application.version), menuVersionStyle);
        }

        private void DrawAdventure() {
            EnsureAdvStyles();
            // Any screen not listed, such as None, draws nothing.
            switch (advScreen) {
                case AdvScreen.Map: DrawAdvMap(); break;
                case AdvScreen.Encounter: DrawAdvEncounter(); break;
                case AdvScreen.Reward: DrawAdvReward(); break;
                case AdvScreen.Found: DrawAdvFound(); break;
                case AdvScreen.Station: DrawAdvStation(); break;
                case AdvScreen.Decks: DrawAdvDecks(); break;
                case AdvScreen.Shop: DrawAdvShop(); break;
                case AdvScreen.Store: DrawAdvStore(); break;
                case AdvScreen.Done: DrawAdvDone(); break;
            }
        }

        // === The adventure map (+ optional character art) ===
        private static void DrawLine(Vector2 a, Vector2 b, float width, Color col) {
            // The GUI matrix is rotated around a, so a strip of length |b - a| and the given
            // width, centred on a's y, lies along the segment. The matrix and colour are restored
            // afterwards.
            Matrix4x4 save = GUI.matrix; Color oldColor = GUI.color;
            float ang = Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg, len = (b - a).magnitude;
            GUIUtility.RotateAroundPivot(ang, a);
            GUI.color = col;
            GUI.DrawTexture(new Rect(a.x, a.y - width * 0.5f, len, width), Texture2D.whiteTexture);
            GUI.matrix = save; GUI.color = oldColor;
        }

        /// <summary>
        /// Shows the active deck's name, or a localized "none" when there is no active deck.
        /// </summary>
        private string DeckLabel() { SavedDeck d = ActiveDeck(); return d != null ? d.name : T("deck.label_none", "none"); }

        private void DrawXpBar(Rect r, int level, int next) {
            float f = 1f;
            // A negative next means the bar is drawn full. Otherwise the fill is the progress
            // between this level's start XP and next. For example, start 100, next 200 and xp 150
            // give 0.5. Max(1) guards against a zero span.
            if (next >= 0) {
                int cur = xpToReachLevel[level - 1];
                f = Mathf.Clamp01((float)(save.xp - cur) / Mathf.Max(1, next - cur));
            }
            Color oldColor = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = new Color(0.25f, 0.55f, 1f, 1f);
            // The fill is drawn 2 pixels inside the dark background on every side.
            GUI.DrawTexture(new Rect(r.x + 2, r.y + 2, (r.width - 4) * f, r.height - 4), Texture2D.whiteTexture);
            GUI.color = oldColor;
        }

        // === Kenney Pixel Art UI pieces ===
        private Texture2D KP(string name) {
            Texture2D t = Resources.Load<Texture2D>("UI/KenneyPA/" + name);
            // Point filtering and clamped wrapping keep the pixel art sharp at its edges. A
            // missing texture returns null and is left unchanged.
            if (t != null) { t.filterMode = FilterMode.Point; t.wrapMode = TextureWrapMode.Clamp; }
            return t;
        }
        private void EnsureKenney() {
            // kpTried makes the load run only once, even when the textures are missing, and the
            // footer and cost-badge styles are built on that same single pass.
            if (kpTried) return;
            kpTried = true;
            kpPanel = KP("large_0000");
            kpBadge = KP("small_0079");
            footerTextStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, fontSize = 16, fontStyle = FontStyle.Bold };
            footerTextStyle.normal.textColor = new Color32(96, 62, 28, 255);
            costBadgeStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 16, fontStyle = FontStyle.Bold };
            costBadgeStyle.normal.textColor = new Color32(96, 62, 28, 255);
        }
        private bool KenneyBadgeReady() { EnsureKenney(); return kpBadge != null; }

        /// <summary>Nine-slice draw: the 4 corners keep their pixel size (the border on screen is
        /// srcBorder*scale), edges and center stretch.</summary>
        private void Draw9(Rect r, Texture2D t, float srcBorder, float scale) {
            if (t == null) return;
            // The border on screen is srcBorder * scale, capped at half the rect so opposite
            // corners never overlap. For example, a border of 8 at scale 3 gives 24, but a rect 40
            // high caps it at 20.
            float bs = Mathf.Min(srcBorder * scale, Mathf.Min(r.width * 0.5f, r.height * 0.5f));
            float u = srcBorder / t.width, v = srcBorder / t.height;
            float[] xs = { r.x, r.x + bs, r.xMax - bs, r.xMax };
            float[] ys = { r.y, r.y + bs, r.yMax - bs, r.yMax };
            float[] u0 = { 0f, u, 1f - u, 1f };
            // GUI texture coordinates count v upward from the bottom, so screen row 0 (the top)
            // takes the top strip of the texture, from 1 - v to 1.
            float[] v0 = { 1f, 1f - v, v, 0f };
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 3; col++)
                    GUI.DrawTextureWithTexCoords(new Rect(xs[col], ys[row], xs[col + 1] - xs[col], ys[row + 1] - ys[row]), t, new Rect(u0[col], v0[row + 1], u0[col + 1] - u0[col], v0[row] - v0[row + 1]));
        }

        private static void FillRect(Rect r, Color c) {
            // Tints the white texture with the given colour, then restores the previous GUI
            // colour.
            Color old = GUI.color; GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = old;
        }
    }
}
