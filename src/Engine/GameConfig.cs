/*
 * Collects every tunable match rule as public fields with defaults, covering life, deck, mana,
 * hand, board, fatigue, shields, poison, healing and turn limits; callers set fields and take
 * independent copies through Clone.
 */
namespace CardGame.Engine
{
    // All rules are data driven through this object.
    public sealed class GameConfig
    {
        public int PlayerStartingLife = 20;
        public int DeckSize = 30;
        public int MaxCopiesPerCard = 3;

        public int ManaStart = 1;
        public int ManaGainPerTurn = 1;
        public int ManaCap = 10;

        public int StartingHandFirstPlayer = 4;
        public int StartingHandSecondPlayer = 5;
        public int DrawPerTurn = 1;
        public int HandLimit = 10;
        public bool HandFullSkipsDraw = true;
        public int BoardLimit = 7;

        public bool FatigueEnabled = true;
        public int FatigueStartDamage = 1;
        public int FatigueIncrement = 1;

        public int PlayerStartingShield = 5;
        public int ManaPerShield = 1;
        public int ShieldCap = 10;

        public bool OverflowDamageCarries = true;
        public bool BombBlastHitsAll = true;

        public bool PoisonEnabled = true;
        public int MendCureLevel = 2;
        public int SalveCureLevel = 3;

        public int MendPlayerValue = 3;

        public string RetaliationMode = "all_touched";

        /// <summary>
        /// Fields without initializers start at zero or false, so their rules stay off until set.
        /// </summary>
        public int SecondPlayerExtraStartMana;
        public int SecondPlayerFirstTurnBonusMana;
        public bool FirstPlayerDrawsOnTurnOne;

        public int MaxTurnsPerPlayer = 60;
        public int FatigueMaxDamage;
        public bool ShieldTopUpWithoutCard;
        public bool CreatureDamageHealsAtEndOfTurn;
        public bool ShieldExpiresAtEndOfTurn;

        /// <summary>
        /// Every field is a value type or an immutable string, so the memberwise copy can be
        /// changed without touching the original.
        /// </summary>
        public GameConfig Clone() => (GameConfig)MemberwiseClone();
    }
}
