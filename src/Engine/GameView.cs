/*
 * The part of a Game an agent may read: its own PlayerState, the opponent through a PublicPlayer
 * made at construction, plus config, turn number and max life. Me, Config and the turn number are
 * read from the game on each access.
 */
using System.Collections.Generic;

namespace CardGame.Engine
{
    /// <summary>
    /// What an agent may see: its own full state, the opponent's public surface,
    /// the opponent's board in attack order, and configuration.
    /// </summary>
    public sealed class GameView
    {
        readonly Game game;
        public int MyIndex { get; private set; }
        public PublicPlayer Opp { get; private set; }
        public GameConfig Config { get { return game.Config; } }
        // The agent's maximum life.
        public int MyMaxLife { get { return game.MaxLife[MyIndex]; } }

        public PlayerState Me { get { return game.Players[MyIndex]; } }
        public int TurnNumber { get { return game.TurnNumber; } }

        /// <summary>
        /// Uses 1 - MyIndex for the opponent, so it assumes exactly two players, indexed 0 and 1.
        /// </summary>
        public List<Creature> OppBoardFifo() { return game.FifoOrder(1 - MyIndex); }

        // For clone-and-simulate look-ahead by the heuristic agent.
        internal Game Source { get { return game; } }

        internal GameView(Game game, int myIndex)
        {
            this.game = game;
            MyIndex = myIndex;
            // Wrapped once, when the view is made.
            Opp = new PublicPlayer(game.Players[1 - myIndex]);
        }
    }
}
