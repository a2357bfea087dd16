/*
 * The human player's side of a practice or adventure duel: the main phase and attack choice that
 * RunGame waits on, the clicks that turn a hand card or a target into an engine action, and the
 * IMGUI helpers the board draws with. Every choice ends as one of game.GetLegalActions() or a
 * game.Attack call in RunGame, so the engine alone decides what is legal. Also places the two
 * champions on the board at the start of a match and removes them at its end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CardGame.Engine;
using UnityEngine;

namespace CardGame.Board
{
    public partial class BoardDemo : MonoBehaviour
    {
        // ==================================================================
        // MENU AND MATCH START
        // ==================================================================

        /// <summary>
        /// Leaves the match for the deck menu. An adventure duel is abandoned instead, which
        /// counts as a loss and goes back to the map.
        /// </summary>
        private void OpenMenu()
        {
            if (advActive && advNode != null) { AbandonAdventureDuel(); return; }
            EndDuel();
            menuOpen = true;
        }

        /// <summary>Stops the match's coroutines and removes its game, views and deck overrides.</summary>
        private void EndDuel()
        {
            StopAllCoroutines();
            ClearViews();
            ResetHuman();
            game = null;
            humanDeckOverride = null;
            opponentDeckOverride = null;
        }

        /// <summary>Starts a practice duel with starter deck deckIndex (or the deck override) against a random starter deck.</summary>
        private void StartHumanMatch(int deckIndex)
        {
            menuOpen = false;
            builderOpen = false;
            opponentDeckOverride = null;
            deckIndexA = deckIndex;
            // The opponent gets a random starter deck and the match a new seed, from 1 to 999999.
            deckIndexB = UnityEngine.Random.Range(0, Mathf.Max(1, data.Decks.Count));
            seed = UnityEngine.Random.Range(1, 1000000);
            StartMatch();
        }

        /// <summary>Forgets every choice in progress, so a new match starts with no mode or pick.</summary>
        private void ResetHuman()
        {
            hmode = HumanMode.None;
            humanLegal.Clear();
            targetingHand = -1;
            targetOptions.Clear();
            attackPick.Clear();
            attackEligible.Clear();
            humanAttackTargets.Clear();
            humanAttackIds = null;
            humanAction = null;
            humanDone = humanSkipAttack = humanCanAttack = false;
            attackTargetDefaultRest = attackTargetMostHpRest = attackCancelled = false;
            humanMessage = "";
        }

        /// <summary>Winner 0 is the human (seat 0), a negative Winner is a draw.</summary>
        private string HumanResultText()
        {
            if (game.Winner < 0) return T("end.draw", "Draw");
            return game.Winner == HumanSeat ? T("end.victory", "Victory") : T("end.defeat", "Defeat");
        }

        // ==================================================================
        // TURN FLOW (waited on by RunGame)
        // ==================================================================

        /// <summary>
        /// Offers the legal actions one at a time until the player ends the main phase; each chosen
        /// action is applied and animated like an AI's. The 500 guard matches AiMainPhase.
        /// </summary>
        IEnumerator HumanMainPhase()
        {
            int guard = 0;
            while (!game.IsOver && guard++ < 500)
            {
                humanLegal = game.GetLegalActions().FindAll(a => a.Kind != ActionKind.DoneMain);
                humanCanAttack = game.GetEligibleAttackers().Count > 0;
                humanAction = null;
                humanDone = false;
                humanSkipAttack = false;
                hmode = HumanMode.Main;
                while (humanAction == null && !humanDone) yield return null;
                hmode = HumanMode.None;
                if (humanAction == null) break;
                GameAction act = humanAction.Value;
                humanAction = null;
                yield return ApplyAnimated(act, 0.3f);
            }
            hmode = HumanMode.None;
            humanLegal.Clear();
        }

        /// <summary>
        /// The player picks attackers, then, while the other side has more than one creature, a
        /// blocker for each. The result goes out through humanAttackIds and humanAttackTargets.
        /// </summary>
        IEnumerator HumanChooseAttackers(IReadOnlyList<Creature> eligible)
        {
            attackEligible = new List<Creature>(eligible);
            attackPick.Clear();
            humanAttackTargets.Clear();
            humanAttackIds = null;
            attackTargetDefaultRest = attackTargetMostHpRest = attackCancelled = false;
            humanDone = false;
            hmode = HumanMode.Attack;
            while (!humanDone) yield return null;

            // Board order, as the engine resolves them.
            List<int> picked = attackEligible.FindAll(c => attackPick.Contains(c.Id)).ConvertAll(c => c.Id);
            if (game.Players[1 - game.Current].Board.Count > 1)
            {
                for (int i = 0; i < picked.Count; i++)
                {
                    attackTargetFor = picked[i];
                    attackTargetPicked = 0;
                    humanDone = false;
                    hmode = HumanMode.AttackTarget;
                    while (!humanDone && attackTargetPicked == 0) yield return null;
                    if (attackCancelled) { picked.Clear(); humanAttackTargets.Clear(); break; }
                    if (attackTargetPicked != 0) { humanAttackTargets[picked[i]] = attackTargetPicked; continue; }
                    // Oldest first is the engine's own order, so those attackers get no entry.
                    if (attackTargetMostHpRest)
                        for (int j = i; j < picked.Count; j++) humanAttackTargets[picked[j]] = Game.MostHealthFirst;
                    break;
                }
            }
            humanAttackIds = picked;
            hmode = HumanMode.None;
        }

        // ==================================================================
        // CLICKS AND TARGETS
        // ==================================================================

        /// <summary>
        /// A card with no legal action says why; one with a single target is played at once;
        /// otherwise the player picks among its targets.
        /// </summary>
        private void OnHandCardClicked(int i)
        {
            List<GameAction> options = humanLegal.FindAll(a => a.HandIndex == i);
            if (options.Count == 0)
            {
                Say(BlockedReason(game.Players[HumanSeat].Hand[i], game.Players[HumanSeat]) ?? T("block.cannot", "You can't play that now"));
                return;
            }
            if (options.TrueForAll(a => a.Target == options[0].Target && a.TargetId == options[0].TargetId))
            {
                humanAction = Largest(options);
                return;
            }
            targetingHand = i;
            targetOptions = options;
            hmode = HumanMode.Targeting;
        }

        private bool IsTarget(TargetKind kind, int id)
        {
            return targetOptions.Exists(a => a.Target == kind && a.TargetId == id);
        }

        /// <summary>Hands the engine the chosen target's action; a shield buys as many as the mana allows.</summary>
        private void PickTarget(TargetKind kind, int id)
        {
            List<GameAction> options = targetOptions.FindAll(a => a.Target == kind && a.TargetId == id);
            if (options.Count == 0) return;
            humanAction = Largest(options);
            CancelTargeting();
        }

        static GameAction Largest(List<GameAction> options)
        {
            GameAction best = options[0];
            foreach (GameAction a in options) if (a.Amount > best.Amount) best = a;
            return best;
        }

        private void CancelTargeting()
        {
            hmode = HumanMode.Main;
            targetingHand = -1;
            targetOptions.Clear();
        }

        private void Say(string s)
        {
            humanMessage = s;
            humanMessageUntil = Time.unscaledTime + 2.5f;
        }

        // ==================================================================
        // THE HUMAN'S OVERLAY
        // ==================================================================

        private void EnsureHumanStyles()
        {
            if (cardNameStyle != null) return;
            cardNameStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            cardNameStyle.normal.textColor = Color.white;
            cardBodyStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.UpperCenter, wordWrap = true };
            cardBodyStyle.normal.textColor = Color.white;
            statStyle = new GUIStyle(cardNameStyle) { fontSize = 18, wordWrap = false };
            statSmallStyle = new GUIStyle(cardNameStyle) { fontSize = 13, wordWrap = false };
            bannerStyle = new GUIStyle(cardNameStyle) { fontSize = 22 };
            heroStyle = new GUIStyle(cardNameStyle) { fontSize = 15 };
            lifeFull = Resources.Load<Texture2D>("UI/LifeFull");
            lifeEmpty = Resources.Load<Texture2D>("UI/LifeEmpty");
        }

        /// <summary>
        /// The player's panels, the click areas over creatures for the current mode, the hand and
        /// the turn panel. Esc or a right click cancels a target pick.
        /// </summary>
        private void DrawHumanUi()
        {
            EnsureHumanStyles();
            EnsureOverStyles();
            bool myTurn = !game.IsOver && game.Current == HumanSeat && !firstTurnPopup;
            Event e = Event.current;
            if (myTurn && hmode == HumanMode.Targeting &&
                ((e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) || (e.type == EventType.MouseDown && e.button == 1)))
            {
                CancelTargeting();
                e.Use();
            }
            DrawHeroes();
            Camera cam = Camera.main;
            if (myTurn && cam != null)
            {
                foreach (CreatureView v in views.Values)
                {
                    Rect r;
                    if (v.go == null || !ObjectHitRect(v.go, cam, out r)) continue;
                    Creature c = v.creature;
                    bool mine = c.Owner == HumanSeat;
                    bool click = false;
                    if (hmode == HumanMode.Targeting)
                        click = IsTarget(mine ? TargetKind.OwnCreature : TargetKind.EnemyCreature, c.Id);
                    else if (hmode == HumanMode.Attack)
                        click = mine && attackEligible.Exists(k => k.Id == c.Id);
                    else if (hmode == HumanMode.AttackTarget)
                        click = !mine;
                    if (!click) continue;
                    bool picked = hmode == HumanMode.Attack && attackPick.Contains(c.Id);
                    MarkHighlight(v.go, picked ? CardBoxSelected : Color.yellow, !picked);
                    GUI.Label(new Rect(r.x, r.y, r.width, 20f), c.Def.Name, heroStyle);
                    if (!GUI.Button(r, GUIContent.none, GUIStyle.none)) continue;
                    if (hmode == HumanMode.Targeting) PickTarget(mine ? TargetKind.OwnCreature : TargetKind.EnemyCreature, c.Id);
                    else if (hmode == HumanMode.Attack) { if (!attackPick.Remove(c.Id)) attackPick.Add(c.Id); }
                    else attackTargetPicked = c.Id;
                }
            }
            DrawHand(myTurn);
            DrawSidePanel(myTurn);
        }

        /// <summary>A border of the given thickness inside r.</summary>
        private void Frame(Rect r, Color c, float thick)
        {
            Color old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, thick), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x, r.yMax - thick, r.width, thick), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x, r.y + thick, thick, r.height - 2f * thick), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.xMax - thick, r.y + thick, thick, r.height - 2f * thick), Texture2D.whiteTexture);
            GUI.color = old;
        }

        /// <summary>The globe fills from the bottom by frac; without its textures a plain red fill stands in.</summary>
        private void DrawLifeGlobe(Rect r, float frac)
        {
            frac = Mathf.Clamp01(frac);
            Rect fill = new Rect(r.x, r.yMax - r.height * frac, r.width, r.height * frac);
            if (lifeFull != null && lifeEmpty != null)
            {
                GUI.DrawTexture(r, lifeEmpty, ScaleMode.StretchToFill, true);
                GUI.DrawTextureWithTexCoords(fill, lifeFull, new Rect(0f, 0f, 1f, frac), true);
                return;
            }
            Color old = GUI.color;
            GUI.color = new Color(0.1f, 0.05f, 0.05f, 0.8f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = new Color(0.8f, 0.1f, 0.1f, 0.9f);
            GUI.DrawTexture(fill, Texture2D.whiteTexture);
            GUI.color = old;
        }

        private void DrawPoisonTag(Rect r, int level)
        {
            DrawTag(r, new Color(0.25f, 0.55f, 0.1f, 0.85f), TF("tag.poison", "Poison {0}", level));
        }

        private void DrawCostCapTag(Rect r, int cap)
        {
            DrawTag(r, new Color(0.15f, 0.3f, 0.6f, 0.85f), TF("tag.cost_cap", "Costs capped at {0}", cap));
        }

        private void DrawTag(Rect r, Color back, string text)
        {
            Color old = GUI.color;
            GUI.color = back;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = old;
            GUI.Label(r, text, heroStyle);
        }

        /// <summary>
        /// The GUI-space rect around every renderer of go, or false when it has none or any corner
        /// is behind the camera.
        /// </summary>
        private bool ObjectHitRect(GameObject go, Camera cam, out Rect rect)
        {
            rect = default;
            Renderer[] renderers = go.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) return false;
            Bounds b = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++) b.Encapsulate(renderers[i].bounds);
            float xMin = float.MaxValue, yMin = float.MaxValue, xMax = float.MinValue, yMax = float.MinValue;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
                Vector3 sp = cam.WorldToScreenPoint(corner);
                if (sp.z <= 0f) return false;
                xMin = Mathf.Min(xMin, sp.x); xMax = Mathf.Max(xMax, sp.x);
                yMin = Mathf.Min(yMin, Screen.height - sp.y); yMax = Mathf.Max(yMax, Screen.height - sp.y);
            }
            rect = Rect.MinMaxRect(xMin, yMin, xMax, yMax);
            return true;
        }

        // ==================================================================
        // CHAMPIONS ON THE BOARD
        // ==================================================================

        /// <summary>
        /// Seat 0 shows the chosen champion; seat 1 the boss monster at a boss node, the mini-boss
        /// body at a mini boss, else its random champion. An unassigned prefab leaves the seat empty.
        /// </summary>
        private void SpawnChampions()
        {
            if (!showChampions) return;
            for (int p = 0; p < SeatCount; p++)
            {
                bool boss = p == 1 && advActive && advNode != null && advNode.type == NodeType.Boss;
                GameObject monster = boss ? BossMonsterPrefab() : null;
                GameObject prefab = p == 0 ? ChampionPrefab(humanChampionId) ?? playerChampion
                    : boss ? monster ?? bossChampion
                    : advActive && advNode != null && advNode.type == NodeType.MiniBoss ? miniBossChampion
                    : ChampionPrefab(oppChampionId) ?? opponentChampion;
                if (prefab == null) continue;
                Vector3 pos = ChampionPosition(p);
                GameObject go = Instantiate(prefab, pos, Facing(p));
                FitHeight(go, championHeight);
                champions[p] = go;
                championBase[p] = pos;
                if (monster != null) SetupBossMonster(go, p);
                else SetupChampionAnim(go, p);
            }
        }

        private void DestroyChampions()
        {
            for (int p = 0; p < SeatCount; p++)
            {
                if (champions[p] != null) Destroy(champions[p]);
                champions[p] = null;
            }
            ClearChampionAnims();
            ClearBossMonster();
        }

        private void UpdateChampions()
        {
            UpdateBossMonsterAnim();
        }
    }
}
