/*
 * Describes a card as plain data: creature or spell, its cost, combat stats, keyword flags, spell
 * effect and display text.
 */
namespace CardGame.Engine
{
    public enum CardKind { Creature, Spell }

    public sealed class CardDef
    {
        public string Id;
        public string Name;
        public CardKind Kind;
        public string Family;
        public int Tier;
        public int Cost;
        public int Attack, Health;
        public bool Charge, OneShot;
        public int TurnHeal, Poison;
        public SpellEffect Effect;
        public int Value;
        public bool VariableCost, Rare;
        public string Icon, Prefab, Text, Flavor;
        /// <summary>
        /// Falls back to Id when Name is null.
        /// </summary>
        public override string ToString() => Name ?? Id;
    }
}
