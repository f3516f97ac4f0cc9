// Stand-in for the Unity engine's rendering and audio, and for HDRP's components: cameras,
// lights, meshes and materials keep their settings for the host's screen print, and audio sources
// print what they play.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum LightType { Spot, Point }
    public enum LightShadows { None, Hard }

    public class Camera : Behaviour
    {
        public bool orthographic;
        public float orthographicSize = 5f;

        // The first enabled camera tagged MainCamera.
        public static Camera main => EngineHost.FindAll<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public LightShadows shadows;
        public float intensity = 1f;
        public float range = 10f;
        public float spotAngle = 30f;
        public Color color = Color.white;
    }

    public class Mesh : Object
    {
        static readonly Dictionary<PrimitiveType, Mesh> s_Primitives = new Dictionary<PrimitiveType, Mesh>();

        public Vector3[] vertices;
        public int[] triangles;

        public void RecalculateNormals() { }

        internal static Mesh Primitive(PrimitiveType type)
        {
            if (!s_Primitives.TryGetValue(type, out Mesh mesh)) s_Primitives[type] = mesh = new Mesh { name = type.ToString() };
            return mesh;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
    }

    public class MeshRenderer : Renderer { }

    public class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
        // Nothing here renders with it.
        public static void SetGlobalFloat(string name, float value) { }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; }
        public void SetColor(string name, Color value) => m_Colors[name] = value;
    }

    public class AudioClip : Object
    {
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name };
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }

    // Prints each sound with the volume heard: its own volume, the call's and the listener's.
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public bool isPlaying { get; private set; }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) =>
            EngineHost.Print($"Sound: {clip.name} at {volume * volumeScale * AudioListener.volume:0.00}");

        public void Play()
        {
            isPlaying = true;
            EngineHost.Print($"Play: {clip?.name} at {volume * AudioListener.volume:0.00}{(loop ? ", looping" : "")}");
        }

        public void Stop()
        {
            if (!isPlaying) return;
            isPlaying = false;
            EngineHost.Print($"Stop: {clip?.name}");
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }
}

namespace UnityEngine.Rendering
{
    public delegate float PerformDynamicRes();

    public enum DynamicResScalePolicyType { ReturnsPercentage, ReturnsMinMaxLerpFactor }

    public static class DynamicResolutionHandler
    {
        internal static PerformDynamicRes s_Scaler;

        public static void SetDynamicResScaler(PerformDynamicRes scaler, DynamicResScalePolicyType scalerType = DynamicResScalePolicyType.ReturnsMinMaxLerpFactor) =>
            s_Scaler = scaler;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class InfluenceVolume
    {
        public Vector3 boxSize;
    }

    public class PlanarReflectionProbe : Behaviour
    {
        public InfluenceVolume influenceVolume { get; } = new InfluenceVolume();
    }

    public class HDAdditionalLightData : Behaviour { }

    public class HDAdditionalCameraData : Behaviour { }
}

namespace UnityEngine.SceneManagement
{
    // Named by the scripts' usings; nothing in it is called.
    public static class SceneManager { }
}
