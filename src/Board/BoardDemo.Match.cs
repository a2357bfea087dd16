/*
 * Runs a card match as a Unity coroutine that alternates seats until the engine reports the game
 * is over. Each turn goes through a main phase, one action at a time so each play can animate,
 * then an optional attack phase. After each engine step, Sync brings the `views` dictionary
 * (creature id to on-screen view) in line with the engine boards: it spawns new creatures, shows
 * damage and healing numbers, and removes the dead. Every pause goes through Wait, so the Pause
 * button and the speed setting slow or stop the whole sequence. OnGUI draws the overlay each GUI
 * event: pre-match screens take priority, then status lines, pacing buttons, mana orbs, the log,
 * floating numbers and the result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CardGame.Data;
using CardGame.Engine;
using UnityEngine;
using UnityEngine.UI;

namespace CardGame.Board
{
    public partial class BoardDemo : MonoBehaviour
    {
        /// <summary>
        /// Both agents are created even when a human holds seat 0, but seat 0's agent is then never
        /// asked for anything, because turns with active 0 go through the human coroutines. In
        /// adventure human matches DifficultyAgent() is called once for each seat. Each agent gets
        /// its own Rng, built from the match seed XORed with a different constant.
        /// </summary>
        IEnumerator RunGame()
        {
            // Adventure rolls the opponent's difficulty per match; custom/duel keep the dropdowns.
            var agents = new[]
            {
                AgentFactory.Create(advActive && humanPlays ? DifficultyAgent() : agentA, new Rng((ulong)seed ^ 0xA5A5A5A5ul)),
                AgentFactory.Create(advActive && humanPlays ? DifficultyAgent() : agentB, new Rng((ulong)seed ^ 0x5A5A5A5Aul)),
            };

            // Hold the match behind the opening card until it's gone.
            while (firstTurnPopup) yield return null;

            // Battle audio starts only in human matches, and only after the opening popup has
            // closed.
            if (humanPlays)
                StartBattleAudio();

            while (!game.IsOver)
            {
                // The seat is read before BeginTurn and kept for the whole turn, so the same
                // seat's agent and view are used throughout.
                int active = game.Current;
                bool human = humanPlays && active == 0;
                game.BeginTurn();
                // Sync runs here so whatever BeginTurn changed on the boards is shown before any
                // action.
                Sync();
                yield return Wait(0.5f);

                // One view of the game for the active seat is built per turn and shared by the
                // main phase and the attack choice.
                var view = new GameView(game, active);

                // Main phase: actions one at a time so each play animates.
                if (human)
                    yield return HumanMainPhase();
                else
                    yield return AiMainPhase(agents[active], view);

                // The attack phase is skipped if the main phase already ended the game, or if the
                // human chose to skip attacking.
                if (!game.IsOver && !(human && humanSkipAttack))
                {
                    // With no eligible attackers nobody is asked to choose, and no attack
                    // animation runs.
                    var eligible = game.GetEligibleAttackers();
                    if (eligible.Count > 0)
                    {
                        IReadOnlyList<int> attackers;
                        if (human)
                        {
                            // A coroutine cannot return a value, so the human's picks come back
                            // through the humanAttackIds and humanAttackTargets fields.
                            yield return HumanChooseAttackers(eligible);
                            attackers = humanAttackIds;
                        }
                        else
                        {
                            attackers = agents[active].ChooseAttackers(view, eligible);
                        }
                        // game.Attack is only called inside AnimateAttack, so a null or empty
                        // selection leaves the board untouched. Explicit targets are passed only
                        // for a human; AI lunges go to the first defender or to the face.
                        if (attackers != null && attackers.Count > 0)
                            yield return AnimateAttack(attackers, view, human ? humanAttackTargets : null);
                    }
                }

                // EndTurn is followed by Sync so end-of-turn board changes are drawn before the
                // short pause.
                game.EndTurn();
                Sync();
                yield return Wait(0.2f);
            }

            // This final Sync shows the last deaths and numbers before the result effects start.
            Sync();

            JuiceResult();
        }

        /// <summary>One AI main phase: apply its chosen action and wait for the result
        /// before asking again, so each card play animates on its own.</summary>
        IEnumerator AiMainPhase(IAgent agent, GameView view)
        {
            // The guard caps one main phase at 500 applied actions, so an agent that never returns
            // EndMain cannot keep the coroutine looping forever.
            int guard = 0;
            while (!game.IsOver && guard++ < 500)
            {
                // Legal actions are fetched again on every pass, because each applied action
                // changes mana, hand and board.
                var legal = game.GetLegalActions();
                var act = agent.ChooseMainAction(view, legal);
                if (act.Kind == ActionKind.DoneMain) break;
                yield return ApplyAnimated(act, 0.5f);
            }
        }

        /// <summary>Apply one main-phase action, with a pause after for the result.</summary>
        IEnumerator ApplyAnimated(GameAction act, float after)
        {
            // The card is read from the hand by HandIndex before game.Apply runs. This way its
            // name, cost and definition come from the hand as the action saw it.
            CardDef played = null, spell = null;
            if (act.Kind == ActionKind.PlayCreature) played = game.Players[game.Current].Hand[act.HandIndex];
            if (act.Kind == ActionKind.CastSpell) spell = game.Players[game.Current].Hand[act.HandIndex];
            // The owner is captured before Apply, so animations and messages stay attached to the
            // seat that acted.
            int owner = game.Current;
            // Opponent messages only appear in human matches, and only for seat 1's actions.
            if (humanPlays && owner != 0)
            {
                // AI play / cast lines: "Opponent plays X (cost N)" / "Opponent casts X"
                if (played != null)
                    Say(TF("say.plays", "Opponent plays {0} (cost {1})", played.Name, played.Cost));
                else if (spell != null)
                    Say(TF("say.casts", "Opponent casts {0}", spell.Name));
            }

            // The card flies before the engine applies it, so the play is seen first. Actions that
            // are neither a creature play nor a spell go straight to Apply.
            if (played != null || spell != null)
            {
                BossMonsterCast(owner);
                ChampionCast(owner);

                PlaySfx("card_play", 0.7f);
                yield return FlyCard(act, played ?? spell, owner);
            }

            game.Apply(act);
            // Reset to -1 once the card has been applied and its flight is over.
            flyingHandIndex = -1;

            // The spell is animated after Apply but before Sync, so a creature it kills still has
            // a view to aim at. Its death and number then show at the Sync below.
            if (spell != null)
                yield return PlaySpell(spell, act, owner);

            Sync();
            // A OneShot creature also gets its own blast model and effect near the owner's side
            // once the board is synced.
            if (played != null && played.OneShot)
                ShowOneShot(played, owner);
            yield return Wait(after);
        }

        /// <summary>Lunge, the strike, recoil home; then the damage lands and rests longer so it reads.</summary>
        IEnumerator AnimateAttack(IReadOnlyList<int> ids, GameView view, IDictionary<int, int> targets = null)
        {
            // AI attack line: "Opponent attacks with N creature(s)"
            if (humanPlays && game.Current != 0)
                Say(ids.Count == 1
                    ? TF("say.attacks_one", "Opponent attacks with {0} creature", ids.Count)
                    : TF("say.attacks_many", "Opponent attacks with {0} creatures", ids.Count));

            // PrepareLunge gives each attacker a lunge target and returns one hit point per struck
            // target. WaitArrive then holds for up to 1.5 scaled seconds while they travel.
            var hitPoints = PrepareLunge(ids, view, targets);
            yield return WaitArrive(ids, 1.5f);

            // The attack noise and the strike begin together.
            PlaySfx("attack", 1f);
            // Each attacker still on screen plays its strike; BackToIdle returns it to Idle after
            // 0.9 s.
            foreach (int id in ids)
                if (views.TryGetValue(id, out var v))
                    PlayOnce(v.anim, AttackStates, 0.9f);
            yield return Wait(0.4f);

            // The engine resolves the attack 0.4 scaled seconds into the strike, so damage lands
            // mid-swing rather than at the lunge.
            game.Attack(ids, targets);
            // One hit effect is spawned per target position from PrepareLunge, not per attacker.
            foreach (var hit in hitPoints)
                Vfx("melee.hit", hit, Quaternion.identity, 2.5f);

            // Sync turns the attack's results into damage numbers, hurt animations and deaths.
            Sync();
            yield return Wait(0.9f);
            // Lunging is cleared only for attackers still in views; one killed in the exchange was
            // already removed by Sync.
            foreach (int id in ids)
                if (views.TryGetValue(id, out var v)) v.lunging = false;
            yield return Wait(0.6f);
        }

        /// <summary>
        /// Counts scaled time, and counts none while paused. Speed is floored at 0.1, so a wait
        /// always finishes. At speed 2 a 0.5 s wait takes about 0.25 real seconds. A zero or
        /// negative duration returns without yielding a frame.
        /// </summary>
        IEnumerator Wait(float seconds)
        {
            float t = 0f;
            while (t < seconds) { if (!paused) t += Time.deltaTime * Mathf.Max(0.1f, speed); yield return null; }
        }

        /// <summary>Reconcile board views with the engine: destroy the dead, spawn and move the rest.</summary>
        void Sync()
        {
            // Each seat is reconciled separately, and views are matched to that seat by the owner
            // of their creature.
            for (int p = 0; p < SeatCount; p++)
            {
                var alive = game.Players[p].Board;

                // Ids to remove are collected first, because removing from a Dictionary while
                // enumerating it throws.
                var toRemove = new List<int>();
                foreach (var kv in views)
                    if (kv.Value.creature.Owner == p && !ContainsId(alive, kv.Key)) toRemove.Add(kv.Key);

                foreach (int id in toRemove)
                {
                    var v = views[id];
                    views.Remove(id);
                    if (v.go != null)
                    {
                        // A dead creature's number shows the health the view last knew. The object
                        // is destroyed 1.8 s later, so the Die animation and death effect can
                        // play.
                        AddFloater(FloaterPoint(v), v.lastHealth, false);
                        TryPlay(v.anim, "Die", 0.1f);
                        JuiceDeath(v);
                        Destroy(v.go, 1.8f);
                    }
                }

                for (int i = 0; i < alive.Count; i++)
                {
                    var c = alive[i];
                    // A creature id with no view yet is new to the board and gets spawned, which
                    // takes no damage or heal path this pass.
                    if (!views.TryGetValue(c.Id, out var v))
                    {
                        v = Spawn(c, p);
                        views[c.Id] = v;
                    }
                    else if (c.Health < v.lastHealth)
                    {
                        // A health drop plays the hurt animation and shows the difference. For
                        // example, lastHealth 5 and Health 2 gives a damage number of 3.
                        PlayOnce(v.anim, new[] { "Take Damage" }, 0.7f);
                        if (v.go != null) AddFloater(FloaterPoint(v), v.lastHealth - c.Health, false);
                        JuiceDamaged(v, v.lastHealth - c.Health);
                    }
                    else if (c.Health > v.lastHealth)
                    {
                        if (v.go != null) AddFloater(FloaterPoint(v), c.Health - v.lastHealth, true);
                    }
                    // A change in HealPulse starts a 1.5 s highlight, measured in unscaled time,
                    // so the Pause button and the speed setting don't stretch it.
                    if (c.HealPulse != v.lastPulse)
                    {
                        v.healUntil = Time.unscaledTime + 1.5f;
                        v.lastPulse = c.HealPulse;
                    }
                    // The view takes the engine's current creature and health. Its slot is
                    // recomputed from its index and the board count on every Sync, so the
                    // remaining creatures close up gaps left by the dead.
                    v.creature = c;
                    v.lastHealth = c.Health;
                    v.target = SlotPosition(p, i, alive.Count);
                }
            }

            JuicePlayers();
        }

        /// <summary>
        /// Linear scan by Id; boards are small.
        /// </summary>
        static bool ContainsId(IReadOnlyList<Creature> list, int id)
        {
            for (int i = 0; i < list.Count; i++) if (list[i].Id == id) return true;
            return false;
        }

        /// <summary>
        /// For an even count, slots are centred. With count 4 and slotSpacing s, indices 0..3 give
        /// -1.5s, -0.5s, 0.5s and 1.5s. For an odd count the step shrinks once count passes 6:
        /// count 9 gives a step of two-thirds s, with x = (index - 4) * step.
        /// </summary>
        Vector3 SlotPosition(int player, int index, int count)
        {
            // In human matches each row is shifted sideways to line up with that seat's champion.
            float xOffset = humanPlays ? ChampionPosition(player).x : 0f;
            float x;
            if (count % 2 == 0)
                x = (index - (count - 1) * 0.5f) * slotSpacing;
            else
            {
                float step = Mathf.Min(slotSpacing, 6f * slotSpacing / Mathf.Max(1, count));
                x = (index - (count - 1) * 0.5f) * step;
            }
            x += xOffset;
            // Seat 0's row sits at negative z and seat 1's at positive z, each half of rowDistance
            // from the centre line.
            float z = (player == 0 ? -1f : 1f) * rowDistance * 0.5f;
            return new Vector3(x, 0f, z);
        }

        /// <summary>
        /// Each seat faces the other: seat 0 looks toward +z and seat 1 toward -z.
        /// </summary>
        Quaternion Facing(int player) => Quaternion.LookRotation(player == 0 ? Vector3.forward : Vector3.back);

        float HeightForTier(int tier)
        {
            // Tier 1 or below uses tier1Height, tier 2 uses tier2Height, and anything higher uses
            // tier3Height.
            if (tier <= 1) return tier1Height;
            return tier == 2 ? tier2Height : tier3Height;
        }

        /// <summary>
        /// Looks up a prefab by card id and falls back to a plain cube when there is none. Either
        /// way the model is scaled to its tier height.
        /// </summary>
        GameObject Instance(CardDef def, Vector3 pos, int player, out float height)
        {
            GameObject go;
            if (prefabLookup.TryGetValue(def.Id, out var prefab))
                go = Instantiate(prefab, pos, Facing(player));
            else
            {
                go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                go.transform.position = pos;
                go.transform.rotation = Facing(player);
            }

            height = HeightForTier(def.Tier);
            FitHeight(go, height);

            // Root motion is turned off so animations cannot move the transform, and the placement
            // code alone decides where the model stands.
            foreach (var anim in go.GetComponentsInChildren<Animator>())
                anim.applyRootMotion = false;

            return go;
        }

        CreatureView Spawn(Creature c, int player)
        {
            // A new creature appears at the one-creature slot. Sync overwrites its target with the
            // real slot in the same pass.
            var p = SlotPosition(player, 0, 1);
            var go = Instance(c.Def, new Vector3(p.x, 0f, p.z), player, out float height);

            var v = new CreatureView
            {
                creature = c,
                go = go,
                anim = go.GetComponentInChildren<Animator>(),
                lastHealth = c.Health,
                lastPulse = c.HealPulse,
                target = go.transform.position,
                height = height,
            };
            // Plays Spawn if the model has that state, otherwise Idle. BackToIdle switches to Idle
            // after one scaled second either way.
            if (!TryPlay(v.anim, "Spawn", 0.05f))
                TryPlay(v.anim, "Idle", 0.05f);
            StartCoroutine(BackToIdle(v.anim, 1f));
            JuiceSummon(v);
            return v;
        }

        void ShowOneShot(CardDef def, int player)
        {
            // The one-shot model appears between the centre line and the owner's row, a quarter of
            // rowDistance out.
            Vector3 pos = new Vector3(0f, 0f, (player == 0 ? -1f : 1f) * rowDistance * 0.25f);
            var go = Instance(def, pos, player, out _);
            var anim = go.GetComponentInChildren<Animator>();
            // Without an Explode state it falls back to the first available attack state.
            if (!TryPlay(anim, "Explode", 0.05f))
                PlayOnce(anim, AttackStates, 1f);

            // The bomb is sized by its own strength.
            float strength = BombSize(def.Attack);
            // The strength-based scale multiplies the scale FitHeight already set.
            go.transform.localScale *= BombModelScale(strength);
            JuiceBomb(player, strength);

            // The model's lifetime follows sfxLastLength, clamped between 1.6 and 3.5 seconds.
            Destroy(go, Mathf.Clamp(sfxLastLength, 1.6f, 3.5f));
            // Blast effect alongside the sound, on a short fuse.
            StartCoroutine(DelayedVfx(def.Id + ".hit", go.transform.position + Vector3.up * 1f, 0.6f, BombEffectScale(strength)));
        }

        /// <returns>Hit points, one per struck target.</returns>
        List<Vector3> PrepareLunge(IReadOnlyList<int> ids, GameView view, IDictionary<int, int> targets = null)
        {
            // The first creature in the defender's FIFO order is the default target for every
            // attacker. With an empty board it is 0, which means the defending player's face.
            int attacker = game.Current;
            var defenders = view.OppBoardFifo();
            int fifoHeadId = defenders.Count > 0 ? defenders[0].Id : 0;

            // Each defending creature, or the defending player's face (0).
            var strikers = new List<int>();
            var byStriker = new Dictionary<int, List<int>>();
            foreach (int aid in ids)
            {
                if (!views.ContainsKey(aid)) continue;
                // An explicit target of -1 picks the defender with the most Health + Shield. For
                // example, 3 health and 2 shield beats 4 and 0. Ties keep FIFO order, and an empty
                // board gives 0.
                int striker = fifoHeadId;
                if (targets != null && targets.TryGetValue(aid, out int explicitTarget))
                {
                    // -1 = AI pick: the foe with the most health + shield.
                    if (explicitTarget == -1)
                        explicitTarget = defenders.OrderByDescending(c => c.Health + c.Shield).Select(c => c.Id).FirstOrDefault();
                    if (views.ContainsKey(explicitTarget)) striker = explicitTarget;
                }
                // A target with no view falls back to the FIFO head, and if that has none either,
                // to the face.
                if (!views.ContainsKey(striker)) striker = 0;
                // Attackers are grouped by target. The separate `strikers` list keeps the groups
                // in the order they were first seen, so hit points line up with that order.
                if (!byStriker.TryGetValue(striker, out var list))
                {
                    list = new List<int>();
                    byStriker[striker] = list;
                    strikers.Add(striker);
                }
                list.Add(aid);
            }

            const float offset = 1.8f;
            // yaw stops each attacker on its own side of the target: seat 0 ends 1.8 units toward
            // negative z.
            float yaw = attacker == 0 ? -1f : 1f;
            var hits = new List<Vector3>();

            foreach (int strikerId in strikers)
            {
                Vector3 center;
                // A creature target is struck at half its height. A face attack aims at the
                // defender's row line, with the hit at that player's point.
                if (strikerId != 0 && views.TryGetValue(strikerId, out var target))
                {
                    center = target.target;
                    hits.Add(center + Vector3.up * (target.height * 0.5f));
                }
                else
                {
                    center = new Vector3(0f, 0f, (attacker == 0 ? 1f : -1f) * rowDistance * 0.5f);
                    hits.Add(PlayerPoint(1 - attacker));
                }

                var group = byStriker[strikerId];
                // Attackers sharing a target spread 1.5 apart around its x. Three attackers get
                // offsets of -1.5, 0 and 1.5.
                for (int k = 0; k < group.Count; k++)
                {
                    var av = views[group[k]];
                    av.lunging = true;
                    av.lungeTarget = new Vector3(center.x + (k - (group.Count - 1) * 0.5f) * 1.5f, 0f, center.z + yaw * offset);
                }
            }
            return hits;
        }

        /// <summary>
        /// Ends early once every attacker still lunging is within 0.15 of its lunge target minus
        /// its centre offset. Ids with no view, no object, or lunging already off count as arrived.
        /// </summary>
        IEnumerator WaitArrive(IReadOnlyList<int> ids, float maxSeconds)
        {
            float t = 0f;
            while (t < maxSeconds)
            {
                bool all = true;
                foreach (int id in ids)
                {
                    if (views.TryGetValue(id, out var v) && v.go != null && v.lunging &&
                        Vector3.Distance(v.go.transform.position, v.lungeTarget - v.centreOffset) > 0.15f)
                        all = false;
                }
                if (all) break;
                if (!paused) t += Time.deltaTime * Mathf.Max(0.1f, speed);
                yield return null;
            }
        }

        /// <summary>A little above the player's champion, or a fixed spot behind the row if none.</summary>
        Vector3 PlayerPoint(int player)
        {
            // With a champion, the point is championBase raised by championHeight times
            // 0.55. Otherwise it is 1.3 up and 2.6 beyond that seat's row.
            if (champions[player] != null)
                return championBase[player] + Vector3.up * (championHeight * 0.55f);
            return new Vector3(0f, 1.3f, (player == 0 ? -1f : 1f) * (rowDistance * 0.5f + 2.6f));
        }

        Vector3 TargetPoint(GameAction a, int caster)
        {
            // Creature targets aim at mid-height of their model. A creature with no view, and any
            // other target kind, falls back to the enemy player's point.
            switch (a.Target)
            {
                case TargetKind.OwnPlayer: return PlayerPoint(caster);
                case TargetKind.EnemyPlayer: return PlayerPoint(1 - caster);
                case TargetKind.OwnCreature:
                case TargetKind.EnemyCreature:
                    if (views.TryGetValue(a.TargetId, out var tv) && tv.go != null)
                        return tv.go.transform.position + Vector3.up * tv.height * 0.5f;
                    break;
            }
            return PlayerPoint(1 - caster);
        }

        /// <summary>
        /// Returns null when no effect is registered under the key, so every caller checks the
        /// result. The instance destroys itself after `life` seconds.
        /// </summary>
        GameObject Vfx(string key, Vector3 pos, Quaternion rot, float life)
        {
            if (!vfxLookup.TryGetValue(key, out var prefab)) return null;
            var go = Instantiate(prefab, pos, rot);
            Destroy(go, life);
            return go;
        }

        /// <summary>
        /// The delay goes through Wait, so it honours the Pause button and the speed setting.
        /// Scaling is skipped at exactly 1.
        /// </summary>
        IEnumerator DelayedVfx(string key, Vector3 pos, float delay, float scale = 1f)
        {
            yield return Wait(delay);
            var fx = Vfx(key, pos, Quaternion.identity, 3f);
            if (fx != null && scale != 1f)
                ScaleEffect(fx, scale);
        }

        IEnumerator PlaySpell(CardDef card, GameAction a, int caster)
        {
            PlaySpellSfx(card.Id);

            Vector3 origin = PlayerPoint(caster) + Vector3.up * 0.5f;
            // Cost Cap is a buff for the caster; every other spell targets.
            bool selfBuff = card.Effect == SpellEffect.CostCap;
            Vector3 to = selfBuff ? PlayerPoint(caster) : TargetPoint(a, caster);
            Vector3 delta = to - origin;
            // A near-zero direction falls back to identity instead of calling LookRotation on an
            // empty vector.
            Quaternion rot = delta.sqrMagnitude > 0.01f ? Quaternion.LookRotation(delta) : Quaternion.identity;

            // The muzzle and projectile only play when a projectile effect exists for the card.
            // The projectile is moved from origin to target over 0.55 scaled seconds,
            // then destroyed.
            if (vfxLookup.ContainsKey(card.Id + ".projectile"))
            {
                Vfx(card.Id + ".muzzle", origin, rot, 2f);
                var proj = Vfx(card.Id + ".projectile", origin, rot, 4f);
                const float dur = 0.55f;
                float t = 0f;
                while (t < dur)
                {
                    if (!paused) t += Time.deltaTime * Mathf.Max(0.1f, speed);
                    if (proj != null) proj.transform.position = Vector3.Lerp(origin, to, Mathf.Clamp01(t / dur));
                    yield return null;
                }
                if (proj != null) Destroy(proj);
            }

            // The hit effect is tried for every spell, whether or not it had a projectile.
            var hit = Vfx(card.Id + ".hit", to, Quaternion.identity, 3f);
            // A self buff gets its hit enlarged 1.5 times, plus a floor aura 0.3 scaled seconds
            // later, sized 2.2.
            if (selfBuff)
            {
                if (hit != null) ScaleEffect(hit, 1.5f);
                StartCoroutine(DelayedVfx(card.Id + ".aura", new Vector3(to.x, 0.1f, to.z), 0.3f, 2.2f));
            }
            JuiceSpellHit(to);
            yield return Wait(0.8f);
        }

        /// <summary>
        /// Scales the model so the combined world bounds of all its renderers match the target
        /// height. A model 2 units tall with a target of 3 is scaled by 1.5. It is skipped when
        /// there are no renderers or the height is 0.01 or less, so the ratio can't blow up.
        /// </summary>
        static void FitHeight(GameObject go, float targetHeight)
        {
            var renderers = go.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) return;

            var bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
                bounds.Encapsulate(renderers[i].bounds);

            if (bounds.size.y > 0.01f)
                go.transform.localScale *= targetHeight / bounds.size.y;
        }

        /// <summary>
        /// Returns false when there is no animator or no state of that name on layer 0. Otherwise
        /// it resets the animator speed to 1 and cross-fades over `fade` seconds.
        /// </summary>
        static bool TryPlay(Animator anim, string state, float fade)
        {
            if (anim == null) return false;
            int hash = Animator.StringToHash(state);
            if (!anim.HasState(0, hash)) return false;
            anim.speed = 1f;
            anim.CrossFadeInFixedTime(hash, fade);
            return true;
        }

        /// <summary>
        /// Tries the candidate states in order and plays the first one the model has, then
        /// schedules the return to Idle. If none match, nothing plays and nothing is scheduled.
        /// </summary>
        void PlayOnce(Animator anim, string[] candidates, float backToIdleAfter)
        {
            if (anim == null) return;
            foreach (var state in candidates)
            {
                if (TryPlay(anim, state, 0.08f))
                {
                    StartCoroutine(BackToIdle(anim, backToIdleAfter));
                    return;
                }
            }
        }

        /// <summary>
        /// The animator may have been destroyed during the wait; Unity's null check catches that.
        /// </summary>
        IEnumerator BackToIdle(Animator anim, float after)
        {
            yield return Wait(after);
            if (anim != null) TryPlay(anim, "Idle", 0.2f);
        }

        void OnGUI()
        {
            // The click sound plays only for a left press that no control held before drawing but
            // a control took during drawing, that is, a press a button caught.
            bool menuClick = Event.current.type == EventType.MouseDown && Event.current.button == 0;
            int hotBefore = GUIUtility.hotControl;
            if (titleCardActive) SwallowTitleCardInput();
            BeginHighlightMarks();
            DrawMainGui();
            DrawXpFooter();
            DrawCardPop();
            if (menuClick && hotBefore == 0 && GUIUtility.hotControl != 0)
                PlaySfx("click", 0.6f);
            // The title card is drawn last so it sits above everything else drawn in this call.
            if (titleCardActive) DrawTitleCard();
        }

        void DrawCreatureLabels()
        {
            // Each label is placed 0.35 above the model's height. Points behind the camera (screen
            // z of zero or less) are skipped, and screen y is flipped for GUI coordinates.
            var cam = Camera.main;
            if (cam == null) return;

            foreach (var v in views.Values)
            {
                if (v.go == null || v.creature == null) continue;
                var screen = cam.WorldToScreenPoint(v.go.transform.position + Vector3.up * (v.height + 0.35f));
                if (screen.z <= 0f) continue;

                var c = v.creature;
                // Creatures with a TurnHeal show "HLR" and that amount in place of attack, and a
                // positive shield is appended.
                string line = c.Def.Name + "\n" +
                              (c.Def.TurnHeal > 0 ? "HLR " + c.Def.TurnHeal : c.Attack.ToString()) + " / " + c.Health +
                              (c.Shield > 0 ? "  +" + c.Shield : "");
                var r = new Rect(screen.x - 70f, Screen.height - screen.y - 16f, 140f, 34f);

                var size = labelStyle.CalcSize(new GUIContent(line));
                // The background is the text size plus 12 by 4 of padding, drawn 70% black, with
                // the previous GUI colour restored after.
                var bg = new Rect(r.center.x - size.x * 0.5f - 6f, r.center.y - size.y * 0.5f - 2f, size.x + 12f, size.y + 4f);
                var prev = GUI.color;
                GUI.color = new Color(0f, 0f, 0f, 0.7f);
                GUI.DrawTexture(bg, Texture2D.whiteTexture);
                GUI.color = prev;
                GUI.Label(r, line, labelStyle);
            }
        }

        void DrawMainGui()
        {
            // Styles are built on first use because GUI.skin is only available inside OnGUI.
            if (labelStyle == null)
            {
                labelStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 13, fontStyle = FontStyle.Bold };
                labelStyle.normal.textColor = Color.white;
                panelStyle = new GUIStyle(GUI.skin.label) { fontSize = 15 };
                panelStyle.normal.textColor = Color.white;
                bigStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 30, fontStyle = FontStyle.Bold };
                bigStyle.normal.textColor = Color.yellow;
            }

            // An error replaces the whole overlay.
            if (error != null)
            {
                GUI.Label(new Rect(10f, 10f, Screen.width - 20f, 60f), "Card Game error: " + error, panelStyle);
                return;
            }

            // Pre-match screens are checked in priority order, and each one returns so nothing
            // else draws.
            if (humanPlays && difficultyPickOpen) { DrawDifficultyPick(); return; }
            if (humanPlays && championPickOpen) { DrawChampionPick(); return; }
            if (humanPlays && introOpen) { DrawIntro(); return; }

            if (humanPlays && mainMenuOpen) { DrawMainMenu(); return; }
            if (humanPlays && advScreen != AdvScreen.None) { DrawAdventure(); return; }

            if (humanPlays && menuOpen) { DrawDeckSelect(); return; }
            if (game == null) return;

            // F1 toggles the debug overlay when a human plays.
            var evt = Event.current;
            // Use() marks the key event as handled so it isn't acted on again.
            if (humanPlays && evt != null && evt.type == EventType.KeyDown && evt.keyCode == KeyCode.F1)
            {
                showDebugOverlay = !showDebugOverlay;
                evt.Use();
            }
            // Matches with no human always show the debug overlay.
            bool showDebug = !humanPlays || showDebugOverlay;

            if (humanPlays && firstTurnPopup) SwallowFirstTurnPopupClick();

            for (int p = 0; showDebug && p < SeatCount; p++)
            {
                var ps = game.Players[p];
                var deckDef = DeckForSeat(p);
                string who = "P" + (p + 1) + " " + deckDef.Name + (p == game.Current && !game.IsOver ? "  <-- turn" : "");
                // Life appears only in matches with no human, and shield only when the config has
                // a positive ShieldCap.
                string line = who
                    + (humanPlays ? "" : "    life " + Mathf.Max(0, ps.Life))
                    + (data.Config.ShieldCap > 0 ? "   shield " + ps.Shield : "")
                    + "   mana " + ps.Mana + "/" + ps.MaxMana
                    + "   hand " + ps.HandCount + "   deck " + ps.DeckCount;
                GUI.Label(new Rect(10f, 10f + p * 24, 900f, 24f), line, panelStyle);
            }

            float btnY = 62f;
            if (showDebug)
            {
                // Slower halves the speed down to 0.5, and Faster doubles it up to 32: 1, 2, 4 and
                // so on to 32.
                if (GUI.Button(new Rect(10f, btnY, 80f, 26f), paused ? "Resume" : "Pause")) paused = !paused;
                if (GUI.Button(new Rect(95f, btnY, 80f, 26f), "Slower")) speed = Mathf.Max(0.5f, speed * 0.5f);
                if (GUI.Button(new Rect(180f, btnY, 80f, 26f), "Faster")) speed = Mathf.Min(32f, speed * 2f);
            }
            if (humanPlays)
            {
                if (GUI.Button(new Rect(showDebug ? 265f : 10f, btnY, 110f, 26f), T("btn.quit_match", "Quit match")))
                {
                    // The early return stops the rest of this GUI call after leaving the match.
                    OpenMenu();
                    return;
                }
            }
            else if (GUI.Button(new Rect(265f, btnY, 110f, 26f), "Next game"))
            {
                // A new seed makes the next match differ from this one.
                seed++; StartMatch();
                return;
            }
            if (showDebug)
                GUI.Label(new Rect(385f, btnY, 300f, 26f), "speed x" + speed + "   seed " + seed, panelStyle);

            // Mana orbs: a row per player's mana cap.
            if (manaFull != null)
            {
                // The row length is the mana cap, at least 1, aligned to the right edge. Each orb
                // is full below Mana, spent below MaxMana, and empty otherwise. Mana 3 with
                // MaxMana 5 and cap 10 gives 3 full, 2 spent and 5 empty.
                int cap = Mathf.Max(1, game.Config.ManaCap);
                float step = orbSize + 4f;
                float x0 = Screen.width - cap * step - 24f;
                for (int p = 0; p < SeatCount; p++)
                {
                    var ps = game.Players[p];
                    // Player 1 at the bottom (Iris), player 2 at the top (Garin).
                    float y = p == 0 ? Screen.height - orbSize - 18f : 12f;
                    for (int i = 0; i < cap; i++)
                    {
                        var tex = i < ps.Mana ? manaFull : (i < ps.MaxMana ? manaSpent : manaEmpty);
                        if (tex != null) GUI.DrawTexture(new Rect(x0 + i * step, y, orbSize, orbSize), tex, ScaleMode.ScaleToFit, true);
                    }
                    GUI.Label(new Rect(x0 - 150f, y + orbSize * 0.25f, 140f, 26f),
                        "P" + (p + 1) + " mana " + ps.Mana + "/" + ps.MaxMana, panelStyle);
                }
            }

            // Creature labels show in matches with no human, or once the game is over.
            if (!humanPlays || game.IsOver) DrawCreatureLabels();

            if (showDebug && game.Log != null)
            {
                // Shows the last 8 log entries in human matches and the last 12 otherwise, or
                // fewer if the log is shorter.
                int show = Mathf.Min(humanPlays ? 8 : 12, game.Log.Count);
                string log = "";
                for (int i = game.Log.Count - show; i < game.Log.Count; i++) log += game.Log[i] + "\n";
                float logY = humanPlays ? Screen.height * 0.30f : Screen.height - 20 - show * 20;
                GUI.Label(new Rect(10f, logY, 620f, show * 20 + 10f), log, panelStyle);
            }

            // Draw order sets layering: floating numbers sit over the human UI, and the first-turn
            // popup over both.
            if (humanPlays) DrawHumanUi();
            if (humanPlays && !game.IsOver) DrawCardFlight();
            DrawFloaters();
            if (humanPlays && firstTurnPopup && !game.IsOver) DrawFirstTurnPopup();

            WriteDuelLogIfDone();

            // Human matches get the result panel. Otherwise a banner shows a draw for a Winner
            // below zero, or the winner's seat counted from 1, followed by the end reason.
            if (game.IsOver && humanPlays) DrawGameOverPanel();
            else if (game.IsOver)
            {
                string msg = humanPlays ? HumanResultText()
                    : (game.Winner < 0 ? "Draw" : "Player " + (game.Winner + 1) + " wins");
                GUI.Label(new Rect(0f, Screen.height * 0.4f, Screen.width, 50f), msg + "  (" + game.EndReason + ")", bigStyle);
            }
        }
    }
}
