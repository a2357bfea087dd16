/*
 * Defines the move value agents choose, the enums for its kind, target and spell effects, and a
 * seeded splitmix64 generator whose output depends only on its seed.
 */
using System;
using System.Collections.Generic;

namespace CardGame.Engine
{
    public enum ActionKind
    {
        DoneMain,
        PlayCreature,
        CastSpell,
        BuyShield
    }

    public enum TargetKind
    {
        None,
        OwnPlayer,
        EnemyPlayer,
        OwnCreature,
        EnemyCreature
    }

    public enum SpellEffect
    {
        None,
        Shield,
        Heal,
        Damage,
        HealPlayer,
        CostCap
    }

    public readonly struct GameAction : IEquatable<GameAction>
    {
        public readonly ActionKind Kind;
        public readonly int HandIndex;
        public readonly int Amount;
        public readonly TargetKind Target;
        public readonly int TargetId;

        /// <summary>
        /// Optional arguments default to hand index -1, amount zero and no target, which is the
        /// form Done uses.
        /// </summary>
        public GameAction(ActionKind kind, int handIndex = -1, int amount = 0, TargetKind target = TargetKind.None, int targetId = 0)
        {
            Kind = kind;
            HandIndex = handIndex;
            Amount = amount;
            Target = target;
            TargetId = targetId;
        }

        public static GameAction Done => new GameAction(ActionKind.DoneMain);

        public bool Equals(GameAction o)
            => Kind == o.Kind && HandIndex == o.HandIndex && Amount == o.Amount && Target == o.Target && TargetId == o.TargetId;
        public override bool Equals(object obj) => obj is GameAction g && Equals(g);
        /// <summary>
        /// Folds all five fields with multiplier 31 so equal moves hash equally; overflow wraps in
        /// the default unchecked context.
        /// </summary>
        public override int GetHashCode() => ((((int)Kind * 31 + HandIndex) * 31 + Amount) * 31 + (int)Target) * 31 + TargetId;
        public override string ToString() => $"{Kind}(hand={HandIndex}, amount={Amount}, target={Target}:{TargetId})";
    }

    // Seedable splitmix64 so every game is reproducible and independent of
    // System.Random's unstable sequence.
    public sealed class Rng
    {
        private ulong state;
        public Rng(ulong seed) { state = seed; }
        /// <summary>
        /// The copy starts from the current state, so it yields the same numbers the original would
        /// yield next.
        /// </summary>
        public Rng Clone() => new Rng(state);

        public ulong NextU64()
        {
            ulong z = (state += 0x9E3779B97F4A7C15UL);
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        public int Next(int maxExclusive)
        {
            // Zero, negative and one all return 0 without advancing the state.
            if (maxExclusive <= 1) return 0;
            // Keeping the top 31 bits makes the value fit a non-negative int before the modulo.
            return (int)((NextU64() >> 33) % (ulong)maxExclusive);
        }

        /// <summary>
        /// The top 53 bits scaled by 2^-53 give a double in [0, 1).
        /// </summary>
        public double NextDouble() => (NextU64() >> 11) * (1.0 / (1UL << 53));

        public void Shuffle<T>(IList<T> list)
        {
            // Fisher–Yates from the end: each slot i swaps with a random slot 0..i, so a 3-item
            // list draws Next(3) then Next(2).
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = Next(i + 1);
                T t = list[i]; list[i] = list[j]; list[j] = t;
            }
        }
    }
}
