/*
 * Builds a new agent for a bot name, ignoring case and sharing the given Rng. A null name is
 * treated as empty, and any unknown name throws an ArgumentException that lists Names. "medium"
 * and "balanced" build the same Balanced style.
 */
using System;

namespace CardGame.Engine
{
    public static class AgentFactory
    {
        /// <summary>
        /// Every name Create accepts, joined into the error message for unknown names.
        /// </summary>
        public static readonly string[] Names =
            { "random", "easy", "medium", "hard", "aggro", "balanced", "control" };

        public static IAgent Create(string name, Rng rng)
        {
            switch ((name ?? "").ToLowerInvariant())
            {
                case "random": return new RandomAgent(rng);
                case "aggro": return new HeuristicAgent(AiStyle.Aggro, rng);
                case "balanced": return new HeuristicAgent(AiStyle.Balanced, rng);
                // Balanced play with a high mistake rate.
                case "easy": return new HeuristicAgent(AiStyle.Easy, rng);
                case "medium": return new HeuristicAgent(AiStyle.Balanced, rng);
                // Shallow look-ahead search.
                case "hard": return new HeuristicAgent(AiStyle.Hard, rng);
                case "control": return new HeuristicAgent(AiStyle.Control, rng);
                default: throw new ArgumentException(
                    "Unknown agent '" + name + "'. Known: " + string.Join(", ", Names));
            }
        }
    }
}
