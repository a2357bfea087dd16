/*
 * Draws the adventure layer of the game with immediate-mode GUI: an XP footer, a wandering shop, a
 * scrollable travel map, an encounter prompt, a reward picker and an urn result screen. The
 * advScreen field picks which Draw method runs, and button handlers switch it to move the player
 * between screens. advMessage is shared status text: handlers set it, screens show it, and leaving
 * a screen usually clears it. Every screen reads the shared save state (xp, gold, pos, cleared),
 * so save must be loaded before any of these draw calls.
 */
using System.Collections.Generic;
using CardGame.Data;
using CardGame.Engine;
using UnityEngine;

namespace CardGame.Board
{
    public partial class BoardDemo : MonoBehaviour
    {
        // Balken: dunkler Rahmen, braunes Innen, blauer Fuellstand — alles aus ganzzahligen
        // 2-px-Bloecken, damit die Pixel gleich gross bleiben
        private void DrawPixelBar(Rect r, float frac)
        {
            // The bar is built by painting layers over each other: the full rect is the frame, and
            // a rect inset by 2 px on each side is the background. The fill and its light and dark
            // edge rows are painted last.
            FillRect(r, new Color32(60, 40, 20, 255));                       // Rahmen
            Rect inner = new Rect(r.x + 2f, r.y + 2f, r.width - 4f, r.height - 4f);
            FillRect(inner, new Color32(109, 75, 39, 255));                  // Innenraum
            // Rounds the fill width down to an even number of pixels. For example, a 280 px bar
            // has a 276 px inner area; at frac 0.3 that is 82.8, halved to 41.4, floored to 41 and
            // doubled back to 82. frac is clamped, so values outside 0..1 never overflow the bar.
            float w = Mathf.Floor(inner.width * Mathf.Clamp01(frac) / 2f) * 2f;
            // Nothing is filled at zero progress, which also keeps the highlight and shade rows
            // from being drawn as zero-width strips.
            if (w <= 0f) return;
            FillRect(new Rect(inner.x, inner.y, w, inner.height), new Color32(92, 162, 224, 255));
            // A 2 px light row along the top and a 2 px darker row along the bottom of the fill
            // give it a bevelled look.
            FillRect(new Rect(inner.x, inner.y, w, 2f), new Color32(104, 184, 255, 255));   // Glanz
            FillRect(new Rect(inner.x, inner.yMax - 2f, w, 2f), new Color32(59, 104, 145, 255));
        }

        private float XpFraction(int level, int next)
        {
            // A negative next marks max level, so the bar is shown full instead of indexing past
            // the threshold table.
            if (next < 0) return 1f;                       // Max-Level: voll
            // Levels start at 1, so entry level-1 is the XP at which the current level was
            // reached.
            int start = xpToReachLevel[level - 1];
            // Progress is measured inside the current level. With start 6, next 14 and xp 10 this
            // gives 4 / 8 = 0.5. Max(1, …) keeps two equal thresholds from dividing by zero.
            return Mathf.Clamp01((save.xp - start) / (float)Mathf.Max(1, next - start));
        }

        // --------------- Adventure (default game) ---------------

        /// <summary>Die XP-Leiste steht nur im Abenteuer, wenn kein Menue offen ist.</summary>
        private bool XpFooterShown()
        {
            // Every open overlay (main menu, intro, champion or difficulty pick) hides the footer.
            // It also stays hidden after an error, and before the save and panel style exist,
            // because the drawing code needs both.
            return humanPlays && advActive && !mainMenuOpen && !introOpen && !championPickOpen
                && !difficultyPickOpen && error == null && save != null && panelStyle != null;
        }

        /// <summary>"XP 0 / 6": Fortschritt innerhalb des aktuellen Levels.</summary>
        private string XpProgressText(int level, int next)
        {
            // Shows XP gained since the current level began against the span to the next level.
            // For example, xp 10 with thresholds 6 and 14 prints "XP 4 / 8".
            int start = xpToReachLevel[level - 1];
            return TF("xp.xp", "XP {0} / {1}", save.xp - start, next - start);
        }

        /// <summary>Platz, den die XP-Leiste unten freihaelt.</summary>
        private float XpFooterReserve()
        {
            // Space is reserved whenever the human plays an adventure, even while a menu hides the
            // footer, so layouts that use this value don't jump when menus open.
            if (!humanPlays || !advActive)
                return 0f;
            // The footer box starts 56 px above the screen bottom and is 48 px tall, so 64 covers
            // it plus the 8 px gap below.
            return 64f;
        }

        private void DrawXpFooter()
        {
            if (!XpFooterShown()) return;
            EnsureKenney();
            int level = LevelFor(save.xp);
            // Reaching the last table entry means there is no next threshold. -1 then flags max
            // level to XpFraction and the text below.
            int next = level < xpToReachLevel.Length ? xpToReachLevel[level] : -1;
            string text = TF("xp.line", "Level {0}   {1}", level, next < 0 ? T("xp.max", "max level") : XpProgressText(level, next));
            Rect box = new Rect(14f, Screen.height - 56f, 520f, 48f);
            Rect bar = new Rect(box.x + 20f, box.y + 14f, 280f, 20f);
            // With the kp panel sprite present, the footer uses the 9-slice panel and the stepped
            // pixel bar. Otherwise it falls back to a translucent black box and DrawXpBar, and
            // returns early so only one style is drawn.
            if (kpPanel != null)
            {
                Draw9(box, kpPanel, 5f, KpScale);
                DrawPixelBar(bar, XpFraction(level, next));
                // The text fills the space right of the bar: (14 + 520) − (34 + 280) − 24 = 196 px
                // wide.
                GUI.Label(new Rect(bar.xMax + 14f, box.y + 8f, box.xMax - bar.xMax - 24f, 32f), text, footerTextStyle);
                return;
            }
            FillRect(box, new Color(0f, 0f, 0f, 0.6f));
            DrawXpBar(bar, level, next);
            GUI.Label(new Rect(bar.xMax + 14f, box.y + 8f, box.xMax - bar.xMax - 24f, 32f), text, panelStyle);
        }

        // --------------- wandering shop ---------------

        /// <summary>Wer zu wenige Karten fuer ein Duell besitzt, findet den magischen Laden.</summary>
        private bool ShopAvailable()
        {
            // The shop only appears while the player owns fewer cards than the smaller of the duel
            // minimum and the deck limit. With a minimum of 20 and a deck limit of 15, it stays
            // open until 15 cards are owned.
            return advActive && save != null
                && TotalOwned() < Mathf.Min(minCardsForDuel, DeckLimit());
        }

        private int ShopPrice(int tier)
        {
            // Tier 0 or below is priced as tier 1, and anything above 2 as tier 3.
            return tier <= 1 ? shopPriceTier1 : tier == 2 ? shopPriceTier2 : shopPriceTier3;
        }

        /// <summary>
        /// Picks the markup by the same tier banding as ShopPrice.
        /// </summary>
        private float StoreMarkup(int tier)
        {
            return tier <= 1 ? storeMarkup1 : tier == 2 ? storeMarkup2 : storeMarkup3;
        }

        private void BuyFromShop(int tier)
        {
            // Ignores clicks once the shop has closed or for tiers above the player's tier. This
            // also protects against a click left over from an earlier frame.
            if (!ShopAvailable() || tier > PlayerTier()) return;
            // Affordability is checked against the price of the tier that was clicked. A player
            // who can't pay it gets a free tier 1 creature instead of the chosen tier.
            bool broke = save.gold < ShopPrice(tier);
            if (broke) tier = 1; // kaum Gold: das Tier-1-Geschenk
            List<CardDef> pool = new List<CardDef>();
            // First choice: creatures of the tier that are still under the per-card copy cap.
            foreach (CardDef d in data.Cards.Values)
                if (d.Kind == CardKind.Creature && d.Tier == tier && Owned(d.Id) < data.Config.MaxCopiesPerCard)
                    pool.Add(d);
            // Only when every creature of the tier is at the cap does the cap get ignored, so the
            // player still receives a card.
            if (pool.Count == 0) // alle Kopien-Limits voll: irgendeine des Tiers
                foreach (CardDef d in data.Cards.Values)
                    if (d.Kind == CardKind.Creature && d.Tier == tier) pool.Add(d);
            // If the data holds no creature of this tier at all, the method returns before any
            // gold is taken or a card is granted.
            if (pool.Count == 0) return;
            // moeglichst eine, die der Spieler noch gar nicht hat
            List<CardDef> fresh = pool.FindAll(delegate(CardDef c) { return Owned(c.Id) == 0; });
            if (fresh.Count > 0) pool = fresh;
            // Random.Range with int arguments excludes the upper bound, so every index 0..Count-1
            // is possible.
            CardDef pick = pool[Random.Range(0, pool.Count)];
            // Gold is only deducted on a paid purchase. The pity gift costs nothing.
            if (!broke) save.gold -= ShopPrice(tier);
            GrantAdventureCard(pick);
            // The collection is saved right after the grant, so the purchase and the gold change
            // persist together.
            SaveCollection();
            advMessage = broke ? TF("shop.gift", "The shopkeeper takes pity on you and hands over a {0}.", pick.Name)
                               : TF("shop.bought", "You bought a {0}.", pick.Name);
            LogEvent("Wandering shop: " + advMessage + " (gold now " + save.gold + ")");
        }

        private void DrawAdvShop()
        {
            // Leaves the shop as soon as it is no longer available, unless a message is waiting. A
            // purchase that lifts the player over the card threshold therefore still shows its
            // result until the player leaves.
            if (!ShopAvailable() && string.IsNullOrEmpty(advMessage))
            {
                advScreen = AdvScreen.Map;
                return;
            }
            float w = 640f, h = 420f;
            Rect r = AdvPanel(w, h);
            GUI.Label(new Rect(r.x, r.y + 24f, w, 40f), T("shop.title", "The magical wandering shop"), advTitleStyle);
            GUI.Label(new Rect(r.x, r.y + 66f, w, 24f),
                TF("shop.sub", "Gold {0}    Cards {1} of {2} needed. A random creature of a tier at your level.", save.gold, TotalOwned(), Mathf.Min(minCardsForDuel, DeckLimit())), overSubStyle);
            bool can = ShopAvailable();
            for (int t = 1; t <= 3; t++)
            {
                // GUI.enabled is saved and restored around each row, so disabling one row doesn't
                // leak into later controls.
                bool prev = GUI.enabled;
                bool unlocked = t <= PlayerTier();
                // A row is clickable only when the shop is open and the tier is unlocked. Locked
                // rows still render, greyed out.
                GUI.enabled = can && unlocked;
                int p = ShopPrice(t);
                string label = unlocked
                    ? TF("shop.row", "Random tier {0} creature      {1} gold", t, p)
                    : TF("shop.row_locked", "Tier {0} creatures      unlocked at level {1}", t, t == 2 ? 4 : 6);
                // Rows are 52 px tall on a 60 px pitch: tier 1 at +106, tier 2 at +166, tier 3 at
                // +226.
                if (GUI.Button(new Rect(r.x + 60f, r.y + 106f + (t - 1) * 60f, w - 120f, 52f), label, deckRowStyle))
                {
                    // Restored before returning, because the return skips the reset at the end of
                    // the loop.
                    GUI.enabled = prev;
                    BuyFromShop(t);
                    // Returns right after the purchase, so this frame doesn't keep drawing rows
                    // and labels from the state before the purchase.
                    return;
                }
                GUI.enabled = prev;
            }
            // The pity hint appears when gold can't cover even tier 1, which is when every
            // purchase becomes the free gift.
            if (can && save.gold < shopPriceTier1)
                GUI.Label(new Rect(r.x + 30f, r.y + 292f, w - 60f, 26f), T("shop.pity", "Out of gold? The shopkeeper will give you a tier 1 creature."), overSubStyle);
            if (!string.IsNullOrEmpty(advMessage)) GUI.Label(new Rect(r.x, r.yMax - 118f, w, 26f), advMessage, heroStyle);
            if (GUI.Button(new Rect(r.x + 170f, r.yMax - 84f, w - 340f, 52f), T("shop.leave", "Leave the shop"), deckBtnGreen))
            {
                // Clearing the message matters: otherwise the shop would keep itself open through
                // the check at the top of DrawAdvShop.
                advMessage = "";
                advScreen = AdvScreen.Map;
            }
        }

        // --------------- map screen ---------------

        private void DrawAdvMap()
        {
            // The deck top-up runs only in the Layout pass, so it happens once per frame rather
            // than once per IMGUI event.
            if (Event.current.type == EventType.Layout) TopUpActiveDeck();
            Rect r = new Rect(20f, 20f, Screen.width - 40f, Screen.height - 40f);
            GUI.Box(r, GUIContent.none, overPanelStyle);
            int level = LevelFor(save.xp);
            int tier = TierForLevel(level);
            int next = level < xpToReachLevel.Length ? xpToReachLevel[level] : -1;
            string xpText = next < 0 ? T("xp.max", "max level") : XpProgressText(level, next);
            float headX = r.x + 36f;
            float headY = r.y + 30f;
            GUI.Label(new Rect(headX, headY, 640f, 28f),
                TF("map.header", "Level {0}  (tier {1} cards)    {2}    Gold {3}    Cards {4}", level, tier, xpText, save.gold, TotalOwned()), bannerStyle);
            GUI.Label(new Rect(headX, headY + 26f, 640f, 24f),
                TF("map.active_deck", "Active deck: {0} ({1} cards{2})", DeckLabel(), ActiveDeckCount(),
                    ActiveDeckCount() < minCardsForDuel ? TF("map.duels_need", ", duels need {0}", minCardsForDuel) : ""), cardBodyStyle);
            // The header buttons are laid out from the right edge: Main menu at xMax−186, Decks at
            // xMax−346 and the shop at xMax−556, with 10 px gaps. Each click returns at once so
            // nothing else of the map draws on the frame the screen changes.
            if (GUI.Button(new Rect(r.xMax - 36f - 300f - 10f, headY - 6f, 150f, 52f), T("common.decks", "Decks"), deckBtnGreen))
            {
                advScreen = AdvScreen.Decks;
                builderOpen = false;
                return;
            }
            // && short-circuits, so the shop button only exists, and can only be clicked, while
            // the shop is available.
            if (ShopAvailable() && GUI.Button(new Rect(r.xMax - 36f - 450f - 20f - 50f, headY - 6f, 200f, 52f), T("shop.button", "Wandering shop"), deckBtnBrown))
            {
                advScreen = AdvScreen.Shop;
                advMessage = "";
                return;
            }
            if (GUI.Button(new Rect(r.xMax - 36f - 150f, headY - 6f, 150f, 52f), T("common.main_menu", "Main menu"), deckBtnBrown))
            {
                mainMenuOpen = true;
                advScreen = AdvScreen.None;
                return;
            }
            // area is the scroll viewport. areaH, 40 px shorter, is the height over which node
            // columns are spread vertically.
            Rect area = new Rect(r.x + 10f, r.y + 90f, r.width - 20f, r.height - 190f);
            float areaH = r.height - 230f;
            int rows = mapRows.Count;
            float minStep = 96f;
            // Spreads the rows over the viewport width, less 120 px on the left and 130 px on the
            // right, but never closer than 96 px. With a 1000 px viewport and 10 rows, fitStep is
            // 750 / 9 ≈ 83, so stepX becomes 96, content is 120 + 9·96 + 130 = 1114 px wide and up
            // to 114 px of scrolling appears.
            float fitStep = rows > 1 ? (area.width - 250f) / (rows - 1) : 0f;
            float stepX = Mathf.Max(minStep, fitStep);
            float contentW = 120f + Mathf.Max(0, rows - 1) * stepX + 130f;
            float maxScroll = Mathf.Max(0f, contentW - area.width);
            // The start marker is centred vertically in the node band, left of the first row.
            Vector2 start = new Vector2(60f, 30f + areaH * 0.5f);
            System.Func<MapNode, Vector2> nodePos = delegate(MapNode n)
            {
                int count = mapRows[n.row].Count;
                // x comes from the row. y centres the node in its slot among the row's nodes. With
                // 3 nodes, column 1 lands at 30 + areaH/2, level with the start marker.
                return new Vector2(120f + n.row * stepX, 30f + (n.col + 0.5f) * areaH / count);
            };
            // Read before BeginScrollView, so it tests the mouse in screen coordinates against the
            // viewport.
            bool mouseIn = area.Contains(Event.current.mousePosition);
            // beim Wechsel der Position die Karte zum aktuellen Knoten scrollen
            if (mapScrollFor != save.pos)
            {
                mapScrollFor = save.pos;
                float focusX = save.pos >= 0 && save.pos < mapNodes.Count ? nodePos(mapNodes[save.pos]).x : 0f;
                mapScroll.x = Mathf.Clamp(focusX - area.width * 0.3f, 0f, maxScroll);
            }
            // Mausrad scrollt waagerecht
            if (Event.current.type == EventType.ScrollWheel && mouseIn)
            {
                // The vertical wheel delta drives horizontal scrolling at 40 px per step. Using
                // the event stops the scroll view from also handling it.
                mapScroll.x = Mathf.Clamp(mapScroll.x + Event.current.delta.y * 40f, 0f, maxScroll);
                Event.current.Use();
            }
            // Clamped again every frame, because maxScroll shrinks if the window narrows.
            mapScroll.x = Mathf.Clamp(mapScroll.x, 0f, maxScroll);
            // The content is 24 px shorter than the viewport, leaving room for the horizontal
            // scrollbar so no vertical scrolling appears. Dragging the scrollbar updates mapScroll
            // through the return value.
            mapScroll = GUI.BeginScrollView(area, mapScroll, new Rect(0f, 0f, contentW, area.height - 24f), false, false);
            List<int> available = AvailableIds();
            // Before the first move, the edges from Start to the first row are drawn thick and
            // yellow as the available routes. Later they fade to thin white.
            bool atStart = save.pos < 0;
            foreach (int id in mapRows[0])
                DrawLine(start, nodePos(mapNodes[id]), atStart ? 4f : 2f,
                    atStart ? new Color(1f, 0.9f, 0.3f, 0.9f) : new Color(1f, 1f, 1f, 0.2f));
            foreach (MapNode node in mapNodes)
            {
                foreach (int nextId in node.next)
                {
                    // Edges leaving the player's current node are highlighted the same way,
                    // showing where they can travel next.
                    bool fromHere = node.id == save.pos;
                    DrawLine(nodePos(node), nodePos(mapNodes[nextId]), fromHere ? 4f : 2f,
                        fromHere ? new Color(1f, 0.9f, 0.3f, 0.9f) : new Color(1f, 1f, 1f, 0.2f));
                }
            }
            Color c0 = GUI.color;
            GUI.color = new Color(0.3f, 0.3f, 0.35f, 1f);
            // whiteTexture is tinted by GUI.color, which is restored at once so text and later
            // controls are not tinted.
            GUI.DrawTexture(new Rect(start.x - 30f, start.y - 18f, 60f, 36f), Texture2D.whiteTexture);
            GUI.color = c0;
            GUI.Label(new Rect(start.x - 30f, start.y - 18f, 60f, 36f), T("node.start", "Start"), heroStyle);
            MapNode hovered = null;
            MapNode clicked = null;
            // Taken inside the scroll view, so it is in content coordinates and can be compared
            // with the node rects.
            Vector2 mouse = Event.current.mousePosition;
            // Nodes narrow with tight spacing, within 64..88 px. Because stepX is never below 96,
            // this currently always gives 88.
            float nodeW = Mathf.Clamp(stepX - 8f, 64f, 88f);
            foreach (MapNode node in mapNodes)
            {
                Vector2 p = nodePos(node);
                Rect nr = new Rect(p.x - nodeW * 0.5f, p.y - 28f, nodeW, 56f);
                bool cleared = save.cleared.Contains(node.id);
                bool open = available.Contains(node.id);
                Color col;
                string label;
                // default covers Boss and any other node type not listed.
                switch (node.type)
                {
                    case NodeType.Duel:
                        col = new Color(0.62f, 0.2f, 0.18f, 1f);
                        label = TF("node.duel", "Duel\ntier {0}", node.tier);
                        break;
                    case NodeType.Urn:
                        col = new Color(0.65f, 0.45f, 0.15f, 1f);
                        label = T("node.urn", "Urn");
                        break;
                    case NodeType.Station:
                        col = new Color(0.2f, 0.4f, 0.7f, 1f);
                        label = T("node.station", "Fusion\nstation");
                        break;
                    case NodeType.Store:
                        col = new Color(0.15f, 0.55f, 0.5f, 1f);
                        label = T("node.store", "Store");
                        break;
                    case NodeType.MiniBoss:
                        col = new Color(0.8f, 0.4f, 0.1f, 1f);
                        label = TF("node.mini", "Mini boss\n{0}", node.miniNo);
                        break;
                    default:
                        col = new Color(0.5f, 0.2f, 0.65f, 1f);
                        label = TF("node.boss", "Boss\ntier {0}", node.tier);
                        break;
                }
                // Cleared nodes are drawn in a fixed green. Other nodes keep their type colour, at
                // full brightness when reachable and darkened to 55% when not.
                float shade = cleared ? 0.45f : open ? 1f : 0.55f;
                GUI.color = cleared ? new Color(0.25f, 0.55f, 0.3f, 1f) : new Color(col.r * shade, col.g * shade, col.b * shade, 1f);
                GUI.DrawTexture(nr, Texture2D.whiteTexture);
                GUI.color = c0;
                // Fight nodes count as locked while the active deck is under the duel minimum.
                // Cleared nodes don't show the word, since revisiting them never starts a fight.
                bool locked = IsFight(node.type) && ActiveDeckCount() < minCardsForDuel;
                if (locked && !cleared)
                    label = label + "\n" + T("node.locked", "locked");
                // Reachable nodes get a yellow frame, or grey if locked. The player's own node is
                // framed green only when it is not itself reachable.
                if (open)
                    Frame(nr, locked ? Color.gray : Color.yellow, 3f);
                else if (node.id == save.pos)
                    Frame(nr, Color.green, 3f);
                // Cleared nodes keep only the first label line and add "done", so "Duel\ntier 2"
                // becomes "Duel\ndone".
                GUI.Label(nr, cleared ? label.Split('\n')[0] + "\n" + T("node.done", "done") : label, heroStyle);
                // mouseIn keeps nodes that lie outside the visible viewport, but under the mouse
                // in content space, from counting as hovered.
                if (mouseIn && nr.Contains(mouse))
                    hovered = node;
                // An invisible button over each reachable node takes the click. Unreachable nodes
                // get none, so clicking them does nothing.
                if (open && GUI.Button(nr, GUIContent.none, GUIStyle.none))
                    clicked = node;
            }
            GUI.EndScrollView();
            // The click is handled after EndScrollView, so the scroll group is closed before the
            // handler switches screens. The return skips the hover text for that frame.
            if (clicked != null)
            {
                OnNodeClicked(clicked);
                return;
            }
            float hintY = r.yMax - 90f;
            if (hovered != null)
            {
                string info;
                if (IsFight(hovered.type))
                {
                    // The tier gap from opponent to player is clamped to −2..2 before it scales
                    // the stakes. For example, an opponent deck tier 4 against player tier 1 gives
                    // 3, clamped to 2.
                    int comp = Mathf.Clamp(hovered.deckTier - tier, -2, 2);
                    string who = hovered.type == NodeType.Boss ? T("who.boss", "The boss")
                        : hovered.type == NodeType.MiniBoss ? T("who.mini", "A mini boss")
                        : T("who.opponent", "An opponent");
                    // Mini bosses state their recommendation from deckTier, other fights from the
                    // node tier.
                    string rec = hovered.type == NodeType.MiniBoss
                        ? TF("hover.mini_rec", " {0}: tougher than a normal tier {1} duel. Recommended level {2} (you are level {3}).   ", hovered.miniNo, hovered.deckTier, RecLevel(hovered.deckTier), level)
                        : TF("hover.tier_rec", " with tier {0} cards. Recommended level {1} (you are level {2}).   ", hovered.tier, RecLevel(hovered.tier), level);
                    string cards = hovered.type == NodeType.Boss ? TF("hover.cards", ", {0} cards", bossCards)
                        : hovered.type == NodeType.MiniBoss ? TF("hover.cards", ", {0} cards", miniBossCards)
                        : "";
                    info = who + rec + TF("hover.win", "Win: +{0} gold, +{1} XP", WinGold(comp), WinXp(comp)) + cards
                        + TF("hover.lose", ".   Lose: -{0} gold.", LossGold(comp)) + LifeNote(hovered);
                }
                else if (hovered.type == NodeType.Urn)
                {
                    // Urns in the opening area are promised to hold a card only when
                    // exploreUrnsHoldCard is set. Otherwise they use the general text.
                    info = hovered.explore && exploreUrnsHoldCard
                        ? T("hover.urn_open", "An urn in the opening area: it always holds a card.")
                        : T("hover.urn", "An urn: maybe a card, otherwise some gold.");
                }
                else if (hovered.type == NodeType.Store)
                {
                    info = T("hover.store", "A store: buy cards with gold. Stock gets pricier the nearer the end.");
                }
                else
                {
                    // Reached for stations and any other type not tested above.
                    info = T("hover.station", "Fuse two copies of a creature into the next tier, for gold.");
                }
                GUI.Label(new Rect(r.x + 36f, hintY, r.width - 72f, 26f), info, bannerStyle);
            }
            else
            {
                GUI.Label(new Rect(r.x + 36f, hintY, r.width - 72f, 26f), T("map.hint", "Click a highlighted node to travel there. Hover a node for details."), overSubStyle);
            }
            if (!string.IsNullOrEmpty(advMessage))
                GUI.Label(new Rect(r.x + 36f, hintY + 30f, r.width - 72f, 26f), advMessage, heroStyle);
        }

        private void OnNodeClicked(MapNode n)
        {
            advMessage = "";
            // Revisiting a cleared node only moves the player there and saves. No event runs and
            // the deck-size check is skipped.
            if (save.cleared.Contains(n.id))
            {
                EnsureTrail();
                MoveTo(n.id);
                SaveCollection();
                return;
            }
            LogEvent("Map: clicked " + n.type + " (row " + n.row + ", tier " + n.tier + ", level " + LevelFor(save.xp) + ", gold " + save.gold + ", cards " + TotalOwned() + ")");
            // Fights are refused below the duel minimum, with a message that points to urns, Decks
            // and the shop.
            if (IsFight(n.type) && ActiveDeckCount() < minCardsForDuel)
            {
                advMessage = TF("adv.need_cards", "Duels need at least {0} cards in your active deck (you have {1}). Explore the urns first, add cards in Decks, or visit the magical wandering shop.", minCardsForDuel, ActiveDeckCount());
                return;
            }
            switch (n.type)
            {
                case NodeType.Duel:
                case NodeType.Boss:
                case NodeType.MiniBoss:
                    // Opponents at least one tier above the player go through the encounter
                    // screen, which warns about the risk first. Equal or lower tiers start the
                    // duel right away.
                    if (n.deckTier - PlayerTier() >= 1)
                    {
                        advEncounterNode = n;
                        advScreen = AdvScreen.Encounter;
                        return;
                    }
                    StartAdventureDuel(n);
                    return;
                case NodeType.Urn:
                    OpenUrn(n);
                    return;
                case NodeType.Store:
                    OpenStore(n);
                    return;
                case NodeType.Station:
                    advStationNode = n;
                    // The station list is scrolled back to the top on each visit.
                    stationScroll = Vector2.zero;
                    advScreen = AdvScreen.Station;
                    return;
            }
        }

        private float FleeChance(int gap)
        {
            // A gap of two or more tiers uses the two-above chance and a gap of one the one-above
            // chance. Zero or less gives 0, so fleeing is impossible.
            return gap >= 2 ? fleeChanceTwoAbove : gap == 1 ? fleeChanceOneAbove : 0f;
        }

        private void DrawAdvEncounter()
        {
            int tier = PlayerTier();
            // The same clamped tier gap as on the map, so the stakes shown here match the hover
            // text.
            int comp = Mathf.Clamp(advEncounterNode.deckTier - tier, -2, 2);
            bool mini = advEncounterNode.type == NodeType.MiniBoss;
            float w = 600f, h = 362f;
            Rect r = AdvPanel(w, h);
            string who = advEncounterNode.type == NodeType.Boss ? T("who.boss", "The boss")
                : mini ? TF("who.mini_no", "Mini boss {0}", advEncounterNode.miniNo)
                : T("who.stronger", "A stronger opponent");
            GUI.Label(new Rect(r.x, r.y + 26f, w, 40f), who, advTitleStyle);
            GUI.Label(new Rect(r.x + 20f, r.y + 70f, w - 40f, 26f),
                mini ? TF("enc.mini_rec", "Tougher than a normal tier {0} duel. Recommended level {1}.", advEncounterNode.deckTier, RecLevel(advEncounterNode.deckTier))
                     : TF("enc.theirs_rec", "Their cards are tier {0}. Recommended level {1}.", advEncounterNode.tier, RecLevel(advEncounterNode.tier)), bannerStyle);
            GUI.Label(new Rect(r.x + 20f, r.y + 96f, w - 40f, 26f),
                TF("enc.yours_lvl", "You are level {0} (tier {1} cards).", LevelFor(save.xp), tier) + LifeNote(advEncounterNode), bannerStyle);
            GUI.Label(new Rect(r.x + 20f, r.y + 128f, w - 40f, 26f),
                TF("enc.stakes", "Win: +{0} gold, +{1} XP.    Lose: -{2} gold.", WinGold(comp), WinXp(comp), LossGold(comp)),
                overSubStyle);
            if (GUI.Button(new Rect(r.x + 60f, r.y + 168f, w - 120f, 56f), T("enc.fight", "Fight"), deckBtnGreen))
            {
                advMessage = "";
                StartAdventureDuel(advEncounterNode);
                return;
            }
            // Only plain duels allow fleeing. Bosses and mini bosses offer a step back, which
            // returns to the map without passing, so the player must change their deck.
            if (advEncounterNode.type != NodeType.Duel) // Bosse: kein Weglaufen
            {
                if (GUI.Button(new Rect(r.x + 60f, r.y + 234f, w - 120f, 52f), T("enc.step_back", "Step back (no way around: change your deck)"), deckBtnBrown))
                {
                    advMessage = T("enc.blocked", "The way ahead is blocked. Change your deck in Decks, then come back.");
                    advScreen = AdvScreen.Map;
                    return;
                }
            }
            else
            {
                // A chance of 100% or more is described as always working instead of as a
                // percentage.
                int pct = Mathf.RoundToInt(FleeChance(comp) * 100f);
                if (GUI.Button(new Rect(r.x + 60f, r.y + 234f, w - 120f, 52f),
                    TF("enc.run", "Run away ({0})", pct >= 100 ? T("enc.run_always", "always works") : TF("enc.run_chance", "{0}% chance", pct)), deckBtnBrown))
                {
                    // The flee roll succeeds when Random.value falls below the chance. A failed
                    // roll starts the same duel as Fight.
                    if (Random.value < FleeChance(comp))
                    {
                        advMessage = T("enc.got_away", "You got away.");
                        advScreen = AdvScreen.Map;
                        return;
                    }
                    StartAdventureDuel(advEncounterNode);
                    // The taunt is only posted when starting the duel actually switched to the
                    // duel screen.
                    if (advScreen == AdvScreen.None) Say(T("enc.too_slow", "Too slow! They catch you."));
                    return;
                }
            }
            if (!string.IsNullOrEmpty(advMessage)) GUI.Label(new Rect(r.x + 20f, r.yMax - 48f, w - 40f, 26f), advMessage, heroStyle);
        }

        private void DrawResultLines(Rect r, float y)
        {
            // Lines are stacked 30 px apart from y. Callers size their panels with the same 30 px
            // per line.
            for (int i = 0; i < advLines.Count; i++)
            {
                GUI.Label(new Rect(r.x + 20f, y, r.width - 40f, 28f), advLines[i], bannerStyle);
                y += 30f;
            }
        }

        private void DrawAdvReward()
        {
            float cw = 170f, ch = 236f, gap = 24f;
            int n = advChoices.Count;
            // The pick heading sits below the result lines (30 px each, starting at 70), and the
            // cards follow 40 px lower.
            float headTop = 70f + advLines.Count * 30f;
            float cardsY = headTop + 40f;
            // The panel widens to fit every card. Three cards need 3·170 + 2·24 + 90 = 648 px, and
            // the panel is never narrower than 520.
            float w = Mathf.Max(520f, n * cw + (n - 1) * gap + 90f);
            float h = cardsY + ch + 14f + 26f + 56f;
            Rect r = AdvPanel(w, h);
            GUI.Label(new Rect(r.x, r.y + 24f, w, 40f), T("reward.victory", "Victory"), advTitleStyle);
            DrawResultLines(r, r.y + 70f);
            GUI.Label(new Rect(r.x, r.y + headTop, w, 28f),
                advPicksTotal > 1 ? TF("reward.pick_n", "Choose a card to keep (pick {0} of {1})", advPicksTotal - advPicksLeft + 1, advPicksTotal) : T("reward.pick", "Choose a card to keep"), overSubStyle);
            // Centres the row of cards horizontally in the panel.
            float x0 = r.x + (w - (n * cw + (n - 1) * gap)) * 0.5f;
            float y = r.y + cardsY;
            for (int i = 0; i < n; i++)
            {
                Rect cr = new Rect(x0 + i * (cw + gap), y, cw, ch);
                DrawCard(cr, advChoices[i], true, false, true);
                NoteCardHover(cr, advChoices[i], true, true, null);
                if (GUI.Button(cr, GUIContent.none, GUIStyle.none))
                {
                    // The grant's return value tells whether the card also went into the deck,
                    // which picks the wording of the message.
                    bool inDeck = GrantAdventureCard(advChoices[i]);
                    LogEvent("Reward: picked " + advChoices[i].Name);
                    advMessage = TF("reward.added", "Added {0}", advChoices[i].Name) + (inDeck ? T("reward.to_both", " to your collection and your deck.") : T("reward.to_coll", " to your collection."));
                    advPicksLeft--;
                    // While picks remain, new choices are rolled and the screen stays on the
                    // reward picker.
                    if (advPicksLeft > 0) { RollRewardChoices(); return; }
                    // The last pick after a boss win goes to the demo ending instead of back to
                    // the map.
                    if (advNode != null && advNode.type == NodeType.Boss) { EnterDemoEnd(); return; }
                    advScreen = AdvScreen.Map;
                    return;
                }
            }
            // Counts are read on every draw, so after a pick they already include the card just
            // granted.
            GUI.Label(new Rect(r.x, y + ch + 14f, w, 26f),
                "Own now: " + string.Join("   ", advChoices.ConvertAll(delegate(CardDef c) { return c.Name + " x" + Owned(c.Id); }).ToArray()), overSubStyle);
        }

        /// <summary>Result screen after opening an urn.</summary>
        private void DrawAdvFound()
        {
            float w = 520f, h = 260f;
            Rect r = AdvPanel(w, h);
            GUI.Label(new Rect(r.x, r.y + 28f, w, 40f), T("urn.title", "You open the urn"), advTitleStyle);
            // Result lines start at +90. The 260 px panel leaves room for about four lines above
            // the Continue button.
            DrawResultLines(r, r.y + 90f);
            if (GUI.Button(new Rect(r.x + 130f, r.yMax - 84f, w - 260f, 52f), T("common.continue", "Continue"), deckBtnGreen))
            {
                // Clearing the message keeps the urn text from showing again under the map.
                advMessage = "";
                advScreen = AdvScreen.Map;
            }
        }
    }
}
