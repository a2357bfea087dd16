/*
 * Rule-based bots whose behaviour comes from an AiStyle of weights and flags. In one-ply mode
 * ChooseMainAction scores each legal action with Score and plays the highest positive one, and
 * ChooseAttackers replays each attacker against a copy of the opponent's board with Sim and
 * decides by the style's attack mode. With Search on, both instead clone the game, finish each
 * candidate with a lazily built aggro baseline bot, and keep the highest Eval. The Mistake rate
 * swaps main choices for random legal ones and flips attack decisions.
 */
using System;
using System.Collections.Generic;

namespace CardGame.Engine
{
    /// <summary>
    /// Behaviour parameters; instances are named bots.
    /// </summary>
    public sealed class AiStyle
    {
        public string Name;
        // Score of a Shield gain: the top-up buy and defensive card plays both
        // respect the cap and score this way.
        public double ShieldBase;
        public double ShieldPerUnit;
        // We never top Shield up to more than this.
        public int ShieldTarget;
        // Score of face damage that does not kill; <=0 refuses it.
        public double FaceDamageValue;
        // 0 aggro (attack on any kill or face damage), 1 trade (attack if it
        // survives, kills its cost back or deals 2+ to the player),
        // 2 control (survive and gain something).
        public int AttackMode;
        // Chance a choice is replaced by a random legal one, or an attack decision flipped.
        public double Mistake;
        // Shallow clone-and-simulate search instead of one-ply scoring.
        public bool Search;
        /// <summary>
        /// Same numbers as Balanced, but half of main choices are random and each attack decision
        /// has a 50% chance to flip.
        /// </summary>
        public static AiStyle Easy { get { return new AiStyle { Name = "easy", ShieldBase = 4, ShieldPerUnit = .5, ShieldTarget = 10, FaceDamageValue = 0, AttackMode = 1, Mistake = .5 }; } }
        /// <summary>
        /// Balanced numbers with Search on and no mistakes.
        /// </summary>
        public static AiStyle Hard { get { return new AiStyle { Name = "hard", ShieldBase = 4, ShieldPerUnit = .5, ShieldTarget = 10, FaceDamageValue = 0, AttackMode = 1, Search = true }; } }
        /// <summary>
        /// Cheap shields capped at 5, and non-lethal face damage worth 6.
        /// </summary>
        public static AiStyle Aggro { get { return new AiStyle { Name = "aggro", ShieldBase = 1, ShieldPerUnit = .2, ShieldTarget = 5, FaceDamageValue = 6, AttackMode = 0 }; } }
        public static AiStyle Balanced { get { return new AiStyle { Name = "balanced", ShieldBase = 4, ShieldPerUnit = .5, ShieldTarget = 10, FaceDamageValue = 0, AttackMode = 1 }; } }
        /// <summary>
        /// Shields worth twice Balanced's base, with the cautious attack mode 2.
        /// </summary>
        public static AiStyle Control { get { return new AiStyle { Name = "control", ShieldBase = 8, ShieldPerUnit = .5, ShieldTarget = 10, FaceDamageValue = 0, AttackMode = 2 }; } }
    }

    /// <summary>
    /// One-ply heuristic: score each legal action, play the best positive one,
    /// then attack by a simple trade plan. With Search on it looks one turn
    /// ahead on a cloned game instead.
    /// </summary>
    public sealed class HeuristicAgent : IAgent
    {
        public string Name => style.Name;
        readonly AiStyle style;
        readonly Rng rng;

        public HeuristicAgent(AiStyle style, Rng rng)
        {
            this.style = style;
            this.rng = rng;
        }

        public GameAction ChooseMainAction(GameView view, IReadOnlyList<GameAction> legal)
        {
            // Checked before Search, so a style with both set would still play randomly at that
            // rate; the random pick can be any listed action, Done included.
            if (style.Mistake > 0 && rng.NextDouble() < style.Mistake)
                return legal[rng.Next(legal.Count)];
            if (style.Search) return SearchMain(view, legal);
            // Starting at Done with score 0 means an action must score above zero to be played; if
            // none does, the agent ends its main phase.
            var best = GameAction.Done;
            double bestScore = 0.0;
            for (int i = 0; i < legal.Count; i++)
            {
                var a = legal[i];
                if (a.Kind == ActionKind.DoneMain) continue;
                double s = Score(view, a);
                if (s <= 0) continue;
                // Jitter under 0.001 breaks ties between equal scores at random without reordering
                // real differences.
                s += rng.NextDouble() * 1e-3;
                if (s > bestScore) { bestScore = s; best = a; }
            }
            return best;
        }

        // Value of curing poison: full when the cure level covers it, less when
        // it is only partly cured.
        static double PoisonValue(int poison, int cureLevel)
        {
            if (poison <= 0) return 0;
            // Worked example with cureLevel 3: poison 3 gives 6*3*1 = 18, poison 4 gives 6*4*0.5 =
            // 12, and poison 5 gives 6*5*0.17 = 5.1.
            double chip = poison <= cureLevel ? 1.0 : (poison - cureLevel == 1 ? 0.5 : 0.17);
            return 6.0 * poison * chip;
        }

        double Score(GameView v, GameAction a)
        {
            var me = v.Me;
            // A shield purchase uses Amount and no hand card; the extra 0.05 lets it edge out a
            // shield spell of the same amount.
            if (a.Kind == ActionKind.BuyShield)
            {
                // Buy only up to the cap.
                if (me.Shield + a.Amount > style.ShieldTarget) return -1.0;
                return style.ShieldBase + style.ShieldPerUnit * a.Amount + 0.05;
            }
            // Every other action is a card play, indexed into the hand.
            var def = me.Hand[a.HandIndex];
            if (def.Kind == CardKind.Creature)
                return 20.0 + def.Cost * 3.0 + (def.Attack + def.Health) * 0.1;
            switch (def.Effect)
            {
                case SpellEffect.Shield:
                    if (a.Target != TargetKind.OwnPlayer) return -1.0;
                    // Same cap as the top-up purchase.
                    if (me.Shield + a.Amount > style.ShieldTarget) return -1.0;
                    return style.ShieldBase + style.ShieldPerUnit * a.Amount;
                case SpellEffect.Heal:
                    int mendLevel = v.Config.MendCureLevel;
                    if (a.Target == TargetKind.OwnPlayer)
                    {
                        // Healing counts only up to the life actually missing.
                        int heal = Math.Min(v.Config.MendPlayerValue, v.MyMaxLife - me.Life);
                        double poison = PoisonValue(me.Poison, mendLevel) * 1.5;
                        // A heal of under 3 is refused unless it also cures poison.
                        if (heal < 3 && poison <= 0) return -1.0;
                        return 11 + heal + poison + (v.MyMaxLife - me.Life) * .2;
                    }
                    var hc = Find(me.Board, a.TargetId);
                    if (hc == null) return -1.0;
                    int healAmt = Math.Min(def.Value, hc.MaxHealth - hc.Health);
                    // Curing a creature adds 1.5 per poison counter on top of PoisonValue.
                    double cure = PoisonValue(hc.Poison, mendLevel) + (hc.Poison > 0 ? hc.Poison * 1.5 : 0);
                    if (healAmt < 2 && cure <= 0) return -1.0;
                    return 12 + healAmt + hc.Def.Cost * 0.5 + cure;
                case SpellEffect.HealPlayer:
                    int salve = Math.Min(def.Value, v.MyMaxLife - me.Life);
                    double playerCure = PoisonValue(me.Poison, v.Config.SalveCureLevel) * 1.5;
                    // The salve must restore at least max(3, Value - 2); with Value 6 that needs 4
                    // missing life, unless it cures poison.
                    if (salve < Math.Max(3, def.Value - 2) && playerCure <= 0) return -1.0;
                    return 14 + salve + playerCure + (v.MyMaxLife - me.Life) * .3;
                case SpellEffect.Damage:
                {
                    if (a.Target == TargetKind.EnemyPlayer)
                    {
                        // Lethal damage returns 1000, so it outranks every other scored play.
                        if (def.Value >= v.Opp.Life + v.Opp.Shield) return 1000.0;
                        return style.FaceDamageValue;
                    }
                    var t = Find(v.Opp.Board, a.TargetId);
                    if (t == null) return -1.0;
                    if (def.Value >= t.Health + t.Shield)
                        return 15.0 + t.Def.Cost * 2.5 - def.Cost * 0.5;
                    return -1.0; // not enough to kill
                }
                default:
                    return -1.0;
            }
        }

        /// <summary>
        /// Returns null when the id is not on that board, and the caller then scores the action -1.
        /// </summary>
        static Creature Find(IReadOnlyList<Creature> list, int id)
        {
            for (int i = 0; i < list.Count; i++) if (list[i].Id == id) return list[i];
            return null;
        }

        // ----- trade planning (own simulation of the engine's resolution) -----

        struct Def { public int Health, Shield, Attack, Cost; }
        /// <summary>
        /// ToPlayer is damage left after the board, Retaliation is attack taken back from damaged
        /// defenders, and KilledCost sums the costs of defenders brought to zero health.
        /// </summary>
        struct SimResult { public int ToPlayer, Retaliation, KilledCost; }

        /// <summary>
        /// Copies stats in the list's order so Sim can change them without touching the real
        /// creatures.
        /// </summary>
        static List<Def> ToDefs(List<Creature> fifo)
        {
            var list = new List<Def>(fifo.Count);
            foreach (var c in fifo)
                list.Add(new Def { Health = c.Health, Shield = c.Shield, Attack = c.Attack, Cost = c.Def.Cost });
            return list;
        }

        // Mirrors Game.Attack's per-creature resolution on a copy of the board.
        static SimResult Sim(GameConfig cfg, int attack, List<Def> defs)
        {
            var r = new SimResult();
            int damage = attack;
            bool touched = false;
            // Defenders are hit in list order while damage remains: shield absorbs first, then
            // health.
            for (int j = 0; j < defs.Count && damage > 0; j++)
            {
                var d = defs[j];
                int absorbed = Math.Min(d.Shield, damage);
                d.Shield -= absorbed; damage -= absorbed;
                int dealt = Math.Min(d.Health, damage);
                d.Health -= dealt; damage -= dealt;
                if (absorbed + dealt > 0)
                {
                    // Any mode string other than these two adds no retaliation.
                    if (cfg.RetaliationMode == "all_touched") r.Retaliation += d.Attack;
                    else if (cfg.RetaliationMode == "first_touched" && !touched) r.Retaliation += d.Attack;
                    touched = true;
                }
                if (d.Health <= 0) r.KilledCost += d.Cost;
                defs[j] = d;
                // Without overflow only the first defender is hit, and the rest is dropped. For
                // example, 5 damage into shield 1 and health 2 leaves 2, which carries on to the
                // next defender or the player only if overflow carries.
                if (!cfg.OverflowDamageCarries) { damage = 0; break; }
            }
            // Dead defenders are taken out of the caller's list, so a later Sim on the same list
            // sees the board this attacker left.
            defs.RemoveAll(x => x.Health <= 0);
            // With no defenders the whole attack reaches the player.
            r.ToPlayer = damage;
            return r;
        }

        // ----- weights (tunable) -----
        // [0] own life+shield, [1] poison difference, [2] hand size difference,
        // [3] own mana unspent, [4] creature attack, [5] creature health+shield,
        // [6] heal/turn, [7] poison dealt, [8] creature poison, [9] opp life+shield.

        public static readonly double[] W = new double[] { 0.5, 3.0, 1.5, 0.4, 2.5, 1.2, 4.0, 2.0, 3.0, 1.3 };

        HeuristicAgent baseline;
        /// <summary>
        /// Built on first use and shares this agent's rng; Aggro has no Search and no Mistake, so
        /// rollouts neither recurse nor play randomly.
        /// </summary>
        HeuristicAgent Baseline => baseline ?? (baseline = new HeuristicAgent(AiStyle.Aggro, rng));

        static double Eval(Game g, int me)
        {
            // A win scores 10000 and a loss -10000; a negative Winner scores 0.
            if (g.IsOver) return g.Winner == me ? 10000 : (g.Winner < 0 ? 0 : -10000);
            var mp = g.Players[me]; var op = g.Players[1 - me];
            // The opponent's life and shield weigh 1.3 against 0.5 for our own, so damage dealt
            // counts for more than damage avoided.
            double ev = W[0] * (mp.Life + mp.Shield) - W[9] * (op.Life + op.Shield);
            ev += W[1] * (op.Poison - mp.Poison);
            ev += W[2] * (mp.HandCount - op.HandCount);
            // Mana left unspent counts against us.
            ev -= W[3] * mp.Mana;
            foreach (var c in mp.Board) ev += CreatureValue(c);
            foreach (var c in op.Board) ev -= CreatureValue(c);
            return ev;
        }

        static double CreatureValue(Creature c)
        {
            // Example with no TurnHeal or Poison: 3 attack, 2 health and 1 shield give 7.5 + 3.6 =
            // 11.1.
            return W[4] * c.Attack + W[5] * (c.Health + c.Shield) + W[6] * c.Def.TurnHeal
                 + W[7] * c.Def.Poison - W[8] * c.Poison;
        }

        // Plays out the rest of our turn on a clone with the baseline bot:
        // at most 40 main actions, then its attack.
        void FinishTurn(Game c, int me)
        {
            var view = new GameView(c, me);
            // The 40-step cap ends the rollout even if the baseline keeps finding actions.
            for (int step = 0; step < 40 && !c.IsOver; step++)
            {
                var a = Baseline.ChooseMainAction(view, c.GetLegalActions());
                if (a.Kind == ActionKind.DoneMain) break;
                c.Apply(a);
            }
            if (c.IsOver) return;
            var attackers = c.GetEligibleAttackers();
            if (attackers.Count > 0)
                c.Attack(Baseline.ChooseAttackers(view, attackers));
        }

        GameAction SearchMain(GameView view, IReadOnlyList<GameAction> legal)
        {
            var game = view.Source; int me = view.MyIndex;
            // The baseline's own pick gets a 0.01 bonus, so it wins ties.
            var greedy = Baseline.ChooseMainAction(view, legal);
            var best = GameAction.Done; double bestScore = double.NegativeInfinity;
            for (int i = 0; i < legal.Count; i++)
            {
                var a = legal[i];
                var c = game.CloneForSearch();
                // For Done nothing is applied, but FinishTurn still lets the baseline play on, so
                // Done is scored by the baseline's continuation.
                if (a.Kind != ActionKind.DoneMain) c.Apply(a);
                FinishTurn(c, me);
                double ev = Eval(c, me) + (a.Equals(greedy) ? 0.01 : 0.0);
                if (ev > bestScore) { bestScore = ev; best = a; }
            }
            return best;
        }

        IReadOnlyList<int> SearchAttackers(GameView view, IReadOnlyList<Creature> eligible)
        {
            int n = eligible.Count;
            // Above 8 attackers the 2^n clones are too many; 8 already means 256 clones.
            if (n > 8) return Baseline.ChooseAttackers(view, eligible);
            var game = view.Source; int me = view.MyIndex;
            var best = new List<int>(); double bestScore = double.NegativeInfinity;
            // Each bitmask is one attacker set, with bit b selecting eligible[b]; mask 5 (binary
            // 101) sends eligible[0] and eligible[2].
            for (int subset = 0; subset < (1 << n); subset++)
            {
                var ids = new List<int>();
                for (int b = 0; b < n; b++) if ((subset & (1 << b)) != 0) ids.Add(eligible[b].Id);
                var c = game.CloneForSearch();
                // Mask 0 scores not attacking; only the attack itself is played out, not the
                // opponent's reply.
                if (ids.Count > 0) c.Attack(ids);
                double ev = Eval(c, me);
                // The strict comparison keeps the lowest mask on ties.
                if (ev > bestScore) { bestScore = ev; best = ids; }
            }
            return best;
        }

        public IReadOnlyList<int> ChooseAttackers(GameView v, IReadOnlyList<Creature> eligible)
        {
            if (style.Search) return SearchAttackers(v, eligible);
            var ids = new List<int>();
            var oq = v.OppBoardFifo();
            // If attacking with everything is lethal, send everyone.
            var all = ToDefs(oq);
            int totalPressure = 0;
            // All attackers share one board copy that Sim trims, so each later attacker meets the
            // board the earlier ones left, and the leftover face damage is summed.
            foreach (var c in eligible) totalPressure += Sim(v.Config, c.Attack, all).ToPlayer;
            if (totalPressure >= v.Opp.Life + v.Opp.Shield)
            {
                foreach (var c in eligible) ids.Add(c.Id);
                return ids;
            }
            foreach (var c in eligible)
            {
                // Each creature is then judged alone against a fresh copy of the full board.
                var r = Sim(v.Config, c.Attack, ToDefs(oq));
                // An attacker survives only if its health plus shield exceeds the retaliation.
                bool survives = c.Health + c.Shield > r.Retaliation;
                bool attack;
                switch (style.AttackMode)
                {
                    case 0: attack = survives || r.KilledCost > 0 || r.ToPlayer > 0; break;
                    // For example, a cost 3 attacker that dies still attacks if it kills a cost 3
                    // defender, but not if it kills a cost 2 one and deals 1 to the player.
                    case 1: attack = survives || r.KilledCost >= c.Def.Cost || r.ToPlayer >= 2; break;
                    default: attack = survives && (r.KilledCost > 0 || r.ToPlayer > 0); break;
                }
                // The flip applies only here, so the all-in lethal attack above is never changed.
                if (style.Mistake > 0 && rng.NextDouble() < style.Mistake) attack = !attack;
                if (attack) ids.Add(c.Id);
            }
            return ids;
        }
    }
}
