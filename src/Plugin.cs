/*
 * Sets the mod up at startup by copying the embedded suit texture into a moresuits folder beside
 * the plugin, loading the embedded asset bundle from memory and registering the body replacement
 * under the suit name. Both embedded files are read through ReadResource. The bundle is kept in a
 * static property that the replacement class reads for its model and eye texture, so it has to be
 * loaded before any suit model is built.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using ModelReplacement;
using UnityEngine;

namespace FensaVex
{
    internal static class PluginInfo
    {
        public const string GUID = "renrevex.fensaVex";
        public const string NAME = "fensaVex";
        public const string VERSION = "1.0.0";
    }

    [BepInPlugin(PluginInfo.GUID, PluginInfo.NAME, PluginInfo.VERSION)]
    [BepInDependency("meow.ModelReplacementAPI", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("x753.More_Suits", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        internal const string BundleResource = "renrevex_bundle"; // Embedded Unity asset bundle
        internal const string SuitResource = "Renrevex.png";      // Embedded suit texture
        internal const string PrefabName = "Renrevex";            // The prefab inside the bundle
        internal const string SuitName = "Skitty";                    // More Suits registers suits by the file name of the texture
        private const string PreviousSuitName = "Renrevex";
        internal const float LipSyncSensitivity = 10f;
        internal const float EyeGlow = 1f; // Eye emission brightness

        public static AssetBundle Bundle { get; private set; }
        internal static ManualLogSource Log;

        private void Awake()
        {
            // The texture is written before the bundle loads, and registration still happens if
            // the bundle failed, in which case the replacement yields no model.
            Log = Logger;
            WriteSuitTexture();
            LoadBundle();
            ModelReplacementAPI.RegisterSuitModelReplacement(SuitName, typeof(MRRENREVEX));
            Logger.LogInfo(PluginInfo.NAME + " " + PluginInfo.VERSION + " loaded");
        }

        private void WriteSuitTexture()
        {
            try
            {
                byte[] png = ReadResource(SuitResource);
                if (png == null) return;

                string folder = Path.Combine(Path.GetDirectoryName(Info.Location), "moresuits");
                string texture = Path.Combine(folder, SuitName + ".png");
                Directory.CreateDirectory(folder);
                // The file is rewritten only when missing or different from the embedded bytes, so
                // an unchanged texture is not written on every launch.
                if (!File.Exists(texture) || !File.ReadAllBytes(texture).SequenceEqual(png))
                    File.WriteAllBytes(texture, png);

                // A copy saved under the resource name is removed only if its bytes match the
                // embedded texture, leaving any other file of that name alone.
                string stale = Path.Combine(folder, SuitResource);
                if (File.Exists(stale) && File.ReadAllBytes(stale).SequenceEqual(png))
                    File.Delete(stale);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so a file problem does not stop the bundle from
                // loading or the suit from registering.
                Logger.LogError("Could not write the suit texture: " + ex.Message);
            }
        }

        private void LoadBundle()
        {
            byte[] data = ReadResource(BundleResource);
            if (data == null)
            {
                Logger.LogError("Embedded asset bundle not found. The mod was built without it.");
                return;
            }

            // A null result leaves Bundle null, and MRRENREVEX then returns no model and loads no
            // eye texture.
            Bundle = AssetBundle.LoadFromMemory(data);
            if (Bundle == null)
                Logger.LogError("Could not load the embedded asset bundle (is another copy of this mod installed?).");
        }

        private static byte[] ReadResource(string name)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Manifest names carry a namespace prefix, so a suffix match is used; the first name
            // ending in the given string wins, and no match gives null.
            string resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(name, StringComparison.Ordinal));
            if (resource == null) return null;

            using (Stream stream = assembly.GetManifestResourceStream(resource))
            using (MemoryStream memory = new MemoryStream())
            {
                // The whole resource is copied into one array because the callers compare or load
                // its full contents.
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
