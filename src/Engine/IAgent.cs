/*
 * Lets an automated or human opponent pick one main-phase move from the legal list and choose
 * attackers from the eligible creatures.
 */
using System.Collections.Generic;

namespace CardGame.Engine
{
    public interface IAgent
    {
        string Name { get; }
        GameAction ChooseMainAction(GameView view, IReadOnlyList<GameAction> legal);
        IReadOnlyList<int> ChooseAttackers(GameView view, IReadOnlyList<Creature> eligible);
    }
}
