/*
 * Holds a hero's name, description, extra starting life and starting card id.
 */
namespace CardGame.Engine
{
    public sealed class ChampionDef
    {
        public string Id;
        public string Name;
        public string Description;
        public int BonusLife;
        public string StartCard;
    }
}
