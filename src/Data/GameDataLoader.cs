/*
 * Builds a GameData from four JSON files in one directory. Config keys are set onto GameConfig
 * fields by reflection. Creature and spell cards are keyed by id, deck entries must name loaded
 * cards, and champions are optional but their start card must exist. Load reads the files in that
 * order because decks and champions look up card ids in data.Cards. Any bad key, missing card id,
 * duplicate card id or unknown reference throws, so no partial GameData is returned. The Str, Int
 * and Bool helpers turn an absent or wrongly typed field into null, the given default or false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using CardGame.Engine;
using Newtonsoft.Json.Linq;

namespace CardGame.Data
{
    /// <summary>One deck definition: an id, a display name, and its card list.</summary>
    public sealed class DeckDef
    {
        public string Id;
        public string Name;
        /// <summary>
        /// A card listed with count 3 appears here as the same CardDef instance three times, not as
        /// copies.
        /// </summary>
        public List<CardDef> Cards = new List<CardDef>();
    }

    /// <summary>
    /// The fully-loaded game data.
    /// </summary>
    public sealed class GameData
    {
        public GameConfig Config;
        /// <summary>
        /// Uses the default string comparer, so card ids are case-sensitive, unlike the ignore-case
        /// deck and champion lookups below.
        /// </summary>
        public Dictionary<string, CardDef> Cards = new Dictionary<string, CardDef>();
        public List<DeckDef> Decks = new List<DeckDef>();
        public List<ChampionDef> Champions = new List<ChampionDef>();

        /// <summary>Look up a champion by id (null if unknown or no id given).</summary>
        public ChampionDef FindChampion(string id)
        {
            // Champion ids are not checked for duplicates, so the first match in list order is
            // returned.
            if (string.IsNullOrEmpty(id)) return null;
            foreach (ChampionDef c in Champions)
            {
                if (string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase)) return c;
            }
            return null;
        }

        /// <summary>Look up a deck by id or (optionally) by a 0-based index given as a string.</summary>
        public DeckDef FindDeck(string idOrIndex)
        {
            int idx;
            // Any string that parses as an integer is taken as an index. A deck whose id is "2"
            // can only be reached as Decks[2], not by name. With three decks, "1" returns the
            // second deck and "-1" or "3" throws.
            if (int.TryParse(idOrIndex, NumberStyles.Integer, CultureInfo.InvariantCulture, out idx))
            {
                if (idx < 0 || idx >= Decks.Count)
                    throw new ArgumentException("No deck with index " + idx + " (have " + Decks.Count + ").");
                return Decks[idx];
            }
            foreach (DeckDef d in Decks)
            {
                if (string.Equals(d.Id, idOrIndex, StringComparison.OrdinalIgnoreCase)) return d;
            }
            // Unlike FindChampion, an unknown deck throws instead of returning null.
            throw new ArgumentException("Unknown deck '" + idOrIndex + "'.");
        }
    }

    /// <summary>
    /// Loads the data-driven card, deck and config definitions from JSON files.
    ///
    /// Validation is strict: unknown config keys, unknown card references and duplicate ids
    /// all fail loudly, because a typo here silently changes game balance.
    /// </summary>
    public static class GameDataLoader
    {
        // The data files are written by hand and may carry comments; they are skipped when parsing.
        private static readonly JsonLoadSettings LoadSettings = new JsonLoadSettings
            { CommentHandling = CommentHandling.Ignore };

        /// <summary>
        /// The order matters: cards must be loaded before decks and champions, which reject unknown
        /// card ids. An exception from any step leaves the caller with nothing.
        /// </summary>
        public static GameData Load(string dataDir)
        {
            var data = new GameData();
            data.Config = LoadConfig(Path.Combine(dataDir, "game_config.json"));
            LoadCards(Path.Combine(dataDir, "cards.json"), data);
            LoadDecks(Path.Combine(dataDir, "decks.json"), data);
            LoadChampions(Path.Combine(dataDir, "champions.json"), data);
            return data;
        }

        // -- game_config.json ---------------------------------------------------

        /// <summary>Parse the config, rejecting unknown keys.</summary>
        public static GameConfig LoadConfig(string path)
        {
            var cfg = new GameConfig();
            JObject root = JObject.Parse(File.ReadAllText(path), LoadSettings);
            foreach (JProperty prop in root.Properties())
            {
                // The keys version, notes and any key starting with "_" are skipped, so they can
                // carry metadata without matching a field.
                if (prop.Name == "version" || prop.Name == "notes" || prop.Name.StartsWith("_"))
                    continue;
                // Arrays and objects are rejected. Only scalar JSON values reach SetField.
                if (!(prop.Value is JValue value))
                    throw new ArgumentException("game_config.json: '" + prop.Name + "' must be a single value.");
                // The value is turned into an invariant-culture string first. JSON 3 becomes "3",
                // and true becomes "True", which ParseBool lowercases. A JSON 1.5 becomes "1.5",
                // which int.Parse rejects for an int field.
                SetField(cfg, prop.Name, Convert.ToString(value.Value, CultureInfo.InvariantCulture));
            }
            return cfg;
        }

        /// <summary>
        /// Writes one config value into the GameConfig field whose name matches the key. It throws
        /// if no field matches or if the field type is not int, bool or string.
        /// </summary>
        private static void SetField(GameConfig cfg, string key, string value)
        {
            // Keys match fields ignoring underscores and case; don't let a typo create a phantom setting.
            string expected = key.Replace("_", "").ToLowerInvariant();
            // Only public instance fields are searched, so properties and static fields can never
            // be set from the file.
            FieldInfo[] fields = typeof(GameConfig).GetFields(BindingFlags.Public | BindingFlags.Instance);
            foreach (FieldInfo f in fields)
            {
                // Only the key has its underscores removed. The key "max_hand_size" matches a
                // field MaxHandSize in any casing, but a field whose own name contains an
                // underscore can never match.
                if (f.Name.ToLowerInvariant() != expected) continue;
                if (f.FieldType == typeof(int)) f.SetValue(cfg, int.Parse(value, CultureInfo.InvariantCulture));
                else if (f.FieldType == typeof(bool)) f.SetValue(cfg, ParseBool(value));
                else if (f.FieldType == typeof(string)) f.SetValue(cfg, value);
                else throw new NotSupportedException("Config field " + f.Name + " has unsupported type " + f.FieldType.Name);
                // The first matching field takes the value and ends the search, so the throw below
                // is reached only when nothing matched.
                return;
            }
            throw new ArgumentException("Unknown config key '" + key + "' (typo?). It does not match any field of GameConfig.");
        }

        private static bool ParseBool(string s)
        {
            // Surrounding spaces and case are ignored. Any spelling outside the eight listed
            // throws, rather than being read as false.
            switch (s.Trim().ToLowerInvariant())
            {
                case "true": case "1": case "yes": case "on": return true;
                case "false": case "0": case "no": case "off": return false;
                default: throw new ArgumentException("Not a boolean: '" + s + "'");
            }
        }

        // -- cards.json ----------------------------------------------------------

        private static void LoadCards(string path, GameData data)
        {
            JObject root = JObject.Parse(File.ReadAllText(path), LoadSettings);

            // A missing or non-array "creatures" section is skipped. Each element, though, must be
            // a JSON object, or the cast throws.
            var creatures = root["creatures"] as JArray;
            if (creatures != null)
            {
                foreach (JToken t in creatures)
                {
                    var o = (JObject)t;
                    // Absent fields get defaults: tier 1, health 1, cost, attack, turn_heal and
                    // poison 0, flags false, and strings null.
                    var c = new CardDef
                    {
                        Kind = CardKind.Creature,
                        Id = Str(o, "id"),
                        Name = Str(o, "name"),
                        Family = Str(o, "family"),
                        Tier = Int(o, "tier", 1),
                        Cost = Int(o, "cost", 0),
                        Attack = Int(o, "attack", 0),
                        Health = Int(o, "health", 1),
                        Charge = Bool(o, "charge"),
                        OneShot = Bool(o, "one_shot"),
                        TurnHeal = Int(o, "turn_heal", 0),
                        Poison = Int(o, "poison", 0),
                        Icon = Str(o, "icon"),
                        Prefab = Str(o, "prefab"),
                        Flavor = Str(o, "flavor")
                    };
                    Add(data, c);
                }
            }

            // Spells are optional like creatures and use the same object-per-element rule.
            var spells = root["spells"] as JArray;
            if (spells != null)
            {
                foreach (JToken t in spells)
                {
                    var o = (JObject)t;
                    var c = new CardDef
                    {
                        Kind = CardKind.Spell,
                        Id = Str(o, "id"),
                        Name = Str(o, "name"),
                        Cost = Int(o, "cost", 0),
                        Value = Int(o, "value", 0),
                        VariableCost = Bool(o, "variable_cost"),
                        Rare = Bool(o, "rare"),
                        Text = Str(o, "text"),
                        Flavor = Str(o, "flavor"),
                        Icon = Str(o, "icon"),
                        Effect = ParseEffect(Str(o, "effect"), Str(o, "id"))
                    };
                    Add(data, c);
                }
            }
        }

        private static SpellEffect ParseEffect(string s, string cardId)
        {
            // Matching ignores case, so "Heal_Player" works. A missing effect becomes "" and
            // reaches the default throw.
            switch ((s ?? "").ToLowerInvariant())
            {
                case "shield": return SpellEffect.Shield;
                case "heal": return SpellEffect.Heal;
                case "damage": return SpellEffect.Damage;
                case "heal_player": return SpellEffect.HealPlayer;
                case "cost_cap": return SpellEffect.CostCap;
                default: throw new ArgumentException("Spell '" + cardId + "' has unknown effect '" + s + "' (use shield, heal, heal_player, damage or cost_cap).");
            }
        }

        /// <summary>
        /// Shared by creatures and spells, so ids must be unique across both kinds together. "Fire"
        /// and "fire" count as different ids.
        /// </summary>
        private static void Add(GameData data, CardDef c)
        {
            if (string.IsNullOrEmpty(c.Id)) throw new ArgumentException("A card in cards.json has no id.");
            if (data.Cards.ContainsKey(c.Id)) throw new ArgumentException("Duplicate card id '" + c.Id + "'.");
            data.Cards[c.Id] = c;
        }

        // -- decks.json ----------------------------------------------------------

        private static void LoadDecks(string path, GameData data)
        {
            JObject root = JObject.Parse(File.ReadAllText(path), LoadSettings);
            // Unlike cards, the "decks" array and each deck's "cards" array are required. A
            // missing one ends in an exception rather than being skipped.
            foreach (JToken t in (JArray)root["decks"])
            {
                var o = (JObject)t;
                var deck = new DeckDef { Id = Str(o, "id"), Name = Str(o, "name") };
                foreach (JToken ct in (JArray)o["cards"])
                {
                    var entry = (JObject)ct;
                    string cardId = Str(entry, "card");
                    // Count defaults to 1. A count of 0 or less runs the loop zero times, so the
                    // card is checked but not added.
                    int count = Int(entry, "count", 1);
                    // An entry without a string "card" field gives a null key, which Dictionary
                    // rejects with ArgumentNullException.
                    if (!data.Cards.TryGetValue(cardId, out CardDef card))
                        throw new ArgumentException("Deck '" + deck.Id + "' uses unknown card '" + cardId + "'.");
                    for (int i = 0; i < count; i++) deck.Cards.Add(card);
                }
                data.Decks.Add(deck);
            }
        }

        // -- champions.json ------------------------------------------------------

        /// <summary>
        /// Optional file: if it is missing, no champions are available.
        /// </summary>
        private static void LoadChampions(string path, GameData data)
        {
            // A missing file is allowed, but an existing one must parse.
            if (!File.Exists(path)) return;
            var root = JObject.Parse(File.ReadAllText(path), LoadSettings);
            // A file without a "champions" array also yields no champions.
            var list = root["champions"] as JArray;
            if (list == null) return;
            foreach (JToken t in list)
            {
                var o = (JObject)t;
                var c = new ChampionDef
                {
                    Id = Str(o, "id"),
                    Name = Str(o, "name"),
                    Description = Str(o, "description") ?? "",
                    BonusLife = Int(o, "bonus_life", 0),
                    StartCard = Str(o, "start_card") ?? ""
                };
                if (string.IsNullOrEmpty(c.Id)) throw new ArgumentException("A champion in champions.json has no id.");
                // A champion without a name shows its id instead.
                if (string.IsNullOrEmpty(c.Name)) c.Name = c.Id;
                // An empty start_card means no start card. Any other value must be a loaded card
                // id, compared with case.
                if (c.StartCard.Length > 0 && !data.Cards.ContainsKey(c.StartCard))
                    throw new ArgumentException("Champion '" + c.Id + "' has unknown start_card '" + c.StartCard + "'.");
                data.Champions.Add(c);
            }
        }

        // -- JSON field helpers --------------------------------------------------

        private static string Str(JObject o, string key)
        {
            JToken t = o[key];
            // Only string tokens are returned. A number such as 5 gives null, not "5".
            return t == null || t.Type != JTokenType.String ? null : (string)t;
        }

        private static int Int(JObject o, string key, int def)
        {
            JToken t = o[key];
            // Only integer tokens count. A value of 2.0 or "2" silently gives the default.
            return t == null || t.Type != JTokenType.Integer ? def : (int)t;
        }

        private static bool Bool(JObject o, string key)
        {
            JToken t = o[key];
            // Only a real JSON true gives true. The string "true", or 1, gives false, unlike the
            // config's ParseBool.
            return t != null && t.Type == JTokenType.Boolean && (bool)t;
        }
    }
}
