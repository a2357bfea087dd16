/*
 * Converts Unity animation curves, gradients, colours and vectors into plain classes and back, so
 * that particle-effect settings can be stored. The classes hold only public fields and strings and
 * are marked Serializable. Each class copies a Unity value in its constructor and builds a new
 * Unity value in its get method. Composite values nest: a curve holds keyframe copies and two
 * wrap-mode holders, and a gradient holds alpha keys, colour keys and a mode holder. Enum values
 * are stored by name and mapped back through a switch, so an unrecognised name comes back as the
 * enum's zero value.
 */
using UnityEngine;
namespace GAP_ParticleSystemController
{
    /// <summary>
    /// Stores an AnimationCurve as an array of keyframe copies plus its pre- and post-wrap modes.
    /// </summary>
    [System.Serializable]
    public class SerializableAnimationCurve
    {
        public SerializableKeyFrames[] keys;
        public SerializableWrapMode preWrapMode, postWrapMode;
        /// <summary>
        /// The array is sized from keys.Length while the loop runs to animCurve.length. Both count
        /// the curve's keys, so every slot is filled. An empty curve gives an empty array.
        /// </summary>
        public SerializableAnimationCurve(AnimationCurve animCurve)
        {
            keys = new SerializableKeyFrames[animCurve.keys.Length];
            for (int i = 0; i < animCurve.length; i++)
            {
                keys[i] = new SerializableKeyFrames(animCurve.keys[i]);
            }
            postWrapMode = new SerializableWrapMode(animCurve.postWrapMode);
            preWrapMode = new SerializableWrapMode(animCurve.preWrapMode);
        }
        /// <summary>
        /// Builds a new curve rather than editing one. The keys are assigned as a whole array after
        /// the loop, because a curve's keys are replaced as a set and not element by element.
        /// </summary>
        public AnimationCurve GetAnimationCurve()
        {
            AnimationCurve animCurve = new AnimationCurve();
            Keyframe[] tmpKeys = new Keyframe[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                tmpKeys[i] = keys[i].GetKeyFrames();
            }
            animCurve.keys = tmpKeys;
            animCurve.postWrapMode = postWrapMode.GetWrapMode();
            animCurve.preWrapMode = preWrapMode.GetWrapMode();
            return animCurve;
        }
    }
    /// <summary>
    /// Holds the five keyframe numbers as plain fields. Weights and weighted mode are not among
    /// them, so only these five survive a round trip.
    /// </summary>
    [System.Serializable]
    public class SerializableKeyFrames
    {
        public float inTangent, outTangent;
        public int tangentMode;
        public float time, value;
        public SerializableKeyFrames(Keyframe keyFrame)
        {
            inTangent = keyFrame.inTangent;
            outTangent = keyFrame.outTangent;
            tangentMode = keyFrame.tangentMode;
            time = keyFrame.time;
            value = keyFrame.value;
        }
        public Keyframe GetKeyFrames()
        {
            // Starts from a default Keyframe and overwrites each stored field, so any Keyframe
            // member not listed here keeps its default.
            Keyframe keyFrame = new Keyframe();
            keyFrame.inTangent = inTangent;
            keyFrame.outTangent = outTangent;
            keyFrame.tangentMode = tangentMode;
            keyFrame.time = time;
            keyFrame.value = value;
            return keyFrame;
        }
    }
    /// <summary>
    /// Stores gradient alpha keys as two parallel arrays, where index i of alpha and of time
    /// describe the same key.
    /// </summary>
    [System.Serializable]
    public class SerializableAlphaKeys
    {
        public float[] alpha, time;
        public SerializableAlphaKeys(GradientAlphaKey[] gradAlphaKeys)
        {
            alpha = new float[gradAlphaKeys.Length];
            time = new float[gradAlphaKeys.Length];
            for (int i = 0; i < gradAlphaKeys.Length; i++)
            {
                alpha[i] = gradAlphaKeys[i].alpha;
                time[i] = gradAlphaKeys[i].time;
            }
        }
        /// <summary>
        /// The output length comes from alpha. The time array must therefore be at least as long,
        /// or the loop throws IndexOutOfRangeException. Because GradientAlphaKey is a struct, the
        /// array elements are set in place without building new keys.
        /// </summary>
        public GradientAlphaKey[] GetAlphaKeys()
        {
            GradientAlphaKey[] gradAlphaKeys = new GradientAlphaKey[alpha.Length];
            for (int i = 0; i < alpha.Length; i++)
            {
                gradAlphaKeys[i].alpha = alpha[i];
                gradAlphaKeys[i].time = time[i];
            }
            return gradAlphaKeys;
        }
    }
    /// <summary>
    /// Stores gradient colour keys as a parallel pair of arrays: serialisable colours and their
    /// times.
    /// </summary>
    [System.Serializable]

    public class SerializableColorKeys
    {
        public SerializableColor[] color;
        public float[] time;
        public SerializableColorKeys(GradientColorKey[] gradColorKeys)
        {

            color = new SerializableColor[gradColorKeys.Length];
            time = new float[gradColorKeys.Length];
            for (int i = 0; i < gradColorKeys.Length; i++)
            {
                color[i] = new SerializableColor(gradColorKeys[i].color);
                time[i] = gradColorKeys[i].time;
            }
        }
        public GradientColorKey[] GetColorKeys()
        {
            // Parallel-array rule as for alpha keys: color sets the count, and time must match it.
            // Each colour is rebuilt through SerializableColor.GetColor.
            GradientColorKey[] gradColorKeys = new GradientColorKey[color.Length];
            for (int i = 0; i < color.Length; i++)
            {
                gradColorKeys[i].color = color[i].GetColor();
                gradColorKeys[i].time = time[i];
            }
            return gradColorKeys;
        }
    }
    /// <summary>
    /// Keeps a colour's four float channels as they are, with no clamping or conversion.
    /// </summary>
    [System.Serializable]
    public class SerializableColor
    {
        public float R, G, B, A;
        public SerializableColor(Color color)
        {
            R = color.r;
            G = color.g;
            B = color.b;
            A = color.a;
        }
        public Color GetColor()
        {
            return new Color(R, G, B, A);
        }
    }
    [System.Serializable]
    public class SerializableVector3
    {
        public float x, y, z;
        public SerializableVector3(Vector3 v3)
        {
            x = v3.x;
            y = v3.y;
            z = v3.z;
        }
        public Vector3 GetVector3()
        {
            return new Vector3(x, y, z);
        }
    }
    /// <summary>
    /// Bundles a gradient's mode, alpha keys and colour keys so the whole gradient can be stored as
    /// one object.
    /// </summary>
    [System.Serializable]

    public class SerializableGradient
    {
        public SerializableAlphaKeys gradientAlphaKeys;
        public SerializableColorKeys gradientColorKeys;
        public SerializableGradientMode gradientMode;
        public SerializableGradient(Gradient gradient)
        {
            gradientMode = new SerializableGradientMode(gradient.mode);
            gradientAlphaKeys = new SerializableAlphaKeys(gradient.alphaKeys);
            gradientColorKeys = new SerializableColorKeys(gradient.colorKeys);
        }
        /// <summary>
        /// The alpha and colour arrays are read back and assigned to a fresh Gradient, and then the
        /// mode is set.
        /// </summary>
        public Gradient GetGradient()
        {
            Gradient gradient = new Gradient();
            gradient.alphaKeys = gradientAlphaKeys.GetAlphaKeys();
            gradient.colorKeys = gradientColorKeys.GetColorKeys();
            gradient.mode = gradientMode.GetGradientMode();
            return gradient;
        }
    }
    [System.Serializable]
    public class SerializableGradientMode
    {
        /// <summary>
        /// Holds the enum name produced by ToString, for example "Fixed", and not its number.
        /// </summary>
        public string mode;
        public SerializableGradientMode(GradientMode gradientMode)
        {
            mode = gradientMode.ToString();
        }
        public GradientMode GetGradientMode()
        {
            // Starts at the zero value. A stored name other than "Blend" or "Fixed", including
            // null, falls through the switch and returns that zero value.
            GradientMode gradientMode = 0;
            switch (mode)
            {
                case "Blend":
                    gradientMode = GradientMode.Blend;
                    break;
                case "Fixed":
                    gradientMode = GradientMode.Fixed;
                    break;
            }
            return gradientMode;
        }
    }
    [System.Serializable]
    public class SerializablePSCurveMode
    {
        /// <summary>
        /// Same name-based storage for a particle system curve mode, for example "TwoCurves".
        /// </summary>
        public string mode;
        public SerializablePSCurveMode(ParticleSystemCurveMode psCurveMode)
        {
            mode = psCurveMode.ToString();
        }
        public ParticleSystemCurveMode GetCurveMode()
        {
            // Only the four listed names are mapped. Any other string returns
            // ParticleSystemCurveMode's zero value.
            ParticleSystemCurveMode psCurveMode = 0;
            switch (mode)
            {
                case "Constant":
                    psCurveMode = ParticleSystemCurveMode.Constant;
                    break;
                case "Curve":
                    psCurveMode = ParticleSystemCurveMode.Curve;
                    break;
                case "TwoConstants":
                    psCurveMode = ParticleSystemCurveMode.TwoConstants;
                    break;
                case "TwoCurves":
                    psCurveMode = ParticleSystemCurveMode.TwoCurves;
                    break;
            }
            return psCurveMode;
        }
    }
    [System.Serializable]
    public class SerializableWrapMode
    {
        /// <summary>
        /// Wrap mode stored by name, for example "PingPong", and read back by GetWrapMode.
        /// </summary>
        public string mode;
        public SerializableWrapMode(WrapMode wrapMode)
        {
            mode = wrapMode.ToString();
        }
        public WrapMode GetWrapMode()
        {
            // Six names are matched. An unmatched string leaves the zero value in place.
            WrapMode wrapMode = 0;
            switch (mode)
            {
                case "Clamp":
                    wrapMode = WrapMode.Clamp;
                    break;
                case "ClampForever":
                    wrapMode = WrapMode.ClampForever;
                    break;
                case "Default":
                    wrapMode = WrapMode.Default;
                    break;
                case "Loop":
                    wrapMode = WrapMode.Loop;
                    break;
                case "Once":
                    wrapMode = WrapMode.Once;
                    break;
                case "PingPong":
                    wrapMode = WrapMode.PingPong;
                    break;
            }
            return wrapMode;
        }
    }
}
