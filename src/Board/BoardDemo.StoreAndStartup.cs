/*
 * Runs the adventure screens for the shop, fusion and deck list, the end-of-run screen, the
 * scenery, the translated text, the title card and match start-up for one partial MonoBehaviour.
 * OpenStore rolls a seeded stock into storeStock and sets advScreen. The IMGUI draw methods read
 * that stock, save.gold and advMessage each event and write purchases straight back to the save.
 * Start loads the game data, then either opens the main menu or calls StartMatch, which tears down
 * the old views and scenery before building a new Game. Update then moves each creature view
 * toward its target every frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CardGame.Data;
using CardGame.Engine;
using UnityEngine;

namespace CardGame.Board
{
    public partial class BoardDemo : MonoBehaviour
    {
    private void OpenStore(MapNode n)
    {
        advStoreNode = n;
        advMessage = "";
        storeStock.Clear();
        // Seeds from the run seed and the node id, so the same store in the same run draws from
        // the same starting sequence.
        var rng = new System.Random(save.runSeed * 7919 + n.id * 104729 + 17);
        // A tier of zero or below is treated as tier 1.
        int tierNow = Mathf.Max(1, n.tier);
        var fightPool = new List<CardDef>();
        var spellPool = new List<CardDef>();
        foreach (CardDef c in data.Cards.Values)
        {
            // Rare cards never enter the regular pools; they can only appear through the rare roll
            // below.
            if (c.Rare) continue;
            if (c.Kind == CardKind.Spell) { spellPool.Add(c); continue; }
            bool isNow = c.Tier == tierNow;
            // One tier below the current one, each creature has a 30% roll to join the pool. On
            // tier 1 there is no lower tier to draw from.
            bool isLow = tierNow > 1 && c.Tier == tierNow - 1 && rng.Next(100) < 30;
            if (isNow || isLow) fightPool.Add(c);
        }
        // Sorting by id makes each index drawn from the pool point at a fixed card, whatever order
        // the dictionary enumerated in.
        fightPool.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
        spellPool.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
        int slots = Mathf.Max(1, storeSlots);
        // The number of spell slots is 1 or 2, capped so at least one slot is left for creatures.
        // With storeSlots 4 this gives 1 or 2. With 1 slot it gives min(0, …) = 0, so no spell.
        // With no spells at all it is 0.
        int spellSlots = spellPool.Count > 0 ? Mathf.Min(slots - 1, 1 + rng.Next(2)) : 0;
        var picked = new List<CardDef>();
        for (int s = 0; s < slots; s++)
        {
            // The first spellSlots slots draw spells and the rest draw creatures.
            var pool = s < spellSlots ? spellPool : fightPool;
            // If the wanted pool is empty, fall back to creatures, then to spells. The loop only
            // stops early when both are empty.
            if (pool.Count == 0) pool = fightPool.Count > 0 ? fightPool : spellPool;
            if (pool.Count == 0) break;
            CardDef card = pool[rng.Next(pool.Count)];
            // Redraws up to 12 times to avoid a duplicate. A small pool can still leave the same
            // card twice in the stock.
            for (int t = 0; t < 12 && picked.Contains(card); t++) card = pool[rng.Next(pool.Count)];
            picked.Add(card);
            // Spells are priced on the store's tier but never below band 2. Creatures use their
            // own tier.
            int band = card.Kind == CardKind.Spell ? Mathf.Max(2, tierNow) : card.Tier;
            // Rounded and floored at 1 gold. fullPrice keeps the undiscounted price for the "was"
            // label.
            int price = Mathf.Max(1, Mathf.RoundToInt(ShopPrice(band) * StoreMarkup(tierNow)));
            storeStock.Add(new StoreItem { card = card, price = price, fullPrice = price });
        }
        // The rare roll only happens when there is stock. If it hits, it replaces the last slot.
        if (storeStock.Count > 0 && rng.NextDouble() < rareStoreChance)
        {
            var rarePool = new List<CardDef>();
            foreach (CardDef c in data.Cards.Values) if (c.Rare) rarePool.Add(c);
            rarePool.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
            if (rarePool.Count > 0)
            {
                CardDef rare = rarePool[rng.Next(rarePool.Count)];
                // The random draw above is spent either way, but an already owned rare is not
                // offered and the slot keeps its regular card.
                if (Owned(rare.Id) == 0)
                {
                    // Rares are priced as band 3 with the store markup, times
                    // rareCardPriceMultiplier.
                    int p = Mathf.Max(1, Mathf.RoundToInt(ShopPrice(3) * StoreMarkup(tierNow) * rareCardPriceMultiplier));
                    storeStock[storeStock.Count - 1] = new StoreItem { card = rare, price = p, fullPrice = p };
                }
            }
        }
        // At most one item becomes the special. Example: price 40 with storeSpecialDiscount 0.25
        // gives round(30) = 30, while fullPrice stays 40.
        if (storeStock.Count > 0 && rng.NextDouble() < storeSpecialChance)
        {
            StoreItem s = storeStock[rng.Next(storeStock.Count)];
            s.special = true;
            s.price = Mathf.Max(1, Mathf.RoundToInt(s.price * (1f - storeSpecialDiscount)));
        }
        // The stock is fully built before the screen changes, so DrawAdvStore never sees a
        // half-filled list.
        advScreen = AdvScreen.Store;
    }

    private void LeaveStore()
    {
        // The node is only cleared on leaving, not on each purchase.
        if (advStoreNode != null) MarkCleared(advStoreNode);
        advStoreNode = null;
        advMessage = "";
        advScreen = AdvScreen.Map;
    }

    private void DrawAdvStore()
    {
        float cardW = 150f, cardH = 204f, gap = 20f;
        int n = storeStock.Count;
        // Width fits the cards plus 90 of margin, at least 560. Four cards give 4·150 + 3·20 + 90
        // = 750. With no stock, (n-1)·gap goes negative and the minimum applies.
        float panelW = Mathf.Max(560f, n * cardW + (n - 1) * gap + 90f);
        float cardTopOffset = 110f;
        // The sum of the stacked rows is 110 + 204 + 8 + 44 + 26 + 30 + 96 = 518.
        float panelH = cardTopOffset + cardH + 8f + 44f + 26f + 30f + 96f;
        Rect panel = AdvPanel(panelW, panelH);

        GUI.Label(new Rect(panel.x, panel.y + 24f, panelW, 40f), T("store.title", "Store"), advTitleStyle);
        bool hasSpecial = storeStock.Exists(s => s.special && !s.sold);
        GUI.Label(new Rect(panel.x, panel.y + 66f, panelW, 24f),
            TF("store.sub", "Gold {0}", save.gold) + (hasSpecial ? "    " + T("store.special_note", "Super special discount today!") : ""),
            overSubStyle);

        // Centres the row of cards inside the panel.
        float cardLeft = panel.x + (panelW - (n * cardW + (n - 1) * gap)) * 0.5f;
        for (int i = 0; i < n; i++)
        {
            StoreItem item = storeStock[i];
            CardDef c = item.card;
            Rect r = new Rect(cardLeft + i * (cardW + gap), panel.y + cardTopOffset, cardW, cardH);
            // Sold items count as unaffordable, so they are drawn dimmed and cannot be bought
            // again.
            bool canAfford = !item.sold && save.gold >= item.price;
            DrawCard(r, c, canAfford, false, true);
            NoteCardHover(r, c, canAfford, true, item.sold ? T("store.sold", "SOLD") : null);
            if (item.special && !item.sold)
            {
                Rect badge = new Rect(r.x - 6f, r.y - 8f, 86f, 24f);
                Color prev = GUI.color;
                GUI.color = new Color(0.8f, 0.15f, 0.1f, 1f);
                GUI.DrawTexture(badge, Texture2D.whiteTexture);
                GUI.color = prev;
                GUI.Label(badge, TF("store.off", "{0}% off!", Mathf.RoundToInt(storeSpecialDiscount * 100f)), heroStyle);
            }
            Rect btn = new Rect(r.x, r.yMax + 8f, cardW, 38f);
            if (item.sold)
            {
                Color prevc = GUI.color;
                GUI.color = new Color(0f, 0f, 0f, 0.6f);
                GUI.DrawTexture(r, Texture2D.whiteTexture);
                GUI.color = prevc;
                GUI.Label(r, T("store.sold", "SOLD"), advTitleStyle);
                // An empty label keeps the button row's space under a sold card.
                GUI.Label(btn, "", overSubStyle);
            }
            else
            {
                string label = item.special ? TF("store.price_was", "{0} gold  (was {1})", item.price, item.fullPrice)
                                            : TF("store.price", "{0} gold", item.price);
                // Disables the price button when gold is short, then restores the earlier enabled
                // state so later controls are not affected.
                bool prev = GUI.enabled;
                GUI.enabled = canAfford;
                bool buy = GUI.Button(btn, label, deckRowStyle);
                GUI.enabled = prev;
                // An invisible button over the card art lets a click on the card itself buy it. It
                // is only added when the card is affordable.
                if (canAfford) buy |= GUI.Button(r, GUIContent.none, GUIStyle.none);
                if (buy)
                {
                    // Gold is taken and the item marked sold before the card is granted and the
                    // save written, so the saved state already includes the purchase.
                    save.gold -= item.price;
                    item.sold = true;
                    bool added = GrantAdventureCard(c);
                    SaveCollection();
                    advMessage = TF("store.bought", "You bought {0}.", c.Name) + (added ? " " + T("urn.added", "Added to your deck.") : "");
                    LogEvent("Store: bought " + c.Name + " for " + item.price + " (gold now " + save.gold + ")");
                    // Stops drawing for this event after a purchase, so only one item can be
                    // bought per event. The next event redraws with the new gold.
                    return;
                }
            }
        }

        // Lists how many copies of each stocked card the player now owns, separated by three
        // spaces.
        string stockLine = string.Join("   ", storeStock.ConvertAll(it => it.card.Name + " x" + Owned(it.card.Id)).ToArray());
        GUI.Label(new Rect(panel.x, panel.y + cardTopOffset + cardH + 8f + 44f, panelW, 26f), T("store.own", "You own: ") + stockLine, overSubStyle);
        if (!string.IsNullOrEmpty(advMessage))
            GUI.Label(new Rect(panel.x, panel.yMax - 124f, panelW, 26f), advMessage, heroStyle);
        // Leaving goes through LeaveStore, which clears the node and returns to the map.
        if (GUI.Button(new Rect(panel.x + panelW * 0.5f - 150f, panel.yMax - 84f, 300f, 52f), T("store.leave", "Leave the store"), deckBtnGreen))
            LeaveStore();
    }

    private void DrawAdvStation()
    {
        float panelW = 640f;
        // Capped at 560 but shrinks to leave 60 pixels on short screens.
        float panelH = Mathf.Min(560f, Screen.height - 60f);
        Rect panel = AdvPanel(panelW, panelH);

        GUI.Label(new Rect(panel.x, panel.y + 24f, panelW, 40f), T("fuse.title", "Fusion station"), advTitleStyle);
        GUI.Label(new Rect(panel.x, panel.y + 66f, panelW, 24f),
            TF("fuse.sub", "Gold {0}    Two copies of a creature fuse into one of the next tier.", save.gold), overSubStyle);

        Rect list = new Rect(panel.x + 36f, panel.y + 100f, panelW - 72f, panelH - 200f);
        var options = new List<CardDef>();
        foreach (CardDef c in data.Cards.Values)
            if (c.Kind == CardKind.Creature && Owned(c.Id) >= 2 && NextInLine(c) != null) options.Add(c);
        options.Sort(CompareCards);

        if (options.Count == 0)
            GUI.Label(list, T("fuse.none", "You have no pair of creatures that can fuse yet."), bannerStyle);
        float rowH = 50f;
        // Content height is the larger of the view and 50 per row, so the list only scrolls once
        // the rows overflow.
        stationScroll = GUI.BeginScrollView(list, stationScroll, new Rect(0f, 0f, list.width - 20f, Mathf.Max(list.height, options.Count * rowH)));
        for (int i = 0; i < options.Count; i++)
        {
            CardDef c = options[i];
            CardDef next = NextInLine(c);
            int cost = FusionCost(c);
            bool prev = GUI.enabled;
            // Rows the player cannot pay for are disabled.
            GUI.enabled = save.gold >= cost;
            if (GUI.Button(new Rect(0f, i * rowH, list.width - 20f, rowH - 6f),
                TF("fuse.row", "Fuse 2 x {0} (have {1})  into  {2}      {3} gold", c.Name, Owned(c.Id), next.Name, cost), deckRowStyle))
            {
                // The enabled state is restored and the scroll view closed before returning,
                // because IMGUI needs every BeginScrollView matched by an EndScrollView in the
                // same event.
                GUI.enabled = prev;
                // Fuse runs at most once per event because of the return that follows.
                Fuse(c, next, cost);
                GUI.EndScrollView();
                return;
            }
            GUI.enabled = prev;
        }
        GUI.EndScrollView();

        if (!string.IsNullOrEmpty(advMessage))
            GUI.Label(new Rect(panel.x, panel.yMax - 118f, panelW, 26f), advMessage, heroStyle);
        if (GUI.Button(new Rect(panel.x + 170f, panel.yMax - 84f, panelW - 340f, 52f), T("fuse.leave", "Leave the station"), deckBtnGreen))
        {
            // Leaving marks the station node cleared, whether or not anything was fused.
            MarkCleared(advStationNode);
            advMessage = "";
            advScreen = AdvScreen.Map;
        }
    }

    private void DrawAdvDecks()
    {
        // While the builder is open it takes over the whole screen.
        if (builderOpen) { DrawDeckBuilder(); return; }

        int count = save.decks.Count;
        float rowH = 60f;
        float panelW = 600f;
        // Content height is a 34 header, one row per deck (at least one, for the empty-list
        // label), a 10 gap and the new-deck button. With 3 decks: 34 + 180 + 10 + 54 = 278.
        float listH = 34f + Mathf.Max(1, count) * rowH + 10f + (rowH - 6f);
        // Adds room for the title and back button, capped to the screen height less 60.
        float panelH = Mathf.Min(listH + 170f, Screen.height - 60f);
        Rect panel = AdvPanel(panelW, panelH);

        GUI.Label(new Rect(panel.x, panel.y + 24f, panelW, 40f), T("deck.yours", "Your decks"), advTitleStyle);

        Rect list = new Rect(panel.x + 36f, panel.y + 76f, panelW - 72f, panelH - 160f);
        Rect content = new Rect(0f, 0f, list.width - 20f, listH);
        menuScroll = GUI.BeginScrollView(list, menuScroll, content);
        float y = 0f;
        if (count == 0) { GUI.Label(new Rect(0f, y, content.width, 26f), T("deck.none_yet", "You have no decks yet."), cardBodyStyle); y += 34f; }
        for (int i = 0; i < count; i++)
        {
            SavedDeck d = save.decks[i];
            var cnt = ToCounts(d);
            string why;
            bool legal = IsLegal(cnt, out why);
            // activeDeck is clamped into range, so an out-of-range saved index still marks the
            // first or last deck as active.
            bool isActive = i == Mathf.Clamp(save.activeDeck, 0, Mathf.Max(0, count - 1));
            // Shows the card total against DeckLimit, the reason when the deck is illegal, and an
            // active tag.
            string info = DeckTotal(cnt) + " / " + DeckLimit() + (legal ? "" : "  (" + why + ")") + (isActive ? T("deck.active_tag", "   [active]") : "");
            GUI.Label(new Rect(8f, y, content.width - 250f, rowH - 6f), d.name + "\n" + info, cardNameStyle);
            bool prev = GUI.enabled;
            // Only a legal deck that is not already active can be selected.
            GUI.enabled = legal && !isActive;
            if (GUI.Button(new Rect(content.width - 240f, y, 110f, rowH - 6f), isActive ? T("deck.active", "Active") : T("deck.use", "Use"), deckBtnGreen))
            {
                save.activeDeck = i;
                SaveCollection();
            }
            GUI.enabled = prev;
            // Edit is always enabled. OpenBuilder gets the deck's index, or -1 for a new deck
            // below.
            if (GUI.Button(new Rect(content.width - 124f, y, 110f, rowH - 6f), T("common.edit", "Edit"), deckBtnBrown)) OpenBuilder(i);
            y += rowH;
        }
        y += 10f;
        if (GUI.Button(new Rect(content.width * 0.5f - 130f, y, 260f, rowH - 6f), T("deck.build_new", "Build a new deck"), deckBtnGreen)) OpenBuilder(-1);
        GUI.EndScrollView();

        if (GUI.Button(new Rect(panel.x + panelW * 0.5f - 90f, panel.yMax - 62f, 180f, 40f), T("common.back_map", "Back to the map"), deckBtnBrown))
        {
            advScreen = AdvScreen.Map;
            advMessage = "";
        }
    }

    // ----- The end of the demo -----
    private void EnterDemoEnd()
    {
        // Level, gold and card count are copied before the save file is deleted, so the Done
        // screen can still show them.
        advScreen = AdvScreen.Done;
        demoEndLevel = LevelFor(save.xp);
        demoEndGold = save.gold;
        demoEndCards = TotalOwned();
        LogEvent("End of demo reached: level " + demoEndLevel + ", gold " + demoEndGold + ", cards " + demoEndCards + ". Adventure save erased.");
        // The run is over. The adventure ends here and the next one starts fresh.
        try { if (HasAdventureSave()) File.Delete(PathFor(AdventureFile)); }
        catch (Exception e) { Debug.LogWarning("BoardDemo: could not remove the finished adventure save. " + e.Message); }
    }

    private void DrawAdvDone()
    {
        // Fixed-size panel. The stats come from the values stored in EnterDemoEnd, not from the
        // live save.
        float panelW = 600f, panelH = 320f;
        Rect panel = AdvPanel(panelW, panelH);
        GUI.Label(new Rect(panel.x, panel.y + 28f, panelW, 44f), T("done.title", "End of the demo"), advTitleStyle);
        GUI.Label(new Rect(panel.x + 40f, panel.y + 84f, panelW - 80f, 60f),
            T("done.body", "You have beaten the boss and reached the end of the Thornwick demo. Thank you for playing!"), bannerStyle);
        GUI.Label(new Rect(panel.x, panel.y + 152f, panelW, 26f),
            TF("done.stats", "Level {0}    Gold {1}    Cards {2}", demoEndLevel, demoEndGold, demoEndCards), overSubStyle);
        GUI.Label(new Rect(panel.x + 30f, panel.y + 182f, panelW - 60f, 26f),
            T("done.fresh", "Your next adventure starts fresh from the main menu."), overSubStyle);

        float rowY = panel.y + 236f;
        if (GUI.Button(new Rect(panel.x + 60f, rowY, (panelW - 140f) * 0.5f, 56f), T("common.main_menu", "Main menu"), deckBtnGreen))
        {
            // Returning to the menu turns off advActive, so a match started from the menu gets no
            // adventure bonuses in StartMatch.
            advScreen = AdvScreen.None;
            advActive = false;
            mainMenuOpen = true;
            return;
        }
        if (GUI.Button(new Rect(panel.x + 80f + (panelW - 140f) * 0.5f, rowY, (panelW - 140f) * 0.5f, 56f), T("menu.quit", "Quit"), deckBtnBrown))
            Application.Quit();
    }
    // ---------- Decorative scenery ----------

    /// <summary>
    /// Scatters the cards' outdoor scenery as physical objects around the table edges. Never placed on the
    /// play surface or under a front-row card, so nothing obstructs the cards or their movement.
    /// </summary>
    private void SpawnScenery()
    {
        // Any earlier scenery is removed first, so calling this again replaces the layout instead
        // of adding to it.
        DestroyScenery();
        if (!showScenery) return;
        GameObject[] tall = sceneryTall;
        GameObject[] low = sceneryLow;
        if ((tall == null || tall.Length == 0) && (low == null || low.Length == 0)) return;

        // Seeded from the tick count, so each match gets a different layout.
        var rng = new System.Random(Environment.TickCount);
        sceneryRoot = new GameObject("Scenery");
        var placed = new List<Vector3>();

        // Tall pieces go first and share the placed list, so low pieces must keep their distance
        // from them too.
        if (tall != null && tall.Length > 0) Scatter(rng, tall, sceneryTallCount, treeSize, true, placed);
        if (low != null && low.Length > 0) Scatter(rng, low, sceneryLowCount, lowSize, false, placed);
    }

    private void Scatter(System.Random rng, GameObject[] prefabs, int count, Vector2 height, bool isTall, List<Vector3> placed)
    {
        int planted = 0;
        // Allows up to 30 tries per wanted piece. A crowded area can end with fewer than count
        // pieces placed.
        for (int attempt = 0; attempt < count * 30 && planted < count; attempt++)
        {
            // Each candidate is a uniform point within ±sceneryExtentX across and sceneryZMin to
            // sceneryZMax along the table.
            float x = Mathf.Lerp(-sceneryExtentX, sceneryExtentX, (float)rng.NextDouble());
            float z = Mathf.Lerp(sceneryZMin, sceneryZMax, (float)rng.NextDouble());

            // Keep a clear channel down each side of the table for the cards moving between rows.
            float ax = Mathf.Abs(x);
            if (isTall)
            {
                bool wideClear = ax < 14.2f && Mathf.Abs(z) < 5.2f;      // across the rows and the nameplates
                bool farBorder = z < -5.2f && ax < 12.5f;                // long strip along the far border
                bool pastBackRow = z > 0f && z < 5.8f && ax < 14.2f;     // between the two decks
                if (wideClear || farBorder || pastBackRow) continue;
            }
            else
            {
                // Low pieces only need to avoid the central 12.5 by 4.4 block.
                if (ax < 12.5f && Mathf.Abs(z) < 4.4f) continue;
            }

            // Only straddle the outer strips, never the middle lane.
            if (Mathf.Abs(x) < (isTall ? 4.5f : 2.5f) && Mathf.Abs(z) > 4.4f) continue;

            // Keep pieces apart so they do not stack.
            float minSep = isTall ? 2.4f : 1.3f;
            // Compares squared distances, so no square root is needed. For a tall piece (2.4
            // apart), a piece already 2 away gives 4 < 5.76 and the point is rejected. The check
            // uses the new piece's separation against every placed piece, tall or low.
            bool clash = false;
            for (int p = 0; p < placed.Count; p++)
            {
                float dx = placed[p].x - x, dz = placed[p].z - z;
                if (dx * dx + dz * dz < minSep * minSep) { clash = true; break; }
            }
            if (clash) continue;

            // Picks a random prefab, a height between height.x and height.y, and a random turn
            // about the vertical axis. It is parented under sceneryRoot so one Destroy removes it
            // all.
            GameObject prefab = prefabs[rng.Next(prefabs.Length)];
            float h = Mathf.Lerp(height.x, height.y, (float)rng.NextDouble());
            GameObject item = Instantiate(prefab, new Vector3(x, 0f, z), Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f), sceneryRoot.transform);
            FitHeight(item, h);
            // Recorded at ground level; only x and z are used in the spacing check.
            placed.Add(new Vector3(x, 0f, z));
            planted++;
        }
    }

    private void DestroyScenery()
    {
        // Destroying the root also takes every scattered child with it.
        if (sceneryRoot != null) Destroy(sceneryRoot);
        sceneryRoot = null;
    }

    private void LoadStrings()
    {
        // The table is assigned before anything can fail, so T never reloads on each call after a
        // missing or unreadable file; it just falls back to English.
        stringTable = new Dictionary<string, string>();
        try
        {
            string path = Path.Combine(Application.streamingAssetsPath, "CardGame", "strings.json");
            if (!File.Exists(path)) return;
            StringFile sf = JsonUtility.FromJson<StringFile>(File.ReadAllText(path));
            if (sf == null || sf.entries == null) return;
            foreach (StringEntry e in sf.entries)
                if (!string.IsNullOrEmpty(e.key)) stringTable[e.key] = e.value;
        }
        catch (Exception e) { Debug.LogWarning("BoardDemo: could not read strings.json. " + e.Message); }
    }

    // The text for a key, falling back to the English wording if the key is missing
    // or empty, so a damaged strings.json can never blank out a label.
    private string T(string key, string english)
    {
        // Loads lazily, so T works even if called before Start.
        if (stringTable == null) LoadStrings();
        string s;
        return stringTable.TryGetValue(key, out s) && !string.IsNullOrEmpty(s) ? s : english;
    }

    // As T(), but filling {0} {1} ... The fallback uses the same template so a broken
    // translation still shows the right numbers.
    private string TF(string key, string english, params object[] args)
    {
        // If the translated template has broken placeholders, the English template is used with
        // the same arguments. A broken English template would still throw.
        try { return string.Format(T(key, english), args); }
        catch (FormatException) { return string.Format(english, args); }
    }

    // ----- The title card -----
    //
    // The card only plays for the human's game, and only if the logo texture actually loaded.
    private void BeginTitleCard()
    {
        // A value of -1 below means "not yet set". The start time is taken on the first
        // TitleCardAlpha call, so the fade begins when the card is first drawn, not when this
        // runs.
        titleCardActive = showTitleCard && humanPlays && gameLogo != null;
        titleCardStart = -1f;
        titleSkipAt = -1f;
        titlePressed = false;
    }

    /// <summary>
    /// The card's opacity at the moment, out of 1. Fades in, holds, fades out, and the skip press
    /// starts the fade-out at once. Clears titleCardActive once it is gone.
    /// </summary>
    private float TitleCardAlpha(out float logoAlpha)
    {
        // The first call fixes the start time.
        float now = Time.unscaledTime;   // game time can be paused; the card must not be
        if (titleCardStart < 0f) titleCardStart = now;
        float elapsed = now - titleCardStart;
        // Without a skip, the hold ends at fadeIn + hold. A skip moves it earlier to the skip
        // moment, but never later.
        float holdEnd = titleSkipAt >= 0f
            ? Mathf.Min(titleSkipAt - titleCardStart, titleFadeIn + titleHold)
            : titleFadeIn + titleHold;

        // A zero fade-in shows the logo at full strength at once.
        float fadeIn = titleFadeIn > 0f ? Mathf.Clamp01(elapsed / titleFadeIn) : 1f;
        // After a skip, the logo is kept at least as bright as it was when skipped.
        if (titleSkipAt >= 0f) fadeIn = Mathf.Max(fadeIn, Mathf.Clamp01((titleSkipAt - titleCardStart) / Mathf.Max(0.01f, titleFadeIn)));

        // The divisor is floored at 0.01 so a zero fade-out cannot divide by zero. Example with
        // fade in 1, hold 2, fade out 1: at 3.5 seconds fadeOut is 0.5; with a skip at 0.4 it is 0
        // by 1.4.
        float fadeOut = elapsed < holdEnd ? 1f : 1f - Mathf.Clamp01((elapsed - holdEnd) / Mathf.Max(0.01f, titleFadeOut));
        if (fadeOut <= 0f) titleCardActive = false;

        // The backing panel returned here is opaque from the start; only the logo fades in, and
        // both fade out together.
        logoAlpha = fadeIn * fadeOut;
        return fadeOut;
    }

    /// <summary>
    /// Eats the input while the card shows, so the press that makes it leave does not also draw a card.
    /// </summary>
    private void SwallowTitleCardInput()
    {
        Event e = Event.current;
        if (e == null) return;
        bool wasPress = false;
        // A mouse release only counts as a press when the matching mouse-down also came while the
        // card showed. A key-down counts at once. All of these events are consumed.
        if (e.type == EventType.MouseDown) { titlePressed = true; e.Use(); }
        else if (e.type == EventType.MouseUp) { wasPress = titlePressed; titlePressed = false; e.Use(); }
        else if (e.type == EventType.KeyDown) { wasPress = true; e.Use(); }
        else if (e.type == EventType.MouseDrag || e.type == EventType.ScrollWheel || e.type == EventType.KeyUp) e.Use();
        // Only the first press sets the skip time; later presses do not move it.
        if (wasPress && titleSkipAt < 0f) titleSkipAt = Time.unscaledTime;
    }

    /// <summary>Draws the title card over the whole window: a flat panel with the logo in the middle.</summary>
    private void DrawTitleCard()
    {
        float logoAlpha;
        float alpha = TitleCardAlpha(out logoAlpha);
        if (alpha <= 0f) return;

        Color prevColour = GUI.color;
        GUI.color = new Color(titleCardBackground.r, titleCardBackground.g, titleCardBackground.b, alpha);
        GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);

        // Fit the logo inside 86% of the window, keeping its own shape.
        float maxH = Screen.height * 0.86f;
        float maxW = Screen.width * 0.86f;
        float aspect = Mathf.Max(0.1f, gameLogoAspect);
        // Fits by height, then width. On 1920×1080 with aspect 2: maxW/aspect = 825.6 is below
        // 928.8, so h = 825.6 and w = 1651.2.
        float h = Mathf.Min(maxH, maxW / aspect);
        float w = h * aspect;

        // The logo grows a touch as it fades in, so it is never completely static.
        float scale = 0.96f + 0.04f * logoAlpha;
        // Scale runs from 0.96 to 1 as the logo fades in, and the rect stays centred.
        Rect r = new Rect((Screen.width - w * scale) * 0.5f, (Screen.height - h * scale) * 0.5f, w * scale, h * scale);

        GUI.color = new Color(1f, 1f, 1f, logoAlpha);
        GUI.DrawTexture(r, gameLogo, ScaleMode.StretchToFill, true);
        GUI.color = prevColour;
    }

    /// <summary>
    /// How far a prefab's visible geometry sits from its own origin, flattened onto the table.
    /// A model exported with its origin at the base appears to stand on a card while its geometry
    /// actually sits half across it. Solid parts only: particle quads, sprites and the highlight
    /// rings read as content far off the model and must not decide this.
    /// </summary>
    private static Vector3 MeasureCentreOffset(GameObject go)
    {
        // Starts from default bounds and only trusts them once a mesh renderer has been found.
        bool any = false;
        Bounds b = default(Bounds);
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
        {
            if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
            if (!any) { b = r.bounds; any = true; }
            else b.Encapsulate(r.bounds);
        }
        // With no mesh or skinned mesh renderers, the origin is used unchanged.
        if (!any) return Vector3.zero;
        Vector3 off = b.center - go.transform.position;
        off.y = 0f;
        // Characters lean at a pose; never chase that into the position.
        return off.magnitude <= 6f ? off : Vector3.zero;
    }

    void Start()
    {
        // Later entries with the same card id or key replace earlier ones. Null or incomplete
        // entries are skipped.
        foreach (PrefabEntry e in prefabs)
            if (e != null && e.prefab != null && !string.IsNullOrEmpty(e.cardId)) prefabLookup[e.cardId] = e.prefab;
        foreach (VfxEntry v in effects)
            if (v != null && v.prefab != null && !string.IsNullOrEmpty(v.key)) vfxLookup[v.key] = v.prefab;
        LoadSfx();
        try
        {
            // If the data fails to load, the error is stored and Start returns early, so neither a
            // match nor the title card begins.
            data = GameDataLoader.Load(Path.Combine(Application.streamingAssetsPath, "CardGame"));
        }
        catch (Exception e)
        {
            error = e.Message;
            Debug.LogError("BoardDemo: " + e);
            return;
        }
        // A match only starts once the player chooses. In a watched game it starts at once.
        if (humanPlays)
        {
            mainMenuOpen = true;
            // The card rides over the main menu as it appears, so there is always a proper start-up.
        }
        else
        {
            StartMatch();
        }
        // Runs for both branches, after the menu is opened or the match has started.
        BeginTitleCard();
    }

    // Create the duel and let it run. Called at start-up and from the menu.
    private void StartMatch()
    {
        // Stops any previous game coroutine before the views it drives are destroyed.
        StopAllCoroutines();
        ClearViews();
        ResetHuman();
        // Checks that both seat indices fit the loaded decks. Otherwise it stops with an error
        // before a Game is built.
        if (deckIndexA >= data.Decks.Count || deckIndexB >= data.Decks.Count)
        {
            error = "decks.json has only " + data.Decks.Count + " decks.";
            return;
        }
        DeckDef deckA = DeckForSeat(0);
        DeckDef deckB = DeckForSeat(1);
        // A human's game picks seat 0 or 1 to start from a generator seeded by the match seed. A
        // watched game always starts with seat 0.
        int firstTurn = humanPlays ? new Rng((ulong)seed ^ 0xC01DF11Bul).Next(2) : 0;
        game = new Game(data.Config, deckA.Cards, deckB.Cards, (ulong)seed, true, firstTurn);
        // The adventure cost discount and the starting life bonuses only apply when a human plays
        // in adventure mode.
        if (humanPlays && advActive) game.CostDiscount[0] = LevelDiscount();
        if (humanPlays && advActive) game.GrantStartingLife(1, OpponentLifeBonus(advNode));
        if (humanPlays && advActive) game.GrantStartingLife(0, DifficultyPlayerLife());
        // Champions change the opening, so they are placed after the decks are dealt and the hands drawn.
        ApplyChampions();
        SpawnScenery();
        SpawnChampions();
        // The choice of who goes first is shown as a card you reveal.
        firstTurnPopup = humanPlays;
        firstTurnPopupPressed = false;
        // The game loop runs as a coroutine, which StopAllCoroutines above ends on the next start.
        StartCoroutine(RunGame());
    }

    private void ClearViews()
    {
        // Drop any in-flight jump before the GameObjects go, so a leftover Y offset
        // never survives on a creature that is about to be destroyed.
        JuiceReset();
        // Destroys every creature object and then empties the map, so Update has nothing stale to
        // move.
        foreach (CreatureView v in views.Values) if (v.go != null) Destroy(v.go);
        views.Clear();
        DestroyChampions();
        DestroyScenery();
    }

    void Update()
    {
        // Hit-stop, audio, champions and highlights update before creatures move.
        UpdateHitStop();
        UpdateAudio();
        UpdateChampions();
        UpdateCreatureHighlights();
        foreach (CreatureView v in views.Values)
            {
            if (v.go == null) continue;
            // Measure the prefab's real middle once its idle has played, so the mesh, not the
            // origin, is what stands on the card (see MeasureCentreOffset).
            if (!v.centred)
            {
                // Counts as settled when there is no Animator, or when layer 0 is in Idle and not
                // blending.
                bool settled = v.anim == null || (!v.anim.IsInTransition(0) && v.anim.GetCurrentAnimatorStateInfo(0).IsName("Idle"));
                // The first frame a view is seen sets its birth time. After 3 seconds it is
                // measured even if it never settles.
                if (v.born <= 0f) v.born = Time.time;
                // Not mid-jump: a jump carries the model off the card, and the
                // measured middle would then land it beside its card for good.
                if (!v.lunging && !JuiceBusy(v.go) && (settled || Time.time - v.born > 3f))
                {
                    v.centreOffset = MeasureCentreOffset(v.go);
                    v.centred = true;
                }
            }
            // Subtracting the measured offset places the mesh's middle, not the prefab origin, on
            // the target.
            Vector3 goal = (v.lunging ? v.lungeTarget : v.target) - v.centreOffset;
            // Lunges move at 10 units a second and normal moves at 7, scaled by speed but never
            // below half.
            float step = (v.lunging ? 10f : 7f) * Time.deltaTime * Mathf.Max(0.5f, speed);
            v.go.transform.position = Vector3.MoveTowards(v.go.transform.position, goal, step);
            HoldIdle(v);
        }
    }

    // While the human has a choice to make, creatures in their idle pose freeze on its first frame.
    private void HoldIdle(CreatureView v)
    {
        Animator anim = v.anim;
        if (anim == null) return;
        bool idle = !anim.IsInTransition(0) && anim.GetCurrentAnimatorStateInfo(0).IsName("Idle");
        // Holding only applies in a human game while hmode is anything other than None.
        bool holdIdle = humanPlays && hmode != HumanMode.None && idle;
        if (holdIdle && !v.held)
        {
            // Jumps to the first frame of Idle. Update(0) applies that pose at once before speed 0
            // freezes it.
            anim.Play("Idle", 0, 0f);
            anim.Update(0f);
            anim.speed = 0f;
            v.held = true;
        }
        else if (!holdIdle && v.held)
        {
            // Once the choice is made, normal playback resumes and the held flag is cleared so a
            // later choice can hold the pose again.
            anim.speed = 1f;
            v.held = false;
        }
    }
}
}
