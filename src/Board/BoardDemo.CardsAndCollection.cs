/*
 * Draws card faces and the enlarged hover card, drives the two champions' animators, and manages
 * the owned collection, saved decks, champion choice and the deck screens. Card art is layered in
 * a fixed order with GUI.color dimmed for unplayable cards and restored afterwards. The collection
 * lives in `save` and `ownedMap`, loaded lazily by EnsureCollection and written back whole by
 * SaveCollection after each change, including champion choice and deck edits. The deck builder
 * edits a copy of counts in `editCounts`, checked by CanAdd and IsLegal, and only SaveEditing
 * copies them into the saved deck. Hover notes taken during repaint are consumed by DrawCardPop in
 * the same repaint.
 */
using System;
using System.Collections.Generic;
using CardGame.Engine;
using CardGame.Data;
using UnityEngine;

namespace CardGame.Board
{
    public partial class BoardDemo : MonoBehaviour
    {
        /// <summary>
        /// Maps fractional coordinates inside r to pixels, e.g. r=(100,50,200,300) with x=0.1,
        /// h=0.5 gives x=120 and height 150.
        /// </summary>
        static Rect Frac(Rect r, float x, float y, float w, float h)
        {
            return new Rect(r.x + r.width * x, r.y + r.height * y, r.width * w, r.height * h);
        }

        /// <summary>
        /// Draws one cell of an icon sheet laid out cols by rows, with row counted from the top;
        /// Unity's texture coordinates start at the bottom, hence the flip. For example col 0, row
        /// 2 on a 5x3 sheet samples x 0-0.2 and y 0-0.333, the bottom strip.
        /// </summary>
        void DrawIcon(Texture2D sheet, int col, int row, int cols, int rows, Rect where)
        {
            GUI.DrawTextureWithTexCoords(where, sheet, new Rect((float)col / cols, 1f - (row + 1f) / rows, 1f / cols, 1f / rows), true);
        }

        /// <summary>
        /// Draws a stat badge from row 2 of the 5x3 icon sheet, tinted and dimmed, then the number
        /// twice: a black copy one pixel down-right as a shadow, then the main text in dimmed grey.
        /// Font size is 46% of the badge height with a floor of 8, so a 40px badge gets 18.
        /// </summary>
        void DrawBadge(Rect where, int badge, string text, Color tint, float dim)
        {
            Color keep = GUI.color;
            GUI.color = new Color(tint.r * dim, tint.g * dim, tint.b * dim, 1f);
            DrawIcon(cardIcons, badge, 2, 5, 3, where);
            frameNumStyle.fontSize = Mathf.Max(8, Mathf.RoundToInt(where.height * 0.46f));
            GUI.color = new Color(0f, 0f, 0f, 0.85f);
            GUI.Label(new Rect(where.x + 1f, where.y + 1f, where.width, where.height), text, frameNumStyle);
            GUI.color = new Color(dim, dim, dim, 1f);
            GUI.Label(where, text, frameNumStyle);
            // Restores the caller's color so later GUI calls are not tinted.
            GUI.color = keep;
        }

        /// <summary>
        /// Layers a card face back to front: glow, backing, picture, tier gem, title, text panel,
        /// frame, highlight box and stat badges. Later layers overdraw earlier ones, so the order
        /// decides what is visible. GUI.color is saved and restored around the whole draw.
        /// </summary>
        void DrawFramedCard(Rect r, CardDef c, bool playable, bool selected, bool myTurn)
        {
            EnsureFrameStyles();
            float dim = CardDim(playable, myTurn);
            Color keepColor = GUI.color;
            Color whole = new Color(dim, dim, dim, 1f);

            bool isSpell = c.Kind == CardKind.Spell;
            bool gold = isSpell && c.Rare;

            // 0) A glowing edge for a card you are holding, or one you can play.
            Texture2D glow = selected ? cardGlowSelected : (playable && myTurn ? cardGlowPlayable : null);
            if (glow != null)
            {
                // The glow extends 10% of the width and 7% of the height past each edge.
                float gw = r.width * 0.10f, gh = r.height * 0.07f;
                GUI.color = Color.white;
                GUI.DrawTexture(new Rect(r.x - gw, r.y - gh, r.width + gw * 2f, r.height + gh * 2f), glow, ScaleMode.StretchToFill, true);
            }

            // 1) The backing - creature blue, spell red, a rare spell gold.
            Texture2D backing = gold && cardBgRare != null ? cardBgRare
                              : isSpell && cardBgSpell != null ? cardBgSpell
                              : cardBgCreature;
            Color tint = Color.white;
            if (!isSpell)
            {
                // Normalises the card colour so its brightest channel is 1, then blends halfway to
                // white; (0.2,0.4,0.8) becomes (0.25,0.5,1) and then (0.625,0.75,1). The 0.01
                // floor keeps a black colour from dividing by zero.
                Color cst = CardColor(c);
                float peak = Mathf.Max(0.01f, Mathf.Max(cst.r, Mathf.Max(cst.g, cst.b)));
                tint = Color.Lerp(Color.white, new Color(cst.r / peak, cst.g / peak, cst.b / peak, 1f), 0.5f);
            }
            GUI.color = new Color(tint.r * dim, tint.g * dim, tint.b * dim, 1f);
            GUI.DrawTexture(r, backing, ScaleMode.StretchToFill, true);

            // 2) The picture well, with the picture fitted inside it.
            Rect picOuter = Frac(r, 0.12f, 0.12f, 0.76f, 0.46f);
            // The picture sits 3.5% and 4% inside the well and ScaleToFit keeps its aspect, so the
            // frame drawn afterwards covers the seam.
            Rect picIn = new Rect(picOuter.x + picOuter.width * 0.035f, picOuter.y + picOuter.height * 0.04f,
                                  picOuter.width * 0.930f, picOuter.height * 0.880f);
            GUI.color = whole;
            if (cardPicBack != null) GUI.DrawTexture(picIn, cardPicBack, ScaleMode.StretchToFill, true);
            Texture2D pic = ArtFor(c);
            if (pic != null) GUI.DrawTexture(picIn, pic, ScaleMode.ScaleToFit, true);
            GUI.DrawTexture(picOuter, cardPicFrame, ScaleMode.StretchToFill, true);

            // A tier badge: a creature showing its level, or a rare spell's orb.
            int tierBadge = gold ? 3 : (!isSpell && c.Tier >= 1 && c.Tier <= 3 ? c.Tier - 1 : -1);
            if (tierBadge >= 0 && cardGems != null)
            {
                float ss = r.width * 0.17f;
                DrawIcon(cardGems, tierBadge, 0, 4, 1, new Rect(picOuter.center.x - ss * 0.5f, picOuter.yMax - ss * 0.62f, ss, ss));
            }

            // 3) The title strip.
            Rect nameR = Frac(r, 0.07f, 0.03f, 0.86f, 0.085f);
            GUI.DrawTexture(nameR, cardNamePanel, ScaleMode.StretchToFill, true);
            // Scales the name with the card and clamps it to 8-19 points, so a 200px-wide card
            // gets 15.
            frameNameStyle.fontSize = Mathf.RoundToInt(Mathf.Clamp(r.width * 0.075f, 8f, 19f));
            GUI.Label(new Rect(nameR.x + r.width * 0.14f, nameR.y, nameR.width - r.width * 0.16f, nameR.height), c.Name, frameNameStyle);

            // 4) The text panel: attack/health/desc for a creature, the effect for a spell.
            Rect textR = Frac(r, 0.07f, 0.6f, 0.86f, 0.30f);
            string body = CardFaceText(c);
            // Cards whose face text is empty get no text panel at all.
            if (body.Length > 0)
            {
                GUI.DrawTexture(textR, cardTextPanel, ScaleMode.StretchToFill, true);
                frameBodyStyle.fontSize = Mathf.RoundToInt(Mathf.Clamp(r.width * 0.058f, 7f, 14f));
                GUI.Label(new Rect(textR.x + r.width * 0.04f, textR.y + r.height * 0.015f, textR.width - r.width * 0.08f, textR.height - r.height * 0.06f), body, frameBodyStyle);
            }

            // 5) The ornate frame on top.
            Texture2D frame = gold && cardFrameRare != null ? cardFrameRare : cardFrame;
            // The frame is drawn slightly oversize so its edge covers the backing's border.
            float pad = r.width * 0.008f, vpad = r.height * 0.003f;
            GUI.DrawTexture(new Rect(r.x - pad, r.y - vpad, r.width + pad * 2f, r.height + vpad * 2f), frame, ScaleMode.StretchToFill, true);

            // A card you can play now gets the playable box, a held card the selected one.
            if (selected || playable && myTurn)
            {
                float thick = CardBoxThickness(r);
                Frame(new Rect(r.x - thick, r.y - thick, r.width + thick * 2f, r.height + thick * 2f), selected ? CardBoxSelected : CardBoxPlayable, thick);
            }

            // 6) The stat gems - the cost on every card, the rest on a creature only.
            float badge = Mathf.Clamp(r.width * 0.26f, 20f, 60f);
            DrawBadge(new Rect(r.x - badge * 0.12f, r.y - badge * 0.10f, badge, badge), BadgeBlue, ShownCost(c).ToString(), Color.white, dim);
            bool healer = !isSpell && c.TurnHeal > 0;
            if (!isSpell)
            {
                // A healer shows its per-turn heal on icon 3 in place of attack on icon 2, which
                // is tinted orange.
                DrawBadge(new Rect(r.x - badge * 0.12f, r.yMax - badge * 0.88f, badge, badge), healer ? BadgeGreen : BadgeYellow,
                          (healer ? c.TurnHeal : c.Attack).ToString(),
                          healer ? Color.white : new Color(1f, 0.72f, 0.45f, 1f), dim);
                // One-shot creatures show no health badge.
                if (!c.OneShot)
                    DrawBadge(new Rect(r.xMax - badge * 0.88f, r.yMax - badge * 0.88f, badge, badge), BadgeRed, c.Health.ToString(), Color.white, dim);
            }

            GUI.color = keepColor;
        }

        // The animator controller used on every champion body: one state machine over the
        // shared mixamo clips, so any champion plays any animation.
        RuntimeAnimatorController ChampionController()
        {
            return championAnimator;
        }

        // Drives one champion body with the shared animator. Returns false when it cannot, so
        // the body keeps the look it stood in rather than freezing in an unreset pose.
        bool SetupChampionAnim(GameObject go, int seat)
        {
            // Clears the seat first, so on any early return the seat counts as unanimated and
            // ChampionPlay ignores it.
            championAnims[seat] = null;
            championDown[seat] = false;
            RuntimeAnimatorController ctrl = ChampionController();
            Animator animator = go.GetComponentInChildren<Animator>();
            // Needs the controller, an Animator in the body and a humanoid avatar; anything else
            // leaves the body unanimated.
            if (ctrl == null || animator == null || animator.avatar == null || !animator.avatar.isHuman)
                return false;
            animator.runtimeAnimatorController = ctrl;
            animator.applyRootMotion = false;
            // The board sits off to the side of the camera, so the animator must run even
            // while the renderer is outside that view - else the champion freezes in a pose.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            animator.enabled = true;
            // Rebind resets the bound pose, Play starts Idle at a random normalised time, and
            // Update(0) applies that pose at once rather than on the next frame.
            animator.Rebind();
            animator.Play("Idle", 0, UnityEngine.Random.value); // stagger the two players' clips
            animator.Update(0f);
            championAnims[seat] = animator;
            return true;
        }

        /// <summary>
        /// Forgets both seats' animators and lifts any downed state, so a new body can be set up
        /// cleanly.
        /// </summary>
        void ClearChampionAnims()
        {
            for (int i = 0; i < SeatCount; i++) { championAnims[i] = null; championDown[i] = false; }
        }

        // Route a call to the named state, blending a little so poses do not snap.
        void ChampionPlay(int seat, string state)
        {
            // Ignores seats other than 0 and 1, unanimated seats and a champion left down by
            // ChampionResult.
            if (seat < 0 || seat > 1) return;
            Animator a = championAnims[seat];
            if (a == null || championDown[seat]) return;
            TryPlay(a, state, 0.1f);
        }

        // Cast plays on whoever played a spell, hit on whoever took hero damage, and when a
        // result is revealed the winner cheers while the loser falls and stays down.
        void ChampionCast(int seat)
        {
            ChampionPlay(seat, "Cast");
        }

        void ChampionHurt(int seat)
        {
            // Once the game is over, hits are ignored so they cannot interrupt the cheer and fall.
            if (game != null && game.IsOver) return; // the result reveal owns the anims from here
            ChampionPlay(seat, "Hit");
        }

        void ChampionResult()
        {
            // A negative Winner returns without playing anything.
            if (game == null || !game.IsOver || game.Winner < 0) return;
            int loser = 1 - game.Winner;
            ChampionPlay(game.Winner, "Cheer");
            // Die must be played before the seat is marked down, since ChampionPlay refuses downed
            // seats; the flag is lifted only by SetupChampionAnim or ClearChampionAnims.
            ChampionPlay(loser, "Die");
            championDown[loser] = true; // stay down when the next hand deals
        }

        /// <summary>
        /// True only for seat 0 or 1 with an animator set up by SetupChampionAnim.
        /// </summary>
        bool ChampionAnimated(int seat)
        {
            return seat >= 0 && seat < 2 && championAnims[seat] != null;
        }

        // --- Champions --------------------------------------------------------------

        // The chosen champion's id, falling back to the knight.
        string ChosenChampionId()
        {
            // An empty saved id falls back to the same default as no save.
            string id = save != null ? save.champion : null;
            if (!string.IsNullOrEmpty(id)) return id;
            return "knight";
        }

        // Dealt before any match begins. The player's champion is chosen and persists; the
        // foe's is undecided and therefore random each match.
        void ApplyChampions()
        {
            // Both ids are cleared first, so any early return leaves the board with no champion
            // look on either seat.
            humanChampionId = null;
            oppChampionId = null;

            if (!humanPlays || data == null || data.Champions.Count == 0) return;

            // The human is seat 0; an id missing from the data falls back to the first champion
            // listed.
            ChampionDef mine = data.FindChampion(ChosenChampionId());
            if (mine == null) mine = data.Champions[0];
            humanChampionId = mine.Id;
            game.ApplyChampion(0, mine, StartCardFor(mine));

            // A mini-boss or boss of the adventure keeps its own hero; otherwise the foe's
            // champion is random.
            if (advActive && advNode != null && (advNode.type == NodeType.MiniBoss || advNode.type == NodeType.Boss))
                return;
            // The foe, seat 1, draws uniformly from all champions, so it can match the player's.
            ChampionDef theirs = data.Champions[UnityEngine.Random.Range(0, data.Champions.Count)];
            oppChampionId = theirs.Id;
            game.ApplyChampion(1, theirs, StartCardFor(theirs));
        }

        /// <summary>
        /// Returns null when the champion has no start card or names a card not in the data.
        /// </summary>
        CardDef StartCardFor(ChampionDef c)
        {
            if (string.IsNullOrEmpty(c.StartCard)) return null;
            CardDef card;
            return data.Cards.TryGetValue(c.StartCard, out card) ? card : null;
        }

        // The prefab that stands in for a champion on the board, or null if none is assigned
        // (in which case the hero keeps its own default look rather than going blank).
        GameObject ChampionPrefab(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            GameObject prefab = null;
            switch (id)
            {
                // Only these three ids map to prefab fields; any other id, or an unassigned field,
                // logs the warning and returns null.
                case "knight": prefab = knightChampion; break;
                case "mage":   prefab = mageChampion;   break;
                case "archer": prefab = archerChampion; break;
            }
            if (prefab == null)
                Debug.LogWarning("BoardDemo: no prefab assigned for champion '" + id + "'; using the default look. Assign it in the Inspector.");
            return prefab;
        }

        // Open the picker from the menu (just to look); the Story flow opens it before the
        // intro, and starting anyway dismisses it.
        void BeginChampionPick(bool thenIntro)
        {
            // Remembers whether choosing should lead into the intro; ChooseChampion reads this
            // flag.
            championPickThenIntro = thenIntro;
            championPickOpen = true;
            mainMenuOpen = false;
        }

        void ChooseChampion(string id)
        {
            // The champion is written into the collection save, so choosing rewrites the whole
            // collection file.
            if (save != null) { save.champion = id; SaveCollection(); LogEvent("Champion chosen: " + id); }
            championPickOpen = false;
            if (championPickThenIntro) BeginIntro(false);
        }

        void DrawChampionPick()
        {
            EnsureAdvStyles();
            if (champBodyStyle == null)
            {
                champBodyStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, alignment = TextAnchor.UpperCenter, wordWrap = true };
                champBodyStyle.normal.textColor = Color.white;
            }
            List<ChampionDef> cs = data.Champions;
            // With no champions the picker closes straight away and the Story flow still goes on
            // to the intro.
            if (cs.Count == 0) { championPickOpen = false; if (championPickThenIntro) BeginIntro(false); return; }

            float pw = Mathf.Min(960f, Screen.width - 60f), ph = 400f;
            Rect panel = AdvPanel(pw, ph);
            GUI.Label(new Rect(panel.x, panel.y + 26f, pw, 44f), T("champ.title", "Choose your champion"), advTitleStyle);
            GUI.Label(new Rect(panel.x + 30f, panel.y + 74f, pw - 60f, 26f), T("champ.sub", "Your champion stays with you for the whole adventure."), overSubStyle);

            float gap = 18f;
            // Splits the inner width evenly after the gaps: a 960px panel with three champions
            // gives (900 - 36) / 3 = 288px per column.
            float cw = (pw - 60f - gap * (cs.Count - 1)) / cs.Count;
            float cx = panel.x + 30f, cy = panel.y + 118f, ch = ph - 118f - 28f;
            for (int i = 0; i < cs.Count; i++)
            {
                ChampionDef c = cs[i];
                GUI.Box(new Rect(cx, cy, cw, ch), GUIContent.none, overPanelStyle);
                GUI.Label(new Rect(cx, cy + 18f, cw, 38f), T("champ." + c.Id + ".name", c.Name), advTitleStyle);
                GUI.Label(new Rect(cx + 16f, cy + 70f, cw - 32f, 96f), T("champ." + c.Id + ".desc", c.Description), champBodyStyle);
                if (GUI.Button(new Rect(cx + 24f, cy + ch - 70f, cw - 48f, 52f), T("champ.choose", "Choose"), deckBtnGreen))
                {
                    ChooseChampion(c.Id);
                    // Stops drawing after a choice, since the picker has just closed.
                    return;
                }
                cx += cw + gap;
            }
        }

        /// <summary>
        /// Developer tools need the flag and either the editor or a debug build.
        /// </summary>
        bool DevToolsOn => devTools && (Application.isEditor || Debug.isDebugBuild);

        string CollectionPath => System.IO.Path.Combine(Application.persistentDataPath, collectionFile);

        /// <summary>
        /// Loads the collection once; while `save` is set, later calls do nothing.
        /// </summary>
        void EnsureCollection()
        {
            if (save != null) return;
            try
            {
                if (System.IO.File.Exists(CollectionPath))
                {
                    // JsonUtility can yield null, for example on empty text, so a fresh save is
                    // used then.
                    save = JsonUtility.FromJson<CollectionSave>(System.IO.File.ReadAllText(CollectionPath));
                    if (save == null) save = new CollectionSave();
                    ownedMap.Clear();
                    // Drops entries whose card no longer exists or whose count is not positive.
                    foreach (OwnedEntry e in save.owned)
                        if (e != null && data.Cards.ContainsKey(e.id) && e.count > 0) ownedMap[e.id] = e.count;
                    return;
                }
            }
            catch (Exception ex) { Debug.LogWarning("BoardDemo: could not read the collection file, starting a new one. " + ex.Message); }
            // Reached when no file exists or reading failed; ResetCollection keeps any save object
            // already set.
            ResetCollection();
        }

        /// <summary>
        /// Rebuilds owned cards from scratch but keeps the save object, so saved decks and the
        /// chosen champion survive.
        /// </summary>
        void ResetCollection()
        {
            if (save == null) save = new CollectionSave();
            ownedMap.Clear();
            if (advActive)
            {
                // An adventure is won by rebuilding a collection, so it starts at the very
                // bottom, with only the starter card.
                GiveStarterCard();
                SaveCollection();
                return;
            }
            // Each granted card gets the per-deck copy cap, at least 1.
            int cap = Mathf.Max(1, data.Config.MaxCopiesPerCard);
            foreach (CardDef c in data.Cards.Values)
                if ((startWithFullCollection && !advActive) || c.Kind == CardKind.Spell || c.Tier <= starterTier) ownedMap[c.Id] = cap;
            SaveCollection();
        }

        /// <summary>
        /// Rewrites the owned list from ownedMap, skipping zero counts, then writes the whole save
        /// as indented JSON; a write failure is only logged.
        /// </summary>
        void SaveCollection()
        {
            if (save == null) return;
            save.owned.Clear();
            foreach (var kv in ownedMap)
                if (kv.Value > 0) save.owned.Add(new OwnedEntry { id = kv.Key, count = kv.Value });
            try { System.IO.File.WriteAllText(CollectionPath, JsonUtility.ToJson(save, true)); }
            catch (Exception ex) { Debug.LogWarning("BoardDemo: could not save the collection. " + ex.Message); }
        }

        // Adds copies of a card to the collection and saves it.
        public void GrantCard(string cardId, int copies = 1)
        {
            // Makes sure the collection is loaded so the grant is not lost when the file is read
            // later.
            EnsureCollection();
            if (!data.Cards.ContainsKey(cardId)) return;
            int have;
            ownedMap.TryGetValue(cardId, out have);
            // Owned copies are not capped here; MaxCopiesPerCard only limits how many go into one
            // deck.
            ownedMap[cardId] = have + copies;
            SaveCollection();
        }

        /// <summary>
        /// Cards never owned count as 0.
        /// </summary>
        int Owned(string id) { int n; return ownedMap.TryGetValue(id, out n) ? n : 0; }

        // The number of cards across a deck's counts.
        static int DeckTotal(Dictionary<string, int> counts)
        {
            int t = 0;
            foreach (int n in counts.Values) t += n;
            return t;
        }

        /// <summary>
        /// Later entries with the same id overwrite earlier ones, and zero or negative counts are
        /// skipped.
        /// </summary>
        static Dictionary<string, int> ToCounts(SavedDeck d)
        {
            var dict = new Dictionary<string, int>();
            foreach (OwnedEntry e in d.cards) if (e != null && e.count > 0) dict[e.id] = e.count;
            return dict;
        }

        /// <summary>
        /// Checks deck size, then each card in turn, and reports only the first broken rule in
        /// `why`, which is empty on success. Adventure decks may hold 1 to DeckLimit() cards; other
        /// decks need exactly DeckSize, so 29 cards against 30 gives "needs 30 cards (has 29)".
        /// </summary>
        bool IsLegal(Dictionary<string, int> counts, out string why)
        {
            int total = DeckTotal(counts);
            if (advActive)
            {
                if (total < 1) { why = T("deck.err_min", "needs at least 1 card"); return false; }
                if (total > DeckLimit()) { why = TF("deck.err_max", "at most {0} cards (has {1})", DeckLimit(), total); return false; }
            }
            else if (total != data.Config.DeckSize)
            {
                why = TF("deck.err_exact", "needs {0} cards (has {1})", data.Config.DeckSize, total); return false;
            }
            foreach (var kv in counts)
            {
                if (!data.Cards.ContainsKey(kv.Key)) { why = TF("deck.err_unknown", "unknown card {0}", kv.Key); return false; }
                // Copies are checked against the rule cap before ownership, so a deck over both
                // limits reports the cap.
                if (kv.Value > data.Config.MaxCopiesPerCard) { why = TF("deck.err_copies", "too many copies of {0}", data.Cards[kv.Key].Name); return false; }
                if (kv.Value > Owned(kv.Key)) { why = TF("deck.err_owned", "you do not own enough {0}", data.Cards[kv.Key].Name); return false; }
            }
            why = "";
            return true;
        }

        /// <summary>
        /// Expands counts into one list entry per copy, all sharing the same CardDef; unknown ids
        /// are skipped.
        /// </summary>
        DeckDef MakeDeckDef(string name, Dictionary<string, int> counts)
        {
            DeckDef d = new DeckDef { Id = "custom", Name = name };
            foreach (var kv in counts)
            {
                CardDef c;
                if (data.Cards.TryGetValue(kv.Key, out c))
                    for (int i = 0; i < kv.Value; i++) d.Cards.Add(c);
            }
            return d;
        }

        DeckDef DeckForSeat(int p)
        {
            // Overrides take precedence over the starter deck indexes.
            if (p == 0 && humanDeckOverride != null) return humanDeckOverride;
            if (p == 1 && opponentDeckOverride != null) return opponentDeckOverride;
            return data.Decks[p == 0 ? deckIndexA : deckIndexB];
        }

        void StartHumanMatchWithDeck(DeckDef deck)
        {
            humanDeckOverride = deck;
            StartHumanMatch(0);
        }

        // Stable sort for the browser grid: creatures first by tier, spells after.
        static int CompareCards(CardDef a, CardDef b)
        {
            // Creatures sort first and every other kind after, then by tier, cost and name in
            // ordinal order.
            int ka = a.Kind == CardKind.Creature ? 0 : 1, kb = b.Kind == CardKind.Creature ? 0 : 1;
            if (ka != kb) return ka.CompareTo(kb);
            if (a.Tier != b.Tier) return a.Tier.CompareTo(b.Tier);
            if (a.Cost != b.Cost) return a.Cost.CompareTo(b.Cost);
            return String.Compare(a.Name, b.Name, StringComparison.Ordinal);
        }

        /// <summary>
        /// Built once from the over styles, which EnsureOverStyles must create first.
        /// </summary>
        void EnsureDeckStyles()
        {
            EnsureOverStyles();
            if (deckRowStyle != null) return;
            deckRowStyle = new GUIStyle(overBrownStyle) { fontSize = 15, fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Clip };
            deckBtnGreen = new GUIStyle(overGreenStyle) { fontSize = 16, wordWrap = false };
            deckBtnBrown = new GUIStyle(overBrownStyle) { fontSize = 16, wordWrap = false };
        }

        void DrawDeckSelect()
        {
            EnsureHumanStyles();
            EnsureOverStyles();
            EnsureDeckStyles();
            EnsureCollection();

            // While the builder is open it replaces this screen.
            if (builderOpen) { DrawDeckBuilder(); return; }

            int starters = data.Decks.Count, mine = save.decks.Count;
            float rowH = 60f, pw = 560f;
            // The content height mirrors the layout below: a 34px header, the starter rows, a 10px
            // gap, a second header, either a 34px empty note or the saved rows, another gap, and
            // the build button.
            float listH = 34f + starters * rowH + 10f + 34f + (mine == 0 ? 34f : mine * rowH) + 10f + (rowH - 6f);
            // The panel is capped to the screen minus 60px; the scroll view takes any overflow.
            float ph = Mathf.Min(listH + 110f, Screen.height - 60f);
            Rect panel = new Rect((Screen.width - pw) * 0.5f, (Screen.height - ph) * 0.5f, pw, ph);
            GUI.Box(panel, GUIContent.none, overPanelStyle);
            GUI.Label(new Rect(panel.x, panel.y + 24f, pw, 40f), T("deck.choose", "Choose your deck"), overSubStyle);
            if (GUI.Button(new Rect(panel.x + 28f, panel.y + 26f, 90f, 30f), T("deck.back_menu", "< Menu"), deckBtnBrown)) { menuOpen = false; mainMenuOpen = true; return; }

            Rect viewport = new Rect(panel.x + 36f, panel.y + 70f, pw - 72f, ph - 110f);
            Rect content = new Rect(0f, 0f, viewport.width - 20f, listH);
            menuScroll = GUI.BeginScrollView(viewport, menuScroll, content);

            float y = 0f;
            GUI.Label(new Rect(0f, y, content.width, 26f), T("deck.starter", "Starter decks"), cardNameStyle);
            y += 34f;
            for (int i = 0; i < starters; i++)
            {
                DeckDef d = data.Decks[i];
                int cr = 0, sp = 0;
                foreach (CardDef c in d.Cards) { if (c.Kind == CardKind.Creature) cr++; else sp++; }
                if (GUI.Button(new Rect(0f, y, content.width, rowH - 6f), d.Name + "\n" + TF("deck.starter_info", "{0} creatures, {1} spells", cr, sp), deckRowStyle))
                {
                    humanDeckOverride = null;
                    StartHumanMatch(i);
                    // The scroll view is closed before returning so Begin and End stay paired.
                    GUI.EndScrollView();
                    return;
                }
                y += rowH;
            }

            y += 10f;
            GUI.Label(new Rect(0f, y, content.width, 26f), T("deck.yours", "Your decks"), cardNameStyle);
            y += 34f;
            if (mine == 0)
            {
                GUI.Label(new Rect(0f, y, content.width, 26f), T("deck.none", "You have not built a deck yet."), cardBodyStyle);
                y += 34f;
            }
            for (int i = 0; i < mine; i++)
            {
                SavedDeck sd = save.decks[i];
                var counts = ToCounts(sd);
                // Legality is checked every frame, so changes in ownership show up at once.
                string why; bool legal = IsLegal(counts, out why);
                // Shows e.g. "27 / 30  (needs 30 cards (has 27))" for an illegal deck.
                string info = DeckTotal(counts) + " / " + DeckLimit() + (legal ? "" : "  (" + why + ")");
                GUI.Label(new Rect(8f, y, content.width - 250f, rowH - 6f), sd.name + "\n" + info, cardNameStyle);
                bool was = GUI.enabled;
                // Play is disabled for illegal decks; GUI.enabled is restored on both paths so
                // later buttons are not disabled.
                GUI.enabled = legal;
                if (GUI.Button(new Rect(content.width - 240f, y, 110f, rowH - 6f), T("common.play", "Play"), deckBtnGreen))
                {
                    GUI.enabled = was;
                    StartHumanMatchWithDeck(MakeDeckDef(sd.name, counts));
                    GUI.EndScrollView();
                    return;
                }
                GUI.enabled = was;
                if (GUI.Button(new Rect(content.width - 124f, y, 110f, rowH - 6f), T("common.edit", "Edit"), deckBtnBrown)) OpenBuilder(i);
                y += rowH;
            }

            y += 10f;
            if (GUI.Button(new Rect(content.width * 0.5f - 130f, y, 260f, rowH - 6f), T("deck.build_new", "Build a new deck"), deckBtnGreen)) OpenBuilder(-1);
            GUI.EndScrollView();
        }

        /// <summary>
        /// Index -1 starts a new deck named after the next slot; otherwise `editing` is the saved
        /// deck itself, but its counts are copied into editCounts so edits reach it only through
        /// SaveEditing.
        /// </summary>
        void OpenBuilder(int index)
        {
            EnsureCollection();
            builderOpen = true;
            editingIndex = index;
            editing = index >= 0 ? save.decks[index] : new SavedDeck { name = TF("deck.default_name", "Deck {0}", save.decks.Count + 1) };
            editCounts.Clear();
            if (index >= 0) foreach (var kv in ToCounts(editing)) editCounts[kv.Key] = kv.Value;
            builderMessage = "";
            // Both scroll positions reset for the newly opened deck.
            gridScroll = deckScroll = default;
        }

        int InDeck(string id)
        {
            int n;
            return editCounts.TryGetValue(id, out n) ? n : 0;
        }

        bool CanAdd(CardDef c)
        {
            // A card can be added only while the deck is under its size limit and its copies are
            // below both the per-card cap and the number owned.
            return DeckTotal(editCounts) < DeckLimit() && InDeck(c.Id) < data.Config.MaxCopiesPerCard && InDeck(c.Id) < Owned(c.Id);
        }

        void AddCard(CardDef c) { if (CanAdd(c)) editCounts[c.Id] = InDeck(c.Id) + 1; }

        // ===================================================================
        //   CARD MAGNIFY - the card under the pointer is noted while it is
        //   drawn at its resting size, then drawn again, enlarged, on top.
        // ===================================================================

        // Called when a card is drawn at its resting size. The rect is kept in
        // screen space, so the pop lands in the same spot whatever GUI group
        // drew the card. visible=false notes nothing: a hidden hand must not
        // grow a card that is not shown. stamp overlays the enlarged card.
        void NoteCardHover(Rect r, CardDef c, bool playable, bool visible = true, string stamp = null)
        {
            // Notes only during repaint; when cards overlap, the last one drawn under the pointer
            // wins.
            Event e = Event.current;
            if (e.type != EventType.Repaint || !visible || c == null || !r.Contains(e.mousePosition)) return;
            popCard = c;
            popScreenRect = GUIUtility.GUIToScreenRect(r);
            popPlayable = playable;
            popStamp = stamp;
        }

        void DrawCardPop()
        {
            // Consumes the note each repaint, so the pop vanishes when nothing is hovered; it must
            // run after the cards are drawn in the same repaint.
            if (Event.current.type != EventType.Repaint) return;
            CardDef c = popCard;
            popCard = null;
            // A scale of 1.01 or less turns the pop off.
            if (c == null || cardPopScale <= 1.01f) { popStart = -1f; return; }

            Rect baseline = GUIUtility.ScreenToGUIRect(popScreenRect);
            // The swell restarts whenever the hovered card moves.
            if (popStart < 0f || popLastPos != baseline.position)
            {
                popStart = Time.unscaledTime;
                popLastPos = baseline.position;
            }
            float t = cardPopTime > 0f ? Mathf.Clamp01((Time.unscaledTime - popStart) / cardPopTime) : 1f;
            // Ease-out: halfway through the time, t=0.5 becomes 0.75.
            t = 1f - (1f - t) * (1f - t); // ease-out: swell, then settle

            // Grows to scale times the width, capped at cardPopMaxWidth but never below the
            // resting width; a 100px card with scale 2 and a cap of 180 ends at 180px.
            float w = Mathf.Max(baseline.width, Mathf.Min(baseline.width * cardPopScale, cardPopMaxWidth));
            float width = Mathf.Lerp(baseline.width, w, t);
            // Height keeps the resting card's aspect ratio.
            float height = width * baseline.height / Mathf.Max(1f, baseline.width);
            // Keep the enlarged card on screen.
            float px = Mathf.Clamp(baseline.center.x - width * 0.5f, 4f, Mathf.Max(4f, Screen.width - width - 4f));
            float py = Mathf.Clamp(baseline.center.y - height * 0.5f, 4f, Mathf.Max(4f, Screen.height - height - 4f));
            Rect r = new Rect(px, py, width, height);

            DrawCard(r, c, popPlayable, false, true);
            if (!string.IsNullOrEmpty(popStamp))
            {
                // A stamped card is darkened before its stamp text is drawn.
                Color k = GUI.color;
                GUI.color = new Color(0f, 0f, 0f, 0.6f);
                GUI.DrawTexture(r, Texture2D.whiteTexture);
                GUI.color = k;
                GUI.Label(r, popStamp, advTitleStyle ?? GUI.skin.label);
            }
        }

        void RemoveCard(CardDef c)
        {
            int n = InDeck(c.Id);
            // Removing the last copy deletes the key, so no zero counts remain; a card not in the
            // deck is ignored.
            if (n <= 1) editCounts.Remove(c.Id); else editCounts[c.Id] = n - 1;
        }

        void SaveEditing()
        {
            // Replaces the deck's card list with the edited counts.
            editing.cards.Clear();
            foreach (var kv in editCounts) editing.cards.Add(new OwnedEntry { id = kv.Key, count = kv.Value });
            if (string.IsNullOrEmpty(editing.name)) editing.name = TF("deck.default_name", "Deck {0}", save.decks.Count + 1);
            // A new deck is added once; keeping its index makes later saves overwrite that same
            // entry.
            if (editingIndex < 0) { save.decks.Add(editing); editingIndex = save.decks.Count - 1; }
            SaveCollection();
            builderMessage = T("deck.saved", "Saved.");
        }
    }
}
