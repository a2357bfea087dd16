/*
 * Runs one two-seat match from dealing to a winner or a draw. The public constructor shuffles both
 * decks and deals opening hands. Run then repeats PlayTurn for the seat in Current. Each turn runs
 * BeginTurn (mana, poison, draw, healer upkeep), then a main phase where the agent picks from
 * GetLegalActions and Apply carries the choice out, then a single attack declaration, then
 * EndTurn, which clears per-turn state and passes play to the other seat. Every step reads and
 * writes the shared Players, Current and IsOver. The turnStarted and attackedThisTurn flags make a
 * second BeginTurn or Attack in the same turn a no-op.
 */
using System;
using System.Collections.Generic;

namespace CardGame.Engine
{
    /// <summary>A match: hands, decks, combat and poison.</summary>
    public sealed class Game
    {
        /// <summary>
        /// PoisonCure builds up toward this value, and reaching it clears the poison. CureUnits
        /// returns the full amount for a strong cure, 3 for one a level short and 1 otherwise, so a
        /// weak cure needs six applications.
        /// </summary>
        private const int CureFull = 6;                  // 6-unit cure wheel
        /// <summary>
        /// Passed as FifoOrder's firstId to bring forward the blocker with the most Health plus
        /// Shield. Because it is negative, it can never match a creature id, since ids start at 1.
        /// </summary>
        public const int MostHealthFirst = -1;           // put the sturdiest blocker first
        public readonly GameConfig Config;
        /// <summary>
        /// Every logging site tests this for null, so a non-verbose game never builds log strings.
        /// </summary>
        public readonly List<string> Log;                // null when not verbose

        public readonly PlayerState[] Players = new PlayerState[2];
        /// <summary>
        /// Creature plays and spell casts add their card id here; a raw BuyShield adds nothing.
        /// Repeated plays of the same id collapse into one entry.
        /// </summary>
        public readonly HashSet<string>[] PlayedIds =
            { new HashSet<string>(), new HashSet<string>() };   // card ids ever played by each player

        /// <summary>
        /// Seeded from the constructor and used for deck shuffles; CloneForSearch copies it so a
        /// copied match continues the same sequence.
        /// </summary>
        private Rng rng;
        /// <summary>
        /// Creature ids are unique across both seats for the whole match. Order records play
        /// sequence and is FifoOrder's final tie-break.
        /// </summary>
        private int nextCreatureId = 1, nextOrder = 1;
        /// <summary>
        /// turnStarted stops BeginTurn from running twice in one turn, and attackedThisTurn limits
        /// each turn to one Attack declaration. EndTurn and BeginTurn reset them.
        /// </summary>
        private bool turnStarted, attackedThisTurn;

        public int Current { get; private set; }         // whose turn it is
        public int FirstPlayer { get; private set; }     // seat that goes first
        public int TurnNumber { get; private set; }
        public bool IsOver { get; private set; }
        /// <summary>
        /// Also -1 until the game ends, because the base constructor sets it before any play.
        /// </summary>
        public int Winner { get; private set; }          // -1 draw
        public string EndReason { get; private set; }

        /// Custom constructor so decks can be supplied by the caller.
        public Game(GameConfig cfg, IList<CardDef> deck0, IList<CardDef> deck1, ulong seed,
                    bool verbose = false, int firstPlayer = 0)
            : this(cfg, seed, verbose)
        {
            // Any value other than 1 seats seat 0 first.
            FirstPlayer = firstPlayer == 1 ? 1 : 0;
            Current = FirstPlayer;
            // Decks are filled and then shuffled. DrawRaw takes from the end of the list, so the
            // last element after shuffling is the top card.
            Players[0].deck.AddRange(deck0);
            Players[1].deck.AddRange(deck1);
            rng.Shuffle(Players[0].deck);
            rng.Shuffle(Players[1].deck);
            // Opening hands use DrawRaw, so they skip the hand limit and fatigue; a short deck
            // just deals fewer cards.
            for (int i = 0; i < cfg.StartingHandFirstPlayer; i++) DrawRaw(Players[FirstPlayer]);
            for (int i = 0; i < cfg.StartingHandSecondPlayer; i++) DrawRaw(Players[1 - FirstPlayer]);
            if (Log != null)
                Log.Add("Game start. Player " + FirstPlayer + " goes first (hand " + Players[FirstPlayer].hand.Count +
                        "), player " + (1 - FirstPlayer) + " hand " + Players[1 - FirstPlayer].hand.Count + ".");
        }

        // -------- per-seat champion modifiers --------
        // Champions can raise a seat's max life and discount/cap its card costs.
        // Every cost lookup funnels through EffectiveCost() so the two stay in sync.
        public readonly int[] CostDiscount = new int[2];
        /// <summary>
        /// Zero means no cap, because EffectiveCost applies the cap only when it is positive.
        /// </summary>
        public readonly int[] CostCap = new int[2];
        /// <summary>
        /// Starts at the configured starting life and rises only through GrantStartingLife.
        /// </summary>
        public readonly int[] MaxLife = new int[2];     // mend / gain life can't exceed this

        /// "All your cards cost 1 less" discount, applied on every cost lookup.
        public int EffectiveCost(int seat, CardDef c)
        {
            // Cards costing zero or less skip both the discount and the cap, so a free card stays
            // free instead of being lifted to 1 by the Max below.
            if (c.Cost <= 0) return c.Cost;
            // The discount never drops a paid card below 1, and the cap applies after it. For
            // example, cost 5 with discount 1 and cap 3 gives Max(1,4)=4, then 3; cost 2 with
            // discount 3 gives 1.
            int cost = Math.Max(1, c.Cost - CostDiscount[seat]);
            if (CostCap[seat] > 0 && cost > CostCap[seat]) cost = CostCap[seat];
            return cost;
        }

        /// Give a champion +N starting life.
        public void GrantStartingLife(int seat, int amount)
        {
            // Non-positive amounts are ignored. Life and MaxLife rise together, so the healing
            // ceiling moves with the bonus.
            if (amount <= 0) return;
            Players[seat].Life += amount;
            MaxLife[seat] += amount;
        }

        /// Apply a champion's constant bonuses and its free starting card.
        public void ApplyChampion(int seat, ChampionDef champion, CardDef startCard)
        {
            // A null champion changes nothing, not even the start card.
            if (champion == null) return;
            GrantStartingLife(seat, champion.BonusLife);
            if (startCard != null)
            {
                // Goes straight into the hand, bypassing the deck and the hand limit.
                Players[seat].hand.Add(startCard);
                if (Log != null) Log.Add("Champion " + champion.Name + " (player " + seat +
                    ") starts with a free " + startCard.Name + " in hand.");
            }
        }

        /// <summary>
        /// Builds the shared base state: both players at configured life and shield, MaxLife set,
        /// empty decks and hands, Winner -1. The public constructor, CloneForSearch and CreateBlank
        /// all build on this.
        /// </summary>
        private Game(GameConfig cfg, ulong seed, bool verbose)
        {
            Config = cfg;
            rng = new Rng(seed);
            Winner = -1;
            EndReason = "";
            if (verbose) Log = new List<string>();
            for (int p = 0; p < 2; p++)
            {
                Players[p] = new PlayerState(p, cfg.PlayerStartingLife, cfg.PlayerStartingShield);
                MaxLife[p] = cfg.PlayerStartingLife;
            }
        }

        /// <summary>
        /// Returns an independent copy of the match state for exploring moves without touching this
        /// game. The clone shares Config and writes no log.
        /// </summary>
        internal Game CloneForSearch()
        {
            // Seed 1 is a placeholder; the next line replaces the generator with a copy of this
            // game's.
            Game clone = new Game(Config, 1UL, false);
            clone.rng = rng.Clone();
            clone.nextCreatureId = nextCreatureId;
            clone.nextOrder = nextOrder;
            clone.turnStarted = turnStarted;
            clone.attackedThisTurn = attackedThisTurn;
            clone.FirstPlayer = FirstPlayer;
            clone.Current = Current;
            clone.TurnNumber = TurnNumber;
            clone.IsOver = IsOver;
            clone.Winner = Winner;
            clone.EndReason = EndReason;
            for (int p = 0; p < 2; p++)
            {
                // Player state is copied through CloneState, and the per-seat champion modifiers
                // and played card ids are copied alongside it.
                clone.Players[p] = Players[p].CloneState();
                clone.MaxLife[p] = MaxLife[p];
                clone.CostDiscount[p] = CostDiscount[p];
                clone.CostCap[p] = CostCap[p];
                clone.PlayedIds[p].UnionWith(PlayedIds[p]);
            }
            return clone;
        }

        /// <summary>
        /// Gives a game with no decks or hands, seat 0 as both Current and FirstPlayer, and the
        /// turn counter at zero. Callers set up any further state.
        /// </summary>
        internal static Game CreateBlank(GameConfig cfg, ulong seed = 1, bool verbose = false)
        {
            return new Game(cfg, seed, verbose);
        }

        private void DrawRaw(PlayerState p)
        {
            // Drawing from an empty deck does nothing here; fatigue is handled only in TryDraw.
            if (p.deck.Count == 0) return;
            CardDef c = p.deck[p.deck.Count - 1];
            p.deck.RemoveAt(p.deck.Count - 1);
            p.hand.Add(c);
        }

        // ------------------------------------------------------------ full run
        public void Run(IAgent first, IAgent second)
        {
            // Agents are picked by Current, which EndTurn flips. The loop stops only once IsOver
            // is set by a lethal life loss or by the turn limit.
            IAgent[] agents = new[] { first, second };
            while (!IsOver) PlayTurn(agents[Current]);
        }

        public void PlayTurn(IAgent agent)
        {
            // Does nothing if the turn was already started, so callers may call BeginTurn
            // beforehand.
            BeginTurn();
            GameView v = new GameView(this, Current);
            // Caps the main phase at 500 actions, so an agent that never ends its turn still
            // reaches the attack phase.
            int guard = 0;
            while (!IsOver && guard++ < 500)
            {
                List<GameAction> legal = GetLegalActions();
                GameAction a = agent.ChooseMainAction(v, legal);
                // A DoneMain choice leaves the loop without being checked against the legal list
                // or applied.
                if (a.Kind == ActionKind.DoneMain) break;
                // Relies on GameAction equality against the freshly built list; an illegal choice
                // throws rather than being skipped.
                if (!legal.Contains(a)) throw new InvalidOperationException("Agent '" + agent.Name + "' returned an illegal action: " + a);
                Apply(a);
            }
            if (!IsOver)
            {
                List<Creature> attackers = GetEligibleAttackers();
                // The agent is asked for attackers only when at least one can attack; otherwise
                // the turn's attack is never declared.
                if (attackers.Count > 0)
                {
                    IReadOnlyList<int> chosen = agent.ChooseAttackers(v, attackers);
                    Attack(chosen);
                }
            }
            // Returns at once if the game ended during the turn.
            EndTurn();
        }

        // ---------------------------------------------------------- turn start
        public void BeginTurn()
        {
            // Both guards together keep a repeated call within one turn from granting mana or
            // drawing twice.
            if (IsOver || turnStarted) return;
            turnStarted = true;
            attackedThisTurn = false;
            PlayerState p = Players[Current];
            // TurnCount is per seat and drives mana growth and summoning sickness; TurnNumber
            // counts turns of both seats.
            p.TurnCount++;
            TurnNumber++;
            bool second = Current != FirstPlayer;

            // On a seat's first turn, mana is ManaStart plus the second-seat extra, capped. For
            // example, ManaStart 1 with extra 1 gives the second seat 2. Later turns add
            // ManaGainPerTurn up to ManaCap.
            if (p.TurnCount == 1)
                p.MaxMana = Math.Min(Config.ManaCap, Config.ManaStart + (second ? Config.SecondPlayerExtraStartMana : 0));
            else
                p.MaxMana = Math.Min(Config.ManaCap, p.MaxMana + Config.ManaGainPerTurn);
            p.Mana = p.MaxMana;
            // The bonus goes to Mana, not MaxMana, so it lasts only for this turn; CheckInvariants
            // allows Mana up to MaxMana plus this bonus for that reason.
            if (p.TurnCount == 1 && second) p.Mana += Config.SecondPlayerFirstTurnBonusMana;

            // Poison ticks before drawing and healing. A lethal tick ends the game before the
            // draw, and creatures it kills are gone before healers act.
            TickPoison(p);
            if (IsOver) return;

            // Only the first seat's first turn can skip the draw, and only when the config
            // disables it.
            if (!(Current == FirstPlayer && p.TurnCount == 1 && !Config.FirstPlayerDrawsOnTurnOne))
                for (int i = 0; i < Config.DrawPerTurn && !IsOver; i++) TryDraw(p);

            if (!IsOver) ApplyTurnHeals(p);

            if (Log != null)
            {
                Log.Add("-- Turn " + TurnNumber + ": player " + Current + " (mana " + p.Mana + ", hand " +
                        p.hand.Count + ", deck " + p.deck.Count + ", life " + p.Life + ", shield " + p.Shield +
                        (p.Poison > 0 ? ", poison " + p.Poison : "") + ")");
                Log.Add("   hand: " + string.Join(", ", p.hand.ConvertAll(c => c.Name).ToArray()));
                for (int t = 0; t < 2; t++)
                    Log.Add("   board p" + t + ": " +
                            (Players[t].board.Count == 0 ? "-" : string.Join(", ", Players[t].board.ConvertAll(c => c.ToString()).ToArray())) +
                            (t == 1 - Current ? "  | life " + Players[t].Life + (Players[t].Poison > 0 ? ", poison " + Players[t].Poison : "") : ""));
            }
        }

        // ------------------------------------------------------------- poison
        // 6-unit cure wheel: cure level >= poison clears it; a cure level one below
        // the poison clears half of it; anything else clears 1.
        private static int CureUnits(int poison, int cureLevel)
        {
            // Examples with poison 3: cure 3 or more returns 6 and clears it at once; cure 2
            // returns 3, so two cures clear it; cure 1 returns 1, so six cures are needed.
            if (cureLevel >= poison) return CureFull;
            if (poison - cureLevel == 1) return 3;
            return 1;
        }

        private void PoisonCreature(Creature c, int level)
        {
            // Only a stronger poison replaces the current one, and it resets cure progress. An
            // equal or weaker poison leaves both level and progress unchanged. Dead creatures are
            // never poisoned.
            if (!Config.PoisonEnabled || level <= 0 || c.Health <= 0) return;
            if (level > c.Poison) { c.Poison = level; c.PoisonCure = 0; if (Log != null) Log.Add("      " + c.Def.Name + " is poisoned (level " + level + ")"); }
        }
        private void PoisonPlayer(PlayerState p, int level)
        {
            // A finished game poisons no one.
            if (!Config.PoisonEnabled || level <= 0 || IsOver) return;
            if (level > p.Poison) { p.Poison = level; p.PoisonCure = 0; if (Log != null) Log.Add("      player " + p.Index + " is poisoned (level " + level + ")"); }
        }
        private void CureCreature(Creature c, int cureLevel)
        {
            if (c.Poison <= 0) return;
            // HealPulse counts cure attempts even when they do not yet clear the poison.
            c.HealPulse++;
            c.PoisonCure += CureUnits(c.Poison, cureLevel);
            // Clearing resets both the level and the progress, so a later poison starts a fresh
            // wheel.
            if (c.PoisonCure >= CureFull) { c.Poison = 0; c.PoisonCure = 0; if (Log != null) Log.Add("   " + c.Def.Name + " is cured of poison"); }
        }
        private void CurePlayer(PlayerState p, int cureLevel)
        {
            if (p.Poison <= 0) return;
            p.HealPulse++;
            p.PoisonCure += CureUnits(p.Poison, cureLevel);
            if (p.PoisonCure >= CureFull) { p.Poison = 0; p.PoisonCure = 0; if (Log != null) Log.Add("   player " + p.Index + " is cured of poison"); }
        }

        // Applied to the turn's player at the start of their turn.
        private void TickPoison(PlayerState p)
        {
            // When nothing on this seat is poisoned, the tick does nothing at all.
            bool any = p.Poison > 0;
            for (int i = 0; i < p.board.Count; i++) if (p.board[i].Poison > 0) any = true;
            if (!any) return;
            foreach (Creature c in p.board)
            {
                if (c.Poison <= 0) continue;
                // Creature poison damage goes straight to Health and ignores the creature's
                // shield.
                c.Health -= c.Poison;
                if (Log != null) Log.Add("   poison hurts " + c.Def.Name + " for " + c.Poison + (c.Health <= 0 ? " (dies)" : ""));
            }
            // Creatures killed by poison are removed before the player's poison damage, which may
            // end the game.
            p.board.RemoveAll(c => c.Health <= 0);
            // player poison damage does not strip shields
            if (p.Poison > 0)
            {
                if (Log != null) Log.Add("   poison hurts player " + p.Index + " for " + p.Poison);
                // Calls LoseLife directly, so the player's shield is neither used nor reduced.
                LoseLife(p, p.Poison, "poison");
            }
        }

        // Each healer heals its owner and each other friendly creature by its
        // turn-heal value at the start of the owner's turn. Healing cures
        // poison at the source's cure level.
        private void ApplyTurnHeals(PlayerState p)
        {
            // A creature with TurnHeal above zero heals its owner and every other friendly
            // creature, never itself. GetEligibleAttackers keeps such creatures out of attacks.
            for (int i = 0; i < p.board.Count; i++)
            {
                Creature src = p.board[i];
                if (src.Def.TurnHeal <= 0) continue;
                // The cure runs even at full life, and the healer's Tier is its cure level.
                CurePlayer(p, src.Def.Tier);
                // Healing applies only below MaxLife, so HealPulse rises only when life actually
                // changes. For example, life 18 with max 20 and heal 5 gives 20.
                if (p.Life < MaxLife[p.Index])
                {
                    p.Life = Math.Min(MaxLife[p.Index], p.Life + src.Def.TurnHeal);
                    p.HealPulse++;
                    if (Log != null) Log.Add("   " + src.Def.Name + " heals player " + p.Index + " for " + src.Def.TurnHeal);
                }
                for (int j = 0; j < p.board.Count; j++)
                {
                    if (j == i) continue;
                    Creature t = p.board[j];
                    CureCreature(t, src.Def.Tier);
                    if (t.Health < t.MaxHealth)
                    {
                        t.Health = Math.Min(t.MaxHealth, t.Health + src.Def.TurnHeal);
                        t.HealPulse++;
                        if (Log != null) Log.Add("   " + src.Def.Name + " heals " + t.Def.Name + " for " + src.Def.TurnHeal);
                    }
                }
            }
        }

        // ---------------------------------------------------------------- draw
        private void TryDraw(PlayerState p)
        {
            // With a full hand, either the draw is skipped or the top card is burned. With a full
            // hand, an empty deck and no skip, control falls through to fatigue below.
            if (p.hand.Count >= Config.HandLimit)
            {
                if (Config.HandFullSkipsDraw) return;
                if (p.deck.Count > 0) { p.deck.RemoveAt(p.deck.Count - 1); return; } // burn top card
            }
            if (p.deck.Count == 0)
            {
                if (!Config.FatigueEnabled) return;
                p.FatigueCount++;
                // Fatigue grows linearly with each empty draw. For example, start 1 and increment
                // 2 give 1, 3, 5, and so on; FatigueMaxDamage 0 means no ceiling.
                int dmg = Config.FatigueStartDamage + Config.FatigueIncrement * (p.FatigueCount - 1);
                if (Config.FatigueMaxDamage > 0 && dmg > Config.FatigueMaxDamage) dmg = Config.FatigueMaxDamage;
                if (Log != null) Log.Add("   player " + p.Index + " draws from an empty deck: fatigue " + dmg);
                // Fatigue uses LoseLife, so shields do not absorb it.
                LoseLife(p, dmg, "fatigue");
                return;
            }
            DrawRaw(p);
        }

        // ------------------------------------------------------------- actions
        public List<GameAction> GetLegalActions()
        {
            List<GameAction> list = new List<GameAction>(32);
            // Done always comes first, so the list is never empty; after the game ends it is the
            // only entry.
            list.Add(GameAction.Done);
            if (IsOver) return list;
            PlayerState me = Players[Current];
            PlayerState opp = Players[1 - Current];

            // Raw shield purchase is offered only while the player already has some shield. It
            // gives one action per amount from 1 up to the room under ShieldCap.
            if (Config.ShieldTopUpWithoutCard && me.Shield > 0)
            {
                int mps = Math.Max(1, Config.ManaPerShield);
                for (int n = 1; n <= Config.ShieldCap - me.Shield; n++)
                {
                    // Cost rises with n, so the loop stops at the first unaffordable amount. For
                    // example, shield 1, cap 3, 2 mana per shield and 3 mana offer only n=1.
                    if (n * mps > me.Mana) break;
                    list.Add(new GameAction(ActionKind.BuyShield, -1, n, TargetKind.OwnPlayer, 0));
                }
            }

            for (int ci = 0; ci < me.hand.Count; ci++)
            {
                CardDef c = me.hand[ci];
                if (c.Kind == CardKind.Creature)
                {
                    // One-shot creatures never join the board, so a full board does not block
                    // them.
                    if ((c.OneShot || me.board.Count < Config.BoardLimit) && EffectiveCost(me.Index, c) <= me.Mana)
                        list.Add(new GameAction(ActionKind.PlayCreature, ci, 0, TargetKind.None, 0));
                    continue;
                }
                switch (c.Effect)
                {
                    case SpellEffect.Shield:
                        // Room is the gap to ShieldCap; a target at or above the cap gets no
                        // actions. Affordability is checked per amount inside AddShieldActions.
                        AddShieldActions(list, me, ci, c, TargetKind.OwnPlayer, 0, Config.ShieldCap - me.Shield);
                        for (int i = 0; i < me.board.Count; i++)
                            AddShieldActions(list, me, ci, c, TargetKind.OwnCreature, me.board[i].Id, Config.ShieldCap - me.board[i].Shield);
                        break;
                    case SpellEffect.Heal:
                        if (EffectiveCost(me.Index, c) > me.Mana) break;
                        // Only damaged or poisoned creatures are offered as targets. The player is
                        // offered only when MendPlayerValue is positive and the player is below
                        // max life or poisoned.
                        for (int i = 0; i < me.board.Count; i++)
                            if (me.board[i].Health < me.board[i].MaxHealth || me.board[i].Poison > 0)
                                list.Add(new GameAction(ActionKind.CastSpell, ci, 0, TargetKind.OwnCreature, me.board[i].Id));
                        if (Config.MendPlayerValue > 0 && (me.Life < MaxLife[me.Index] || me.Poison > 0))
                            list.Add(new GameAction(ActionKind.CastSpell, ci, 0, TargetKind.OwnPlayer, 0));
                        break;
                    case SpellEffect.HealPlayer:
                        // Offered only when the cast would restore life or cure poison.
                        if (EffectiveCost(me.Index, c) > me.Mana || (me.Life >= MaxLife[me.Index] && me.Poison <= 0)) break;
                        list.Add(new GameAction(ActionKind.CastSpell, ci, 0, TargetKind.OwnPlayer, 0));
                        break;
                    case SpellEffect.CostCap:
                        // Offered only when there is no cap yet or the card would lower it. With a
                        // cap of 3, a value-3 card is not offered but a value-2 card is.
                        if (EffectiveCost(me.Index, c) > me.Mana || (CostCap[me.Index] != 0 && c.Value >= CostCap[me.Index])) break;
                        list.Add(new GameAction(ActionKind.CastSpell, ci, 0, TargetKind.OwnPlayer, 0));
                        break;
                    case SpellEffect.Damage:
                        if (EffectiveCost(me.Index, c) > me.Mana) break;
                        // Every enemy creature and the enemy player are valid targets. Spell
                        // effects without a case in this switch are never offered.
                        for (int i = 0; i < opp.board.Count; i++)
                            list.Add(new GameAction(ActionKind.CastSpell, ci, 0, TargetKind.EnemyCreature, opp.board[i].Id));
                        list.Add(new GameAction(ActionKind.CastSpell, ci, 0, TargetKind.EnemyPlayer, 0));
                        break;
                }
            }
            return list;
        }

        // One action per shield amount the player can afford, up to the room left
        // under the cap. Buying a shield via a card never costs less than buying it raw.
        private void AddShieldActions(List<GameAction> list, PlayerState p, int handIndex, CardDef c,
                                      TargetKind target, int targetId, int room)
        {
            // ShieldCost never falls as x rises, so breaking at the first unaffordable amount
            // skips no cheaper option.
            for (int x = 1; x <= room; x++)
            {
                if (ShieldCost(p.Index, c, x) > p.Mana) break;
                list.Add(new GameAction(ActionKind.CastSpell, handIndex, x, target, targetId));
            }
        }

        private int ShieldCost(int seat, CardDef c, int amount)
        {
            // The card's cost is a floor. For example, with card cost 3 and 1 mana per shield, 1
            // or 2 shields cost 3 and 4 shields cost 4.
            return Math.Max(EffectiveCost(seat, c), amount * Math.Max(1, Config.ManaPerShield));
        }

        /// Apply one action for the player to move.
        public void Apply(GameAction a)
        {
            // Apply does no legality check of its own; PlayTurn checks the action against
            // GetLegalActions before calling it.
            if (IsOver) return;
            PlayerState me = Players[Current];
            PlayerState opp = Players[1 - Current];

            if (a.Kind == ActionKind.BuyShield)
            {
                // Uses the same price formula GetLegalActions used to decide what is affordable.
                int cost = a.Amount * Math.Max(1, Config.ManaPerShield);
                me.Mana -= cost;
                me.Shield += a.Amount;
                if (Log != null) Log.Add("   p" + Current + " tops up " + a.Amount + " shield(s) for " + cost + " mana (no card)");
                return;
            }

            // HandIndex refers to the hand as it was when the legal list was built, so the card is
            // read before it is removed.
            CardDef c = me.hand[a.HandIndex];
            if (a.Kind == ActionKind.PlayCreature)
            {
                me.Mana -= EffectiveCost(Current, c);
                me.hand.RemoveAt(a.HandIndex);
                // SummonTurn stores the owner's current TurnCount, which GetEligibleAttackers
                // compares to enforce summoning sickness. The new creature starts at full health
                // with no shield.
                Creature cr = new Creature { Id = nextCreatureId++, Def = c, Owner = Current, Attack = c.Attack,
                                             Health = c.Health, MaxHealth = c.Health, Shield = 0,
                                             SummonTurn = me.TurnCount, Order = nextOrder++ };
                PlayedIds[Current].Add(c.Id);
                if (c.OneShot)
                {
                    if (Log != null) Log.Add("   p" + Current + " plays " + cr + " (cost " + EffectiveCost(Current, c) + ", one-shot)");
                    // A one-shot resolves at once and is discarded. Its single attack passes
                    // allowRetaliation false, so blockers do not strike back.
                    if (Config.BombBlastHitsAll) ResolveBlast(me, cr, opp);
                    else ResolveSingleAttack(me, cr, opp, false);
                }
                else
                {
                    me.board.Add(cr);
                    if (Log != null) Log.Add("   p" + Current + " plays " + cr + " (cost " + EffectiveCost(Current, c) + ")");
                }
                return;
            }

            switch (c.Effect)
            {
                case SpellEffect.Shield:
                {
                    int cost = ShieldCost(Current, c, a.Amount);
                    me.Mana -= cost;
                    me.hand.RemoveAt(a.HandIndex);
                    if (a.Target == TargetKind.OwnPlayer) me.Shield += a.Amount;
                    else FindCreature(me, a.TargetId).Shield += a.Amount;
                    if (Log != null) Log.Add("   p" + Current + " buys " + a.Amount + " shield(s) for " + cost + " mana on " + a.Target);
                    break;
                }
                case SpellEffect.Heal:
                {
                    me.Mana -= EffectiveCost(Current, c);
                    me.hand.RemoveAt(a.HandIndex);
                    if (a.Target == TargetKind.OwnPlayer)
                    {
                        int before = me.Life;
                        // A self-target heals by MendPlayerValue while a creature target uses the
                        // card's Value; both cure at MendCureLevel. HealPulse rises even if
                        // nothing was restored.
                        me.Life = Math.Min(MaxLife[me.Index], me.Life + Config.MendPlayerValue);
                        me.HealPulse++;
                        CurePlayer(me, Config.MendCureLevel);
                        if (Log != null) Log.Add("   p" + Current + " casts " + c.Name + " on themselves: life " + before + " -> " + me.Life);
                    }
                    else
                    {
                        Creature t = FindCreature(me, a.TargetId);
                        int before = t.Health;
                        t.Health = Math.Min(t.MaxHealth, t.Health + c.Value);
                        t.HealPulse++;
                        CureCreature(t, Config.MendCureLevel);
                        if (Log != null) Log.Add("   p" + Current + " casts " + c.Name + ": " + t.Def.Name + " " + before + " -> " + t.Health);
                    }
                    break;
                }
                case SpellEffect.HealPlayer:
                {
                    me.Mana -= EffectiveCost(Current, c);
                    me.hand.RemoveAt(a.HandIndex);
                    int before = me.Life;
                    me.Life = Math.Min(MaxLife[me.Index], me.Life + c.Value);
                    me.HealPulse++;
                    CurePlayer(me, Config.SalveCureLevel);
                    if (Log != null) Log.Add("   p" + Current + " casts " + c.Name + ": life " + before + " -> " + me.Life);
                    break;
                }
                case SpellEffect.CostCap:
                {
                    me.Mana -= EffectiveCost(Current, c);
                    me.hand.RemoveAt(a.HandIndex);
                    // Replaces any earlier cap; legality lets this only lower an existing cap.
                    CostCap[Current] = c.Value;
                    if (Log != null) Log.Add("   p" + Current + " casts " + c.Name + ": none of their cards costs more than " + c.Value + " for the rest of the match");
                    break;
                }
                case SpellEffect.Damage:
                {
                    me.Mana -= EffectiveCost(Current, c);
                    me.hand.RemoveAt(a.HandIndex);
                    if (a.Target == TargetKind.EnemyPlayer)
                    {
                        if (Log != null) Log.Add("   p" + Current + " casts " + c.Name + " at the enemy player for " + c.Value);
                        // DamagePlayer drains the enemy's shield before life.
                        DamagePlayer(opp, c.Value, "spell");
                    }
                    else
                    {
                        Creature t = FindCreature(opp, a.TargetId);
                        if (Log != null) Log.Add("   p" + Current + " casts " + c.Name + " at " + t + " for " + c.Value);
                        HitCreature(t, c.Value);
                        // HitCreature can take Health to zero or below, so dead creatures are
                        // removed right away.
                        opp.board.RemoveAll(x => x.Health <= 0);
                    }
                    break;
                }
            }
            // Spell casts are recorded here; the BuyShield and PlayCreature branches return
            // earlier, and only PlayCreature records its card.
            PlayedIds[Current].Add(c.Id);
        }

        private static Creature FindCreature(PlayerState p, int id)
        {
            for (int i = 0; i < p.board.Count; i++) if (p.board[i].Id == id) return p.board[i];
            // Throws instead of returning null, so a bad target id halts the action.
            throw new InvalidOperationException("Creature #" + id + " is not on player " + p.Index + "'s board.");
        }

        public List<Creature> GetEligibleAttackers()
        {
            PlayerState me = Players[Current];
            List<Creature> list = new List<Creature>();
            foreach (Creature c in me.board)
                if (c.Attack > 0 && c.Def.TurnHeal <= 0)
                    if (c.Def.Charge || c.SummonTurn < me.TurnCount) list.Add(c);
            return list;
        }

        /// <summary>Declare attackers; they attack in board order.</summary>
        public void Attack(IReadOnlyList<int> creatureIds)
        {
            Attack(creatureIds, null);
        }

        /// <summary>Declare attackers with per-attacker target preferences
        /// (an attacker hits its preferred blocker first).</summary>
        public void Attack(IReadOnlyList<int> creatureIds, IDictionary<int, int> targets)
        {
            if (IsOver || attackedThisTurn) return;
            // Set before the empty check, so declaring no attackers still uses up the turn's
            // attack.
            attackedThisTurn = true;
            if (creatureIds == null || creatureIds.Count == 0) return;
            // Every chosen id is checked before any damage, so an invalid id throws with no combat
            // done. Duplicate ids collapse in the set.
            List<Creature> eligible = GetEligibleAttackers();
            HashSet<int> chosen = new HashSet<int>(creatureIds);
            foreach (int id in chosen)
                if (!eligible.Exists(c => c.Id == id))
                    throw new InvalidOperationException("Creature #" + id + " cannot attack this turn.");

            PlayerState atkP = Players[Current], defP = Players[1 - Current];
            // Attacks resolve in eligible-list order, not in the caller's order. That list was
            // taken before combat, so Alive screens out attackers killed by earlier retaliation.
            foreach (Creature c in eligible)
            {
                if (!chosen.Contains(c.Id) || !c.Alive) continue;
                int target;
                // An attacker without a preference uses target 0, which means plain FIFO order.
                if (targets == null || !targets.TryGetValue(c.Id, out target)) target = 0;
                ResolveSingleAttack(atkP, c, defP, true, target);
                // Combat stops as soon as a player has died.
                if (IsOver) return;
            }
        }

        private void ResolveBlast(PlayerState atkP, Creature atk, PlayerState defP)
        {
            int dmg = atk.Attack;
            if (Log != null)
                Log.Add("   p" + atkP.Index + "'s " + atk + " blasts everything on the other side for " + dmg);
            if (dmg <= 0) return;
            // Unlike a single attack, a blast hits every defender with its full damage, shield
            // first, and has no retaliation. For example, 4 damage against shield 1 and health 2
            // uses the shield and kills the creature.
            foreach (Creature c in FifoOrder(defP.Index))
            {
                int toShield = Math.Min(c.Shield, dmg);
                c.Shield -= toShield;
                int toHealth = Math.Min(c.Health, dmg - toShield);
                c.Health -= toHealth;
                if (toShield + toHealth > 0)
                {
                    if (Log != null) Log.Add("      hits " + c + (c.Health <= 0 ? " (dies)" : ""));
                    // Only creatures that lost health and survived are poisoned.
                    if (toHealth > 0 && c.Health > 0) PoisonCreature(c, atk.Def.Poison);
                }
            }
            defP.board.RemoveAll(c => c.Health <= 0);
            if (Log != null) Log.Add("      " + dmg + " damage hits player " + defP.Index);
            int life = defP.Life;
            // The player also takes the full blast damage, not what is left after the creatures.
            DamagePlayer(defP, dmg, "combat");
            // Poison lands only if life actually dropped, so a shield that absorbs everything also
            // blocks the poison.
            if (defP.Life < life) PoisonPlayer(defP, atk.Def.Poison);
        }

        private void ResolveSingleAttack(PlayerState atkP, Creature atk, PlayerState defP, bool allowRetaliation,
                                         int targetId = 0)
        {
            int dmg = atk.Attack;
            int retaliation = 0, maxAppliedPoison = 0;
            bool firstTouched = false;
            if (Log != null) Log.Add("   p" + atkP.Index + " attacks with " + atk);

            // Damage runs through blockers in order, shield first and then health, and any
            // remainder moves to the next. For example, attack 5 against shield 1 and health 2
            // leaves 2 for the next blocker.
            foreach (Creature c in FifoOrder(defP.Index, targetId))
            {
                if (dmg <= 0) break;
                int toShield = Math.Min(c.Shield, dmg);
                c.Shield -= toShield;
                dmg -= toShield;
                int toHealth = Math.Min(c.Health, dmg);
                c.Health -= toHealth;
                dmg -= toHealth;
                if (toShield + toHealth > 0)
                {
                    // all_touched sums the attack of every blocker hit, dead or alive.
                    // first_touched counts only the first blocker hit. Any other mode string gives
                    // no retaliation.
                    if (Config.RetaliationMode == "all_touched") retaliation += c.Attack;
                    else if (Config.RetaliationMode == "first_touched" && !firstTouched) retaliation += c.Attack;
                    firstTouched = true;
                    if (Log != null) Log.Add("      hits " + c + (c.Health <= 0 ? " (dies)" : ""));
                    if (toHealth > 0 && c.Health > 0) PoisonCreature(c, atk.Def.Poison);
                    // Records the strongest poison among blockers that lost health; the attacker
                    // receives it after retaliation.
                    if (toHealth > 0) maxAppliedPoison = Math.Max(maxAppliedPoison, c.Def.Poison);
                }
                // Without overflow, damage stops after the first blocker in order. The player then
                // takes combat damage only when their board is empty.
                if (!Config.OverflowDamageCarries) { dmg = 0; break; }
            }

            if (dmg > 0)
            {
                if (Log != null) Log.Add("      " + dmg + " damage reaches player " + defP.Index);
                int life = defP.Life;
                DamagePlayer(defP, dmg, "combat");
                if (defP.Life < life) PoisonPlayer(defP, atk.Def.Poison);
            }
            if (retaliation > 0 && allowRetaliation)
            {
                if (Log != null) Log.Add("      retaliation deals " + retaliation + " to " + atk);
                HitCreature(atk, retaliation);
                // The attacker is poisoned only if it survives the retaliation.
                if (atk.Health > 0) PoisonCreature(atk, maxAppliedPoison);
            }
            // Dead creatures on both sides are removed only after the whole exchange.
            defP.board.RemoveAll(c => c.Health <= 0);
            atkP.board.RemoveAll(c => c.Health <= 0);
        }

        /// <summary>Board order used by combat resolution: FIFO first.</summary>
        public List<Creature> FifoOrder(int playerIndex)
        {
            return FifoOrder(playerIndex, 0);
        }

        /// <summary>FIFO order with one creature optionally moved to the front
        /// (an attacker's chosen blocker is hit first).</summary>
        public List<Creature> FifoOrder(int playerIndex, int firstId)
        {
            // Sorts a copy, so the board's own order is untouched. Earlier SummonTurn comes first,
            // then higher Health, then earlier play Order.
            List<Creature> list = new List<Creature>(Players[playerIndex].board);
            list.Sort((x, y) =>
            {
                if (x.SummonTurn != y.SummonTurn) return x.SummonTurn.CompareTo(y.SummonTurn);
                if (x.Health != y.Health) return y.Health.CompareTo(x.Health);  // lower HP later
                return x.Order.CompareTo(y.Order);
            });
            if (firstId == MostHealthFirst && list.Count > 0)
            {
                // strongest blocker first
                int best = 0;
                for (int i = 1; i < list.Count; i++)
                    if (list[i].Health + list[i].Shield > list[best].Health + list[best].Shield) best = i;
                firstId = list[best].Id;
            }
            if (firstId > 0)
            {
                int idx = list.FindIndex(c => c.Id == firstId);
                // An unknown id or one already in front leaves the order unchanged; firstId 0
                // skips this step entirely.
                if (idx > 0) { Creature pick = list[idx]; list.RemoveAt(idx); list.Insert(0, pick); }
            }
            return list;
        }

        private static void HitCreature(Creature c, int dmg)
        {
            int toShield = Math.Min(c.Shield, dmg);
            c.Shield -= toShield;
            // The excess can push Health below zero; callers remove dead creatures.
            c.Health -= dmg - toShield;
        }

        private void DamagePlayer(PlayerState p, int dmg, string cause)
        {
            int toShield = Math.Min(p.Shield, dmg);
            p.Shield -= toShield;
            dmg -= toShield;
            // Damage fully absorbed by the shield costs no life.
            if (dmg <= 0) return;
            LoseLife(p, dmg, cause);
        }

        private void LoseLife(PlayerState p, int dmg, string cause)
        {
            p.Life -= dmg;
            // Any drop to zero or below ends the game in the opponent's favour.
            if (p.Life <= 0)
                EndGame(1 - p.Index, cause);
        }

        private void EndGame(int winner, string reason)
        {
            // Only the first ending counts, so a later death in the same action cannot change the
            // winner or reason.
            if (IsOver) return;
            IsOver = true;
            Winner = winner;
            EndReason = reason;
            if (Log != null) Log.Add("== Game over: " + (winner < 0 ? "draw" : "player " + winner + " wins") + " (" + reason + ") after " + TurnNumber + " turns");
        }

        // --------------------------------------------------------------- turn end
        public void EndTurn()
        {
            if (IsOver) return;
            PlayerState me = Players[Current];
            if (Config.CreatureDamageHealsAtEndOfTurn)
                for (int p = 0; p < 2; p++)
                    foreach (Creature c in Players[p].board) c.Health = c.MaxHealth;
            if (Config.ShieldExpiresAtEndOfTurn)
            {
                // Only the seat ending its turn loses its shields, so the opponent's shields last
                // through their own turn.
                me.Shield = 0;
                foreach (Creature c in me.board) c.Shield = 0;
            }
            // Passing play and clearing turnStarted lets the next BeginTurn run.
            Current = 1 - Current;
            turnStarted = false;

            // The turn-limit draw starts only after both seats have taken MaxTurnsPerPlayer turns,
            // and it is decided at the end of a turn.
            if (Players[0].TurnCount >= Config.MaxTurnsPerPlayer && Players[1].TurnCount >= Config.MaxTurnsPerPlayer)
                EndGame(-1, "turn_limit");
        }

        // ---------------------------------------------------------------- checks
        internal string CheckInvariants()
        {
            // Returns a description of the first broken rule found, or null if none holds.
            for (int p = 0; p < 2; p++)
            {
                PlayerState pl = Players[p];
                if (pl.board.Count > Config.BoardLimit) return "player " + p + " board over limit";
                // A player's shield may exceed ShieldCap when the starting shield is larger;
                // creature shields may not.
                if (pl.Shield < 0 || pl.Shield > Math.Max(Config.ShieldCap, Config.PlayerStartingShield))
                    return "player " + p + " shield out of range: " + pl.Shield;
                // This allows the second seat's one-turn bonus on top of MaxMana.
                if (pl.Mana < 0 || pl.Mana > pl.MaxMana + Config.SecondPlayerFirstTurnBonusMana)
                    return "player " + p + " mana out of range";
                if (pl.MaxMana > Config.ManaCap) return "player " + p + " max mana over cap";
                if (!IsOver && pl.Life <= 0) return "player " + p + " has no life but game is not over";
                foreach (Creature c in pl.board)
                {
                    if (c.Health <= 0) return "dead creature left on board: " + c;
                    if (c.Health > c.MaxHealth) return "creature above max health: " + c;
                    if (c.Shield < 0 || c.Shield > Config.ShieldCap) return "creature shield out of range: " + c;
                }
            }
            return null;
        }
    }
}
