/*
 * Holds the mutable match state of creatures and players, whose setters are internal so only
 * engine code can change them. PlayerState owns its deck, hand and board lists and can copy
 * itself, cloning each creature while sharing card definitions. PublicPlayer is a read-through
 * view of one player's state that exposes hand and deck sizes but not their cards.
 */
using System.Collections.Generic;

namespace CardGame.Engine
{
    public sealed class Creature
    {
        public int Id { get; internal set; }
        public CardDef Def { get; internal set; }
        public int Owner { get; internal set; }  // 0 or 1

        public int Attack { get; internal set; }
        public int Health { get; internal set; }
        public int MaxHealth { get; internal set; }
        public int Shield { get; internal set; }

        public int Poison { get; internal set; }
        public int PoisonCure { get; internal set; }
        public int HealPulse { get; internal set; }

        public int SummonTurn { get; internal set; }
        public int Order { get; internal set; }

        /// <summary>
        /// A creature counts as dead once health reaches zero or below.
        /// </summary>
        public bool Alive => Health > 0;

        /// <summary>
        /// Shallow copy: the clone has its own stats but points to the same CardDef.
        /// </summary>
        internal Creature CloneCreature() => (Creature)MemberwiseClone();

        public override string ToString()
            => $"{Def.Name}#{Id} {Attack}/{Health}" + (Shield > 0 ? $" +{Shield}sh" : "") + (Poison > 0 ? $" poison{Poison}" : "");
    }

    public sealed class PlayerState
    {
        public int Index { get; internal set; }
        public int Life { get; internal set; }
        public int Shield { get; internal set; }
        public int Mana { get; internal set; }
        public int MaxMana { get; internal set; }
        public int TurnCount { get; internal set; }
        public int FatigueCount { get; internal set; }

        public int Poison { get; internal set; }
        public int PoisonCure { get; internal set; }
        public int HealPulse { get; internal set; }

        internal readonly List<CardDef> deck = new List<CardDef>();
        internal readonly List<CardDef> hand = new List<CardDef>();
        internal readonly List<Creature> board = new List<Creature>();

        /// <summary>
        /// These return the live lists typed as read-only, so they reflect later changes.
        /// </summary>
        public IReadOnlyList<CardDef> Hand => hand;
        public IReadOnlyList<Creature> Board => board;
        public int DeckCount => deck.Count;
        public int HandCount => hand.Count;

        internal PlayerState(int index, int life, int shield)
        {
            Index = index; Life = life; Shield = shield;
        }

        internal PlayerState CloneState()
        {
            var p = new PlayerState(Index, Life, Shield);
            p.Mana = Mana; p.MaxMana = MaxMana; p.TurnCount = TurnCount; p.FatigueCount = FatigueCount;
            p.Poison = Poison; p.PoisonCure = PoisonCure; p.HealPulse = HealPulse;
            // Deck and hand get new lists sharing the same CardDef objects; board creatures are
            // cloned one by one, so changing a cloned creature leaves the original intact.
            p.deck.AddRange(deck);
            p.hand.AddRange(hand);
            foreach (var c in board) p.board.Add(c.CloneCreature());
            return p;
        }
    }

    // What an agent legitimately knows about its own player.
    public sealed class PublicPlayer
    {
        private readonly PlayerState p;
        /// <summary>
        /// Keeps a reference rather than a copy, so every property reads the player's current
        /// values.
        /// </summary>
        internal PublicPlayer(PlayerState p) { this.p = p; }
        public int Life => p.Life;
        public int Shield => p.Shield;
        public int Mana => p.Mana;
        public int MaxMana => p.MaxMana;
        public int HandCount => p.hand.Count;
        public int DeckCount => p.deck.Count;
        public int TurnCount => p.TurnCount;
        /// <summary>
        /// Exposes the live creature objects; their internal setters keep outside code from
        /// changing them.
        /// </summary>
        public IReadOnlyList<Creature> Board => p.board;
    }
}
