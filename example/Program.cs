// The start: does the host's part (BepInEx, the game, Dissonance and ModelReplacementAPI)
// through the stand-ins, then runs one frame of 1/60 s for each amplitude given.
using System;
using System.IO;
using System.Linq;
using Dissonance;
using ModelReplacement;
using UnityEngine;

namespace FensaVex
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            Console.WriteLine("Suit texture: " + Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "moresuits", "Skitty.png"));

            // Registered under LocalPlayerName, so the comms module's FindPlayer can look this
            // state up by the local player's name.
            var voice = new VoicePlayerState { Name = "Player" };
            StartOfRound.Instance = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            StartOfRound.Instance.voiceChatModule = new GameObject("DissonanceSetup").AddComponent<DissonanceComms>();
            StartOfRound.Instance.voiceChatModule.LocalPlayerName = voice.Name;
            StartOfRound.Instance.voiceChatModule.Players.Add(voice);
            GameNetworkManager.Instance = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            PlayerControllerB player = new GameObject("Player").AddComponent<PlayerControllerB>();
            // Making this player the local one means its mouth follows the state found through the
            // comms, while its own voicePlayerState stays null.
            GameNetworkManager.Instance.localPlayerController = player;
            // SuitChanged gives null if "Skitty" is not registered, and the lines below would then
            // throw.
            BodyReplacementBase replacement = ModelReplacementAPI.SuitChanged(player, "Skitty");

            foreach (Renderer r in replacement.replacementModel.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material m in r.sharedMaterials)
                    Console.WriteLine($"{r.name} {m.shader.name}: " + string.Join(", ", new[] { "_Metallic", "_Smoothness", "_CullMode", "_DoubleSidedEnable" }.Select(p => p + " " + m.GetFloat(p))) +
                        $", _EmissiveColor {m.GetColor("_EmissiveColor")}, _EmissiveColorMap {m.GetTexture("_EmissiveColorMap")?.name}, _EMISSIVE_COLOR_MAP {m.IsKeywordEnabled("_EMISSIVE_COLOR_MAP")}");
            }

            SkinnedMeshRenderer body = replacement.replacementModel.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0];
            // A fixed 1/60 s step makes the easing from frame to frame repeatable.
            Time.deltaTime = 1f / 60f;
            // Each argument is one frame, so with no arguments only the materials are printed.
            for (int frame = 0; frame < args.Length; frame++)
            {
                // float.Parse uses the current culture and throws on text that is not a number.
                voice.Amplitude = float.Parse(args[frame]);
                // An amplitude of 0 makes a silent frame, so the mouth eases shut.
                voice.IsSpeaking = voice.Amplitude > 0f;
                // Nothing drives frames here, so LateUpdate is called by hand once per frame.
                replacement.LateUpdate();
                Console.WriteLine($"frame {frame} amplitude {voice.Amplitude}: aa/oh/ou/E/ih " + string.Join(" ", Enumerable.Range(0, 5).Select(i => body.GetBlendShapeWeight(i).ToString("F1"))));
            }
        }
    }
}
