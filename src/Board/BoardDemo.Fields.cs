/*
 * Holds the Inspector settings, lookup tables and run-time state of the board's MonoBehaviour.
 * Public fields are grouped under headers; static tables map keys to asset names or project paths;
 * private collections carry state between frames. Arrays sized by SeatCount are indexed by seat 0
 * or 1. The nested Floater, CardFlight, IntroPage and IntroFile classes hold data only, and the
 * two intro classes are marked Serializable so page lists can be read from JSON.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using CardGame.Engine;
using UnityEngine;
using UnityEngine.UI;

namespace CardGame.Board
{
    public partial class BoardDemo : MonoBehaviour
    {
        /// <summary>
        /// Two seats, 0 and 1. Most per-seat arrays below take their length from this constant.
        /// lifeShown and bubLastPulse are written as two-element literals and do not follow it.
        /// </summary>
        const int SeatCount = 2;

        /// <summary>
        /// readonly fixes only the dictionary reference; its entries can still be added and
        /// removed. Keys are integers, so a lookup with an id that has no view fails rather than
        /// returning a default.
        /// </summary>
        readonly Dictionary<int, CreatureView> views = new Dictionary<int, CreatureView>();

        /// <summary>
        /// Name-to-prefab dictionary kept beside the serialized prefabs list near the end of the
        /// class. A lookup by key here avoids scanning the list.
        /// </summary>
        readonly Dictionary<string, GameObject> prefabLookup = new Dictionary<string, GameObject>();

        [Header("Spell effects (filled in by the menu item)")]
        public List<VfxEntry> effects = new List<VfxEntry>();
        /// <summary>
        /// Keyed by string, like the first column of EffectTable, and holding GameObjects.
        /// </summary>
        readonly Dictionary<string, GameObject> vfxLookup = new Dictionary<string, GameObject>();
        /// <summary>
        /// Three columns per row: an effect key of the form spell.role (muzzle, projectile, hit or
        /// aura), a category name, and an asset name. There are 15 rows, so GetLength(0) is 15 and
        /// GetLength(1) is 3. Several spells have only a .hit row, and the table has no other roles
        /// for them.
        /// </summary>
        static readonly string[,] EffectTable =
        {
            { "spark.muzzle", "Muzzle", "vfx_ToonMuzzle_ElectricBall01" },
            { "spark.projectile", "Projectiles", "vfx_ToonProjectile_ElectricBall01" },
            { "spark.hit", "Hits", "vfx_ToonHit_ElectricBall01" },
            { "flare_burst.muzzle", "Muzzle", "vfx_ToonMuzzle_Fireball01Orange" },
            { "flare_burst.projectile", "Projectiles", "vfx_ToonProjectile_Fireball01Orange" },
            { "flare_burst.hit", "Hits", "vfx_ToonHit_Fireball01Orange" },
            { "mend.hit", "Hits", "vfx_ToonHit_Plasma02Green" },
            { "salve.hit", "Hits", "vfx_ToonHit_Bomb04Green" },
            { "mana_surge.hit", "Hits", "vfx_ToonHit_MegaBomb02Purple" },
            { "mana_surge.aura", "Hits", "vfx_ToonHit_Bomb03Purple" },
            { "shield.hit", "Hits", "vfx_ToonHit_Bomb02Blue" },
            { "bomb.hit", "Hits", "vfx_ToonHit_Bomb01Red" },
            { "snow_bomb.hit", "Hits", "vfx_ToonHit_Bomb03Blue" },
            { "poison_bomb.hit", "Hits", "vfx_ToonHit_PoisonBall01" },
            { "melee.hit", "Hits", "vfx_ToonHit_TriangleRed" },
        };

        [Header("Sound effects")]
        public bool sfxOn = true;
        /// <summary>
        /// Range only shapes the Inspector slider; code can still assign values outside 0 to 1.
        /// </summary>
        [Range(0f, 1f)]
        public float sfxVolume = 0.8f;
        /// <summary>
        /// Slider limit of 0 to 0.2, default 0.06. As with every Range here, it binds only the
        /// Inspector.
        /// </summary>
        [Range(0f, 0.2f)]
        public float sfxPitchVariation = 0.06f;
        [Tooltip("Filled in by the menu item 'Card Game / 4. Fill sound effects in the open scene'. Needed for builds.")]
        public List<SfxEntry> sfx = new List<SfxEntry>();
        [Range(0f, 1f)]
        public float musicVolume = 0.5f;
        /// <summary>
        /// Each key maps to an array of clips, so one sound name can have several variants.
        /// </summary>
        readonly Dictionary<string, AudioClip[]> sfxLookup = new Dictionary<string, AudioClip[]>();
        /// <summary>
        /// One integer per sound key, kept in a dictionary separate from the clip arrays in
        /// sfxLookup.
        /// </summary>
        readonly Dictionary<string, int> sfxLast = new Dictionary<string, int>();

        /// <summary>
        /// Jagged array: element 0 of each row is the key and the rest are clip names, so rows
        /// range from 2 strings (summon) to 6 (attack). Code reading names must start at index 1.
        /// The leading '!' on some names is part of the stored string. The spell.* keys use the
        /// same spell names as the first part of the EffectTable keys.
        /// </summary>
        static readonly string[][] SfxTable =
        {
            new[] { "card_play", "Item_Paper_Scroll", "Action_Book_Page_Turn" },
            new[] { "summon", "Magic_Organic_Poof_Buff_Hit" },
            new[] { "attack", "Attack_Creature_Growl", "Attack_Creature_High", "!Long", "!Crow", "!Distant" },
            new[] { "hit", "Attack_Weapon_Impact", "Attack_Cloth_Armor_Hit", "Sword Clank", "!Blood" },
            new[] { "big_hit", "Magic_Meteor_Spell_Hit", "Magic_Molten_Lave_Hit" },
            new[] { "death", "Attack_Creature_Growl_Long_High", "Attack_Creature_Longer_Low_Growl" },
            new[] { "bomb", "Magic_Meteor_Spell_Hit" },
            new[] { "player_hit", "Attack_Weapon_Impact_Blood" },
            new[] { "spell", "Magic_Arcane_Spell" },
            new[] { "spell.spark", "Magic_Lightning_Instant_Cast_Spell" },
            new[] { "spell.flare_burst", "Magic_Fire_Instant_Cast_Spell" },
            new[] { "spell.mend", "Magic_Holy_Spell_Cast" },
            new[] { "spell.salve", "Magic_Fairy_Dust", "Magic_Potion_Bottle_Cork_Pop_Magic" },
            new[] { "spell.mana_surge", "Magic_Arcane_Long_Cast_Spell" },
            new[] { "click", "Crafting_Tab_Button", "!Metal" },
            new[] { "draw", "Action_Book_Page_Turn" },
            new[] { "level_up", "Crafting_Magic_Buff" },
            new[] { "battle_start", "Organic_Magic_Accept_Quest_Drum_Impact" },
            new[] { "won", "UI_Magic_Confirm" },
            new[] { "lost", "Magic_Debuff_Spell" },
        };

        /// <summary>
        /// -1 lies outside the seat range 0 to 1, so no seat is selected at start.
        /// </summary>
        int bossMonsterSeat = -1;
        /// <summary>
        /// Two literal entries of -1, one per seat, outside any non-negative value.
        /// </summary>
        readonly int[] bubLastPulse = { -1, -1 };
        /// <summary>
        /// Both entries start at 0f, the default value of a new float array.
        /// </summary>
        readonly float[] bubHealUntil = new float[SeatCount];

        [Header("Card frames (Fantasy RPG bundle)")]
        [Tooltip("Draw cards with the Fantasy RPG frames. Uncheck for the plain colored cards.")]
        public bool useCardFrames = true;

        [Header("Champions: the characters who command each side")]
        public bool showChampions = true;
        /// <summary>
        /// Default 3.4 world units.
        /// </summary>
        public float championHeight = 3.4f;
        [Tooltip("How far toward their own side each champion stands: yours at -z (bottom of the screen), the opponent at +z (top).")]
        public float champDistance = 6f;
        [Tooltip("The character packs ship with no animations, so the arms are lowered by code. -1 lowers them the most; 0 leaves the T-pose.")]
        [Range(-1f, 1f)]
        public float armsDown = -0.9f;
        /// <summary>
        /// Each seat has one slot in the four parallel arrays that follow, all sized by SeatCount.
        /// Entries start as null, null, Vector3.zero and false.
        /// </summary>
        readonly GameObject[] champions = new GameObject[SeatCount];
        readonly Animator[] championAnims = new Animator[SeatCount];
        readonly Vector3[] championBase = new Vector3[SeatCount];
        readonly bool[] championDown = new bool[SeatCount];
        /// <summary>
        /// Both seats start at 1f. This is a two-element literal rather than a SeatCount-sized
        /// array.
        /// </summary>
        readonly float[] lifeShown = { 1f, 1f };

        [Header("Deck building")]
        [Tooltip("Development: start with every card (max copies each). Untick to start with tier 1 creatures and all spells only, as the real game will.")]
        public bool startWithFullCollection = true;
        /// <summary>
        /// Default 1, the lowest tier.
        /// </summary>
        [Tooltip("Highest creature tier in the starting collection when the box above is unticked.")]
        public int starterTier = 1;
        [Tooltip("Development: show the '+ random card' and 'Reset collection' buttons in the deck builder. Only in the editor and Development Builds, never in a release build.")]
        public bool devTools = true;
        /// <summary>
        /// String key to int. A key that is absent and a key mapped to 0 are different states for
        /// ContainsKey and TryGetValue.
        /// </summary>
        readonly Dictionary<string, int> ownedMap = new Dictionary<string, int>();
        /// <summary>
        /// -1 means no index, because valid list indices start at 0.
        /// </summary>
        int editingIndex = -1;
        /// <summary>
        /// Same key and value types as ownedMap, kept as a separate dictionary.
        /// </summary>
        readonly Dictionary<string, int> editCounts = new Dictionary<string, int>();
        string builderMessage = "";

        [Header("Card hover pop-out (deck builder, rewards, store)")]
        [Tooltip("How much bigger a card grows while the mouse is over it, outside duels. 1 = off.")]
        [Range(1f, 2.5f)]
        public float cardPopScale = 1.5f;
        /// <summary>
        /// Example: a 200-pixel card at scale 1.5 would reach 300, so this cap of 260 limits it to
        /// 1.3 times its size.
        /// </summary>
        [Tooltip("The popped card is never wider than this (pixels), so big cards like the rewards only grow a little.")]
        public float cardPopMaxWidth = 260f;
        [Tooltip("Seconds the card takes to grow to full size.")]
        public float cardPopTime = 0.12f;
        /// <summary>
        /// -1f lies below any Time.time value, which starts at 0, so it cannot be mistaken for a
        /// real start time.
        /// </summary>
        float popStart = -1f;

        [Header("Difficulty (chosen at the start of an adventure)")]
        [Tooltip("Easy: extra starting life for you.")]
        public int easyPlayerLife = 5;
        [Tooltip("Hard: extra starting life for every opponent.")]
        public int hardOpponentLife = 5;
        /// <summary>
        /// With the default startingGold of 100, the two multipliers give 150 on Easy and 75 on
        /// Hard.
        /// </summary>
        [Tooltip("Starting gold is multiplied by this on Easy.")]
        public float easyGoldMultiplier = 1.5f;
        [Tooltip("Starting gold is multiplied by this on Hard.")]
        public float hardGoldMultiplier = 0.75f;

        [Header("Feedback")]
        [Tooltip("Red -n / green +n numbers rise from creatures and champions when they lose or gain health.")]
        public bool floatingNumbers = true;
        [Tooltip("Freeze the action for a split second when a hit lands (scaled by Juice Strength). Needs Juice On.")]
        public bool hitStop = true;
        [Tooltip("Played cards fly to the board, the caster or the bomb spot. The opponent's cards stop in the middle first so you can read them.")]
        public bool cardFlights = true;
        [Tooltip("How long (in seconds, before the Speed setting) an opponent's played card stays readable in the middle of the screen.")]
        public float opponentCardHold = 1.2f;
        /// <summary>
        /// Floater is a class, so an entry changed through this list changes the stored object
        /// itself.
        /// </summary>
        readonly List<Floater> floaters = new List<Floater>();
        /// <summary>
        /// 1f equals Unity's default Time.timeScale.
        /// </summary>
        float hitStopRestore = 1f;
        /// <summary>
        /// -1 means no hand index.
        /// </summary>
        int flyingHandIndex = -1;
        /// <summary>
        /// Rect is a struct, so reading an entry from this list returns a copy. Changing that copy
        /// leaves the stored rect as it was.
        /// </summary>
        readonly List<Rect> handRects = new List<Rect>();

        // Highlight Plus halos around everything that matters for the next click.
        readonly Dictionary<GameObject, HighlightMark> highlightMarks = new Dictionary<GameObject, HighlightMark>();
        /// <summary>
        /// Second mark dictionary with the same key and value types as highlightMarks.
        /// </summary>
        readonly Dictionary<GameObject, HighlightMark> highlightNext = new Dictionary<GameObject, HighlightMark>();
        /// <summary>
        /// Holds the Highlight Plus HighlightEffect component for each GameObject, keyed the same
        /// way as the two mark dictionaries.
        /// </summary>
        readonly Dictionary<GameObject, HighlightPlus.HighlightEffect> highlightEffects = new Dictionary<GameObject, HighlightPlus.HighlightEffect>();
        /// <summary>
        /// A list of GameObjects kept apart from the three dictionaries above.
        /// </summary>
        readonly List<GameObject> highlightGone = new List<GameObject>();

        [Header("Human play")]
        [Tooltip("Tick: you play seat 0 against the AI in seat 1 (agentB). Untick: watch two AIs.")]
        public bool humanPlays = true;
        [Tooltip("Optional card art. Anything not listed is looked up in a Resources/CardArt/<cardId> texture.")]
        public List<CardArtEntry> cardArt = new List<CardArtEntry>();
        /// <summary>
        /// Not readonly, unlike most collections here, so the whole list can be replaced rather
        /// than only cleared.
        /// </summary>
        List<GameAction> humanLegal = new List<GameAction>();
        /// <summary>
        /// -1 means no hand slot is being targeted.
        /// </summary>
        int targetingHand = -1;
        List<GameAction> targetOptions = new List<GameAction>();
        /// <summary>
        /// A HashSet ignores duplicates: Add returns false and leaves the set unchanged when the
        /// int is already present.
        /// </summary>
        readonly HashSet<int> attackPick = new HashSet<int>();
        List<Creature> attackEligible = new List<Creature>();
        /// <summary>
        /// Int-to-int map. Assigning through the indexer overwrites an existing key, while Add
        /// throws ArgumentException on a duplicate.
        /// </summary>
        readonly Dictionary<int, int> humanAttackTargets = new Dictionary<int, int>();
        string humanMessage = "";
        /// <summary>
        /// One screen rect per seat. Each starts as a zero-size rect at the origin.
        /// </summary>
        readonly Rect[] heroRect = new Rect[SeatCount];
        /// <summary>
        /// Strings already found without art. Contains on a HashSet avoids repeating a failed
        /// lookup.
        /// </summary>
        readonly HashSet<string> artMissing = new HashSet<string>();

        [Header("Juice (game feel)")]
        public bool juiceOn = true;
        /// <summary>
        /// Range 0 to 2. At 0 the strength factor is zero; 1 is the default.
        /// </summary>
        [Range(0f, 2f)]
        public float juiceStrength = 1f;
        /// <summary>
        /// The three dictionaries below are keyed by GameObject. A destroyed object compares equal
        /// to null through Unity's == but stays as a key until its entry is removed.
        /// </summary>
        readonly Dictionary<GameObject, Vector3> punchBase = new Dictionary<GameObject, Vector3>();
        readonly Dictionary<GameObject, Coroutine> punchRoutine = new Dictionary<GameObject, Coroutine>();
        readonly Dictionary<GameObject, Coroutine> flashRoutine = new Dictionary<GameObject, Coroutine>();
        /// <summary>
        /// Two per-seat integer counters, sized by SeatCount. Both start at 0.
        /// </summary>
        readonly int[] juiceLife = new int[SeatCount];
        readonly int[] juiceHand = new int[SeatCount];

        [Header("Adventure (every number here is a proposal: tune freely)")]
        [Tooltip("Rows of nodes before the boss.")]
        public int adventureRows = 16;
        public int startingGold = 100;
        [Tooltip("Gold for a win, by tier gap (opponent tier minus your tier): -2, -1, 0, +1, +2. A loss costs the mirror entry.")]
        public int[] winGoldByGap = { 5, 30, 50, 80, 150 };
        [Tooltip("XP for a win, by the same tier gap. A loss gives none.")]
        public int[] xpByGap = { 3, 8, 20, 32, 50 };
        [Tooltip("Total XP needed to reach each level (entry 0 is level 1). Levels 1-2 use tier 1 cards, 3-4 tier 2, 5+ tier 3.")]
        public int[] xpToReachLevel = { 0, 25, 60, 110, 160, 230, 310, 400, 500, 610 };
        /// <summary>
        /// Default gold range per urn is 15 to 40.
        /// </summary>
        public int urnGoldMin = 15;
        public int urnGoldMax = 40;
        [Range(0f, 1f)]
        public float urnCardChance = 0.5f;
        [Tooltip("Chance that an urn that holds a card holds a rare card (Mana Surge) instead of a normal one. 0.04 = 1 in 25.")]
        [Range(0f, 1f)]
        public float rareUrnChance = 0.04f;
        [Tooltip("Chance that a store carries a rare card in place of one of its creatures.")]
        [Range(0f, 1f)]
        public float rareStoreChance = 0.2f;
        [Tooltip("A rare card costs this much times the price of a tier 3 card in the same store.")]
        public float rareCardPriceMultiplier = 1.25f;
        [Range(0f, 1f)]
        public float higherCardChance = 0.4f;
        /// <summary>
        /// Defaults of 60 and 120 gold.
        /// </summary>
        public int fusionCostTier1 = 60;
        public int fusionCostTier2 = 120;
        /// <summary>
        /// Default 3.
        /// </summary>
        public int rewardChoices = 3;

        [Tooltip("Rows (counted from the first row after the opening urns, starting at 0) that hold a single mini boss every path must pass through.")]
        public int[] miniBossRows = { 4, 9 };
        [Tooltip("Card tier of each mini boss's deck (1-3), in order: mini boss 1, mini boss 2. Simulations: a tier 2 deck at mini boss 1 beat a typical early deck about 80% of the time; tier 1 (with the extra life and smarter AI) about 35-40%. A mini boss with no entry here plays one tier above its number.")]
        public int[] miniBossDeckTiers = { 1, 3 };
        [Tooltip("Extra starting life for a mini boss / the boss (a normal opponent has the usual starting life).")]
        public int miniBossLifeBonus = 5;
        public int bossLifeBonus = 10;
        [Tooltip("Cards you keep after beating a mini boss / the boss (each one is a pick of the usual choices).")]
        public int miniBossCards = 2;
        public int bossCards = 3;
        [Tooltip("Extra deck slots for each boss you beat (adventure only; practice duels stay at the normal deck size).")]
        public int deckSlotsPerBoss = 2;
        [Tooltip("A duel can only start when your active deck has at least this many cards: explore first. Simulations: decks of 5-6 favour the player going first, 8+ are about even.")]
        public int minCardsForDuel = 10;
        [Tooltip("Magical wandering shop (only appears when you own too few cards to duel): gold price of a random tier 1 / 2 / 3 creature.")]
        public int shopPriceTier1 = 10, shopPriceTier2 = 30, shopPriceTier3 = 50;
        [Tooltip("Opening rows of the map that hold only urns, so you can collect cards before the first duel.")]
        public int exploreRows = 7;
        [Tooltip("Urns in the opening rows always hold a card.")]
        public bool exploreUrnsHoldCard = true;
        [Tooltip("Cards a new adventure may start with: only ones with a good chance of winning the first duels. Empty = any tier 1 creature.")]
        public string[] starterCardIds = { "bud", "shell", "dragon_spark" };
        [Tooltip("How many cards a new adventure starts with, taken from the starter list above in random order. With the 3-card list, 3 gives one of each.")]
        public int startingCards = 3;
        [Tooltip("Player levels at which every card gets 1 cheaper (cost never drops below 1). Adventure only; opponents get no discount.")]
        public int[] discountLevels = { 4, 7, 10 };
        [Tooltip("Chance to get away when the opponent is two tiers above you / one tier above you. Equal or lower tier: no running.")]
        [Range(0f, 1f)]
        public float fleeChanceTwoAbove = 1f;
        [Range(0f, 1f)]
        public float fleeChanceOneAbove = 0.75f;

        [Header("Stores (replace some urns on the map)")]
        [Tooltip("Share of all the urns on the map that become stores; at least one store per map.")]
        [Range(0f, 1f)]
        public float storeShare = 0.1f;
        [Tooltip("No store in the columns before this one (0 = the first column). 2 = the earliest store is in the 3rd column.")]
        public int storeFirstRow = 2;
        [Tooltip("Stores are at least this many columns apart. The first store is always placed after the urn-only opening when it can be.")]
        public int storeMinGap = 3;
        [Tooltip("Cards on sale in a store.")]
        public int storeSlots = 4;
        [Tooltip("Price multiplier for stores in journey tier 1 / 2 / 3: stock costs more the closer you get to the end.")]
        public float storeMarkup1 = 1f, storeMarkup2 = 1.5f, storeMarkup3 = 2f;
        [Tooltip("Chance that a store has a super special discount on one random item.")]
        [Range(0f, 1f)]
        public float storeSpecialChance = 0.2f;
        [Tooltip("Discount of the special item (0.85 = 85% off). The price never drops below 1 gold.")]
        [Range(0f, 1f)]
        public float storeSpecialDiscount = 0.85f;

        /// <summary>
        /// Readonly list of MapNode, cleared or filled in place rather than replaced.
        /// </summary>
        readonly List<MapNode> mapNodes = new List<MapNode>();
        /// <summary>
        /// Nested lists of ints. The outer list is readonly, but each inner list is a separate
        /// object that must be created before use.
        /// </summary>
        readonly List<List<int>> mapRows = new List<List<int>>();

        string advOffer = "";
        readonly List<string> advLines = new List<string>();
        readonly List<CardDef> advChoices = new List<CardDef>();
        /// <summary>
        /// One declaration sets both counters to 1.
        /// </summary>
        int advPicksTotal = 1, advPicksLeft = 1;
        string advMessage = "";
        [Tooltip("Hard: how many tries you get at the very first duel before the game offers to drop to Medium (or end the run).")]
        public int hardFirstDuelTries = 2;
        /// <summary>
        /// A bare file name with no folder. Used as is, a relative path resolves against the
        /// process working directory.
        /// </summary>
        string collectionFile = "card_collection.json";
        readonly List<StoreItem> storeStock = new List<StoreItem>();
        /// <summary>
        /// Starts at -2, which is neither a valid index nor the -1 used by the other index fields
        /// here.
        /// </summary>
        int mapScrollFor = -2;

        [Header("Scenery: random trees and rocks around the battlefield")]
        public bool showScenery = true;
        /// <summary>
        /// Defaults of 16 tall and 26 low props.
        /// </summary>
        public int sceneryTallCount = 16;
        public int sceneryLowCount = 26;
        public Vector2 treeSize = new Vector2(2.6f, 4f);
        public Vector2 lowSize = new Vector2(0.5f, 1.1f);
        [Tooltip("How far out from the board centre props may be placed.")]
        public float sceneryExtentX = 15.5f;
        /// <summary>
        /// The default Z span runs from -7.5 to 8, slightly wider on the far side.
        /// </summary>
        public float sceneryZMin = -7.5f;
        public float sceneryZMax = 8f;

        [Header("Title card (shown once at launch, before the main menu)")]
        public bool showTitleCard = true;
        [Tooltip("Width / height of the logo as drawn. The import pads the texture to a square, so the real shape is set here (Thornwick.jpg is 864 x 1152 = 0.75).")]
        public float gameLogoAspect = 0.75f;
        [Tooltip("Keep this the same as Player Settings > Splash Image > Background colour, so the splash fades straight into the card.")]
        public Color titleCardBackground = new Color(0.13725491f, 0.12156863f, 0.1254902f, 1f);
        /// <summary>
        /// With the defaults, the title card runs 0.9 + 2.2 + 0.9 = 4.0 seconds from fade-in to
        /// fade-out.
        /// </summary>
        public float titleFadeIn = 0.9f;
        public float titleHold = 2.2f;
        public float titleFadeOut = 0.9f;
        /// <summary>
        /// Both time stamps start at -1f, below any Time.time value.
        /// </summary>
        float titleCardStart = -1f;
        float titleSkipAt = -1f;

        /// <summary>
        /// Six animator state names stored as strings, not hashes, so a typo only shows up when a
        /// state is looked up.
        /// </summary>
        static readonly string[] AttackStates = { "Bite Attack", "Pounce Attack In Place", "Claw Attack", "Projectile Attack", "Cast Spell", "Happy" };

        [Header("Intro picture zoom")]
        [Tooltip("How much bigger an intro picture with \"zoom\": true grows while the mouse is over it. It never grows past the screen height.")]
        [Range(1f, 4f)]
        public float introZoomScale = 2.4f;
        /// <summary>
        /// -1f means no zoom has started yet.
        /// </summary>
        float introZoomStart = -1f;
        /// <summary>
        /// -1 means no page.
        /// </summary>
        int introScrollPage = -1;
        /// <summary>
        /// Texture cache keyed by string, which matches the string image field of IntroPage.
        /// </summary>
        readonly Dictionary<string, Texture2D> introImages = new Dictionary<string, Texture2D>();

        [Header("Look")]
        public float slotSpacing = 3.2f;
        public float rowDistance = 6f;
        /// <summary>
        /// Heights rise by tier: 1.8, 2.4 and 3.2.
        /// </summary>
        public float tier1Height = 1.8f;
        public float tier2Height = 2.4f;
        public float tier3Height = 3.2f;
        public float orbSize = 46f;

        /// <summary>
        /// Defaults: deck index 1, both agents named "balanced", and seed 1.
        /// </summary>
        public int deckIndexB = 1;
        public string agentA = "balanced";
        public string agentB = "balanced";
        public int seed = 1;

        [Header("Filled in by the menu item")]
        public List<PrefabEntry> prefabs = new List<PrefabEntry>();

        [Header("Pacing")]
        public float speed = 2f;

        /// <summary>
        /// Plain data with public fields and no methods. As a class it is passed by reference.
        /// </summary>
        class Floater
        {
            public Vector3 world;
            public string text;
            public Color color;
            public float born;
            public float size;
            public float dx;
        }

        /// <summary>
        /// Three Rects (from, hold, to) plus an owner seat, a reveal flag and a single float t. The
        /// fields start at null, 0, zero rects, false and 0.
        /// </summary>
        class CardFlight
        {
            public CardDef card;
            public int owner;
            public Rect from;
            public Rect hold;
            public Rect to;
            public bool reveal;
            public float t;
        }

        /// <summary>
        /// Field initializers run when the object is constructed, so a JSON page that omits a field
        /// keeps these defaults instead of null.
        /// </summary>
        [System.Serializable]
        class IntroPage
        {
            public bool zoom;
            public string title = "";
            public string text = "";
            public string image = "";
        }

        [System.Serializable]
        class IntroFile
        {
            /// <summary>
            /// Initialized here, so a file that omits pages still yields an empty list rather than
            /// null.
            /// </summary>
            public List<IntroPage> pages = new List<IntroPage>();
        }
    }
}
