/*
 * Stand-in for the Unity engine, which can't be had here: the members that the mod and the hosts' part
 * (example/, tests/) call, doing their work in one flat scene with no hierarchy and no renderer. The
 * math follows Unity's definitions on its left-handed axes, with System.Numerics underneath.
 */
using System.Collections.Generic;
using System.Linq;
using N = System.Numerics;

namespace UnityEngine
{
    /// <summary>
    /// Every live GameObject sits in one static list with its components in the order they were
    /// added. FindObjectsOfType walks that list, and Destroy edits it and sets a destroyed flag, so
    /// a destroyed object then compares equal to null. Transforms hold only a world position and
    /// rotation. Vector and quaternion math converts to System.Numerics and back.
    /// </summary>
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum StereoTargetEyeMask { None = 0, Left = 1, Right = 2, Both = 3 }
    /// <summary>
    /// Members take the integers 0 to 8 in this order, unlike Unity, where only Hips is also 0, the
    /// other bones shown have other values, and many more bones exist; only the names match.
    /// </summary>
    public enum HumanBodyBones { Hips, Spine, Chest, UpperChest, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm }

    /// <summary>Thrown, as in Unity, when a destroyed object is used.</summary>
    public class MissingReferenceException : System.SystemException
    {
        public MissingReferenceException(string message) : base(message) { }
    }

#pragma warning disable CS0660, CS0661 // == keeps reference identity, so Equals and GetHashCode stay as they are
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        /// <summary>As in Unity, a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        private static bool IsNull(Object o) => (object)o == null || o.destroyed;

        internal void Check()
        {
            if (destroyed) throw new MissingReferenceException("The object of type " + GetType().Name + " has been destroyed");
        }

        /// <summary>The components of live, active GameObjects, in the order they were added.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.live.Where(g => g.activeSelf).SelectMany(g => g.components).OfType<T>().ToArray();

        /// <summary>Takes effect at once rather than at the end of the frame; a GameObject takes its
        /// components with it.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                GameObject.live.Remove(go);
                foreach (var c in go.components) c.destroyed = true;
            }
            else if (obj is Component c) c.gameObject.components.Remove(c);
            obj.destroyed = true;
        }

        /// <summary>The stand-in loads no scenes, so every object already outlives them.</summary>
        public static void DontDestroyOnLoad(Object target) { }
    }
#pragma warning restore CS0660, CS0661

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new();
        internal readonly List<Component> components = new();
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            live.Add(this);
            transform = AddComponent<Transform>();
        }

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        /// <summary>Searches this component's GameObject only: the stand-in has no hierarchy.</summary>
        public T GetComponentInChildren<T>() where T : Component => gameObject.components.OfType<T>().FirstOrDefault();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    /// <summary>World pose only.</summary>
    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
    }

    public class RenderTexture : Object { }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float depth { get; set; }
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        /// <summary>The headset is always on here, so a camera renders stereo whenever it targets an eye.</summary>
        public bool stereoEnabled => stereoTargetEye != StereoTargetEyeMask.None;
        public RenderTexture targetTexture { get; set; }
        public int targetDisplay { get; set; }

        /// <summary>
        /// Copies only these five properties and leaves the transform untouched, unlike Unity,
        /// whose CopyFrom copies all of the camera's settings and also sets this camera's transform
        /// and layer to match the other camera.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            depth = other.depth;
            stereoTargetEye = other.stereoTargetEye;
            targetTexture = other.targetTexture;
            targetDisplay = other.targetDisplay;
        }
    }

    /// <summary>Humanoid when the scene has given it bones.</summary>
    public class Animator : Behaviour
    {
        public readonly Dictionary<HumanBodyBones, Transform> bones = new();
        public bool isHuman => bones.Count > 0;
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => bones.GetValueOrDefault(humanBoneId);
    }

    /// <summary>Keeps its interleaved samples; nothing is played.</summary>
    public class AudioClip : Object
    {
        private float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float> data, int offsetSamples)
        {
            for (var i = 0; i < data.Length && offsetSamples * channels + i < this.data.Length; i++)
                this.data[offsetSamples * channels + i] = data[i];
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            System.Array.Copy(this.data, offsetSamples * channels, data, 0, System.Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }
    }

    /// <summary>Keeps what it is asked to play, in place of a mixer.</summary>
    public class AudioSource : Behaviour
    {
        private float vol = 1f;
        public AudioClip clip { get; set; }
        /// <summary>
        /// Volume is the only member here that throws MissingReferenceException once the source is
        /// destroyed, and every other property keeps working, unlike Unity, where the engine
        /// properties of a destroyed AudioSource throw.
        /// </summary>
        public float volume { get { Check(); return vol; } set { Check(); vol = value; } }
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>Each one-shot with its volume scale and the pitch it played at.</summary>
        public readonly List<(AudioClip clip, float volume, float pitch)> oneShots = new();

        public void Play() => isPlaying = clip != null;
        public void PlayOneShot(AudioClip clip, float volumeScale) => oneShots.Add((clip, volumeScale, pitch));
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public static Color red => new(1, 0, 0);
        public static Color green => new(0, 1, 0);
        public static Color blue => new(0, 0, 1);
        public static Color cyan => new(0, 1, 1);
        public static Color magenta => new(1, 0, 1);
        public static Color yellow => new(1, 0.92f, 0.016f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 forward => new(0, 0, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => System.MathF.Sqrt(sqrMagnitude);
        /// <summary>Zero for a vector too short to give a direction, as in Unity.</summary>
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";

        internal N.Vector3 Num => new(x, y, z);
        internal static Vector3 From(N.Vector3 v) => new(v.X, v.Y, v.Z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);

        /// <summary>Degrees, rotating about Z, then X, then Y.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            From(N.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad));
        public static Quaternion Inverse(Quaternion q) => From(N.Quaternion.Inverse(q.Num));
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => From(N.Quaternion.Slerp(a.Num, b.Num, Mathf.Clamp01(t)));

        /// <summary>Turns Z onto forward and Y as near upwards as forward allows.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            var f = forward.normalized;
            if (f.sqrMagnitude == 0f) return identity;
            var r = Vector3.Cross(upwards, f).normalized;
            var u = Vector3.Cross(f, r);
            return From(N.Quaternion.CreateFromRotationMatrix(new N.Matrix4x4(r.x, r.y, r.z, 0, u.x, u.y, u.z, 0, f.x, f.y, f.z, 0, 0, 0, 0, 1)));
        }

        /// <summary>a * b turns by b first, then by a.</summary>
        public static Quaternion operator *(Quaternion a, Quaternion b) => From(a.Num * b.Num);
        public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.From(N.Vector3.Transform(v.Num, q.Num));

        private N.Quaternion Num => new(x, y, z, w);
        private static Quaternion From(N.Quaternion q) => new(q.X, q.Y, q.Z, q.W);
    }

    public static class Mathf
    {
        public const float PI = System.MathF.PI;
        public const float Deg2Rad = PI / 180f;
        public static float Max(float a, float b) => System.MathF.Max(a, b);
        public static float Min(float a, float b) => System.MathF.Min(a, b);
        public static float Exp(float p) => System.MathF.Exp(p);
        public static float Sin(float f) => System.MathF.Sin(f);
        public static int FloorToInt(float f) => (int)System.MathF.Floor(f);
        /// <summary>
        /// System.Math.Clamp throws ArgumentException when min is greater than max, unlike Unity's
        /// Mathf.Clamp, which returns a value without throwing.
        /// </summary>
        public static float Clamp(float value, float min, float max) => System.Math.Clamp(value, min, max);
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;

        /// <summary>Smooth 2D gradient noise in 0..1, the same for the same input.</summary>
        public static float PerlinNoise(float x, float y)
        {
            // The lattice hash and gradients belong to this stub, so for the same input the values
            // differ from Unity's noise. The result is also clamped to 0..1, which Unity does not
            // promise.
            int ix = FloorToInt(x), iy = FloorToInt(y);
            float fx = x - ix, fy = y - iy, u = Fade(fx), v = Fade(fy);
            var bottom = Lerp(Grad(ix, iy, fx, fy), Grad(ix + 1, iy, fx - 1, fy), u);
            var top = Lerp(Grad(ix, iy + 1, fx, fy - 1), Grad(ix + 1, iy + 1, fx - 1, fy - 1), u);
            return Clamp01(Lerp(bottom, top, v) * 0.5f + 0.5f);
        }

        private static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);

        /// <summary>Dot product of the offset with one of four diagonal gradients hashed from the lattice point.</summary>
        private static float Grad(int ix, int iy, float dx, float dy)
        {
            var h = (uint)(ix * 374761393 + iy * 668265263);
            h = (h ^ (h >> 13)) * 1274126177;
            return ((h & 1) == 0 ? dx : -dx) + ((h & 2) == 0 ? dy : -dy);
        }
    }

    /// <summary>Set by the hosts' part each frame.</summary>
    public static class Time
    {
        public static int frameCount { get; set; }
        public static float deltaTime { get; set; }
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
    }

    public static class Random
    {
        private static readonly System.Random rng = new();
        /// <summary>Both ends included.</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)rng.NextDouble() * (maxInclusive - minInclusive);
        /// <summary>The max is excluded.</summary>
        public static int Range(int minInclusive, int maxExclusive) => rng.Next(minInclusive, maxExclusive);
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum CameraRenderType { Base, Overlay }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool allowXRRendering { get; set; } = true;
        public CameraRenderType renderType { get; set; }
        public List<Camera> cameraStack { get; } = new();
    }
}
