/*
 * Draws the human player's turn panel and phase buttons, runs the paged intro with its hover zoom,
 * plays feedback for summons, hits, deaths, spells and player damage, and keeps a per-session log
 * file. The turn panel never calls the turn logic: a click only sets flags such as humanDone,
 * humanSkipAttack, attackCancelled and the attackPick set, which other code reads. Punch, pop and
 * flash effects share dictionaries keyed by GameObject, so a new effect on the same object stops
 * the running coroutine and reuses the remembered rest scale. AddShake builds up trauma, and
 * LateUpdate applies and decays it. LogEvent creates the session file on its first call, prunes
 * old sessions and hooks Unity's log callback, and OnDestroy unhooks it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CardGame.Engine;
using UnityEngine;

namespace CardGame.Board
{
    public partial class BoardDemo : MonoBehaviour
    {
        /// <summary>
        /// Runs on every GUI pass. The title and the timed message are drawn on both players'
        /// turns, but the buttons only on the human's turn, and the number of buttons sets the
        /// height of the backing box.
        /// </summary>
        void DrawSidePanel(bool myTurn)
        {
            // The panel is 270 px wide, its right edge sits 30 px in from the screen edge, and its
            // top is at 42% of the screen height.
            float pw = 270f, px = Screen.width - pw - 30f, py = Screen.height * 0.42f;
            string title;
            // Picks the title from the current HumanMode. Any mode not listed gets an empty title,
            // which is still drawn as an empty banner.
            if (!myTurn) title = T("turn.opponent", "Opponent's turn...");
            else if (hmode == HumanMode.Targeting) title = T("turn.pick_target", "Pick a target (Esc / right-click cancels)");
            else if (hmode == HumanMode.Attack) title = T("turn.pick_attackers", "Pick your attackers");
            else if (hmode == HumanMode.AttackTarget) title = TF("turn.pick_who", "Pick who {0} attacks",
                    AttackerName(attackTargetFor));
            else if (hmode == HumanMode.Main) title = T("turn.yours", "Your turn");
            else title = "";

            // The title stays clear of both hero plates.
            float titleY = Screen.height * 0.40f;
            var topR = heroRect[0];
            var botR = heroRect[1];
            // The title band counts as 54 px tall. For example, with titleY 400 and the top plate
            // at y 420, 454 > 416, so the title moves up to 362. A plate whose height is 0 is
            // ignored.
            if (topR.height > 0 && titleY + 54 > topR.y - 4) titleY = topR.y - 4 - 54;
            // This check runs second, so when the two plates leave too little room, the title is
            // pushed below the bottom plate and may overlap the top one.
            if (botR.height > 0 && titleY < botR.yMax + 4) titleY = botR.yMax + 4;
            // While the reveal is open, neither the title nor the message is shown.
            bool mulligan = flight != null && flight.reveal;
            if (!mulligan)
                GUI.Label(new Rect(Screen.width * 0.5f - 300, titleY, 600, 30), title, bannerStyle);

            // The message shows only until the unscaled time passes humanMessageUntil and sits 28
            // px under the title.
            if (!mulligan && !string.IsNullOrEmpty(humanMessage) && Time.unscaledTime < humanMessageUntil)
                GUI.Label(new Rect(Screen.width * 0.5f - 350, titleY + 28, 700, 26), humanMessage, heroStyle);

            // On the opponent's turn only the title and message are drawn.
            if (!myTurn) return;
            // Called before the copies below, which read deckBtnGreen and deckBtnBrown.
            EnsureDeckStyles();
            // Primary turn-advancing buttons are sized up a notch.
            if (turnBtnPrimary == null)
            {
                // Both turn styles are built together in one step, and only turnBtnPrimary is
                // checked.
                turnBtnPrimary = new GUIStyle(deckBtnGreen) { fontSize = 20, fontStyle = FontStyle.Bold };
                turnBtnSecondary = new GUIStyle(deckBtnBrown) { fontSize = 15, fontStyle = FontStyle.Bold,
                    clipping = TextClipping.Overflow, padding = new RectOffset(6, 6, 4, 4) };
            }
            // Main has two buttons when an attack is possible and one otherwise, Targeting has
            // one, and Attack and AttackTarget have three each. Any other mode draws no box.
            int buttons = hmode == HumanMode.Main ? (humanCanAttack ? 2 : 1)
                : hmode == HumanMode.Targeting ? 1
                : hmode == HumanMode.AttackTarget ? 3
                : hmode == HumanMode.Attack ? 3 : 0;
            if (buttons == 0) return;
            float bh = 54, bg = 8, pad = 16;
            // For example, three buttons give a box 3·54 + 2·8 + 32 = 210 px tall and 302 px wide.
            float bpw = pw + pad * 2, bph = buttons * bh + (buttons - 1) * bg + pad * 2;
            GUI.Box(new Rect(px - pad, py - pad, bpw, bph), GUIContent.none, overPanelStyle);
            float by = py;
            {
                // Goes from 0 to 1 and back about every 1.57 s of unscaled time and drives the
                // alpha of the highlight frames.
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 4f);
                if (hmode == HumanMode.Main)
                {
                    if (humanCanAttack)
                    {
                        Rect ra = new Rect(px, by, pw, bh);
                        if (GUI.Button(ra, T("btn.attack_phase", "Attack phase"), turnBtnPrimary))
                        {
                            // Clearing humanSkipAttack tells the turn logic that the human goes on
                            // to the attack phase.
                            humanSkipAttack = false;
                            humanDone = true;
                        }
                        Frame(ra, new Color(1f, 0.9f, 0.3f, 0.4f + 0.6f * pulse), 3f);
                        by += bh + bg;
                    }
                    Rect re = new Rect(px, by, pw, bh);
                    // When an attack is possible, ending the turn is the secondary choice.
                    // Otherwise it is the only, primary button and gets the pulsing frame.
                    if (GUI.Button(re, humanCanAttack ? T("btn.end_turn_no_attack", "End turn (no attack)")
                                        : T("btn.end_turn", "End turn"), humanCanAttack
                                        ? turnBtnSecondary : turnBtnPrimary))
                    {
                        humanSkipAttack = true;
                        humanDone = true;
                    }
                    if (!humanCanAttack) Frame(re, new Color(1f, 0.9f, 0.3f, 0.4f + 0.6f * pulse), 3f);
                }
                else if (hmode == HumanMode.Targeting)
                {
                    if (GUI.Button(new Rect(px, by, pw, bh), T("btn.cancel", "Cancel"), turnBtnSecondary))
                        CancelTargeting();
                }
                else if (hmode == HumanMode.AttackTarget)
                {
                    // Each of the three buttons sets its own flag together with humanDone, so the
                    // turn logic has to check which flag is set.
                    if (GUI.Button(new Rect(px, by, pw, bh), T("btn.oldest_rest", "Oldest first for the rest"), turnBtnSecondary))
                    { attackTargetDefaultRest = true; humanDone = true; }
                    if (GUI.Button(new Rect(px, by + bh + bg, pw, bh), T("btn.most_hp_rest", "Most HP first for the rest"), turnBtnSecondary))
                    { attackTargetMostHpRest = true; humanDone = true; }
                    by += 2 * (bh + bg);
                    if (GUI.Button(new Rect(px, by, pw, bh), T("btn.cancel_attack", "Cancel attack"), turnBtnSecondary))
                    { attackCancelled = true; humanDone = true; }
                }
                else if (hmode == HumanMode.Attack)
                {
                    // Select all only fills attackPick. The player still has to confirm with the
                    // attack button.
                    if (GUI.Button(new Rect(px, by, pw, bh), T("btn.select_all", "Select all"), turnBtnSecondary))
                        foreach (Creature k in attackEligible) attackPick.Add(k.Id);
                    bool hasPick = attackPick.Count > 0;
                    // Greys out the attack button while nothing is picked. Restoring GUI.enabled
                    // right after keeps the skip button clickable.
                    GUI.enabled = hasPick;
                    Rect ra = new Rect(px, by + bh + bg, pw, bh);
                    // Shows the plain label when every eligible creature is picked. For example,
                    // with 2 of 3 picked it reads "Attack with 2".
                    if (GUI.Button(ra, attackPick.Count >= attackEligible.Count ? T("btn.attack", "Attack")
                                     : TF("btn.attack_with", "Attack with {0}", attackPick.Count), turnBtnPrimary))
                        humanDone = true;
                    GUI.enabled = true;
                    if (hasPick) Frame(ra, new Color(1f, 0.9f, 0.3f, 0.4f + 0.6f * pulse), 3f);
                    // Clears the picks before finishing, so the turn logic sees an empty
                    // selection.
                    if (GUI.Button(new Rect(px, by + 2 * (bh + bg), pw, bh), T("btn.skip_attack", "Skip attack"), turnBtnSecondary))
                    { attackPick.Clear(); humanDone = true; }
                }
            }
        }

        // ---- Intro screen ----
        // Text from StreamingAssets/CardGame/intro.json;
        // images go into any Resources folder as Intro/<name>.png

        void LoadIntro()
        {
            // Starts from an empty list. A read or parse failure only logs a warning, and the
            // fallback below still runs.
            introPages = new System.Collections.Generic.List<IntroPage>();
            try
            {
                string path = Path.Combine(Application.streamingAssetsPath, "CardGame", "intro.json");
                if (File.Exists(path))
                {
                    var f = JsonUtility.FromJson<IntroFile>(File.ReadAllText(path));
                    // The parsed pages replace the list only when the file holds a pages array.
                    if (f != null && f.pages != null) introPages = f.pages;
                }
            }
            catch (Exception e) { Debug.LogWarning("BoardDemo: could not read intro.json. " + e.Message); }
            // Adds a placeholder page so DrawIntro always has at least one page to index.
            if (introPages.Count == 0)
                introPages.Add(new IntroPage { title = "Introduction", text = "TEXT HERE" });
        }

        /// <summary>
        /// Reloads intro.json every time the intro opens. Setting introScrollPage to -1 forces the
        /// first long page to start scrolled to the top.
        /// </summary>
        void BeginIntro(bool returnToMenu)
        {
            LoadIntro();
            introReturnsToMenu = returnToMenu;
            introPage = 0;
            introScrollPage = -1;
            introOpen = true;
            mainMenuOpen = false;
        }

        void EndIntro()
        {
            introOpen = false;
            // When the intro was opened from the main menu, closing it reopens the menu.
            if (introReturnsToMenu) mainMenuOpen = true;
        }

        Texture2D IntroImage(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Misses are cached as null too, so a missing image is looked up in Resources only
            // once.
            if (!introImages.TryGetValue(name, out var tex))
            {
                tex = Resources.Load<Texture2D>("Intro/" + name);
                introImages[name] = tex;
            }
            return tex;
        }

        void DrawIntro()
        {
            // Lays the page out from top to bottom: title, image, body, counter, then buttons.
            // Layout values come from the panel size, so the page adapts to small screens.
            EnsureAdvStyles();
            if (introBodyStyle == null)
            {
                // Both intro styles are built once, and only introBodyStyle is checked.
                introBodyStyle = new GUIStyle(GUI.skin.label) { fontSize = 22, alignment = TextAnchor.UpperCenter, wordWrap = true, richText = true };
                introBodyStyle.normal.textColor = Color.white;
                introPageStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.MiddleCenter };
                introPageStyle.normal.textColor = new Color(1f, 1f, 1f, 0.6f);
            }
            if (introPages == null || introPages.Count == 0) LoadIntro();
            // Keeps the page index valid after a reload that returned fewer pages.
            introPage = Mathf.Clamp(introPage, 0, introPages.Count - 1);
            var pg = introPages[introPage];
            bool isLast = introPage >= introPages.Count - 1;

            // The panel is at most 900×560 and shrinks to keep a 30 px margin on each side of
            // smaller screens.
            float maxW = Mathf.Min(900f, Screen.width - 60f);
            float maxH = Mathf.Min(560f, Screen.height - 60f);
            Rect panel = AdvPanel(maxW, maxH);
            float y = panel.y + 24f;

            // ---- Title ----
            if (!string.IsNullOrEmpty(pg.title))
            {
                GUI.Label(new Rect(panel.x, y, maxW, 44f), pg.title, advTitleStyle);
                y += 52f;
            }

            // ---- Image ----
            Texture2D img = IntroImage(pg.image);
            Rect imgRect = new Rect(0, 0, 0, 0);
            if (img != null)
            {
                // The image height is capped at 38% of the panel height or 260 px, and its width
                // follows the aspect ratio. For example, a 560 px panel gives 212.8 px, so a
                // 400×200 image is drawn 425.6 px wide. Max(1, …) guards against a zero height.
                float maxImgH = Mathf.Min(maxH * 0.38f, 260f);
                float iw = maxImgH * img.width / Mathf.Max(1, img.height);
                imgRect = new Rect(panel.x + (maxW - iw) * 0.5f, y, iw, maxImgH);  // centred horizontally
                GUI.DrawTexture(imgRect, img, ScaleMode.ScaleToFit);
                y += maxImgH + 14f;
            }

            // ---- Body, scrolled if it doesn't fit ----
            Rect textRect = new Rect(panel.x + 50f, y, maxW - 100f, panel.yMax - y - 120f);
            // The text is measured at full width. If it fits, it is drawn as a plain label.
            // Otherwise it goes into a vertical scroll view.
            float textH = introBodyStyle.CalcHeight(new GUIContent(pg.text), textRect.width);
            if (textH <= textRect.height)
                GUI.Label(textRect, pg.text, introBodyStyle);
            else
            {
                // introScrollPage records which page introScroll belongs to, so turning the page
                // resets the scroll to the top.
                if (introScrollPage != introPage) { introScroll = Vector2.zero; introScrollPage = introPage; }
                // Leaves 20 px for the scrollbar and measures again, because the narrower width
                // wraps the text onto more lines.
                float innerW = textRect.width - 20f;
                textH = introBodyStyle.CalcHeight(new GUIContent(pg.text), innerW);
                introScroll = GUI.BeginScrollView(textRect, introScroll, new Rect(0, 0, innerW, textH), false, true);
                GUI.Label(new Rect(0, 0, innerW, textH), pg.text, introBodyStyle);
                GUI.EndScrollView();
            }

            // ---- Page counter ----
            GUI.Label(new Rect(panel.x, panel.yMax - 106f, maxW, 20f),
                (introPage + 1) + " / " + introPages.Count, introPageStyle);

            // ---- Navigation ----
            float btnY = panel.yMax - 76f;
            // footer, bottom-left.
            if (GUI.Button(new Rect(panel.x + 30f, btnY, 130f, 52f), T("intro.skip", "Skip"), deckBtnBrown)) { EndIntro(); return; }
            // Back is drawn only after the first page and sits 10 px left of Next.
            if (introPage > 0 && GUI.Button(new Rect(panel.xMax - 30f - 170f - 10f - 130f, btnY, 130f, 52f), T("intro.back", "Back"), deckBtnBrown))
            { introPage--; return; }
            // On the last page Next becomes Begin and closes the intro. Each button returns at
            // once, so that event skips the keyboard handling and the zoom.
            if (GUI.Button(new Rect(panel.xMax - 30f - 170f, btnY, 170f, 52f), isLast ? T("intro.begin", "Begin") : T("intro.next", "Next"), deckBtnGreen))
            {
                if (isLast) EndIntro(); else introPage++;
                return;
            }
            // Keyboard: Space / Return / Right = next, Left = previous, Esc = skip.
            Event ev = Event.current;
            // The keys mirror the buttons. ev.Use consumes the key so other GUI code in the same
            // pass does not react to it.
            if (ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Space || ev.keyCode == KeyCode.Return
                || ev.keyCode == KeyCode.KeypadEnter || ev.keyCode == KeyCode.RightArrow))
            { ev.Use(); if (isLast) EndIntro(); else introPage++; }
            else if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.LeftArrow && introPage > 0)
            { ev.Use(); introPage--; }
            else if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape)
            { ev.Use(); EndIntro(); }

            // On pages marked "zoom" in intro.json, hovering the image blows it up over the page.
            DrawIntroZoom(pg, img, imgRect);
        }

        // The image zoom: an overlay above the page, drawn on repaint while the mouse is over the image.
        void DrawIntroZoom(IntroPage pg, Texture2D img, Rect r)
        {
            Event ev = Event.current;
            // Works only on Repaint, so the zoom timer is checked and reset once per drawn frame
            // and the overlay is drawn after the page content.
            if (ev.type != EventType.Repaint) return;
            // Any failed condition resets the start time, so the next hover grows again from the
            // thumbnail size. A scale of 1.01 or less disables the zoom.
            if (!pg.zoom || img == null || introZoomScale <= 1.01f || !r.Contains(ev.mousePosition))
            {
                introZoomStart = -1f;
                return;
            }
            // t = 0: thumbnail size; grows to the zoomed size over cardPopTime.
            if (introZoomStart < 0f) introZoomStart = Time.unscaledTime;
            // When cardPopTime is zero or less, the zoom jumps straight to full size.
            float t = cardPopTime > 0f ? Mathf.Clamp01((Time.unscaledTime - introZoomStart) / cardPopTime) : 1f;
            // Quadratic ease-out: for example, halfway through the time gives 0.75 of the growth.
            t = 1f - (1f - t) * (1f - t);  // ease out
            // The target height is the thumbnail height times the scale, capped at the screen
            // height minus 8 and never smaller than the thumbnail. For example, a 200 px image
            // with scale 3 on a 500 px screen grows to 492 px.
            float maxH = Mathf.Max(r.height, Mathf.Min(r.height * introZoomScale, Screen.height - 8f));
            float h = Mathf.Lerp(r.height, maxH, t);
            float w = h * r.width / Mathf.Max(1f, r.height);
            // Keeps the overlay centred on the image while holding a 4 px screen margin. An
            // overlay wider than the screen is pinned at x = 4.
            float zx = Mathf.Clamp(r.center.x - w * 0.5f, 4f, Mathf.Max(4f, Screen.width - w - 4f));
            float zy = Mathf.Clamp(r.center.y - h * 0.5f, 4f, Mathf.Max(4f, Screen.height - h - 4f));
            GUI.DrawTexture(new Rect(zx, zy, w, h), img, ScaleMode.ScaleToFit);
        }

        // ---- Juice: feedback for hits, summons, deaths and big plays ----------------
        void JuiceSummon(CreatureView v)
        {
            // The sound always plays. The visual feedback also needs juiceOn and a live view
            // object.
            PlaySfx("summon", 0.8f);
            if (!juiceOn || v == null || v.go == null) return;
            Pop(v.go, 0.3f);
            AddShake(0.10f);
            PlayFeel(feelSummon, v.go.transform.position, 1f);
        }

        void JuiceDamaged(CreatureView v, int damage)
        {
            // Damage of 5 or more picks the heavier sound. The second argument rises from 0.5 and
            // reaches 1 at damage 4.
            if (damage > 0) PlaySfx(damage >= 5 ? "big_hit" : "hit", Mathf.Clamp01(0.5f + damage / 8f));
            if (!juiceOn || v == null || v.go == null || damage <= 0) return;
            // k reaches 1 at damage 8 and scales every effect. For example, damage 4 gives k 0.5:
            // punch 0.2, shake 0.4, hit stop 0.0825 and intensity 1.0.
            float k = Mathf.Clamp01(damage / 8f);
            Flash(v.go, 0.20f);
            Punch(v.go, 0.1f + 0.2f * k, 0.28f);
            AddShake(0.15f + 0.5f * k);
            HitStop(0.045f + 0.075f * k);
            PlayFeel(damage >= 5 ? feelBigHit : feelHit, v.go.transform.position, 0.5f + k);
        }

        void JuiceDeath(CreatureView v)
        {
            PlaySfx("death", 1f);
            if (!juiceOn || v == null || v.go == null) return;
            AddShake(0.20f);
            PlayFeel(feelDeath, v.go.transform.position, 1f);
        }

        // The damaging spell: a hard shake, a few frames frozen and the big hit feedback on the
        // opposing player, stronger the bigger the hit.
        void JuiceBomb(int owner, float size)
        {
            PlaySfx("bomb", 0.7f + 0.3f * size);
            if (!juiceOn) return;
            AddShake(0.30f + 0.6f * size);
            HitStop(0.08f + 0.07f * size);
            // The feedback plays at the other player's point, so owner has to be 0 or 1.
            PlayFeel(feelBigHit, PlayerPoint(1 - owner), 0.8f + size);
        }

        // Hit size from 0 (weak) to 1 (heavy): the model and the hit effect grow with it.
        // Capped at attack 6.
        float BombSize(int attack) { return Mathf.Clamp01((attack - BombSmallAttack) / (BombBigAttack - BombSmallAttack)); }
        // The spell model:
        float BombModelScale(float size) { return !juiceOn ? 1f : Mathf.Lerp(BombModelMin, BombModelMax, size); }
        // hit effect:
        float BombEffectScale(float size) { return !juiceOn ? 1f : Mathf.Lerp(BombEffectMin, BombEffectMax, size); }

        // Grows a particle effect together with its sub-effects: the emitters scale with the
        // hierarchy, then the root transform is scaled.
        static void ScaleEffect(GameObject fx, float scale)
        {
            // Inactive children are included. Hierarchy scaling makes each emitter follow the root
            // scale, which is multiplied, so a second call compounds with the first.
            foreach (var ps in fx.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;   // child effects scale too
            }
            fx.transform.localScale *= scale;
        }

        // A spell hit short of a kill: a light shake and the hit feedback.
        void JuiceSpellHit(Vector3 at)
        {
            if (!juiceOn) return;
            AddShake(0.25f);
            PlayFeel(feelHit, at, 1f);
        }

        // Watches the players' life and hand (so it works whatever caused the change): a draw sound,
        // a floating number, and a shake, flash and kick on the wounded player's champion.
        void JuicePlayers()
        {
            if (game == null) return;
            // A new game object only resets the baselines and returns, so starting a match does
            // not count the gap from the previous match's life totals as damage.
            if (!ReferenceEquals(juiceGame, game))
            {
                juiceGame = game;
                for (int p = 0; p < SeatCount; p++)
                {
                    juiceLife[p] = game.Players[p].Life;
                    juiceHand[p] = game.Players[p].HandCount;
                }
                return;
            }
            for (int p = 0; p < SeatCount; p++)
            {
                int hand = game.Players[p].HandCount;
                // The draw sound plays only when the hand count grew while the human is playing.
                // The baseline is updated either way.
                if (humanPlays && hand > juiceHand[p])
                    PlaySfx("draw", p == 0 ? 0.8f : 0.4f);
                juiceHand[p] = hand;
                int life = game.Players[p].Life;
                // A positive value means life was lost and a negative one means life was gained.
                // The floater shows the size of the change, and the third argument marks a gain.
                int hit = juiceLife[p] - life;
                juiceLife[p] = life;
                if (hit == 0) continue;
                AddFloater(PlayerPoint(p) + Vector3.up * 1.4f, Mathf.Abs(hit), hit < 0);
                // These hurt reactions run even with juice off. Only the shake, flash and punch
                // below need juiceOn.
                if (hit > 0) { BossMonsterHurt(p); ChampionHurt(p); }
                if (juiceOn && hit > 0)
                {
                    // Size saturates at 10 damage. For example, 5 damage gives size 0.5: shake
                    // 0.5, hit stop 0.1 and punch 0.11.
                    float size = Mathf.Clamp01(hit / 10f);
                    AddShake(0.25f + 0.50f * size);
                    HitStop(0.07f + 0.06f * size);
                    if (champions[p] != null) { Flash(champions[p], 0.22f); Punch(champions[p], 0.06f + 0.10f * size, 0.30f); }
                    PlayFeel(feelPlayerHit, PlayerPoint(p), 0.5f + size);
                }
            }
        }

        void JuiceResult()
        {
            if (humanPlays && game != null)
                EndBattleAudio(game.Winner < 0 ? 0 : (game.Winner == 0 ? 1 : -1));
            BossMonsterResult();
            ChampionResult();
            // There is no shake or win/lose feedback for a game without a winner or one the human
            // did not play.
            if (!juiceOn || !humanPlays || game == null || game.Winner < 0) return;
            bool won = game.Winner == 0;   // human is player 0
            AddShake(won ? 0.30f : 0.70f);
            PlayFeel(won ? feelWin : feelLose, Vector3.zero, 1f);
        }

        bool JuiceBusy(GameObject go)
        {
            // Returns true while a punch or pop coroutine is registered for the object.
            return go != null && punchRoutine.ContainsKey(go);
        }

        // Restores the camera position and clears the pending feedback state.
        void JuiceReset()
        {
            // The camera goes back to its base position before the shake state is dropped, so it
            // is not left offset.
            if (shakeActive && shakeCam != null) shakeCam.position = shakeBasePos;
            shakeActive = false;
            shakeTrauma = 0f;
            punchBase.Clear();
            punchRoutine.Clear();
            flashRoutine.Clear();
            juiceGame = null;
            ResetFeedback();
            StopMusic();
        }

        void PlayFeel(MoreMountains.Feedbacks.MMF_Player player, Vector3 at, float intensity)
        {
            if (!juiceOn || player == null) return;
            player.PlayFeedbacks(at, intensity);
        }

        // Screen shake: trauma decays in LateUpdate and moves the camera on top of whatever
        // position it had this frame (that position is remembered and restored).
        void AddShake(float amount)
        {
            if (!juiceOn) return;
            // Trauma is scaled by juiceStrength and capped at 1. For example, at strength 1 two
            // 0.6 hits add up to 1, not 1.2.
            shakeTrauma = Mathf.Min(1f, shakeTrauma + amount * juiceStrength);
        }

        void LateUpdate()
        {
            // Does nothing when there is no trauma and no shake is in progress.
            if (shakeTrauma <= 0f && !shakeActive) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            Transform tr = cam.transform;
            if (shakeTrauma > 0f)
            {
                // The base position is captured when a shake episode starts or when the main
                // camera changes during one.
                if (!shakeActive || shakeCam != tr)
                {
                    shakeCam = tr;
                    shakeBasePos = tr.position;
                    shakeActive = true;
                }
                // The offset grows with trauma squared. For example, trauma 0.5 gives at most
                // 0.1125 units per axis. Each noise value is remapped to -1..1, and x and y sample
                // different noise axes so they move independently.
                float t = shakeTrauma * shakeTrauma;
                float nx = (Mathf.PerlinNoise(Time.unscaledTime * 38f, 0.1f) - 0.5f) * 2f;
                float ny = (Mathf.PerlinNoise(0.7f, Time.unscaledTime * 38f) - 0.5f) * 2f;
                tr.position = shakeBasePos + (tr.right * nx + tr.up * ny) * (t * 0.45f);
                // Trauma decays linearly by 2.2 per second of unscaled time, so the
                // shake still runs during a hit stop.
                shakeTrauma = Mathf.Max(0f, shakeTrauma - 2.2f * Time.unscaledDeltaTime);
            }
            // Once trauma reaches zero, the camera is put back exactly at the base position.
            if (shakeTrauma <= 0f && shakeActive)
            {
                if (shakeCam != null) shakeCam.position = shakeBasePos;
                shakeActive = false;
            }
        }

        void StartPunch(GameObject go, System.Collections.IEnumerator routine)
        {
            // Only one scale coroutine runs per object. Starting another stops the previous one,
            // so punch and pop never both write localScale.
            if (punchRoutine.TryGetValue(go, out Coroutine running) && running != null)
                StopCoroutine(running);
            punchRoutine[go] = StartCoroutine(routine);
        }

        void Punch(GameObject go, float amount, float seconds)
        {
            if (!juiceOn || go == null) return;
            // The rest scale is recorded only when none is stored yet. An interrupted punch
            // therefore keeps the true rest scale instead of its distorted mid-punch scale.
            if (!punchBase.TryGetValue(go, out Vector3 baseScale))
            {
                baseScale = go.transform.localScale;
                punchBase[go] = baseScale;
            }
            StartPunch(go, PunchRoutine(go, baseScale, amount * juiceStrength, seconds));
        }

        void Pop(GameObject go, float seconds)
        {
            if (!juiceOn || go == null) return;
            if (!punchBase.TryGetValue(go, out Vector3 baseScale))
            {
                baseScale = go.transform.localScale;
                punchBase[go] = baseScale;
            }
            StartPunch(go, PopRoutine(go, baseScale, seconds));
        }

        System.Collections.IEnumerator PunchRoutine(GameObject go, Vector3 baseScale, float amount, float seconds)
        {
            float t = 0f;
            while (t < seconds)
            {
                if (go == null) { punchBase.Remove(go); punchRoutine.Remove(go); yield break; }
                t += Time.unscaledDeltaTime;
                float k = Mathf.Clamp01(t / seconds);
                // The swell is 0 at both ends and peaks near 0.58 at about a third of the
                // duration. For example, amount 0.2 widens x and z by about 11.6% and flattens y
                // by about 13.9%.
                float swell = Mathf.Sin(k * Mathf.PI) * (1f - k);   // up and back to 0
                go.transform.localScale = new Vector3(baseScale.x * (1f + amount * swell),
                    baseScale.y * (1f - amount * swell * 1.2f), baseScale.z * (1f + amount * swell));
                yield return null;
            }
            // At the end the rest scale is restored and both entries are removed, which frees the
            // object for JuiceBusy.
            if (go != null) go.transform.localScale = baseScale;
            punchBase.Remove(go);
            punchRoutine.Remove(go);
        }

        // Grows like the hand cards (Back ease), for summoning.
        System.Collections.IEnumerator PopRoutine(GameObject go, Vector3 baseScale, float seconds)
        {
            float t = 0f;
            while (t < seconds)
            {
                if (go == null) { punchBase.Remove(go); punchRoutine.Remove(go); yield break; }
                t += Time.unscaledDeltaTime;
                float k = Mathf.Clamp01(t / seconds);
                const float c1 = 1.70158f, c3 = c1 + 1f;
                // e runs from 0 at the start to 1 at the end and overshoots 1 in between.
                // LerpUnclamped lets that overshoot through, so the object starts at
                // 0.55 times its rest scale, swells past it and settles.
                float e = 1f + c3 * Mathf.Pow(k - 1f, 3) + c1 * Mathf.Pow(k - 1f, 2);   // Back.EaseOut
                go.transform.localScale = baseScale * Mathf.LerpUnclamped(0.55f, 1f, e);
                yield return null;
            }
            if (go != null) go.transform.localScale = baseScale;
            punchBase.Remove(go);
            punchRoutine.Remove(go);
        }

        void Flash(GameObject go, float seconds)
        {
            if (!juiceOn || go == null) return;
            // Flashes use their own dictionary, so a flash and a punch can run on the same object
            // at once.
            if (flashRoutine.TryGetValue(go, out Coroutine running) && running != null)
                StopCoroutine(running);
            flashRoutine[go] = StartCoroutine(FlashRoutine(go, seconds));
        }

        System.Collections.IEnumerator FlashRoutine(GameObject go, float seconds)
        {
            // One property block is shared by all renderers. It is reloaded from each renderer
            // before being set, so other overrides on that renderer are kept.
            if (juiceMpb == null) juiceMpb = new MaterialPropertyBlock();
            Renderer[] rends = go.GetComponentsInChildren<Renderer>();
            float t = 0f;
            while (t < seconds)
            {
                if (go == null) { flashRoutine.Remove(go); yield break; }
                t += Time.unscaledDeltaTime;
                float k = Mathf.Clamp01(t / seconds);
                // The tint starts reddish and fades to white over the duration, multiplied into
                // each material's own colour.
                Color tint = Color.Lerp(new Color(1f, 0.3f, 0.25f, 1f), Color.white, k);
                for (int i = 0; i < rends.Length; i++)
                {
                    Renderer r = rends[i];
                    // Particle renderers are skipped, so the flash tints only the model.
                    if (r == null || r is ParticleSystemRenderer) continue;
                    Material m = r.sharedMaterial;
                    if (m == null) continue;
                    r.GetPropertyBlock(juiceMpb);
                    if (m.HasProperty(JuiceBaseColorId)) juiceMpb.SetColor(JuiceBaseColorId, m.GetColor(JuiceBaseColorId) * tint);
                    if (m.HasProperty(JuiceColorId))     juiceMpb.SetColor(JuiceColorId,     m.GetColor(JuiceColorId)     * tint);
                    r.SetPropertyBlock(juiceMpb);
                }
                yield return null;
            }
            // Passing null clears the overrides, so the materials show their own colours again.
            for (int i = 0; i < rends.Length; i++)
                if (rends[i] != null) rends[i].SetPropertyBlock(null);
            flashRoutine.Remove(go);
        }

        // ---- Logs ----

        // One line in duel_logs\session_<when>.txt: the header (version, machine) comes first, so a
        // sent log file names both the game build and the computer. Unity's own errors, asserts and
        // exceptions are appended there too; the last 20 session files are kept.
        void LogEvent(string message)
        {
            // Every file error is swallowed, so logging never throws into game code.
            try
            {
                // The first call in a session creates the file and writes the header.
                if (sessionLogPath == null)
                {
                    string dir = DuelLogFolder();
                    Directory.CreateDirectory(dir);
                    sessionLogPath = Path.Combine(dir, "session_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
                    var head = new StringBuilder();
                    head.AppendLine("Session log " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    head.AppendLine("Game version " + Application.version + ", Unity " + Application.unityVersion
                        + (Application.isEditor ? " (editor)" : " (build)"));
                    head.AppendLine(SystemInfo.operatingSystem + " | " + SystemInfo.processorType + " | "
                        + SystemInfo.systemMemorySize + " MB RAM | " + SystemInfo.graphicsDeviceName + " | "
                        + Screen.width + "x" + Screen.height);
                    head.AppendLine();
                    File.WriteAllText(sessionLogPath, head.ToString());
                    // The count includes the file just created, so at most 20 session files
                    // remain. File names start with yyyyMMdd_HHmmss, so ordinal order is oldest
                    // first.
                    string[] older = Directory.GetFiles(dir, "session_*.txt");
                    if (older.Length > 20)
                    {
                        Array.Sort(older, StringComparer.Ordinal);           // names start with the date
                        for (int i = 0; i < older.Length - 20; i++) try { File.Delete(older[i]); } catch (Exception) { }
                    }
                    // The callback is hooked only once per component. LogEvent never writes
                    // through Debug, so the callback cannot feed itself.
                    if (!sessionLogHooked)
                    {
                        Application.logMessageReceived += OnUnityLog;
                        sessionLogHooked = true;
                    }
                }
                // Each line is stamped with the local time of day.
                File.AppendAllText(sessionLogPath, "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + message + Environment.NewLine);
            }
            catch (Exception) { }
        }

        void OnUnityLog(string condition, string stackTrace, LogType type)
        {
            // Only errors, asserts and exceptions are written, with the stack trace on the
            // following lines when there is one. Warnings and plain logs are ignored.
            switch (type)
            {
                case LogType.Error:
                case LogType.Assert:
                case LogType.Exception:
                    LogEvent(type + ": " + condition
                        + (string.IsNullOrEmpty(stackTrace) ? "" : Environment.NewLine + stackTrace.TrimEnd()));
                    break;
            }
        }

        void OnDestroy()
        {
            // Removes the callback from Application.logMessageReceived, so a destroyed component
            // is no longer called.
            if (sessionLogHooked)
            {
                Application.logMessageReceived -= OnUnityLog;
                sessionLogHooked = false;
            }
        }

        void OnApplicationQuit()
        {
            // A game still running at quit is written with "quit" before the closing session line.
            if (game != null && !game.IsOver) WriteDuelLog("quit");
            LogEvent("Application closed.");
        }

        // Opens the folder where the session logs and duel logs are kept.
        void OpenLogFolder()
        {
            try
            {
                string dir = DuelLogFolder();
                Directory.CreateDirectory(dir);
                // Backslashes are turned into forward slashes to build a file URL from a Windows
                // path.
                Application.OpenURL("file:///" + dir.Replace('\\', '/'));
            }
            catch (Exception e) { Debug.LogWarning("Could not open the log folder: " + e.Message); }
        }

        // Where the log files go: the persistent data folder in a build, and the project
        // folder (beside Assets) in the editor.
        static string DuelLogFolder()
        {
            // In the editor the parent of the Assets folder is the project folder.
            string baseDir = Application.isEditor
                ? Directory.GetParent(Application.dataPath).FullName
                : Application.persistentDataPath;
            return Path.Combine(baseDir, "duel_logs");
        }

        void WriteDuelLogIfDone()
        {
            if (game == null) return;
            // Writes only when the finished game is a different object from loggedGame, compared
            // by reference.
            if (game.IsOver && !ReferenceEquals(loggedGame, game))
                WriteDuelLog(null);
        }
    }
}
