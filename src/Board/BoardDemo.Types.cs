/*
 * Nested helper types for a partial MonoBehaviour: journey screen states, map nodes linked to
 * later nodes by id lists, store items with price and sold flags, serializable key/value string
 * tables, per-creature view state, and highlight marks.
 */
using System;
using System.Collections.Generic;
using HighlightPlus;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CardGame.Board
{
    public partial class BoardDemo : MonoBehaviour
    {
        enum AdvScreen { None, Map, Encounter, Reward, Found, Station, Decks, Shop, Store, Done }
        /// <summary>
        /// next holds the ids of nodes this one leads to; the list reference is readonly, but
        /// entries are still added to it.
        /// </summary>
        private class MapNode { public int id, row, col, deckTier, miniNo; public NodeType type; public int tier; public bool explore; public readonly List<int> next = new List<int>(); }
        private class StoreItem { public CardGame.Engine.CardDef card; public int price, fullPrice; public bool special, sold; }
        enum NodeType { Duel, Urn, Station, Boss, MiniBoss, Store }

        /// <summary>
        /// Serializable so Unity can store the entries list; key and value start as empty strings,
        /// not null.
        /// </summary>
        [Serializable]
        class StringEntry { public string key = "", value = ""; }
        [Serializable]
        class StringFile { public List<StringEntry> entries = new List<StringEntry>(); }
        class CreatureView
        {
            public Engine.Creature creature; public GameObject go; public Animator anim;
            public bool held; public int lastHealth; public Vector3 target; public float height;
            public bool lunging; public Vector3 lungeTarget; public bool centred; public Vector3 centreOffset;
            public float born, healUntil; public int lastPulse;
        }
        enum HumanMode { None, Main, Targeting, Attack, AttackTarget }
        struct HighlightMark { public Color color; public bool hot; }
    }
}
