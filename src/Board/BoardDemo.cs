/*
 * Holds the inspector slots, asset path tables and shared state of BoardDemo. It also runs its
 * sound effects and music, the boss monster's animation, the poison and heal bubbles, and the
 * card-face text. LoadSfx must run before any sound can play: it builds the key-to-clips lookup
 * and creates a child object with eight effect voices and one music source. PlaySfx rotates
 * through those voices and avoids repeating the clip a key played last time. UpdateAudio has to be
 * called repeatedly, because only it fires a delayed effect and restarts the theme whenever no
 * duel exists. The boss monster's name is kept in save.bossMonster; SetupBossMonster and
 * BossPlayAction start one-shot states that UpdateBossMonsterAnim later returns to Idle or freezes
 * on Die.
 */
using System.Collections.Generic;
using CardGame.Data;
using CardGame.Engine;
using UnityEngine;

namespace CardGame.Board
{
    public partial class BoardDemo : MonoBehaviour
    {
        /// <summary>
        /// UpdateAudio restarts this clip whenever the music source holds a different clip or has
        /// stopped, provided humanPlays is set and game is null.
        /// </summary>
        [Header("Music (leave empty for none; the battle_start / won / lost sounds play either way, won / lost only without music)")]
        [Tooltip("Theme song: loops whenever no duel is on screen (title, menus, story intro, map, rewards, deck builder).")]
        public AudioClip musicTheme;

        /// <summary>
        /// StartBattleAudio picks this clip unless the current adventure node is a boss and
        /// musicBoss is assigned.
        /// </summary>
        [Tooltip("Loops from the moment the duel starts until it ends (normal duels, mini bosses and practice duels).")]
        public AudioClip musicBattle;

        /// <summary>
        /// Used only when an adventure is active, advNode is set and its type is NodeType.Boss.
        /// </summary>
        [Tooltip("Loops during the boss duel at the end of the map instead of the battle music. Empty: the battle music plays.")]
        public AudioClip musicBoss;

        /// <summary>
        /// EndBattleAudio plays this without looping; when it is set, the "won" effect is skipped.
        /// </summary>
        [Tooltip("Plays once when you win a duel.")]
        public AudioClip musicWon;

        /// <summary>
        /// Same rule as musicWon, for a negative result and the "lost" effect.
        /// </summary>
        [Tooltip("Plays once when you lose a duel.")]
        public AudioClip musicLost;

        public const string SfxRoot = "Assets/Fantasy_Game_16bit";


        /// <summary>
        /// Pool of eight 2D voices created once by LoadSfx; until then it is null and PlaySfx
        /// returns without sound.
        /// </summary>
        private AudioSource[] sfxSources;
        /// <summary>
        /// Round-robin index into sfxSources, advanced after each play and wrapped with modulo, so
        /// the ninth sound goes back to voice 0.
        /// </summary>
        private int sfxNext;
        /// <summary>
        /// Pitch-adjusted length in seconds of the last effect started; PlaySfx sets it to 0 first,
        /// so it stays 0 when nothing played.
        /// </summary>
        private float sfxLastLength;
        /// <summary>
        /// Kept apart from the effect pool so that rotating through effect voices never touches the
        /// music.
        /// </summary>
        private AudioSource musicSource;
        /// <summary>
        /// Only one delayed effect can wait at a time: a second PlaySfxDelayed call overwrites the
        /// key and time of the first.
        /// </summary>
        private string pendingSfx;
        /// <summary>
        /// Measured in unscaled time, so a Time.timeScale of 0 does not hold the sound back.
        /// </summary>
        private float pendingSfxAt;

        /// <summary>
        /// BossMonsterChoices drops the null slots of this array; the chosen prefab is found again
        /// by its name, so two slots with the same name count as one pick.
        /// </summary>
        [Header("Boss monster")]
        [Tooltip("Evolution-1 monsters from Monsters Ultimate Pack 09; each new adventure picks one at random as the boss. Left empty, the editor falls back to the paths below. In a build, fill it with 'Card Game/6. Fill champions, scenery and effects in the open scene'.")]
        public GameObject[] bossMonsters;

        /// <summary>
        /// Fourteen prefab paths.
        /// </summary>
        public static readonly string[] BossMonsterPaths =
        {
            "Assets/Monster_Ultimate_Pack_09/01_-_Evolution_Prefabs/E1_01_Idle_Female.prefab",
            "Assets/Monster_Ultimate_Pack_09/01_-_Evolution_Prefabs/E1_02_charge.prefab",
            "Assets/Monster_Ultimate_Pack_09/01_-_Evolution_Prefabs/E1_03_Mouse.prefab",
            "Assets/Monster_Ultimate_Pack_09/01_-_Evolution_Prefabs/E1_04_Bee.prefab",
            "Assets/Monster_Ultimate_Pack_09/01_-_Evolution_Prefabs/E1_05_Rabbit_Long.prefab",
            "Assets/Monster_Ultimate_Pack_09/01_-_Evolution_Prefabs/E1_06_Rabbit_Round.prefab",
            "Assets/Monster_Ultimate_Pack_09/01_-_Evolution_Prefabs/E1_07_Skunk.prefab",
            "Assets/Monster_Ultimate_Pack_09/01_-_Evolution_Prefabs/E1_08_Rooster.prefab",
            "Assets/Monster_Ultimate_Pack_09/01_-_Evolution_Prefabs/E1_09_Hedgehog.prefab",
            "Assets/Monster_Ultimate_Pack_09/01_-_Evolution_Prefabs/E1_10_Panda.prefab",
            "Assets/Monster_Ultimate_Pack_09/01_-_Evolution_Prefabs/E1_11_Horse_0.prefab",
            "Assets/Monster_Ultimate_Pack_09/01_-_Evolution_Prefabs/E1_12_Racoon.prefab",
            "Assets/Monster_Ultimate_Pack_09/01_-_Evolution_Prefabs/E1_13_Goat.prefab",
            "Assets/Monster_Ultimate_Pack_09/01_-_Evolution_Prefabs/E1_14_Owl.prefab"
        };

        /// <summary>
        /// BossMonsterCast tries these names in order and stops at the first one TryPlay accepts.
        /// They must match the Animator state names exactly, including case.
        /// </summary>
        private static readonly string[] BossCastStates = { "Special Attack", "Special Attack 2", "SPecial Attack 3", "SPecial Attack 4" };
        /// <summary>
        /// Compared with shortNameHash of the current and next state in UpdateBossMonsterAnim.
        /// </summary>
        private static readonly int BossIdleHash = Animator.StringToHash("Idle");
        private static readonly int BossDieHash = Animator.StringToHash("Die");
        /// <summary>
        /// Null when no monster is set up or the prefab has no Animator; every boss method returns
        /// early on null.
        /// </summary>
        private Animator bossMonsterAnim;
        /// <summary>
        /// Once set, UpdateBossMonsterAnim holds the Die pose and hurt or cast requests are
        /// ignored; SetupBossMonster and ClearBossMonster reset it.
        /// </summary>
        private bool bossMonsterDead;
        /// <summary>
        /// Hash of the one-shot state being played; 0 means the update logic only keeps the monster
        /// in Idle.
        /// </summary>
        private int bossAction;
        /// <summary>
        /// Time.frameCount when the action started, giving the Animator a two-frame grace period
        /// before its state is checked.
        /// </summary>
        private int bossActionFrame;

        /// <summary>
        /// A 48×48 white bubble built once, on first use; callers tint it through GUI.color.
        /// </summary>
        private Texture2D bubbleTex;
        /// <summary>
        /// Copied from heroStyle on first use, so heroStyle must already exist when the first badge
        /// is drawn.
        /// </summary>
        private GUIStyle poisonBadgeStyle;

        /// <summary>
        /// Tint for poison bubbles; its alpha is replaced per bubble in DrawBubbles, so only the
        /// RGB parts count.
        /// </summary>
        private static readonly Color PoisonBubble = new Color(0.30f, 0.92f, 0.35f, 0.8f);
        private static readonly Color HealBubble = new Color(1f, 0.82f, 0.24f, 0.9f);
        /// <summary>
        /// TrackPlayerHeal sets the heal end time this far ahead. DrawStatusBubbles keeps full
        /// strength until the last 0.5 s, so bubbles are full for 1 s and then fade for 0.5 s.
        /// </summary>
        private const float HealBurstSeconds = 1.5f;
        /// <summary>
        /// The game the per-player heal trackers belong to; when game is a different object,
        /// TrackPlayerHeal resets both trackers.
        /// </summary>
        private object bubGame;

        /// <summary>
        /// CardFramesReady requires six of the card-frame textures below; the others can stay empty
        /// without failing that check.
        /// </summary>
        [Tooltip("Left empty, the editor falls back to the bundle's files. In a build, fill them with 'Card Game/6. Fill champions, scenery and effects in the open scene'.")]
        public Texture2D cardBgCreature;

        public Texture2D cardBgSpell;
        public Texture2D cardBgRare;
        public Texture2D cardPicBack;
        public Texture2D cardPicFrame;
        public Texture2D cardFrame;
        public Texture2D cardFrameRare;
        public Texture2D cardNamePanel;
        public Texture2D cardTextPanel;
        public Texture2D cardIcons;
        public Texture2D cardGems;
        public Texture2D cardGlowPlayable;
        public Texture2D cardGlowSelected;

        /// <summary>
        /// The values in CardFramePaths are relative; this root ends with a slash so one can be
        /// appended directly.
        /// </summary>
        public const string CardFrameRoot = "Assets/Just5Store/Fantasy RPG/Fantasy RPG - Card Game/Fantasy RPG - Card Frames & UI Elements/Art/Sprites/";

        /// <summary>
        /// Thirteen entries whose keys are spelled exactly like the thirteen card texture fields
        /// above.
        /// </summary>
        public static readonly Dictionary<string, string> CardFramePaths = new Dictionary<string, string>
        {
            { "cardBgCreature", "Card Backgrounds/Card Background - Blue 01.png" },
            { "cardBgSpell", "Card Backgrounds/Card Background - Tan 01.png" },
            { "cardBgRare", "Card Backgrounds/Card Background - Purple 01.png" },
            { "cardPicBack", "Creature Pictures/Creature Picture - Beige Background.png" },
            { "cardPicFrame", "Creature Pictures/Creature Picture - Blue Frame.png" },
            { "cardFrame", "Card Frames/Card Frame - Basic (3D) - Blue - No Gem.png" },
            { "cardFrameRare", "Card Frames/Card Frame - Basic (3D) - Rainbow - Solid Gem.png" },
            { "cardNamePanel", "Panels/Card Panel - Black (3D).png" },
            { "cardTextPanel", "Panels/Description Panel - Beige with Yellow Frame (3D).png" },
            { "cardIcons", "General Icons/General Icons - 3D.png" },
            { "cardGems", "Mana Card/Mana Card Gems.png" },
            { "cardGlowPlayable", "UI Glows/UI Glow - Green (3D).png" },
            { "cardGlowSelected", "UI Glows/UI Glow - Yellow (3D).png" }
        };

        /// <summary>
        /// Set on the first call of CardFramesReady; it has no effect on that method's return
        /// value.
        /// </summary>
        private bool cardFramesResolved;
        private GUIStyle frameNameStyle;
        private GUIStyle frameBodyStyle;
        private GUIStyle frameNumStyle;
        private const int BadgeBlue = 0;
        private const int BadgeRed = 1;
        private const int BadgeYellow = 2;
        private const int BadgeGreen = 3;

        [Header("Champion animations")]
        [Tooltip("Animator for the champions (Idle, Hit, Cast, Cheer, Die). Left empty, the editor falls back to the path below. In a build, fill it with 'Card Game/6. Fill champions, scenery and effects in the open scene'.")]
        public RuntimeAnimatorController championAnimator;

        public const string ChampionAnimatorPath = "Assets/CardGame/Animation/Champion/Champion.controller";

        private bool championPickOpen;
        private bool championPickThenIntro;
        private string humanChampionId;
        private string oppChampionId;
        private GUIStyle champBodyStyle;

        /// <summary>
        /// Keys are the playable champion ids; the knight and mage paths are the same files as the
        /// two entries of DefaultChampionPaths.
        /// </summary>
        public static readonly Dictionary<string, string> ChampionPaths = new Dictionary<string, string>
        {
            { "knight", "Assets/Male Knight Pack 01 Cute Series/02 Customized Sample Prefabs/Male Knight 01.prefab" },
            { "mage", "Assets/Male Mage Pack 01 Cute Series/02 Customized Sample Prefabs/Male Mage 01.prefab" },
            { "archer", "Assets/Male Archer Pack 01 Cute Series/02 Customized Sample Prefabs/Male Archer 01.prefab" }
        };

        private CollectionSave save;
        private bool builderOpen;
        private DeckDef humanDeckOverride;
        private SavedDeck editing;
        private Vector2 menuScroll;
        private Vector2 gridScroll;
        private Vector2 deckScroll;
        private int filterKind;
        private int filterTier;
        private GUIStyle deckRowStyle;
        private GUIStyle deckBtnGreen;
        private GUIStyle deckBtnBrown;
        private CardDef popCard;
        private Rect popScreenRect;
        private bool popPlayable;
        private string popStamp;
        private Vector2 popLastPos;
        private bool difficultyPickOpen;
        private GUIStyle diffBodyStyle;
        /// <summary>
        /// Seconds a damage or healing number floats before it is gone.
        /// </summary>
        private const float FloaterLife = 1.1f;
        private GUIStyle floaterStyle;
        private bool hitStopActive;
        private float hitStopUntil;
        private const float FlyDirect = 0.6f;
        private const float FlyIn = 0.5f;
        private const float FlyOut = 0.5f;
        private CardFlight flight;
        private int cardCostSeat;
        /// <summary>
        /// The human player's seat index.
        /// </summary>
        private const int HumanSeat = 0;
        private HumanMode hmode;
        private float handSlide;
        private bool menuOpen;
        private GUIStyle turnBtnPrimary;
        private GUIStyle turnBtnSecondary;
        private bool humanDone;
        private bool humanSkipAttack;
        private bool humanCanAttack;
        private GameAction? humanAction;
        private IReadOnlyList<int> humanAttackIds;
        private int attackTargetFor;
        private int attackTargetPicked;
        private bool attackTargetDefaultRest;
        private bool attackTargetMostHpRest;
        private bool attackCancelled;
        private float humanMessageUntil;
        private bool firstTurnPopup;
        private bool firstTurnPopupPressed;
        private GUIStyle firstTitleStyle;
        private Dictionary<string, Texture2D> artLookup;
        private Texture2D lifeFull;
        private Texture2D lifeEmpty;
        private GUIStyle cardNameStyle;
        private GUIStyle cardBodyStyle;
        private GUIStyle statStyle;
        private GUIStyle statSmallStyle;
        private GUIStyle bannerStyle;
        private GUIStyle heroStyle;

        [Tooltip("Your champion. Left empty, the editor falls back to Male Knight 01.")]
        public GameObject playerChampion;

        [Tooltip("The opponent's champion. Left empty, the editor falls back to Male Mage 01.")]
        public GameObject opponentChampion;

        [Tooltip("Adventure mini bosses. Left empty, the editor falls back to Male Mage 02.")]
        public GameObject miniBossChampion;

        [Tooltip("Adventure bosses. Left empty, the editor falls back to Male Mage 03.")]
        public GameObject bossChampion;

        [Tooltip("Playable champions (champions.json ids knight / mage / archer). Left empty, the editor falls back to the Male Knight 01 / Male Mage 01 / Male Archer 01 prefabs. In a build, assign all three here (an empty slot falls back to the two above).")]
        public GameObject knightChampion;

        public GameObject mageChampion;
        public GameObject archerChampion;

        [Tooltip("Sideways offset from the board centre (0 = centred; yours goes left, the opponent right).")]
        public float champSideOffset;

        /// <summary>
        /// Two entries; both paths also appear in ChampionPaths under knight and mage.
        /// </summary>
        public static readonly string[] DefaultChampionPaths =
        {
            "Assets/Male Knight Pack 01 Cute Series/02 Customized Sample Prefabs/Male Knight 01.prefab",
            "Assets/Male Mage Pack 01 Cute Series/02 Customized Sample Prefabs/Male Mage 01.prefab"
        };

        public const string MiniBossChampionPath = "Assets/Male Mage Pack 01 Cute Series/02 Customized Sample Prefabs/Male Mage 02.prefab";
        public const string BossChampionPath = "Assets/Male Mage Pack 01 Cute Series/02 Customized Sample Prefabs/Male Mage 03.prefab";

        private Texture2D glassBg;
        private Texture2D glassBorder;
        private Texture2D glassClouds;
        private const float CardDimOffTurn = 0.5f;
        private const float CardDimUnplayable = 0.55f;
        private static readonly Color CardBoxPlayable = new Color(0.3f, 1f, 0.45f, 0.95f);
        private static readonly Color CardBoxSelected = new Color(1f, 0.85f, 0.25f, 0.95f);

        private GUIStyle overPanelStyle;
        private GUIStyle overGreenStyle;
        private GUIStyle overBrownStyle;
        private GUIStyle overTitleStyle;
        private GUIStyle overSubStyle;
        private bool introOpen;
        private bool introReturnsToMenu;
        private int introPage;
        private Vector2 introScroll;
        private List<IntroPage> introPages;
        private GUIStyle introBodyStyle;
        private GUIStyle introPageStyle;

        [Header("Optional Feel players (leave empty to use the built-in effects only)")]
        public MoreMountains.Feedbacks.MMF_Player feelSummon;
        public MoreMountains.Feedbacks.MMF_Player feelHit;
        public MoreMountains.Feedbacks.MMF_Player feelBigHit;
        public MoreMountains.Feedbacks.MMF_Player feelDeath;
        public MoreMountains.Feedbacks.MMF_Player feelPlayerHit;
        public MoreMountains.Feedbacks.MMF_Player feelWin;
        public MoreMountains.Feedbacks.MMF_Player feelLose;
        private float shakeTrauma;
        private bool shakeActive;
        private Transform shakeCam;
        private Vector3 shakeBasePos;
        private MaterialPropertyBlock juiceMpb;
        /// <summary>
        /// Property IDs looked up once at class load instead of by string on every use.
        /// </summary>
        private static readonly int JuiceBaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int JuiceColorId = Shader.PropertyToID("_Color");
        private Game juiceGame;
        private const float BombSmallAttack = 2f;
        private const float BombBigAttack = 6f;
        private const float BombModelMin = 0.9f;
        private const float BombModelMax = 1.5f;
        private const float BombEffectMin = 0.8f;
        private const float BombEffectMax = 2.2f;
        private Game loggedGame;
        private string sessionLogPath;
        private bool sessionLogHooked;
        [Tooltip("Opponent deck size = your deck size plus up to this many extra cards by the end of the journey. 0 = always the same size as yours (simulations: even +2 makes small decks nearly unwinnable).")]
        public int oppExtraCardsAtEnd;
        /// <summary>
        /// File name of the adventure save.
        /// </summary>
        private const string AdventureFile = "adventure_save.json";
        private AdvScreen advScreen;
        private bool advActive;
        private bool mainMenuOpen;
        private bool confirmNewAdventure;
        private MapNode advNode;
        private MapNode advStationNode;
        private MapNode advEncounterNode;
        private MapNode advStoreNode;
        private int advPlayerTier;
        private bool advResolved;
        private bool advWon;
        private bool advRunOver;
        private DeckDef opponentDeckOverride;
        private Vector2 stationScroll;
        private Vector2 mapScroll;
        private GUIStyle advTitleStyle;

        [Header("Main menu")]
        [Tooltip("The game name as drawn on the logo (cut out of Thornwick.jpg). Assign it here for builds; in the editor an empty slot falls back to Assets/CardGame/Textures/thornwick_title.png. Empty in a build: the red text title from strings.json is used.")]
        public Texture2D menuTitleImage;

        private GUIStyle menuTitleStyle;
        private GUIStyle menuVersionStyle;
        private Texture2D kpPanel;
        private Texture2D kpBadge;
        private bool kpTried;
        private GUIStyle footerTextStyle;
        private GUIStyle costBadgeStyle;
        private const float KpScale = 2f;
        private int demoEndLevel;
        private int demoEndGold;
        private int demoEndCards;

        [Tooltip("Tall props (trees). Left empty, the editor fills these from the Low Poly Forest Set.")]
        public GameObject[] sceneryTall;

        [Tooltip("Low props (rocks, logs, mushrooms, grass). Left empty, the editor fills these from the Low Poly Forest Set.")]
        public GameObject[] sceneryLow;

        private GameObject sceneryRoot;

        /// <summary>
        /// Seven tree prefab paths.
        /// </summary>
        public static readonly string[] DefaultTallPaths =
        {
            "Assets/Low_Poly_Forest_Set/Prefabs/Trees/Tree1_A.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Trees/Tree1_B.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Trees/Tree2_A.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Trees/Tree2_B.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Trees/Tree3.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Trees/Tree4.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Trees/Tree5.prefab"
        };

        /// <summary>
        /// Twenty-nine low prop paths: 12 rocks, 8 logs, 6 mushroom sets and 3 grass clumps.
        /// </summary>
        public static readonly string[] DefaultLowPaths =
        {
            "Assets/Low_Poly_Forest_Set/Prefabs/Rocks/Rock1_A.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Rocks/Rock1_B.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Rocks/Rock1_C.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Rocks/Rock1_D.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Rocks/Rock2_A_avg.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Rocks/Rock2_B_avg.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Rocks/Rock2_C_avg.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Rocks/Rock2_D_avg.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Rocks/Rock3_A.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Rocks/Rock3_B.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Rocks/Rock3_C.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Rocks/Rock3_D.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Logs/Log1_A.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Logs/Log1_B_pole.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Logs/Log1_C.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Logs/Log1_D.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Logs/Log2_A.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Logs/Log2_B_branches.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Logs/Log2_C.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Logs/Log2_D_branch.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Mushrooms/Mushrooms1_A.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Mushrooms/Mushrooms1_B.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Mushrooms/Mushrooms2_A.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Mushrooms/Mushrooms2_B.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Mushrooms/Mushrooms3_A.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Mushrooms/Mushrooms3_B.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Grass/PlantsGrass3_A.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Grass/PlantsGrass3_B.prefab",
            "Assets/Low_Poly_Forest_Set/Prefabs/Grass/PlantsGrass3_C.prefab"
        };

        private Dictionary<string, string> stringTable;

        [Tooltip("The game logo. Assign it here for builds; in the editor an empty slot falls back to Assets/CardGame/Thornwick.jpg.")]
        public Texture2D gameLogo;

        private bool titleCardActive;
        private bool titlePressed;

        [Header("Match")]
        public int deckIndexA;

        [Header("Mana orbs (filled in by the menu item)")]
        public Texture2D manaFull;

        public Texture2D manaSpent;
        public Texture2D manaEmpty;

        public const string EffectRoot = "Assets/GabrielAguiarProductions/UniqueToonProjectilesVol_1/Prefabs/";


        private GameData data;
        private Game game;
        private bool paused;
        private bool showDebugOverlay;
        private string error;
        private GUIStyle labelStyle;
        private GUIStyle panelStyle;
        private GUIStyle bigStyle;


        /// <summary>
        /// Rebuilds sfxLookup on every call. Entries that are null, have no key or have no clips
        /// are skipped, and a later entry with a repeated key overwrites an earlier one. The audio
        /// sources are created only on the first call, because of the null check below, so calling
        /// this again only refreshes the lookup.
        /// </summary>
        private void LoadSfx()
        {
            sfxLookup.Clear();
            foreach (SfxEntry entry in sfx)
            {
                if (entry != null && !string.IsNullOrEmpty(entry.key) && entry.clips != null && entry.clips.Length > 0)
                {
                    sfxLookup[entry.key] = entry.clips;
                }
            }

            if (sfxSources == null)
            {
                GameObject go = new GameObject("Sfx Sources");
                go.transform.SetParent(transform, false);
                // A spatialBlend of 0 makes every voice 2D, so the volume does not depend on where
                // the object sits in the scene.
                sfxSources = new AudioSource[8];
                for (int i = 0; i < sfxSources.Length; i++)
                {
                    AudioSource audioSource = go.AddComponent<AudioSource>();
                    audioSource.playOnAwake = false;
                    audioSource.spatialBlend = 0f;
                    sfxSources[i] = audioSource;
                }

                // The music source sits on the same child object but outside the effect pool, so
                // sfxNext never lands on it.
                musicSource = go.AddComponent<AudioSource>();
                musicSource.playOnAwake = false;
                musicSource.spatialBlend = 0f;
            }

            Debug.Log("BoardDemo: " + sfxLookup.Count + " sound effect groups ready.");
        }

        /// <summary>
        /// Picks a clip from the key's group, plays it on the next voice with a random pitch and
        /// records its real duration in sfxLastLength. It returns silently when sound is off, the
        /// pool is missing, the key is unknown or the picked clip is null.
        /// </summary>
        private void PlaySfx(string key, float volume = 1f)
        {
            sfxLastLength = 0f;
            if (!sfxOn || sfxSources == null)
            {
                return;
            }

            AudioClip[] group;
            if (!sfxLookup.TryGetValue(key, out group) || group.Length == 0)
            {
                return;
            }

            // For groups of two or more clips, avoids repeating the last pick. Random.Range with
            // ints excludes its upper bound, so a pick is drawn from 0..n-2 and shifted up past
            // the last one. With 4 clips and last = 2, the draw is 0, 1 or 2; 2 becomes 3, so the
            // results are 0, 1 or 3 and never 2.
            int pick = 0;
            if (group.Length > 1)
            {
                int last;
                // No earlier pick for this key: -1 disables the shift, so the first play still
                // never picks the last clip of the group.
                if (!sfxLast.TryGetValue(key, out last))
                {
                    last = -1;
                }

                pick = UnityEngine.Random.Range(0, group.Length - 1);
                if (pick >= last && last >= 0)
                {
                    pick++;
                }

                if (pick >= group.Length)
                {
                    pick = group.Length - 1;
                }

                // Remembered per key, so different keys do not block each other's clips.
                sfxLast[key] = pick;
            }

            AudioClip clip = group[pick];
            if (clip == null)
            {
                return;
            }

            // Several voices so overlapping sounds (card flip on top of a hit) never cut each other off.
            AudioSource source = sfxSources[sfxNext];
            // Advance before playing so the next call uses the following voice.
            sfxNext = (sfxNext + 1) % sfxSources.Length;
            // The pitch varies by up to ±sfxPitchVariation around 1, which also changes how long
            // the clip lasts.
            source.pitch = 1f + UnityEngine.Random.Range(-sfxPitchVariation, sfxPitchVariation);
            // The caller's volume is clamped to 0..1 before scaling by the global sfxVolume, so
            // callers cannot push above the master level.
            source.PlayOneShot(clip, Mathf.Clamp01(volume) * sfxVolume);
            // A clip of 1.2 s played at pitch 1.2 lasts 1.0 s. The 0.1 floor keeps a zero or
            // negative pitch from dividing by zero or giving a negative length.
            sfxLastLength = clip.length / Mathf.Max(0.1f, source.pitch);
        }

        /// <summary>
        /// Schedules a single effect. UpdateAudio plays it once unscaled time reaches the target,
        /// so nothing sounds if UpdateAudio is not being called.
        /// </summary>
        private void PlaySfxDelayed(string key, float seconds)
        {
            pendingSfx = key;
            pendingSfxAt = Time.unscaledTime + seconds;
        }

        private void UpdateAudio()
        {
            // The key is cleared before PlaySfx runs, so the effect fires exactly once even if
            // playing it fails.
            if (pendingSfx != null && Time.unscaledTime >= pendingSfxAt)
            {
                string key = pendingSfx;
                pendingSfx = null;
                PlaySfx(key);
            }

            // No duel on screen: the theme song plays (title, menu, map, rewards, deck builder...).
            if (humanPlays && game == null && musicTheme != null && musicSource != null)
            {
                // With no game, any other clip is replaced at once, including a non-looping won or
                // lost clip. Those clips therefore last only while game is still set.
                if (musicSource.clip != musicTheme || !musicSource.isPlaying)
                {
                    PlayMusic(musicTheme, true);
                }
            }
        }

        /// <summary>
        /// Stops the current music, then starts the given clip. A missing source or clip leaves the
        /// current music untouched.
        /// </summary>
        private void PlayMusic(AudioClip clip, bool loop)
        {
            if (musicSource == null || clip == null)
            {
                return;
            }

            musicSource.Stop();
            musicSource.clip = clip;
            musicSource.loop = loop;
            // With sound off the music still plays at volume 0. isPlaying stays true, so
            // UpdateAudio does not restart the theme every frame. The volume is set only here, at
            // the start of a clip.
            musicSource.volume = sfxOn ? musicVolume : 0f;
            musicSource.Play();
        }

        private void StopMusic()
        {
            if (musicSource != null)
            {
                musicSource.Stop();
            }
        }

        /// <summary>
        /// Plays the battle_start effect, then loops the boss clip for a boss node when musicBoss
        /// is set, otherwise musicBattle.
        /// </summary>
        private void StartBattleAudio()
        {
            PlaySfx("battle_start");
            bool boss = advActive && advNode != null && advNode.type == NodeType.Boss;
            PlayMusic(boss && musicBoss != null ? musicBoss : musicBattle, true);
        }

        /// <summary>
        /// A positive result is a win, a negative one a loss and 0 neither. Battle music always
        /// stops. A music clip for the result takes priority over the short effect, and a result of
        /// 0 stays silent.
        /// </summary>
        private void EndBattleAudio(int result)
        {
            StopMusic();
            AudioClip clip = result > 0 ? musicWon : result < 0 ? musicLost : null;
            if (clip != null)
            {
                PlayMusic(clip, false);
                return;
            }

            if (result != 0)
            {
                PlaySfx(result > 0 ? "won" : "lost");
            }
        }

        /// <summary>
        /// A key of "spell." followed by the card id, such as "spell.X" for a card with id X, is
        /// used when sfxLookup has it; otherwise the shared "spell" group plays.
        /// </summary>
        private void PlaySpellSfx(string cardId)
        {
            // A per-spell clip wins over the generic one.
            if (sfxLookup.ContainsKey("spell." + cardId))
            {
                PlaySfx("spell." + cardId);
            }
            else
            {
                PlaySfx("spell");
            }
        }

        /// <summary>
        /// Returns a new list on each call, with the non-null slots of bossMonsters in their
        /// original order.
        /// </summary>
        private List<GameObject> BossMonsterChoices()
        {
            List<GameObject> choices = new List<GameObject>();
            if (bossMonsters != null)
            {
                foreach (GameObject go in bossMonsters)
                {
                    if (go != null)
                    {
                        choices.Add(go);
                    }
                }
            }

            return choices;
        }

        /// <summary>
        /// Stores the name of a random choice in save.bossMonster, or an empty string when there
        /// are none. It does not save the collection itself and needs save to be set.
        /// </summary>
        private void PickBossMonster()
        {
            List<GameObject> choices = BossMonsterChoices();
            save.bossMonster = choices.Count > 0 ? choices[UnityEngine.Random.Range(0, choices.Count)].name : "";
            LogEvent("Boss monster for this adventure: " + (save.bossMonster.Length > 0 ? save.bossMonster : "none found, using the boss champion"));
        }

        /// <summary>
        /// Returns the prefab whose name matches save.bossMonster. It returns null when there are
        /// no choices or no save. When the stored name is empty or matches no choice, it picks a
        /// new monster, saves the collection and searches again.
        /// </summary>
        private GameObject BossMonsterPrefab()
        {
            List<GameObject> choices = BossMonsterChoices();
            if (choices.Count == 0 || save == null)
            {
                return null;
            }

            foreach (GameObject go in choices)
            {
                if (go.name == save.bossMonster)
                {
                    return go;
                }
            }

            // No monster saved for this boss yet: pick one, make it permanent, and show that one.
            PickBossMonster();
            SaveCollection();
            foreach (GameObject go in choices)
            {
                if (go.name == save.bossMonster)
                {
                    return go;
                }
            }

            return null;
        }

        /// <summary>
        /// Resets all boss state before the Animator check, so a prefab without an Animator still
        /// clears any earlier monster's state. Root motion is turned off so attack clips do not
        /// move the model off its spot. AlwaysAnimate keeps the states running while the model is
        /// off-screen. It tries a Spawn state first and falls back to Idle.
        /// </summary>
        private void SetupBossMonster(GameObject go, int seat)
        {
            Animator anim = go.GetComponentInChildren<Animator>();
            bossMonsterSeat = seat;
            bossMonsterDead = false;
            bossAction = 0;
            bossMonsterAnim = anim;
            if (anim == null)
            {
                return;
            }

            anim.applyRootMotion = false;
            anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            if (!BossPlayAction("Spawn"))
            {
                TryPlay(anim, "Idle", 0.05f);
            }
        }

        /// <summary>
        /// Seat -1 matches no real seat, so BossMonsterHurt and BossMonsterCast ignore every call
        /// until the next setup.
        /// </summary>
        private void ClearBossMonster()
        {
            bossMonsterAnim = null;
            bossMonsterSeat = -1;
            bossMonsterDead = false;
            bossAction = 0;
        }

        /// <summary>
        /// Records the state's hash and the frame only when TryPlay accepts the state, so a missing
        /// state leaves the current action as it was.
        /// </summary>
        private bool BossPlayAction(string state)
        {
            if (!TryPlay(bossMonsterAnim, state, 0.06f))
            {
                return false;
            }

            bossAction = Animator.StringToHash(state);
            bossActionFrame = Time.frameCount;
            return true;
        }

        /// <summary>
        /// Ignored once the game is over, so a late hit cannot override the Die pose
        /// BossMonsterResult sets.
        /// </summary>
        private void BossMonsterHurt(int seat)
        {
            if (bossMonsterAnim == null || seat != bossMonsterSeat || bossMonsterDead)
            {
                return;
            }

            if (game != null && game.IsOver)
            {
                return;
            }

            BossPlayAction("Take Damage");
        }

        /// <summary>
        /// Plays the first cast state this monster's Animator accepts; if none exists, nothing
        /// happens.
        /// </summary>
        private void BossMonsterCast(int seat)
        {
            if (bossMonsterAnim == null || seat != bossMonsterSeat || bossMonsterDead)
            {
                return;
            }

            foreach (string attack in BossCastStates)
            {
                if (BossPlayAction(attack))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// The monster dies only when a non-negative Winner is some other seat; a negative Winner
        /// or a boss win leaves it alive.
        /// </summary>
        private void BossMonsterResult()
        {
            if (bossMonsterAnim == null || game == null || !game.IsOver)
            {
                return;
            }

            if (game.Winner >= 0 && game.Winner != bossMonsterSeat)
            {
                bossMonsterDead = true;
                bossAction = 0;
                TryPlay(bossMonsterAnim, "Die", 0.1f);
            }
        }

        /// <summary>
        /// Runs one of three branches. When dead, it freezes on Die. When an action is running, it
        /// waits for the action to finish and then crossfades back to Idle. Otherwise it keeps the
        /// monster in Idle without restarting a loop that is already playing.
        /// </summary>
        private void UpdateBossMonsterAnim()
        {
            Animator anim = bossMonsterAnim;
            if (anim == null || !anim.isActiveAndEnabled)
            {
                return;
            }

            AnimatorStateInfo state = anim.GetCurrentAnimatorStateInfo(0);
            bool inTransition = anim.IsInTransition(0);
            AnimatorStateInfo next = anim.GetNextAnimatorStateInfo(0);
            if (bossMonsterDead)
            {
                // A crossfade into Die is still running; let it finish before checking anything
                // else.
                if (inTransition && next.shortNameHash == BossDieHash)
                {
                    return;
                }

                if (state.shortNameHash == BossDieHash && !inTransition)
                {
                    // Freezes Die just before its end, so the pose holds instead of looping or
                    // snapping back.
                    if (state.normalizedTime >= 0.97f)
                    {
                        anim.speed = 0f;
                    }

                    return;
                }

                // Any other state while dead, for example a hit that was still playing: jump
                // straight to the end of Die and freeze. Update(0) applies the pose right away.
                anim.Play(BossDieHash, 0, 0.97f);
                anim.Update(0f);
                anim.speed = 0f;
                return;
            }

            if (bossAction != 0)
            {
                // The state switch requested by Play or CrossFade is not yet reported in the
                // current frame, so the checks below would see the old state and end the action
                // early.
                if (Time.frameCount - bossActionFrame <= 2)
                {
                    return;
                }

                // The action counts as live while the Animator is fading into it or playing it
                // below 98 %; after that it is cleared and Idle fades in over 0.15 s.
                bool pending = inTransition && next.shortNameHash == bossAction;
                bool running = state.shortNameHash == bossAction && !inTransition && state.normalizedTime < 0.98f;
                if (pending || running)
                {
                    return;
                }

                bossAction = 0;
                anim.CrossFadeInFixedTime(BossIdleHash, 0.15f);
                return;
            }

            if (inTransition && next.shortNameHash == BossIdleHash)
            {
                return;
            }

            if (state.shortNameHash == BossIdleHash && !inTransition)
            {
                return;
            }

            // The current state is Idle but a transition to another state is under way; restarting
            // Idle cancels that transition.
            if (state.shortNameHash == BossIdleHash)
            {
                anim.Play(BossIdleHash, 0, 0f);
                return;
            }

            anim.CrossFadeInFixedTime(BossIdleHash, 0.15f);
        }

        /// <summary>
        /// Draws a soft bubble in white so GUI.color can tint it. dx and dy run from about -1 to 1
        /// around the pixel centre 23.5. The ring peaks at radius 0.88 and fades over 0.14 either
        /// side. A faint core fill goes from 0.22 at the centre to about 0.10 at the ring. The
        /// highlight sits up and to the left, at (-0.35, 0.35). The outer 0.08 fades to zero. At r
        /// = 0.95 the ring gives 0.5 and the fade 0.625, so the alpha is about 0.31.
        /// </summary>
        private void EnsureBubbleTexture()
        {
            if (bubbleTex != null)
            {
                return;
            }

            bubbleTex = new Texture2D(48, 48, TextureFormat.RGBA32, false);
            bubbleTex.wrapMode = TextureWrapMode.Clamp;
            bubbleTex.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 48; y++)
            {
                for (int x = 0; x < 48; x++)
                {
                    float dx = (x - 23.5f) / 23f;
                    float dy = (y - 23.5f) / 23f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float ring = Mathf.Clamp01(1f - Mathf.Abs(r - 0.88f) / 0.14f);
                    float core = r < 0.88f ? 0.22f * (1f - r * 0.6f) : 0f;
                    float hx = dx + 0.35f;
                    float hy = dy - 0.35f;
                    float hl = Mathf.Clamp01(1f - Mathf.Sqrt(hx * hx + hy * hy) / 0.22f) * 0.9f;
                    float fade = Mathf.Clamp01((1f - r) / 0.08f);
                    bubbleTex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(ring + core + hl) * fade));
                }
            }

            bubbleTex.Apply();
        }

        /// <summary>
        /// Sine-based hash returning the fractional part, in the range 0 to below 1. The same input
        /// always gives the same output, so the bubble layout stays stable from frame to frame.
        /// </summary>
        private static float BubHash(float v)
        {
            float s = Mathf.Sin(v * 12.9898f) * 43758.5453f;
            return s - Mathf.Floor(s);
        }

        /// <summary>
        /// Each bubble i gets fixed random values from BubHash of its seed. Its life phase loops
        /// from 0 to 1 at 0.7 to 1.3 times speed. It sits across the middle 76 % of the width with
        /// a ±5 % sine sway and rises from the bottom edge up to 85 % of the height. It grows from
        /// 65 % to 100 % of a 7–16 px size times sizeScale. Its alpha follows a sine arch that
        /// peaks mid-life. GUI.color is restored afterwards.
        /// </summary>
        private void DrawBubbles(Rect area, Color col, int count, float seed, float strength, float speed, float sizeScale)
        {
            if (strength <= 0.01f || count <= 0)
            {
                return;
            }

            EnsureBubbleTexture();
            float t = Time.unscaledTime;
            Color oldColor = GUI.color;
            for (int i = 0; i < count; i++)
            {
                float s = seed * 17.31f + i * 3.77f;
                float life = Mathf.Repeat(t * speed * (0.7f + 0.6f * BubHash(s + 1f)) + BubHash(s), 1f);
                float x = area.x + area.width * (0.12f + 0.76f * BubHash(s + 2f)) + Mathf.Sin(t * 2.2f + s) * area.width * 0.05f;
                float y = area.yMax - area.height * 0.85f * life;
                float size = Mathf.Lerp(7f, 16f, BubHash(s + 3f)) * sizeScale * (0.65f + 0.35f * life);
                float alpha = Mathf.Sin(life * Mathf.PI);
                // A power of 0.6 widens the bright part of the arch: a raw sine of 0.5 becomes
                // about 0.66 before strength is applied.
                alpha = Mathf.Pow(Mathf.Max(0f, alpha), 0.6f) * strength;
                GUI.color = new Color(col.r, col.g, col.b, alpha);
                GUI.DrawTexture(new Rect(x - size * 0.5f, y - size * 0.5f, size, size), bubbleTex);
            }

            GUI.color = oldColor;
        }

        private void DrawStatusBubbles(Rect area, int poison, float healUntil, float seed)
        {
            if (poison > 0)
            {
                // The count grows with the poison level: poison 1 gives 6 bubbles and poison 2
                // gives 9.
                DrawBubbles(area, PoisonBubble, 3 + poison * 3, seed, 0.9f, 0.45f, 1f);
            }

            float t = healUntil - Time.unscaledTime;
            if (t > 0f)
            {
                // Strength is the remaining time over 0.5 s, clamped to 1: 0.25 s left gives 0.5.
                // Seed + 50 keeps heal bubbles from sharing positions with poison bubbles in the
                // same area.
                DrawBubbles(area, HealBubble, 16, seed + 50f, Mathf.Clamp01(t / 0.5f), 0.9f, 1.1f);
            }
        }

        /// <summary>
        /// Draws a 22 px bubble inside the creature's top-right corner, 2 px down from the top,
        /// with the poison level as its label. The dark green tint is drawn twice to build up
        /// opacity, then the light green goes on top.
        /// </summary>
        private void DrawPoisonBadge(Rect creatureRect, int level)
        {
            EnsureBubbleTexture();
            if (poisonBadgeStyle == null)
            {
                poisonBadgeStyle = new GUIStyle(heroStyle) { fontSize = 12, wordWrap = false };
                poisonBadgeStyle.normal.textColor = Color.white;
            }

            Rect badge = new Rect(creatureRect.xMax - 22f, creatureRect.y + 2f, 22f, 22f);
            Color oldColor = GUI.color;
            GUI.color = new Color(0.05f, 0.3f, 0.08f, 0.95f);
            GUI.DrawTexture(badge, bubbleTex);
            GUI.DrawTexture(badge, bubbleTex);
            GUI.color = new Color(0.55f, 1f, 0.45f, 1f);
            GUI.DrawTexture(badge, bubbleTex);
            GUI.color = oldColor;
            GUI.Label(badge, level.ToString(), poisonBadgeStyle);
        }

        /// <summary>
        /// pulse is compared, not measured: any change from the last value seen for seat p starts a
        /// heal burst of HealBurstSeconds. The first value seen after a reset is only recorded.
        /// Example: with last = -1 and pulse 3, it stores 3 and no burst; a later pulse of 4 starts
        /// a burst that lasts 1.5 s.
        /// </summary>
        private void TrackPlayerHeal(int p, int pulse)
        {
            if (bubGame != game)
            {
                bubGame = game;
                bubLastPulse[0] = bubLastPulse[1] = -1;
                bubHealUntil[0] = bubHealUntil[1] = 0f;
            }

            if (bubLastPulse[p] >= 0 && pulse != bubLastPulse[p])
            {
                bubHealUntil[p] = Time.unscaledTime + HealBurstSeconds;
            }

            bubLastPulse[p] = pulse;
        }

        /// <summary>
        /// True only when the creature background, picture frame, card frame, name panel, text
        /// panel and icon sheet are all assigned.
        /// </summary>
        private bool CardFramesReady()
        {
            if (!cardFramesResolved)
            {
                cardFramesResolved = true;
            }

            return cardBgCreature != null && cardPicFrame != null && cardFrame != null
                && cardNamePanel != null && cardTextPanel != null && cardIcons != null;
        }

        /// <summary>
        /// Creates all three styles together; the null check on the first stands for all of them.
        /// They copy GUI.skin.label, and GUI.skin can only be used inside OnGUI, so this must be
        /// called from there.
        /// </summary>
        private void EnsureFrameStyles()
        {
            if (frameNameStyle != null)
            {
                return;
            }

            // Names stay on one line and are cut at the rect edge instead of wrapping.
            frameNameStyle = new GUIStyle(GUI.skin.label)
            {
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = false,
                clipping = TextClipping.Clip
            };
            frameNameStyle.normal.textColor = new Color(1f, 0.93f, 0.78f);
            // Rich text lets the <i> tags added by CardFaceText render as italics.
            frameBodyStyle = new GUIStyle(GUI.skin.label)
            {
                wordWrap = true,
                alignment = TextAnchor.UpperCenter,
                clipping = TextClipping.Clip,
                richText = true
            };
            frameBodyStyle.normal.textColor = Color.white;
            // Overflow lets a number wider than its small box draw past the edges instead of being
            // cut.
            frameNumStyle = new GUIStyle(GUI.skin.label)
            {
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                clipping = TextClipping.Overflow
            };
            frameNumStyle.normal.textColor = Color.white;
        }

        /// <summary>
        /// A null rules text counts as empty. Flavour text is set in italics and joined after a
        /// blank line. Rules "Deal 3." with flavour "Hot." give "Deal 3.", a blank line, then
        /// "&lt;i&gt;Hot.&lt;/i&gt;". With no rules the result is only the italic flavour; with no
        /// flavour it is only the rules.
        /// </summary>
        private string CardFaceText(CardDef c)
        {
            string rules = RulesText(c) ?? "";
            if (string.IsNullOrEmpty(c.Flavor))
            {
                return rules;
            }

            string flavor = "<i>" + c.Flavor + "</i>";
            return rules.Length > 0 ? rules + "\n\n" + flavor : flavor;
        }
    }
}
