/*
 * Bot that picks uniformly among the legal main actions and lets each eligible creature attack on
 * an independent coin flip.
 */
namespace CardGame.Engine
{
    public sealed class RandomAgent : IAgent
    {
        private readonly Rng rng;
        public string Name => "random";
        public RandomAgent(Rng rng) { this.rng = rng; }

        public GameAction ChooseMainAction(GameView view, System.Collections.Generic.IReadOnlyList<GameAction> legal)
        {
            return legal[rng.Next(legal.Count)];
        }

        public System.Collections.Generic.IReadOnlyList<int> ChooseAttackers(
            GameView view, System.Collections.Generic.IReadOnlyList<Creature> eligible)
        {
            var ids = new System.Collections.Generic.List<int>();
            // Each creature is decided on its own, so the result can be empty, meaning no attack,
            // or every creature.
            foreach (var c in eligible) if (rng.Next(2) == 0) ids.Add(c.Id);
            return ids;
        }
    }
}
