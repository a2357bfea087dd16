/*
 * Runs the table screen's IMGUI overlays and the feedback effects around a match. The deck builder
 * edits `editCounts` against `ownedMap`, then saves the deck, makes it the active adventure deck,
 * or starts a match with it. The difficulty pick stores the difficulty and starting gold, and the
 * `Difficulty*` helpers read that stored choice back for the next enemy. Floaters, the card in
 * flight and the hit stop share per-match state that `ResetFeedback` clears. Outline marks are
 * double-buffered: `MarkHighlight` fills `highlightNext` during a repaint, `BeginHighlightMarks`
 * promotes it to `highlightMarks`, and `UpdateCreatureHighlights` turns the HighlightEffect
 * components on or off to match.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Newtonsoft.Json;
using CardGame.Engine;
using HighlightPlus;

namespace CardGame.Board
{
    public partial class BoardDemo : MonoBehaviour
    {
        // Draws the deck-builder panel over the whole screen (OnGUI).
        private void DrawDeckBuilder()
        {
            // Dim the background.
            Color old = GUI.color;
            GUI.color = new Color(0, 0, 0, 0.55f);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = old;

            // The panel is inset 20 px on every side, and its content a further 38 px, so `innerW`
            // and `innerH` are the screen size minus 116 px.
            Rect outer = new Rect(20, 20, Screen.width - 40, Screen.height - 40);
            GUI.Box(outer, GUIContent.none, overPanelStyle);

            float pad = 38f;
            float px = outer.x + pad, py = outer.y + pad;
            float innerW = outer.width - pad * 2f, innerH = outer.height - pad * 2f;

            int total = DeckTotal(editCounts);
            string reason; bool legal = IsLegal(editCounts, out reason);

            // Top row: name, count, then Reset.
            GUI.Label(new Rect(px, py, 120, 30), T("deck.name", "Deck name"), cardNameStyle);
            // A null name is shown as an empty field, and typing is capped at 24 characters.
            editing.name = GUI.TextField(new Rect(px + 110, py, 260, 30), editing.name ?? "", 24);
            // The count label switches style once the deck is legal, so the player can see the
            // deck is playable without reading the suffix.
            GUIStyle count = legal ? overSubStyle : cardNameStyle;
            GUI.Label(new Rect(px + 390, py, 260, 30), total + " / " + DeckLimit() + (legal ? T("deck.ready", "  ready to play") : ""), count);
            if (!string.IsNullOrEmpty(builderMessage))
            {
                // The message fills whatever width is left of the row, but never less than 60 px
                // on narrow screens.
                GUI.Label(new Rect(px + 660, py, Mathf.Max(60, innerW - 880), 30), builderMessage, cardBodyStyle);
            }
            // This dev-only reset is hidden during an adventure. It also empties the counts being
            // edited, so the deck cannot keep copies of cards that are no longer owned.
            if (DevToolsOn && !advActive && GUI.Button(new Rect(outer.xMax - pad - 200, py, 200, 30), T("deck.reset", "Reset collection")))
            {
                ResetCollection();
                editCounts.Clear();
                builderMessage = T("deck.reset_done", "Collection reset.");
            }

            // Filter chips, second row.
            float fy = py + 40;
            string[] kinds = new string[] { T("filter.all", "All"), T("filter.creatures", "Creatures"), T("filter.spells", "Spells") };
            for (int i = 0; i < kinds.Length; i++)
            {
                // A toggle drawn as a button works as a radio chip: it only ever sets the index
                // when turned on, so clicking the chip already selected leaves it selected.
                if (GUI.Toggle(new Rect(px + i * 100, fy, 96, 26), filterKind == i, kinds[i], GUI.skin.button)) filterKind = i;
            }
            string[] tiers = new string[] { T("filter.any_tier", "Any tier"), TF("filter.tier", "Tier {0}", 1), TF("filter.tier", "Tier {0}", 2), TF("filter.tier", "Tier {0}", 3) };
            for (int i = 0; i < tiers.Length; i++)
            {
                if (GUI.Toggle(new Rect(px + 330 + i * 100, fy, 96, 26), filterTier == i, tiers[i], GUI.skin.button)) filterTier = i;
            }

            // Left column: card grid of owned cards.
            float gridY = fy + 36;
            float footerH = 64;
            float gridH = innerH - (gridY - py) - footerH;
            float rightW = 320f;
            float gridW = innerW - rightW - 20f;

            List<CardDef> shown = new List<CardDef>();
            foreach (KeyValuePair<string, int> kv in ownedMap)
            {
                // Cards with a zero count and ids missing from the card data are left out of the
                // grid.
                if (kv.Value <= 0) continue;
                if (!data.Cards.TryGetValue(kv.Key, out CardDef cd)) continue;
                if (filterKind == 1 && cd.Kind != CardKind.Creature) continue;
                if (filterKind == 2 && cd.Kind != CardKind.Spell) continue;
                // Choosing any tier also hides spells, because only creatures carry a tier here.
                if (filterTier > 0 && (cd.Kind != CardKind.Creature || cd.Tier != filterTier)) continue;
                shown.Add(cd);
            }
            shown.Sort(CompareCards);

            float cw = 124f, chh = 172f, gap = 10f;
            // For example, with `gridW` at 800 there are 5 cards per row ((800 − 20) / 134 = 5.8,
            // truncated), and 11 shown cards then need (11 + 4) / 5 = 3 rows. Both values are at
            // least 1 even for an empty or very narrow grid.
            int perRow = Mathf.Max(1, (int)((gridW - 20) / (cw + gap)));
            int rows = Mathf.Max(1, (shown.Count + perRow - 1) / perRow);
            Rect gridView = new Rect(px, gridY, gridW, gridH);
            Rect gridContent = new Rect(0, 0, gridW - 20, rows * (chh + gap + 18));
            // This is checked before BeginScrollView, because inside the scroll view the mouse
            // position is in content coordinates and no longer matches `gridView`.
            bool overGrid = gridView.Contains(Event.current.mousePosition);
            gridScroll = GUI.BeginScrollView(gridView, gridScroll, gridContent);
            for (int i = 0; i < shown.Count; i++)
            {
                CardDef cd = shown[i];
                float cx = (i % perRow) * (cw + gap);
                // Each row is 18 px taller than a card, which leaves room for the "in deck / own"
                // caption under it.
                float cy = (i / perRow) * (chh + gap + 18);
                Rect r = new Rect(cx, cy, cw, chh);
                int inDeck = InDeck(cd.Id);
                int ownedN = Owned(cd.Id);
                DrawCard(r, cd, CanAdd(cd), false, true);
                NoteCardHover(r, cd, CanAdd(cd), overGrid, null);
                GUI.Label(new Rect(cx, cy + chh, cw, 18), TF("deck.in_deck", "in deck {0} / own {1}", inDeck, ownedN), statSmallStyle);

                Event ev = Event.current;
                // Left click adds a copy and right click removes one. The event is consumed so
                // that no other control handles the same click, and `r` is already in content
                // coordinates, as the mouse position is. A card scrolled out of the grid's view
                // takes no click.
                if (overGrid && ev.type == EventType.MouseDown && r.Contains(ev.mousePosition))
                {
                    if (ev.button == 0) AddCard(cd);
                    else if (ev.button == 1) RemoveCard(cd);
                    ev.Use();
                }
            }
            GUI.EndScrollView();
            // Drawn after the scroll view ends, so it uses screen coordinates over the empty grid.
            if (shown.Count == 0)
            {
                GUI.Label(new Rect(px + 10, gridY + 10, gridW, 26), T("deck.no_match", "No cards match this filter."), cardBodyStyle);
            }

            // Right column: deck list + mana curve chart.
            float rx = px + gridW + 20;
            GUI.Label(new Rect(rx, gridY - 4, rightW, 24), T("deck.list_title", "Your deck  (click a row to remove one)"), cardNameStyle);
            List<CardDef> dl = new List<CardDef>();
            foreach (string id in editCounts.Keys)
            {
                if (data.Cards.TryGetValue(id, out CardDef cd)) dl.Add(cd);
            }
            // The deck list is ordered by cost, and by ordinal name within each cost.
            dl.Sort((a, b) => a.Cost != b.Cost ? a.Cost.CompareTo(b.Cost) : string.Compare(a.Name, b.Name, StringComparison.Ordinal));
            float listH = gridH - 130f, rowH = 28f;
            Rect listView = new Rect(rx, gridY + 22, rightW, listH);
            // The content is at least as tall as the view, so a short list does not shrink the
            // scroll area.
            Rect listContent = new Rect(0, 0, rightW - 20, Mathf.Max(listH, dl.Count * rowH));
            deckScroll = GUI.BeginScrollView(listView, deckScroll, listContent);
            for (int i = 0; i < dl.Count; i++)
            {
                CardDef cd = dl[i];
                Rect r = new Rect(0, i * rowH, rightW - 20, rowH - 2);
                GUI.color = new Color(CardColor(cd).r, CardColor(cd).g, CardColor(cd).b, 0.85f);
                GUI.DrawTexture(r, Texture2D.whiteTexture);
                GUI.color = old;
                GUI.Label(new Rect(r.x + 6, r.y, 28, r.height), cd.Cost.ToString(), statSmallStyle);
                GUI.Label(new Rect(r.x + 36, r.y, r.width - 90, r.height), cd.Name, cardNameStyle);
                Rect qr = new Rect(r.xMax - 50, r.y, 44, r.height);
                GUI.Label(qr, "x" + InDeck(cd.Id), statSmallStyle);
                // An invisible button covers the whole row. The loop stops right after a removal
                // because `dl` was built from `editCounts` before the change and may no longer
                // match it.
                if (GUI.Button(r, GUIContent.none, GUIStyle.none))
                {
                    RemoveCard(cd);
                    break;
                }
            }
            GUI.EndScrollView();

            // Mana curve bar chart.
            float curveTop = gridY + 22 + listH + 8f;
            int[] buckets = new int[10];
            // `bigger` starts at 1, so the bar height never divides by zero when the deck is
            // empty.
            int bigger = 1;
            foreach (KeyValuePair<string, int> kv in editCounts)
            {
                if (!data.Cards.TryGetValue(kv.Key, out CardDef cd)) continue;
                // Costs are clamped into ten buckets: a 0-cost card counts in the "1" bar and a
                // 12-cost card in the "10" bar.
                int bi = Mathf.Clamp(cd.Cost, 1, 10) - 1;
                buckets[bi] += kv.Value;
                if (buckets[bi] > bigger) bigger = buckets[bi];
            }
            float chartW = rightW - 10f, bw = chartW / 10f;
            for (int i = 0; i < 10; i++)
            {
                // Bars are scaled to the tallest bucket. If the largest bucket holds 4 cards, a
                // bucket of 2 is drawn 35 px high.
                float barH = 70f * buckets[i] / bigger;
                GUI.color = new Color(0.25f, 0.5f, 0.95f, 1f);
                GUI.DrawTexture(new Rect(rx + i * bw + 3, curveTop + 70f - barH, bw - 6, barH), Texture2D.whiteTexture);
                GUI.color = old;
                if (buckets[i] > 0)
                {
                    GUI.Label(new Rect(rx + i * bw, curveTop + 70f - barH - 18f, bw, 18), buckets[i].ToString(), statSmallStyle);
                }
                Rect cost = new Rect(rx + i * bw, curveTop + 72f, bw, 18);
                GUI.Label(cost, (i + 1).ToString(), statSmallStyle);
            }
            GUI.Label(new Rect(rx, curveTop + 90f, rightW, 18), T("deck.curve", "Mana curve: cards by cost"), cardBodyStyle);

            // Footer buttons.
            float fy2 = outer.yMax - pad - footerH + 8f;
            if (GUI.Button(new Rect(px, fy2, 150, 48), T("common.save", "Save"), deckBtnGreen)) SaveEditing();
            bool prevEnabled = GUI.enabled;
            // Save stays available for decks that are not ready yet, but "Save and play/use" is
            // only clickable when the deck is legal.
            GUI.enabled = legal;
            if (GUI.Button(new Rect(px + 160, fy2, 220, 48), advActive ? T("deck.save_use", "Save and use") : T("deck.save_play", "Save and play"), deckBtnGreen))
            {
                // GUI.enabled is restored before the early return, so later GUI code is not left
                // drawn as disabled.
                GUI.enabled = prevEnabled;
                SaveEditing();
                if (advActive)
                {
                    // In an adventure the saved deck becomes the active deck and the builder
                    // closes. Outside one, a match starts straight away with a deck built from the
                    // current counts.
                    save.activeDeck = editingIndex;
                    SaveCollection();
                    builderOpen = false;
                }
                else
                {
                    StartHumanMatchWithDeck(MakeDeckDef(editing.name, editCounts));
                }
                return;
            }
            GUI.enabled = prevEnabled;
            if (!legal) GUI.Label(new Rect(px + 390, fy2 + 10, 380, 28), TF("deck.not_ready", "Not ready: {0}", reason), cardBodyStyle);

            // Only a deck that already exists in the save, with an index of 0 or more, can be
            // deleted.
            if (editingIndex >= 0 && GUI.Button(new Rect(outer.xMax - pad - 480, fy2, 150, 48), T("common.delete", "Delete"), deckBtnBrown))
            {
                save.decks.RemoveAt(editingIndex);
                if (advActive)
                {
                    // This keeps `activeDeck` pointing at the same deck after the removal. With
                    // active 3, deleting deck 1 gives 2. The value is then clamped into range, and
                    // it falls to 0 when no decks remain.
                    if (editingIndex < save.activeDeck) save.activeDeck--;
                    save.activeDeck = Mathf.Max(0, Mathf.Min(save.activeDeck, save.decks.Count - 1));
                }
                SaveCollection();
                builderOpen = false;
                return;
            }
            if (GUI.Button(new Rect(outer.xMax - pad - 150, fy2, 150, 48), T("common.back", "Back"), deckBtnBrown))
            {
                builderOpen = false;
                return;
            }
            if (DevToolsOn && !advActive && GUI.Button(new Rect(outer.xMax - pad - 320, fy2, 160, 48), T("deck.random_card", "+ random card"), deckBtnBrown))
            {
                // The random card is drawn from every card in the data, not only the ones the
                // player owns, and one copy is granted.
                List<CardDef> all = new List<CardDef>(data.Cards.Values);
                CardDef fresh = all[UnityEngine.Random.Range(0, all.Count)];
                GrantCard(fresh.Id, 1);
                builderMessage = TF("deck.found", "Found {0}.", fresh.Name);
            }
        }

        // ---------- Difficulty ----------
        // The chosen difficulty; anything other than easy or hard counts as medium.
        private string CurrentDifficulty()
        {
            string d = save != null ? save.difficulty : null;
            return (d == "easy" || d == "hard") ? d : "medium";
        }
        // The brain the next enemy uses: the chosen one, except that mini bosses and bosses
        // think one notch better.
        private string DifficultyAgent()
        {
            string d = CurrentDifficulty();
            // A fight counts as a boss fight only while there is a current adventure node of type
            // MiniBoss or Boss.
            bool bossFight = advNode != null && (advNode.type == NodeType.MiniBoss || advNode.type == NodeType.Boss);
            // Easy becomes medium, while medium and hard both become hard.
            if (bossFight) return d == "easy" ? "medium" : "hard";
            return d;
        }
        private int DifficultyDeckTierBonus() { return CurrentDifficulty() == "hard" ? 1 : 0; }
        private bool DifficultyAggroDeck()    { return CurrentDifficulty() == "hard"; }
        /// <summary>
        /// Extra enemy life applies only on hard, and a negative setting counts as 0.
        /// </summary>
        private int DifficultyOpponentLife()  { return CurrentDifficulty() == "hard" ? Mathf.Max(0, hardOpponentLife) : 0; }
        /// <summary>
        /// Extra player life applies only on easy, and a negative setting is clamped to 0.
        /// </summary>
        private int DifficultyPlayerLife()    { return CurrentDifficulty() == "easy" ? Mathf.Max(0, easyPlayerLife) : 0; }
        private float DifficultyGoldMultiplier(string d)
        {
            // Medium, and any other id, leaves the gold unchanged.
            return d == "easy" ? easyGoldMultiplier : (d == "hard" ? hardGoldMultiplier : 1f);
        }

        private void BeginDifficultyPick()
        {
            // The difficulty panel replaces the main menu; the OnGUI code draws it while this flag
            // is set.
            difficultyPickOpen = true;
            mainMenuOpen = false;
        }

        private void ChooseDifficulty(string id)
        {
            if (save != null)
            {
                save.difficulty = id;
                // Starting gold is the base amount scaled and rounded. For example, 100 gold × 1.5
                // gives 150, and the result is never below 0.
                save.gold = Mathf.Max(0, Mathf.RoundToInt(startingGold * DifficultyGoldMultiplier(id)));
                SaveCollection();
                LogEvent("New adventure: difficulty " + id + ", starting gold " + save.gold);
            }
            difficultyPickOpen = false;
            // Picking a difficulty always leads straight on to the champion pick.
            BeginChampionPick(true);
        }

        private void DrawDifficultyPick()
        {
            EnsureAdvStyles();
            // The body style is built once, on first draw, because GUI.skin is only readable
            // inside OnGUI.
            if (diffBodyStyle == null)
            {
                diffBodyStyle = new GUIStyle(GUI.skin.label);
                diffBodyStyle.fontSize = 17;
                diffBodyStyle.alignment = TextAnchor.UpperCenter;
                diffBodyStyle.wordWrap = true;
                diffBodyStyle.normal.textColor = Color.white;
            }

            string[] ids = new string[] { "easy", "medium", "hard" };
            string[] names = new string[] { T("diff.easy", "Easy"), T("diff.medium", "Medium"), T("diff.hard", "Hard") };
            // The blurbs show the same derived numbers that `ChooseDifficulty`,
            // `DifficultyPlayerLife` and `DifficultyOpponentLife` use, so the promised gold and
            // lives match what the player gets.
            string[] blurbs = new string[]
            {
                TF("diff.easy.desc", "A forgiving opponent that makes mistakes.\nYou start with {0} gold and {1} extra life.", Mathf.RoundToInt(startingGold * easyGoldMultiplier), easyPlayerLife),
                TF("diff.medium.desc", "The standard opponent: sensible, but it never looks ahead.\nYou start with {0} gold.", startingGold),
                TF("diff.hard.desc", "A fast, aggressive opponent that looks ahead, with cards a tier stronger.\nYou start with {0} gold and every enemy has {1} extra life.", Mathf.RoundToInt(startingGold * hardGoldMultiplier), hardOpponentLife),
            };

            float pw = Mathf.Min(960f, Screen.width - 60f), ph = 420f;
            Rect panel = AdvPanel(pw, ph);
            GUI.Label(new Rect(panel.x, panel.y + 26, pw, 44), T("diff.title", "Choose your difficulty"), advTitleStyle);
            GUI.Label(new Rect(panel.x + 30, panel.y + 74, pw - 60, 26), T("diff.sub", "It stays for the whole adventure. Mini bosses and bosses play one step harder."), overSubStyle);

            // Three cards to pick from, side by side.
            float gap = 18f, cardW = (pw - 60f - gap * 2f) / 3f;
            float x0 = panel.x + 30f, y0 = panel.y + 118f, ch = ph - 118f - 28f;
            for (int i = 0; i < 3; i++)
            {
                Rect box = new Rect(x0, y0, cardW, ch);
                GUI.Box(box, GUIContent.none, overPanelStyle);
                GUI.Label(new Rect(x0, y0 + 18, cardW, 38), names[i], advTitleStyle);
                GUI.Label(new Rect(x0 + 16, y0 + 70, cardW - 32, 110), blurbs[i], diffBodyStyle);
                if (GUI.Button(new Rect(x0 + 24, y0 + ch - 70, cardW - 48, 52), T("diff.choose", "Choose"), deckBtnGreen))
                {
                    ChooseDifficulty(ids[i]);
                    // Drawing stops once a choice is made, because `ChooseDifficulty` has already
                    // closed this panel.
                    return;
                }
                x0 += cardW + gap;
            }
        }

        // Pops a number above a creature or hero so the player can see
        // how much a hit took off and how much a heal gave back.
        private void AddFloater(Vector3 world, int amount, bool heal)
        {
            // Nothing is shown when floaters are switched off, when the amount is zero or
            // negative, or when no human is playing.
            if (!floatingNumbers || amount <= 0 || !humanPlays) return;
            floaters.Add(new Floater
            {
                world = world,
                text = heal ? TF("float.heal", "+{0}", amount) : TF("float.damage", "-{0}", amount),
                color = heal ? new Color(0.45f, 1f, 0.45f) : new Color(1f, 0.32f, 0.25f),
                born = Time.unscaledTime,
                // A small hit stays small; a big one reads as big.
                size = Mathf.Lerp(26f, 44f, Mathf.Clamp01((amount - 1) / 9f)),
                dx = UnityEngine.Random.Range(-16f, 16f)
            });
        }

        // The world point a floater should spring from: just above the thing it hit.
        private Vector3 FloaterPoint(CreatureView v)
        {
            // The floater starts above the creature's model, at its height plus 0.9.
            return v.go.transform.position + Vector3.up * (v.height + 0.9f);
        }

        // The floaters themselves, drawn in screen space over the 3D scene. Each one
        // rises and fades over FloaterLife, with a dark outline around the coloured text
        // so it stays readable.
        private void DrawFloaters()
        {
            // Drawing only on Repaint means each floater is drawn and aged once per frame, instead
            // of once per IMGUI event.
            if (floaters.Count == 0 || Event.current.type != EventType.Repaint) return;

            Camera cam = Camera.main;
            if (floaterStyle == null)
            {
                floaterStyle = new GUIStyle(GUI.skin.label);
                floaterStyle.alignment = TextAnchor.MiddleCenter;
                floaterStyle.fontStyle = FontStyle.Bold;
                floaterStyle.clipping = TextClipping.Overflow;
            }

            Color oldColor = GUI.color;
            // The list is walked backwards so that RemoveAt does not skip the next floater.
            for (int i = floaters.Count - 1; i >= 0; i--)
            {
                Floater f = floaters[i];
                float age = Time.unscaledTime - f.born;
                // Expired floaters are dropped. With no main camera, all of them are dropped,
                // because none can be placed on screen.
                if (age >= FloaterLife || cam == null) { floaters.RemoveAt(i); continue; }

                Vector3 p = cam.WorldToScreenPoint(f.world);
                // A point behind the camera is skipped for this frame but kept, because it may
                // come back into view.
                if (p.z <= 0f) continue;                     // behind the camera

                float t = age / FloaterLife;
                // Eases up fast, then keeps drifting while it fades.
                float rise = 56f * (1f - (1f - t) * (1f - t));
                // Lands big and settles.
                float punch = t < 0.12f ? Mathf.Lerp(1.7f, 1f, t / 0.12f) : 1f;
                // Holds full strength, then fades over the last stretch.
                float alpha = t < 0.6f ? 1f : 1f - (t - 0.6f) / 0.40f;

                floaterStyle.fontSize = Mathf.RoundToInt(f.size * punch);
                // The y value is flipped because WorldToScreenPoint counts up from the bottom
                // while GUI counts down from the top. `dx` scatters floaters sideways so that hits
                // landing together do not overlap.
                Rect r = new Rect(p.x - 100f + f.dx, Screen.height - p.y - 30f - rise, 200f, 60f);

                // Outline: the same text four times in black, two pixels off.
                floaterStyle.normal.textColor = new Color(0f, 0f, 0f, 0.85f * alpha);
                for (int s = 0; s < 4; s++)
                {
                    // The bits of `s` pick the corner offsets: (−2, −2), (2, −2), (−2, 2) and (2,
                    // 2).
                    float ox = (s & 1) == 0 ? -2f : 2f, oy = (s & 2) == 0 ? -2f : 2f;
                    GUI.Label(new Rect(r.x + ox, r.y + oy, r.width, r.height), f.text, floaterStyle);
                }
                floaterStyle.normal.textColor = new Color(f.color.r, f.color.g, f.color.b, alpha);
                GUI.Label(r, f.text, floaterStyle);
            }
            GUI.color = oldColor;
        }

        // ---------- Hit stop and card flight ----------
        // Freezes the whole game for a fraction of a second, for as long as the longest
        // request asks (capped at a quarter second). Timing runs off unscaled time.
        private void HitStop(float seconds)
        {
            if (!hitStop || !juiceOn || seconds <= 0f) return;
            // The freeze is scaled by `juiceStrength`, clamped to 0–1.5. At 1.5, a 0.1 s request
            // becomes 0.15 s.
            seconds *= Mathf.Clamp(juiceStrength, 0f, 1.5f);
            if (seconds <= 0f) return;
            if (!hitStopActive)
            {
                // The time scale to restore is captured only when a freeze starts, so overlapping
                // requests never record the frozen 0. If time was already stopped, it is restored
                // to 1.
                hitStopRestore = Time.timeScale > 0f ? Time.timeScale : 1f;
                hitStopActive = true;
                Time.timeScale = 0f;
            }
            // Overlapping requests extend the freeze and never shorten it, and each is capped at
            // 0.25 s from now. A 0.1 s request at time 10 freezes until 10.1; a 0.3 s request at
            // 10.05 then extends it to 10.30.
            hitStopUntil = Mathf.Max(hitStopUntil, Time.unscaledTime + Mathf.Min(seconds, 0.25f));
        }

        private void UpdateHitStop()
        {
            // Uses unscaled time, because scaled time does not advance while `Time.timeScale` is
            // 0.
            if (hitStopActive && Time.unscaledTime >= hitStopUntil) EndHitStop();
        }

        private void EndHitStop()
        {
            // Ends the freeze only if one is running, so calling this when no freeze is active
            // never overwrites the time scale.
            if (!hitStopActive) return;
            Time.timeScale = hitStopRestore;
            hitStopActive = false;
            hitStopUntil = 0f;
        }

        // Leaving the scene never strands the clock at zero.
        private void OnDisable()
        {
            EndHitStop();
        }

        // A played card flying onto the board: from its seat in the hand (or, for the
        // enemy, from its portrait through a hold that lets it be read) to the table
        // square or to the target. Owner 0 is the player. t grows in seconds here;
        // OnGUI draws it on top.
        private System.Collections.IEnumerator FlyCard(GameAction act, CardDef card, int owner)
        {
            Camera cam = Camera.main;
            // No flight is made when flights are off, when no human is playing, or when there is
            // no camera or card.
            if (!cardFlights || !humanPlays || cam == null || card == null) yield break;

            bool mine = owner == 0;
            Rect from;
            // A player card starts from its recorded hand rect only while the hand index is inside
            // `handRects`.
            if (mine && act.HandIndex >= 0 && act.HandIndex < handRects.Count)
                from = handRects[act.HandIndex];                 // the exact card on screen
            else
            {
                // The other seat leaves from its portrait at the top of the screen.
                Rect hr = heroRect[1];
                // If the portrait rect has not been laid out yet (zero height), a point near the
                // top centre of the screen is used instead.
                from = RectAround(hr.height > 0f ? hr.center : new Vector2(Screen.width * 0.5f, 40f), 70f, 95f);
            }

            Vector3 worldTo;
            if (card.Kind == CardKind.Creature && !card.OneShot)
            {
                int size = game.Players[owner].Board.Count;
                // A permanent creature aims at the next free slot, index `size` out of `size + 1`,
                // raised by half its tier's model height.
                worldTo = SlotPosition(owner, size, size + 1) + Vector3.up * (HeightForTier(card.Tier) * 0.5f);
            }
            else if (card.Kind == CardKind.Creature)             // a one-shot lands on the owner's side
                worldTo = new Vector3(0, 1f, (owner == 0 ? -1f : 1f) * rowDistance * 0.25f);
            else worldTo = PlayerPoint(owner);

            Vector3 sp = cam.WorldToScreenPoint(worldTo);
            Vector2 to = sp.z > 0f
                ? new Vector2(sp.x, Screen.height - sp.y)
                : new Vector2(Screen.width * 0.5f, Screen.height * 0.45f);

            float heldW = 200f, heldH = heldW * 1.36f;
            Vector2 mid = new Vector2(Screen.width * 0.5f,
                Mathf.Max(heldH * 0.5f + 8f, Screen.height * 0.42f));
            flight = new CardFlight
            {
                card = card, owner = owner, from = from,
                hold = RectAround(mid, heldW, heldH), to = RectAround(to, 44f, 60f),
                reveal = !mine, t = 0f
            };
            // Recording the hand index lets the hand drawing treat that card as lifted off.
            if (mine) flyingHandIndex = act.HandIndex;           // it lifts off the display copy

            // The flip, the hold and the glide scale with the animation speed, like everything else.
            float total = flight.reveal ? FlyIn + Mathf.Max(0f, opponentCardHold) + FlyOut : FlyDirect;
            while (flight != null && flight.t < total)
            {
                // Uses `Time.deltaTime` times `speed` (at least 0.1), so the flight stops while
                // paused and also during a hit stop, when the time scale is 0. The loop also ends
                // early if `flight` is cleared, as `ResetFeedback` does.
                if (!paused) flight.t += Time.deltaTime * Mathf.Max(0.1f, speed);
                yield return null;
            }
            flight = null;
        }

        // Draws the card in flight (OnGUI).
        private void DrawCardFlight()
        {
            CardFlight f = flight;
            if (f == null || game == null) return;
            Rect r;
            if (f.reveal)
            {
                float hold = Mathf.Max(0f, opponentCardHold);
                // The card reaches the hold rect by t = 0.5, stays there for `hold`, then takes
                // 0.5 s to reach the table. With a 1 s hold, t = 0.75 is still held, and t = 1.75
                // is halfway through the glide, at an eased 0.125.
                if (f.t < FlyIn) r = LerpRect(f.from, f.hold, EaseOutBack(f.t / FlyIn));
                else if (f.t < FlyIn + hold) r = f.hold;
                else r = LerpRect(f.hold, f.to, EaseInCubic((f.t - FlyIn - hold) / FlyOut));
            }
            else
            {
                float p = Mathf.Clamp01(f.t / FlyDirect);
                r = LerpRect(f.from, f.to, EaseInOutCubic(p));
                // The arc is 0 at both ends and 60 px at the midpoint.
                r.y -= Mathf.Sin(p * Mathf.PI) * 60f;        // a gentle arc up over the table centre
            }
            // The cost is shown for the owner's seat while the card flies.
            int prevSeat = cardCostSeat;
            cardCostSeat = f.owner;
            DrawCard(r, f.card, true, false, true);
            // `cardCostSeat` is put back so that later card drawing shows costs for the usual
            // seat.
            cardCostSeat = prevSeat;
        }

        // Clears everything feedback related for a fresh match.
        private void ResetFeedback()
        {
            floaters.Clear();
            flight = null;
            flyingHandIndex = -1;
            handRects.Clear();
            cardCostSeat = 0;
            // Also ends any freeze, so a new match never starts with time stopped.
            EndHitStop();
        }

        // A screen rect of the given size centred on a point.
        private static Rect RectAround(Vector2 c, float w, float h)
        {
            return new Rect(c.x - w * 0.5f, c.y - h * 0.5f, w, h);
        }

        // Linear blend of every field of a rect.
        private static Rect LerpRect(Rect a, Rect b, float t)
        {
            // The blend is unclamped so that EaseOutBack's overshoot above 1 carries through to
            // the rect.
            return new Rect(
                Mathf.LerpUnclamped(a.x, b.x, t),
                Mathf.LerpUnclamped(a.y, b.y, t),
                Mathf.LerpUnclamped(a.width, b.width, t),
                Mathf.LerpUnclamped(a.height, b.height, t));
        }
        private static float EaseInCubic(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * t;
        }
        private static float EaseInOutCubic(float t)
        {
            t = Mathf.Clamp01(t);
            // For example, 0.25 gives 0.0625 and 0.75 gives 0.9375.
            return t < 0.5f ? 4f * t * t * t : 1f - Mathf.Pow(-2f * t + 2f, 3f) / 2f;
        }
        // Rises with a small overshoot, so the flight reads as "thrown".
        private static float EaseOutBack(float t)
        {
            const float o = 1.70158f;
            t = Mathf.Clamp01(t);
            // This gives 0 at t = 0 and 1 at t = 1, and goes just past 1 on the way, about 1.047
            // at t = 0.8.
            return 1f + (o + 1f) * Mathf.Pow(t - 1f, 3f) + o * Mathf.Pow(t - 1f, 2f);
        }

        // Marks an object to be outlined in a colour; hot marks pulse. Only marks made
        // during a repaint count, and they take effect with the next mark set.
        private void MarkHighlight(GameObject go, Color c, bool hot)
        {
            // Marks made outside a repaint are ignored, so a frame's many IMGUI events do not mark
            // an object more than once. A second mark on the same object in one repaint replaces
            // the first.
            if (go == null || Event.current == null || Event.current.type != EventType.Repaint) return;
            highlightNext[go] = new HighlightMark { color = c, hot = hot };
        }

        // On each repaint, the marks collected since the last one become the live set.
        private void BeginHighlightMarks()
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            // The entries are copied rather than the dictionaries swapped, so `highlightNext`
            // stays empty and ready for the marks of the coming repaint.
            highlightMarks.Clear();
            foreach (KeyValuePair<GameObject, HighlightMark> kv in highlightNext)
                highlightMarks[kv.Key] = kv.Value;
            highlightNext.Clear();
        }

        // Per game object, a highlight component, created on demand and cached.
        private HighlightEffect EnsureHighlight(GameObject go)
        {
            // A cached component that was destroyed is looked up or added again.
            if (highlightEffects.TryGetValue(go, out HighlightEffect cached) && cached != null)
                return cached;
            // An existing component on the object is reused before a new one is added.
            HighlightEffect hl = go.GetComponent<HighlightEffect>();
            if (hl == null) hl = go.AddComponent<HighlightEffect>();
            hl.effectGroup = TargetOptions.Children;      // the object and its children
            hl.outline = 1f;
            hl.outlineWidth = 0.6f;
            hl.outlineQuality = QualityLevel.Highest;
            // Outline by default; the glow is set in UpdateCreatureHighlights once per repaint.
            hl.glow = 0f;
            hl.glowWidth = 0.35f;
            hl.glowQuality = QualityLevel.Highest;
            hl.overlay = 0f;
            hl.innerGlow = 0f;
            hl.seeThrough = SeeThroughMode.Never;
            hl.fadeInDuration = 0.12f;
            hl.fadeOutDuration = 0.12f;
            // Drive every highlight off unscaled time, so its fade timing never depends on
            // the time scale.
            HighlightEffect.useUnscaledTime = true;
            highlightEffects[go] = hl;
            return hl;
        }

        // Keeps the highlight effects in sync, once per repaint: on for marked objects, at
        // a pulsing glow for hot marks, off once unmarked.
        private void UpdateCreatureHighlights()
        {
            // `pulse` swings between 0 and 1 at 5 radians per second, about once every 1.26 s. A
            // hot mark's glow therefore runs from 0.20 to 0.70, while a steady mark stays at 0.45.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 5f);
            // Each marked object gets the mark's colour as outline and glow.
            foreach (KeyValuePair<GameObject, HighlightMark> kv in highlightMarks)
            {
                if (kv.Key == null) continue;
                HighlightEffect hl = EnsureHighlight(kv.Key);
                Color o = kv.Value.color;
                hl.outlineColor = o;
                hl.glowHQColor = o;
                hl.glow = kv.Value.hot ? 0.20f + 0.5f * pulse : 0.45f;
                hl.UpdateMaterialProperties(false);
                // SetHighlighted is only called on a change, so an outline that is already lit
                // does not restart its fade-in.
                if (!hl.highlighted) hl.SetHighlighted(true);
            }
            // Switch off anything no longer marked, and forget destroyed objects.
            highlightGone.Clear();
            foreach (KeyValuePair<GameObject, HighlightEffect> kv in highlightEffects)
            {
                if (kv.Key == null || kv.Value == null)
                {
                    highlightGone.Add(kv.Key);
                    continue;
                }
                if (!highlightMarks.ContainsKey(kv.Key) && kv.Value.highlighted)
                    kv.Value.SetHighlighted(false);
            }
            foreach (GameObject key in highlightGone) highlightEffects.Remove(key);
        }

        private Vector3 ChampionPosition(int player)
        {
            // Player 0 is the near side on the left; player 1 is mirrored on the far side.
            if (player != 0) return new Vector3(champSideOffset, 0, champDistance);
            return new Vector3(-champSideOffset, 0, -champDistance);
        }
    }
}
