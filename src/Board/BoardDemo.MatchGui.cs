/*
 * Draws the IMGUI layer of the match: a panel and life globe for each player, the local player's
 * hand fan with a hover preview, the card faces, and the game-over and coin-flip popups.
 * DrawHeroes places each panel above the champion's on-screen bounds and turns panel, globe and
 * hero into click areas while a player target is being chosen. DrawHand lays out the cards,
 * records their rects in handRects, sends clicks to OnHandCardClicked, and uses BlockedReason to
 * explain a card that can't be played. DrawCard falls back to a plain coloured layout when framed
 * cards are off or not ready, and ArtFor caches art lookups. The eased values lifeShown and
 * handSlide only step on Repaint events.
 */
using System;
using System.Collections.Generic;
using CardGame.Data;
using CardGame.Engine;
using UnityEngine;

namespace CardGame.Board
{
    public partial class BoardDemo : MonoBehaviour
    {
        // ==================================================================
        // PLAYER HERO PORTRAIT AND HP GLOBE
        // ==================================================================

        private void DrawHeroes()
        {
            // Camera.main can be null, so every step that needs the camera checks cam and falls
            // back to fixed screen anchors.
            Camera cam = Camera.main;
            // The shield line only exists when the config allows shields at all; it adds 18px to
            // the panel height and one row to the stats.
            bool shields = game.Config.ShieldCap > 0;
            for (int p = 0; p < SeatCount; p++)
            {
                PlayerState player = game.Players[p];
                // Clamped to at least 1 so the life fraction below never divides by zero; a
                // MaxLife of 0 becomes 1.
                int max = Mathf.Max(1, game.MaxLife[p]);
                float w = 240f;
                float h = 48f + (shields ? 18f : 0f) + (player.Poison > 0 ? 24f : 0f);

                // The panel sits right above the player's hero, with a top-
                // screen fallback if the hero is somehow behind the camera,
                // so screen space HUD and Target buttons stay wherever the
                // champion now stands.
                Rect heroBounds = default;
                // haveBounds is true only when there is a camera and a champion and ObjectHitRect
                // reports success; heroBounds is then the champion's rect in GUI space.
                bool haveBounds = cam != null && champions[p] != null &&
                    ObjectHitRect(champions[p], cam, out heroBounds);
                // Fallback anchor: screen centre horizontally, 62% down for player 0 and 12% down
                // for the opponent.
                float anchorX = Screen.width * 0.5f;
                float anchorY = p == 0 ? Screen.height * 0.62f : Screen.height * 0.12f;
                if (cam != null)
                {
                    // WorldToScreenPoint measures y from the bottom, and z > 0 means the point is
                    // in front of the camera; y is flipped into IMGUI's top-down space.
                    Vector3 sp = cam.WorldToScreenPoint(PlayerPoint(p));
                    if (sp.z > 0f) { anchorX = sp.x; anchorY = Screen.height - sp.y; }
                }
                // Example with bounds centred at x 500 and top at y 300, no shields (w 240, h 48):
                // x = 500 - 120 = 380 and y = 300 - 48 - 6 = 246. Both are clamped to keep a 4px
                // margin inside the screen.
                Rect r = haveBounds
                    ? new Rect(Mathf.Clamp(heroBounds.center.x - w * 0.5f, 4f, Screen.width - w - 4f),
                        Mathf.Clamp(heroBounds.y - h - 6f, 4f, Screen.height - h - 4f), w, h)
                    : new Rect(Mathf.Clamp(anchorX - w * 0.5f, 4f, Screen.width - w - 4f),
                        Mathf.Clamp(anchorY - h * 0.5f, 4f, Screen.height - h - 4f), w, h);
                // Records this frame's panel rect for each player.
                heroRect[p] = r;
                // Only the player whose turn it is glows, and not while the coin-flip popup is up
                // or after the match ends.
                bool highlight = !firstTurnPopup && !game.IsOver && game.Current == p;
                Color oldBg = GUI.color;
                // GUI.color tints the white texture into the panel fill and is restored right
                // after, so later draws aren't tinted.
                GUI.color = highlight ? new Color(0.38f, 0.27f, 0.04f, 0.85f) : new Color(0f, 0f, 0f, 0.65f);
                GUI.DrawTexture(r, Texture2D.whiteTexture);
                GUI.color = oldBg;
                if (highlight)
                {
                    // The sine term maps to 0..1, so the border alpha swings between 0.6 and 1.0.
                    // Unscaled time keeps it pulsing when timeScale is 0.
                    Frame(r, new Color(1f, 0.85f, 0.3f, 0.6f + 0.4f * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 4f))), 3f);
                }
                GUI.Label(new Rect(r.x, r.y + 2f, r.width, 20f), p == 0 ? T("board.you", "You") : T("board.opponent", "Opponent"), heroStyle);
                if (player.Poison > 0)
                {
                    // The poison tag takes the row at y + 24, which is why the stats line further
                    // down starts at 48 instead of 24 when the player is poisoned.
                    DrawPoisonTag(new Rect(r.center.x - 46f, r.y + 24f, 92f, 20f), player.Poison);
                }

                if (game.CostCap[p] > 0)
                {
                    // The cost-cap tag is drawn 24px above the panel, outside rect r.
                    DrawCostCapTag(new Rect(r.center.x - 60f, r.y - 24f, 120f, 20f), game.CostCap[p]);
                }

                // Called before DrawStatusBubbles, which reads bubHealUntil[p] for the same
                // player.
                TrackPlayerHeal(p, player.HealPulse);
                // Without hero bounds, the bubbles use a 120x120 box placed around the fallback
                // anchor.
                DrawStatusBubbles(haveBounds ? heroBounds : new Rect(anchorX - 60f, anchorY - 70f, 120f, 120f),
                    player.Poison, bubHealUntil[p], 100f + p);

                // Life globe at the right screen edge; the opponent's one sits
                // mirrored at the top, the player's at the bottom.
                int liveLife = Mathf.Clamp(player.Life, 0, max);
                // Life is clamped into 0..max before use, so life 25 with max 20 shows "20 / 20"
                // and a fraction of 1, and negative life shows 0.
                float liveFrac = (float)liveLife / max;
                if (Event.current.type == EventType.Repaint)
                {
                    // OnGUI runs several events per frame, so stepping only on Repaint keeps the
                    // drain at 0.6 of the globe per second. A drop from 1.0 to 0.5 takes about
                    // 0.83s, while the number text updates at once.
                    lifeShown[p] = Mathf.MoveTowards(lifeShown[p], liveFrac, 0.6f * Time.unscaledDeltaTime);
                }

                // globeEdge is orbSize + 18 above the bottom for player 0 and 12px from the top
                // for the opponent.
                float globeEdge = p == 0 ? Screen.height - orbSize - 18f : 12f;
                // The 132px globe sits 24px from the right edge, either 6px above globeEdge
                // (player 0) or orbSize + 6 below it (opponent).
                Rect globe = new Rect(Screen.width - 132f - 24f, p == 0 ? globeEdge - 132f - 6f : globeEdge + orbSize + 6f, 132f, 132f);
                DrawLifeGlobe(globe, lifeShown[p]);
                Rect hpRect = new Rect(globe.x, globe.center.y - 14f, globe.width, 28f);
                GUI.color = Color.black;
                // A black copy offset by 1.5px is drawn first, so the real label gets a drop
                // shadow.
                GUI.Label(new Rect(hpRect.x + 1.5f, hpRect.y + 1.5f, hpRect.width, hpRect.height), liveLife + " / " + max, heroStyle);
                GUI.color = oldBg;
                GUI.Label(hpRect, liveLife + " / " + max, heroStyle);

                // The portrait panel now lives above the hero, so the stats
                // line runs down from its top edge rather than up from the
                // bottom, which would push it under the hero model.
                float line = r.y + (player.Poison > 0 ? 48f : 24f);
                if (shields)
                {
                    // Each optional row moves the running y down by its height, so the hand/deck
                    // line always lands below whatever came before it.
                    GUI.Label(new Rect(r.x, line, r.width, 18f), TF("board.shield", "Shield {0}", player.Shield), heroStyle);
                    line += 18f;
                }
                GUI.Label(new Rect(r.x, line, r.width, 22f),
                    TF("board.hand_deck", "Hand {0}   Deck {1}", player.HandCount, player.DeckCount), heroStyle);

                if (hmode == HumanMode.Targeting)
                {
                    // Seat 0 is targeted as OwnPlayer and seat 1 as EnemyPlayer; index 0 is passed
                    // for both.
                    TargetKind tk = p == 0 ? TargetKind.OwnPlayer : TargetKind.EnemyPlayer;
                    if (IsTarget(tk, 0))
                    {
                        // Without hero bounds, null is passed, so no champion can be marked.
                        MarkHighlight(haveBounds ? champions[p] : null, Color.yellow, true);
                        // Panel, globe and hero are all click areas for a
                        // player target.
                        if (GUI.Button(r, GUIContent.none, GUIStyle.none)) { PickTarget(tk, 0); }
                        // Invisible buttons (GUIStyle.none) make the panel, the globe and, when
                        // known, the hero bounds all call PickTarget for the same target.
                        if (GUI.Button(globe, GUIContent.none, GUIStyle.none)) { PickTarget(tk, 0); }
                        if (haveBounds && GUI.Button(heroBounds, GUIContent.none, GUIStyle.none)) { PickTarget(tk, 0); }
                    }
                }
            }
        }

        // ==================================================================
        // HAND CARDS AND THE CARD DRAWING
        // ==================================================================

        private void DrawHand(bool myTurn)
        {
            // Only player 0's hand is drawn, and nothing at all when it is empty.
            PlayerState me = game.Players[0];
            int count = me.HandCount;
            if (count == 0) { return; }
            // ManaCap is floored at 1 so the space kept clear for the mana orbs is never zero
            // slots wide.
            int manaSlots = Mathf.Max(1, game.Config.ManaCap);
            // Fan under the battlefield, clear of the mana orbs at the
            // right screen edge.
            float orbReserve = manaSlots * (orbSize + 4f) + 24f + 160f;
            float areaMin = 20f;
            // areaMax acts as the width of the hand area, floored at 300. Example: screen 1280,
            // orbSize 40, ManaCap 10 gives a reserve of 10 * 44 + 184 = 624, so areaMax = 1280 -
            // 624 - 20 = 636.
            float areaMax = Mathf.Max(300f, Screen.width - orbReserve - areaMin);
            float gap = 6f;
            // Cards shrink to share the area, within 64..112px. With 5 cards in 636px: (636 - 24)
            // / 5 = 122.4, clamped to 112; the hand is then 584 wide, so x0 = 20 + (636 - 584) / 2
            // = 46.
            float cardW = Mathf.Clamp((areaMax - gap * (count - 1)) / count, 64f, 112f);
            float cardH = cardW * 1.36f;
            float handWidth = count * cardW + (count - 1) * gap;
            float x0 = areaMin + (areaMax - handWidth) * 0.5f;
            // XpFooterReserve is subtracted so the fan sits above that footer.
            float yBase = Screen.height - cardH - 8f - XpFooterReserve();
            // Attack mode slides the fan down a little so the hand stops
            // covering the creatures; the slide is animated on repaint.
            bool attackMode = myTurn && (hmode == HumanMode.Attack || hmode == HumanMode.AttackTarget);
            if (Event.current.type == EventType.Repaint)
            {
                // handSlide runs 0..1 at 4 per second (a quarter second end to end) and, like the
                // globes, only steps on Repaint.
                handSlide = Mathf.MoveTowards(handSlide, attackMode ? 1f : 0f, Time.unscaledDeltaTime * 4f);
            }
            // At full slide the fan drops 70% of a card height.
            yBase += handSlide * cardH * 0.7f;
            bool mainMode = myTurn && hmode == HumanMode.Main;
            // The legend shares cardBodyStyle and only shows while the fan is nearly at rest.
            if (handSlide < 0.1f)
            {
                GUI.Label(new Rect(areaMin, yBase - 22f, 520f, 20f),
                    T("board.legend", "Blue = mana cost    Orange = attack    Red = health"), cardBodyStyle);
            }
            int hover = -1;
            Vector2 mouse = Event.current.mousePosition;
            // Rebuilt on every call with one rect per hand index, including the flying card, so
            // handRects[i] always matches me.Hand[i].
            handRects.Clear();
            for (int i = 0; i < count; i++)
            {
                CardDef c = me.Hand[i];
                Rect rr = new Rect(x0 + i * (cardW + gap), yBase, cardW, cardH);
                handRects.Add(rr);
                // The rect is still recorded before skipping, which keeps indexes aligned while
                // the card is in flight.
                if (i == flyingHandIndex) { continue; } // courier has it
                // A card counts as playable when any legal action in humanLegal uses its hand
                // index.
                bool playable = myTurn && humanLegal.Exists(a => a.HandIndex == i);
                bool sel = hmode == HumanMode.Targeting && i == targetingHand;
                // Out of turn the hand is drawn at reduced brightness and
                // takes no clicks.
                DrawCard(rr, c, playable, sel, myTurn);
                // Hover is suppressed while the coin-flip popup is up.
                if (rr.Contains(mouse) && !firstTurnPopup) { hover = i; }
                // An invisible button over each card takes clicks, only in Main mode on my turn.
                if (mainMode && GUI.Button(rr, GUIContent.none, GUIStyle.none)) { OnHandCardClicked(i); }
            }
            // Hovering pops the card out above the fan, bigger. Works out of
            // turn too; a card drawn after the fan sits on top of it.
            if (hover >= 0 && hover < me.HandCount && handSlide < 0.05f && hover != flyingHandIndex)
            {
                // The preview needs the fan fully at rest (handSlide < 0.05) and a card that isn't
                // in flight; the index is rechecked against HandCount first.
                CardDef c = me.Hand[hover];
                float popW = 230f;
                float popH = 312f;
                // The 230x312 preview is centred over the hovered card, clamped 4px inside the
                // screen, and drawn 30px above the fan. Because it is drawn after the fan, it
                // covers it.
                float popX = Mathf.Clamp(x0 + hover * (cardW + gap) + cardW * 0.5f - popW * 0.5f,
                    4f, Screen.width - popW - 4f);
                Rect pr = new Rect(popX, yBase - popH - 30f, popW, popH);
                bool playable = myTurn && humanLegal.Exists(a => a.HandIndex == hover);
                DrawCard(pr, c, playable, false, myTurn);
                // A reason is only looked up on my turn for an unplayable card. A null result
                // means no known reason, and then no strip is drawn.
                string why = (myTurn && !playable) ? BlockedReason(c, me) : null;
                if (why != null)
                {
                    Rect wr = new Rect(pr.x, pr.y - 26f, pr.width, 24f);
                    Color wb = GUI.color;
                    GUI.color = new Color(0f, 0f, 0f, 0.8f);
                    GUI.DrawTexture(wr, Texture2D.whiteTexture);
                    GUI.color = wb;
                    GUI.Label(wr, why, labelStyle);
                }
            }
        }

        /// <summary>
        /// One plain line on why a card in hand cannot be played yet.
        /// </summary>
        private string BlockedReason(CardDef c, PlayerState me)
        {
            // Checks run in order and the first match wins. Cost uses ShownCost, the same number
            // the badge shows.
            if (ShownCost(c) > me.Mana) { return T("block.mana", "Not enough mana"); }
            // One-shot creatures are not held back by the board limit.
            if (c.Kind == CardKind.Creature && !c.OneShot && me.Board.Count >= game.Config.BoardLimit)
            {
                return T("block.board", "Your board is full");
            }
            if (c.Kind == CardKind.Spell)
            {
                // Self-heal is blocked only when life is at max and there is no poison to cure.
                if (c.Effect == SpellEffect.HealPlayer && me.Life >= game.MaxLife[0] && me.Poison <= 0)
                {
                    return T("block.full_life", "You are already at full life");
                }
                // Blocked when an existing cap is already as tight. With a current cap of 3, a
                // card with value 4 or 3 is blocked and a card with value 2 is not.
                if (c.Effect == SpellEffect.CostCap && game.CostCap[0] > 0 && c.Value >= game.CostCap[0])
                {
                    return T("block.cost_capped", "Your costs are already capped");
                }
                if (c.Effect == SpellEffect.Heal)
                {
                    // Heal is allowed if any own creature is below max health or poisoned, or,
                    // when the config lets Heal target the player, if the player is hurt or
                    // poisoned.
                    bool anyHurt = false;
                    for (int i = 0; i < me.Board.Count; i++)
                    {
                        if (me.Board[i].Health < me.Board[i].MaxHealth || me.Board[i].Poison > 0) { anyHurt = true; }
                    }
                    if (game.Config.MendPlayerValue > 0 && (me.Life < game.MaxLife[0] || me.Poison > 0))
                    {
                        anyHurt = true;
                    }
                    if (!anyHurt) { return T("block.no_hurt", "Nothing of yours is hurt or poisoned"); }
                }
            }
            // Null means no reason from these checks; DrawHand then shows no strip.
            return null;
        }

        private static float CardDim(bool playable, bool myTurn)
        {
            // Full brightness for playable cards on my turn, dimmed when
            // unplayable, half brightness out of turn.
            return myTurn ? (playable ? 1f : CardDimUnplayable) : CardDimOffTurn;
        }

        /// <summary>
        /// Card border thickness: about 4.5% of card width, clamped to [3, 9].
        /// </summary>
        private static float CardBoxThickness(Rect r)
        {
            // Examples: a 112px hand card gives 5.04, a 64px card gives 2.88 raised to 3, and the
            // 230px preview gives 10.35 capped at 9.
            return Mathf.Clamp(r.width * 0.045f, 3f, 9f);
        }

        private void DrawCard(Rect r, CardDef c, bool playable, bool selected, bool myTurn)
        {
            // When framed cards are in use, the framed drawing replaces everything below.
            if (useCardFrames && CardFramesReady())
            {
                DrawFramedCard(r, c, playable, selected, myTurn);
                return;
            }
            float dim = CardDim(playable, myTurn);
            Color baseColor = CardColor(c);
            Color old = GUI.color;
            // RGB is scaled by dim while alpha stays 1, so a 0.5 dim darkens the card without
            // making it see-through.
            GUI.color = new Color(baseColor.r * dim, baseColor.g * dim, baseColor.b * dim, 1f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = old;
            if (selected)
            {
                // Selection wins over the playable border and is drawn 1px thicker.
                Frame(r, Color.yellow, CardBoxThickness(r) + 1f);
            }
            else if (playable && myTurn)
            {
                Frame(r, CardBoxPlayable, CardBoxThickness(r));
            }

            // Cost badge: the badge texture when it is available, a plain
            // box otherwise.
            bool kpBadgeReady = KenneyBadgeReady();
            // The textured badge is 32x32 at a 2px inset; the plain box fallback is 26x22 at 4px.
            Rect badge = kpBadgeReady
                ? new Rect(r.x + 2f, r.y + 2f, 32f, 32f)
                : new Rect(r.x + 4f, r.y + 4f, 26f, 22f);
            if (kpBadgeReady)
            {
                GUI.DrawTexture(badge, kpBadge);
                GUI.Label(badge, ShownCost(c).ToString(), costBadgeStyle);
            }
            else
            {
                GUI.color = new Color(0.1f, 0.2f, 0.6f, 1f);
                GUI.DrawTexture(badge, Texture2D.whiteTexture);
                GUI.color = old;
                GUI.Label(badge, ShownCost(c).ToString(), statStyle);
            }
            // Name starts to the right of the badge.
            float nameX = kpBadgeReady ? 36f : 33f;
            // The name starts just past the badge and stops 3px short of the right edge.
            GUI.Label(new Rect(r.x + nameX, r.y + 2f, r.width - nameX - 3f, 26f),
                c.Name, cardNameStyle);
            // The art box starts 30px down, under the name row, and takes 36% of the card height.
            Rect art = new Rect(r.x + 6f, r.y + 30f, r.width - 12f, r.height * 0.36f);
            Texture2D illustration = ArtFor(c);
            if (illustration != null)
            {
                // ScaleToFit keeps the art's aspect ratio inside the box; without art, a faint
                // dark fill marks the area.
                GUI.DrawTexture(art, illustration, ScaleMode.ScaleToFit, true);
            }
            else
            {
                GUI.color = new Color(0f, 0f, 0f, 0.25f);
                GUI.DrawTexture(art, Texture2D.whiteTexture);
                GUI.color = old;
            }
            // The body fills the space between the art and a 30px bottom strip kept for the stat
            // bands.
            Rect body = new Rect(r.x + 5f, art.yMax + 2f, r.width - 10f, r.yMax - art.yMax - 30f);
            // A translucent panel behind the rules text keeps it readable;
            // it dims along with the card.
            string face = CardFaceText(c);
            // The backing panel is skipped for empty text, and its alpha scales with dim.
            if (face.Length > 0)
            {
                GUI.color = new Color(0f, 0f, 0f, 0.32f * dim);
                GUI.DrawTexture(body, Texture2D.whiteTexture);
                GUI.color = old;
            }
            // cardBodyStyle is shared with the legend, so rich text is switched on only for this
            // label and then restored.
            bool oldRich = cardBodyStyle.richText;
            cardBodyStyle.richText = true;
            GUI.Label(body, face, cardBodyStyle);
            cardBodyStyle.richText = oldRich;
            if (c.Kind == CardKind.Creature)
            {
                // Cards at least 100px wide get 50px bands with labels ("ATK 3"); narrower ones
                // get 30px bands with the bare number.
                bool wide = r.width >= 100f;
                float band = wide ? 50f : 30f;
                Rect atk = new Rect(r.x + 4f, r.yMax - 26f, band, 22f);
                // Turn healers show their heal amount in a green band in place of attack.
                bool turnHealer = c.TurnHeal > 0;
                GUI.color = turnHealer ? new Color(0.2f, 0.6f, 0.3f, 1f) : new Color(0.85f, 0.45f, 0.1f, 1f);
                GUI.DrawTexture(atk, Texture2D.whiteTexture);
                GUI.color = old;
                int attack = turnHealer ? c.TurnHeal : c.Attack;
                GUI.Label(atk, wide ? (turnHealer ? TF("card.hlr", "HLR {0}", attack) : TF("card.atk", "ATK {0}", attack)) : attack.ToString(),
                    wide ? statSmallStyle : statStyle);
                // One-shot creatures get no health band.
                if (!c.OneShot)
                {
                    Rect hp = new Rect(r.xMax - band - 4f, r.yMax - 26f, band, 22f);
                    GUI.color = new Color(0.75f, 0.15f, 0.15f, 1f);
                    GUI.DrawTexture(hp, Texture2D.whiteTexture);
                    GUI.color = old;
                    GUI.Label(hp, wide ? TF("card.hp", "HP {0}", c.Health) : c.Health.ToString(),
                        wide ? statSmallStyle : statStyle);
                }
            }
        }

        /// <summary>
        /// Spells are coloured by rarity first, then by damage or not. Creatures are matched by
        /// case-insensitive substring in a fixed order, so a family "Sun Wolf" hits "sun" before
        /// "wolf"; a null family gets the grey default.
        /// </summary>
        private static Color CardColor(CardDef c)
        {
            if (c.Kind == CardKind.Spell)
            {
                return c.Rare ? new Color(0.7f, 0.55f, 0.1f)
                    : c.Effect == SpellEffect.Damage ? new Color(0.55f, 0.2f, 0.45f)
                    : new Color(0.2f, 0.4f, 0.65f);
            }
            string family = (c.Family ?? "").ToLowerInvariant();
            if (family.Contains("plant")) { return new Color(0.2f, 0.5f, 0.2f); }
            if (family.Contains("sun")) { return new Color(0.55f, 0.45f, 0.1f); }
            if (family.Contains("wolf")) { return new Color(0.45f, 0.35f, 0.25f); }
            if (family.Contains("snake")) { return new Color(0.4f, 0.25f, 0.55f); }
            if (family.Contains("shell")) { return new Color(0.15f, 0.5f, 0.5f); }
            if (family.Contains("dragon")) { return new Color(0.65f, 0.2f, 0.15f); }
            if (family.Contains("bomb")) { return new Color(0.5f, 0.3f, 0.1f); }
            return new Color(0.35f, 0.35f, 0.4f);
        }

        /// <summary>
        /// Authored Text on a spell overrides the generated line. The Heal line falls back to 3 and
        /// 2 when there is no game. Creature keyword sentences are joined with trailing spaces,
        /// which the final Trim removes.
        /// </summary>
        private string RulesText(CardDef c)
        {
            if (c.Kind == CardKind.Spell)
            {
                if (!string.IsNullOrEmpty(c.Text)) { return c.Text; }
                switch (c.Effect)
                {
                    case SpellEffect.Damage:
                        return TF("spell.damage", "Deal {0} damage to an enemy creature or the enemy player.", c.Value);
                    case SpellEffect.Heal:
                        return TF("spell.heal", "Heal one of your creatures for {0}, or yourself for {1}. Cures poison up to level {2}.",
                            c.Value,
                            game != null ? game.Config.MendPlayerValue : 3,
                            game != null ? game.Config.MendCureLevel : 2);
                    case SpellEffect.HealPlayer:
                        return TF("spell.heal_player", "Heal yourself for {0}.", c.Value);
                    case SpellEffect.Shield:
                        return T("spell.shield", "Add shields to yourself or a creature.");
                    case SpellEffect.CostCap:
                        return TF("spell.cost_cap", "For the rest of this match, none of your cards costs more than {0} mana.", c.Value);
                    default:
                        return "";
                }
            }
            string rules = "";
            // With no data loaded, the full board-sweep wording is used.
            if (c.OneShot)
            {
                // blast fans out to every enemy creature and the champion, so
                // it reads as a board sweep rather than a single strike
                rules += (data == null || data.Config.BombBlastHitsAll
                    ? TF("card.oneshot", "One-shot: when played, it blasts every enemy creature and the enemy champion for {0}, then is gone. ", c.Attack)
                    : T("card.oneshot_line", "One-shot: hits the moment it is played, then is gone. "));
            }
            if (c.Charge) { rules += T("card.charge", "Charge: can attack the turn it is played. "); }
            if (c.Poison > 0) { rules += TF("card.poison", "Poison {0}: what it bites and does not kill loses {0} each turn until cured. ", c.Poison); }
            if (c.TurnHeal > 0)
            {
                rules += TF("card.turn_heal", "Start of your turn: heals you and your other creatures for {0} and cures poison up to level {1}. Cannot attack.", c.TurnHeal, c.Tier);
            }
            return rules.Trim();
        }

        /// <summary>
        /// The lookup is built once from the cardArt list, skipping incomplete entries; a later
        /// entry with the same id overwrites an earlier one. Ids not in the list fall back to
        /// Resources "CardArt/&lt;id&gt;". Hits are cached in artLookup and misses in artMissing,
        /// so each id reaches Resources.Load at most once while these caches exist.
        /// </summary>
        private Texture2D ArtFor(CardDef c)
        {
            if (artLookup == null)
            {
                artLookup = new Dictionary<string, Texture2D>();
                foreach (CardArtEntry entry in cardArt)
                {
                    if (entry != null && entry.art != null && !string.IsNullOrEmpty(entry.cardId))
                    {
                        artLookup[entry.cardId] = entry.art;
                    }
                }
            }
            Texture2D t;
            if (artLookup.TryGetValue(c.Id, out t)) { return t; }
            if (artMissing.Contains(c.Id)) { return null; }
            t = Resources.Load<Texture2D>("CardArt/" + c.Id);
            if (t != null) { artLookup[c.Id] = t; }
            else { artMissing.Add(c.Id); }
            return t;
        }

        // ==================================================================
        // CHAMPION, CARD FACE AND MENU STYLES
        // ==================================================================

        private static GUIStyle ButtonStyle(string upName, string overName, string downName, RectOffset border)
        {
            // The style is a copy of the skin's button, so changing it leaves the skin alone.
            // border sets the stretch margins of the background art, and focused reuses the normal
            // art.
            GUIStyle s = new GUIStyle(GUI.skin.button);
            s.fontSize = 20; s.fontStyle = FontStyle.Bold;
            s.alignment = TextAnchor.MiddleCenter;
            s.border = border;
            s.normal.background = Resources.Load<Texture2D>("UI/" + upName);
            s.hover.background = Resources.Load<Texture2D>("UI/" + overName);
            s.active.background = Resources.Load<Texture2D>("UI/" + downName);
            s.focused.background = s.normal.background;

            // The buttons carry their own glossy art, so the text itself
            // reads white in every state.
            s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor = Color.white;
            return s;
        }

        private void EnsureOverStyles()
        {
            // All popup styles are created together on the first call, and checking overPanelStyle
            // alone stands for all of them. GUI.skin is only usable inside OnGUI, so this must run
            // from there.
            if (overPanelStyle != null) { return; }
            overPanelStyle = new GUIStyle(GUI.skin.box);
            overPanelStyle.normal.background = Resources.Load<Texture2D>("UI/GamePanel");
            overPanelStyle.border = new RectOffset(40, 40, 40, 40);
            overGreenStyle = ButtonStyle("BtnGreenUp", "BtnGreenOver", "BtnGreenDown", new RectOffset(44, 44, 36, 36));
            overBrownStyle = ButtonStyle("BtnBrownUp", "BtnBrownOver", "BtnBrownDown", new RectOffset(22, 22, 22, 22));
            overTitleStyle = new GUIStyle(GUI.skin.label);
            overTitleStyle.fontSize = 44; overTitleStyle.fontStyle = FontStyle.Bold;
            overTitleStyle.alignment = TextAnchor.MiddleCenter;
            overSubStyle = new GUIStyle(GUI.skin.label);
            overSubStyle.fontSize = 16;
            overSubStyle.alignment = TextAnchor.MiddleCenter;
            overSubStyle.normal.textColor = new Color(0.85f, 0.85f, 0.85f, 1f);
        }

        // ==================================================================
        // END, GAME OVER, COIN FLIP AND TARGET NAME
        // ==================================================================

        private void DrawGameOverPanel()
        {
            EnsureHumanStyles();
            EnsureOverStyles();
            Color oldGui = GUI.color;
            // A deep scrim, so the result is the screen's one event rather
            // than the board still talking behind it.
            GUI.color = new Color(0f, 0f, 0f, 0.62f);
            // A full-screen scrim covers the board behind the result.
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = oldGui;
            float w = 480f;
            float h = 330f;
            // The adventure result sizes the panel itself.
            if (advActive && advNode != null) { h = AdventureResultHeight(w); }
            Rect r = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);
            GUI.Box(r, GUIContent.none, overPanelStyle);
            // Winner 0 is a win, a negative Winner is a draw, and any other value is a defeat.
            bool won = (game.Winner == 0);
            string title = game.Winner < 0 ? T("end.draw", "Draw") : (won ? T("end.victory", "Victory") : T("end.defeat", "Defeat"));
            overTitleStyle.normal.textColor = game.Winner < 0 ? Color.white : (won ? new Color(1f, 0.85f, 0.3f, 1f) : new Color(0.95f, 0.35f, 0.3f, 1f));
            GUI.Label(new Rect(r.x, r.y + 28f, w, 56f), title, overTitleStyle);
            // An empty EndReason leaves the reason line blank instead of printing "Ended by".
            string endReason = string.IsNullOrEmpty(game.EndReason) ? "" : game.EndReason.ToString();
            if (endReason.Length > 0) { endReason = TF("end.ended_by", "Ended by {0}", endReason.ToLowerInvariant()); }
            GUI.Label(new Rect(r.x, r.y + 88f, w, 26f), endReason, overSubStyle);
            GUI.Label(new Rect(r.x, r.y + 114f, w, 26f),
                "Your life " + Mathf.Max(0, game.Players[0].Life) + "     Opponent life " + Mathf.Max(0, game.Players[1].Life), overSubStyle);
            // In an adventure, DrawAdventureResult supplies the rest of the panel, and the Play
            // again and Change deck buttons are not drawn.
            if (advActive && advNode != null)
            {
                DrawAdventureResult(r, w);
                return;
            }
            if (GUI.Button(new Rect(r.x + 70f, r.y + 160f, w - 140f, 64f), T("end.play_again", "Play again"), overGreenStyle))
            {
                // Random.Range with ints excludes the upper bound, so the seed is in 1..999999.
                // Returning right after StartMatch stops this call from drawing the next button
                // against the new match.
                seed = UnityEngine.Random.Range(1, 1000000);
                StartMatch();
                return;
            }
            if (GUI.Button(new Rect(r.x + 110f, r.y + 238f, w - 220f, 52f), T("end.change_deck", "Change deck"), overBrownStyle))
            {
                OpenMenu();
                return;
            }
        }

        private void SwallowFirstTurnPopupClick()
        {
            // The popup closes only on a MouseUp that follows a MouseDown seen here, so a release
            // left over from an earlier click can't dismiss it. Mouse down, up, drag and scroll
            // are all used up so the board underneath never sees them.
            Event e = Event.current;
            if (e == null) { return; }
            if (e.type == EventType.MouseDown)
            {
                firstTurnPopupPressed = true;
                e.Use();
            }
            else if (e.type == EventType.MouseUp)
            {
                if (firstTurnPopupPressed) { firstTurnPopup = false; }
                firstTurnPopupPressed = false;
                e.Use();
            }
            else if (e.type == EventType.ScrollWheel || e.type == EventType.MouseDrag)
            {
                e.Use();
            }
        }

        private void DrawFirstTurnPopup()
        {
            EnsureHumanStyles();
            EnsureOverStyles();
            // The title style is built once, on the first call, and reused after that.
            if (firstTitleStyle == null)
            {
                firstTitleStyle = new GUIStyle(GUI.skin.label);
                firstTitleStyle.fontSize = 32; firstTitleStyle.fontStyle = FontStyle.Bold;
                firstTitleStyle.alignment = TextAnchor.MiddleCenter; firstTitleStyle.wordWrap = true;
            }
            Color oldGui = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = oldGui;
            float w = 460f;
            float h = 230f;
            Rect r = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);
            GUI.Box(r, GUIContent.none, overPanelStyle);
            bool youFirst = (game.FirstPlayer == 0);
            GUI.Label(new Rect(r.x, r.y + 30f, w, 26f), T("first.coin", "Coin flip"), overSubStyle);
            // The title is gold when you go first and white when the opponent does.
            firstTitleStyle.normal.textColor = youFirst ? new Color(1f, 0.85f, 0.3f, 1f) : Color.white;
            GUI.Label(new Rect(r.x + 30f, r.y + 62f, w - 60f, 90f), youFirst ? T("first.you", "You go first") : T("first.opp", "Your opponent goes first"), firstTitleStyle);
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 3f);
            Color prevColor = overSubStyle.normal.textColor;
            // The hint's alpha pulses between 0.55 and 1.0; overSubStyle is shared with the
            // game-over panel, so its colour is restored afterwards.
            overSubStyle.normal.textColor = new Color(0.85f, 0.85f, 0.85f, 0.55f + 0.45f * pulse);
            GUI.Label(new Rect(r.x, r.y + h - 62f, w, 26f), T("first.click", "Click anywhere to start"), overSubStyle);
            overSubStyle.normal.textColor = prevColor;
        }

        /// <summary>
        /// Returns the name of the creature in attackEligible whose Id matches, or a generic "your
        /// creature" when none matches.
        /// </summary>
        private string AttackerName(int id)
        {
            foreach (Creature x in attackEligible)
            {
                if (x.Id == id) { return x.Def.Name; }
            }
            return T("attack.your_creature", "your creature");
        }
    }
}
