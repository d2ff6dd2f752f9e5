// Stand-in for the Unity engine and its HDRP renderer, with only the members that the plug-in
// and its start call. Nothing is rendered: objects, materials and bundles are plain data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        // Each copy gets its own components; materials and meshes stay shared.
        public static GameObject Instantiate(GameObject original)
        {
            // The copy keeps the original's name here. Unity's Instantiate adds "(Clone)" to it.
            var copy = new GameObject(original.name);
            copy.components.AddRange(original.components.Select(c => c.Clone(copy)));
            copy.children.AddRange(original.children.Select(Instantiate));
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal readonly List<GameObject> children = new List<GameObject>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Awake runs at once, as the engine does when a component is added.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            // Only a non-public Awake is found, so a public one would not run here, while Unity
            // calls Awake whatever its access. OnEnable and later callbacks are never called in
            // this stub.
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
            components.OfType<T>().Concat(children.SelectMany(c => c.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public new string name => gameObject.name;

        internal virtual Component Clone(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Dictionary<int, float> weights = new Dictionary<int, float>();

        public Mesh sharedMesh { get; set; }
        public void SetBlendShapeWeight(int index, float value) => weights[index] = value;
        public float GetBlendShapeWeight(int index) => weights.TryGetValue(index, out float value) ? value : 0f;

        internal override Component Clone(GameObject owner)
        {
            var copy = (SkinnedMeshRenderer)base.Clone(owner);
            copy.weights = new Dictionary<int, float>(weights);
            return copy;
        }
    }

    public class Mesh : Object
    {
        internal string[] blendShapes;
        public int GetBlendShapeIndex(string blendShapeName) => Array.IndexOf(blendShapes, blendShapeName);
    }

    public class Shader : Object
    {
    }

    public class Texture2D : Object
    {
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Shader shader { get; set; }
        /// <summary>
        /// Only properties that have been set count here. Unity's HasProperty asks the material's
        /// shader, so a shader property that was never set reads false in this stub.
        /// </summary>
        public bool HasProperty(string name) => properties.ContainsKey(name);
        public void SetFloat(string name, float value) => properties[name] = value;
        public void SetColor(string name, Color value) => properties[name] = value;
        public void SetTexture(string name, Texture2D value) => properties[name] = value;
        public float GetFloat(string name) => Get<float>(name);
        public Color GetColor(string name) => Get<Color>(name);
        public Texture2D GetTexture(string name) => Get<Texture2D>(name);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        private T Get<T>(string name) => properties.TryGetValue(name, out object value) ? (T)value : default(T);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);
        /// <summary>
        /// Each value prints with default float formatting. Unity's Color prints three decimals, as
        /// in RGBA(1.000, 1.000, 1.000, 1.000).
        /// </summary>
        public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Exp(float power) => (float)Math.Exp(power);

        // Smooth noise in 0..1: two sine waves at unrelated frequencies.
        public static float PerlinNoise(float x, float y) => 0.5f + 0.25f * (float)(Math.Sin(x * 2.3 + y * 1.1) + Math.Sin(x * 1.3 - y * 3.7));
    }

    public static class Time
    {
        public static float deltaTime; // Set by the host each frame
    }

    // Text, one asset a line: "Texture2D name", "Material name shader property=value..." and
    // "GameObject name child:blendshape,...:material,..." (a child with blendshapes is skinned).
    public class AssetBundle
    {
        private readonly List<Object> assets = new List<Object>();

        /// <summary>
        /// Unity parses a binary bundle. Here any malformed line gives null for the whole load, and
        /// so does a bundle with no lines.
        /// </summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            var bundle = new AssetBundle();
            try
            {
                foreach (string line in Encoding.UTF8.GetString(binary).Split('\n'))
                {
                    string[] words = line.Split(new[] { ' ', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length > 0) bundle.assets.Add(bundle.Read(words));
                }
            }
            catch (Exception)
            {
                return null;
            }
            return bundle.assets.Count > 0 ? bundle : null;
        }

        public T LoadAsset<T>(string name) where T : Object => assets.OfType<T>().FirstOrDefault(a => a.name == name);

        private Object Read(string[] words)
        {
            if (words[0] == "Texture2D") return new Texture2D { name = words[1] };
            if (words[0] == "Material")
            {
                var material = new Material { name = words[1], shader = new Shader { name = words[2] } };
                foreach (string[] pair in words.Skip(3).Select(w => w.Split('=')))
                {
                    float[] c = pair[1].Split(',').Select(Number).ToArray();
                    if (c.Length == 4) material.SetColor(pair[0], new Color(c[0], c[1], c[2], c[3]));
                    else if (!float.IsNaN(c[0])) material.SetFloat(pair[0], c[0]);
                    else material.SetTexture(pair[0], LoadAsset<Texture2D>(pair[1]) ?? throw new FormatException(pair[1]));
                }
                return material;
            }
            if (words[0] != "GameObject") throw new FormatException(words[0]);
            var prefab = new GameObject(words[1]);
            foreach (string[] part in words.Skip(2).Select(w => w.Split(':')))
            {
                var child = new GameObject(part[0]);
                Renderer renderer = part[1].Length > 0 ? new SkinnedMeshRenderer { sharedMesh = new Mesh { blendShapes = part[1].Split(',') } } : new Renderer();
                renderer.gameObject = child;
                renderer.sharedMaterials = part[2].Split(',').Select(LoadAsset<Material>).ToArray();
                child.components.Add(renderer);
                prefab.children.Add(child);
            }
            return prefab;
        }

        // A word that is no number reads as NaN: a texture's name.
        private static float Number(string text) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : float.NaN;
    }
}

namespace UnityEngine.Rendering
{
    public enum CullMode
    {
        Off = 0,
        Front = 1,
        Back = 2
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public static class HDMaterial
    {
        // The renderer isn't rebuilt: of the keywords that HDRP sets from the properties, only
        // the emission map's is kept.
        public static bool ValidateMaterial(Material material)
        {
            if (material.GetTexture("_EmissiveColorMap") != null) material.EnableKeyword("_EMISSIVE_COLOR_MAP");
            else material.DisableKeyword("_EMISSIVE_COLOR_MAP");
            return true;
        }
    }
}
