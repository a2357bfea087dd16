// Stand-ins for two Unity asset-store packages the board names (not their code): the
// HighlightPlus outline component and the MoreMountains Feel player. Nothing is drawn or
// played; the settings the board makes are kept so they can be read back.
using UnityEngine;

namespace HighlightPlus
{
    public sealed class HighlightEffect : MonoBehaviour
    {
        public static bool useUnscaledTime;
        public bool highlighted;
        public float outline, glow, overlay, innerGlow;
        public float outlineWidth, glowWidth, fadeInDuration, fadeOutDuration;
        public TargetOptions effectGroup;
        public QualityLevel outlineQuality, glowQuality;
        public SeeThroughMode seeThrough;
        public Color outlineColor = Color.black, glowHQColor = Color.white, overlayColor = Color.white, innerGlowColor = Color.white;
        public void SetHighlighted(bool state) => highlighted = state;
        public void UpdateMaterialProperties(bool disabling = false) { }
    }
    public enum TargetOptions { Children, OnlyThisObject }
    public enum QualityLevel { Fastest, High, Highest }
    public enum SeeThroughMode { WhenHighlighted, AlwaysWhenOccluded, Never }
}

namespace MoreMountains.Feedbacks
{
    public sealed class MMF_Player : MonoBehaviour
    {
        public int timesPlayed;
        public void PlayFeedbacks(Vector3 position, float intensity = 1f) => timesPlayed++;
    }
}

// The board names these namespaces in its usings but calls nothing in them.
namespace UnityEngine.UI { internal static class Namespace { } }
namespace UnityEngine.EventSystems { internal static class Namespace { } }
