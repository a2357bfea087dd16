/*
 * Pairs a string key with audio clips, editable in Unity's inspector.
 */
using System;
using UnityEngine;

namespace CardGame.Board
{
    /// <summary>One entry in the per-card SFX map (inspector-editable).</summary>
    [Serializable]
    public class SfxEntry
    {
        public string key;
        public AudioClip[] clips;
    }
}
