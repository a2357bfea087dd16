/*
 * Serializable save data for the card collection: owned cards as id/count pairs, named decks built
 * from the same pairs, and one save object that also carries journey progress, plus entries that
 * map a card id or key to a texture or prefab.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CardGame.Board
{
    [Serializable]
    public class OwnedEntry
    {
        public string id;
        public int count;
    }

    [Serializable]
    public class SavedDeck
    {
        public string name = "New deck";
        public List<OwnedEntry> cards = new List<OwnedEntry>();
    }

    [Serializable]
    public class CollectionSave
    {
        public int xp;
        /// <summary>
        /// Lists start empty rather than null, so a fresh save can be walked without null checks.
        /// </summary>
        public List<OwnedEntry> owned = new List<OwnedEntry>();
        public List<SavedDeck> decks = new List<SavedDeck>();
        public int activeDeck;
        // journey progress (single save)
        public string difficulty = ""; public int gold = 100, pos = -1, runSeed;
        public List<int> cleared = new List<int>(), trail = new List<int>();
        public string champion = ""; public string bossMonster = ""; public int firstDuelLosses, journeysDone, deckBonus;
    }

    [Serializable]
    public class CardArtEntry
    {
        public string cardId;
        public Texture2D art;
    }

    [Serializable]
    public class PrefabEntry
    {
        public string cardId;
        public GameObject prefab;
    }

    [Serializable]
    public class VfxEntry
    {
        public string key; public GameObject prefab;
    }
}
