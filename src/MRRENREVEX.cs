/*
 * Supplies a body replacement model from the plugin's asset bundle and keeps it rendered and
 * animated in game. When the base class attaches the model, its HDRP materials are reset to flat,
 * single-sided values, and only the first material of the Body mesh gets an emissive eye mask. On
 * each late update the player's voice amplitude is smoothed into a mouth-open amount, which is
 * spread over five mouth blendshapes with Perlin noise. The Body renderer and its blendshape
 * indices are looked up on the first frame that renderer is found, then kept in instance fields.
 */
using System.Linq;
using Dissonance;
using ModelReplacement;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace FensaVex
{
    public class MRRENREVEX : BodyReplacementBase
    {
        protected override GameObject LoadAssetsAndReturnModel()
        {
            // Returns null when the bundle failed to load in Plugin.Awake, so no model is built.
            if (Plugin.Bundle == null) return null;
            return Plugin.Bundle.LoadAsset<GameObject>(Plugin.PrefabName);
        }

        /// <summary>
        /// Static, so it is loaded from the bundle at most once and shared by every replacement
        /// instance.
        /// </summary>
        private static Texture2D eyeGlow; // Emission mask for the eyes, loaded from the bundle

        protected override void AddModelScripts()
        {
            FixMaterials();
        }

        // Reset the HDRP inputs of the model's materials and validate them,
        // which reapplies keywords and render state from the properties.
        private void FixMaterials()
        {
            if (eyeGlow == null && Plugin.Bundle != null)
                eyeGlow = Plugin.Bundle.LoadAsset<Texture2D>("RenrevexEyeGlow");

            var body = replacementModel.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .FirstOrDefault(s => s.name == "Body");
            // The eye material is slot 0 of the renderer named Body; it is null when that renderer
            // or its materials are missing, so then no material gets the glow.
            Material eyes = body != null && body.sharedMaterials.Length > 0 ? body.sharedMaterials[0] : null;

            foreach (Renderer renderer in replacementModel.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material mat in renderer.sharedMaterials)
                {
                    if (mat == null || !mat.shader.name.StartsWith("HDRP/")) continue;

                    if (mat.HasProperty("_MaskMap")) mat.SetTexture("_MaskMap", null);
                    if (mat.HasProperty("_NormalMap")) mat.SetTexture("_NormalMap", null);
                    if (mat.HasProperty("_EmissiveColorMap")) mat.SetTexture("_EmissiveColorMap", null);
                    if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
                    if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.2f);
                    // Emission is cleared on every material first, so only the eye branch below
                    // can turn it back on.
                    SetEmission(mat, Color.black);
                    if (mat.HasProperty("_DoubleSidedEnable")) mat.SetFloat("_DoubleSidedEnable", 0f);
                    if (mat.HasProperty("_CullMode")) mat.SetFloat("_CullMode", (float)UnityEngine.Rendering.CullMode.Back);
                    if (mat.HasProperty("_CullModeForward")) mat.SetFloat("_CullModeForward", (float)UnityEngine.Rendering.CullMode.Back);

                    // Runs after the reset so the eye texture and colour overwrite the cleared
                    // values; with EyeGlow at 1 the emissive colour is plain white.
                    if (mat == eyes && eyeGlow != null)
                    {
                        mat.SetTexture("_EmissiveColorMap", eyeGlow);
                        SetEmission(mat, Color.white * Plugin.EyeGlow);
                    }

                    // Called after every property write for this material, so the reapplied state
                    // reflects its final values.
                    HDMaterial.ValidateMaterial(mat);
                }
            }
        }

        private static void SetEmission(Material mat, Color color)
        {
            // Intensity mode is switched off and the LDR and final emissive colours get the same
            // value, so the two stay in step.
            if (mat.HasProperty("_UseEmissiveIntensity")) mat.SetFloat("_UseEmissiveIntensity", 0f);
            if (mat.HasProperty("_EmissiveColorLDR")) mat.SetColor("_EmissiveColorLDR", color);
            if (mat.HasProperty("_EmissiveColor")) mat.SetColor("_EmissiveColor", color);
        }

        // Lip sync: drives the mouth blendshapes of the Body mesh from the voice amplitude.
        public override void LateUpdate()
        {
            base.LateUpdate();
            // There is nothing to animate until the base class has created the model.
            if (replacementModel == null) return;

            if (face == null)
            {
                face = replacementModel.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .FirstOrDefault(s => s.name == "Body");
                // If no Body renderer exists yet, the lookup is retried next frame; the blendshape
                // indices are read only once, when it is found.
                if (face == null) return;

                Mesh mesh = face.sharedMesh;
                // GetBlendShapeIndex gives -1 for a name the mesh lacks, which Set then ignores.
                aa = mesh.GetBlendShapeIndex("vrc.v_aa");
                oh = mesh.GetBlendShapeIndex("vrc.v_oh");
                ou = mesh.GetBlendShapeIndex("vrc.v_ou");
                ee = mesh.GetBlendShapeIndex("vrc.v_E");
                ih = mesh.GetBlendShapeIndex("vrc.v_ih");
            }

            float level = 0f;
            VoicePlayerState voice = GetVoice();
            // Dead players and silent or unavailable voices give a level of 0, so the mouth eases
            // shut.
            if (voice != null && voice.IsSpeaking && !controller.isPlayerDead)
                level = Mathf.Clamp01(voice.Amplitude * Plugin.LipSyncSensitivity);

            float dt = Time.deltaTime;
            // Opening uses twice the closing rate, and the factor 1 - e^(-rate*dt) keeps the
            // easing independent of frame rate: at dt = 1/60 it is about 0.37 when opening and
            // 0.21 when closing.
            float rate = level > open ? 28f : 14f;
            open = Mathf.Lerp(open, level, 1f - Mathf.Exp(-rate * dt));
            // The noise phase advances 5 units per second when closed and up to 11 when fully
            // open, so a wider mouth flickers faster.
            phase += dt * (5f + 6f * open);

            float s1 = Mathf.PerlinNoise(phase, 0.3f);
            float s2 = Mathf.PerlinNoise(0.7f, phase * 1.3f);
            float s3 = Mathf.PerlinNoise(phase * 0.8f, 2.1f);

            // open runs from 0 to 1 and is scaled to the 0 to 100 blendshape range; aa stays
            // between 45% and 100% of it, so open 0.5 and s1 0.5 give 50 * 0.725 = 36.25.
            float weight = open * 100f;
            Set(aa, weight * (0.45f + 0.55f * s1));
            Set(oh, weight * 0.6f * s2);
            Set(ou, weight * 0.35f * (1f - s1) * s3);    // ou fills when aa is closing
            Set(ee, weight * 0.4f * (1f - s2));
            Set(ih, weight * 0.3f * s3);
        }

        private void Set(int index, float weight)
        {
            // Skips shapes the mesh lacks, whose index stayed at -1.
            if (index >= 0) face.SetBlendShapeWeight(index, weight);
        }

        private VoicePlayerState GetVoice()
        {
            // A state already on the controller is used as is; the lookup below covers only the
            // local player and is cached in localVoice.
            if (controller.voicePlayerState != null) return controller.voicePlayerState;

            // Otherwise, for the local player, look the state up in the voice chat module
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.voiceChatModule == null) return null;
            // Any other player without a state gets null, which leaves the mouth closed.
            if (GameNetworkManager.Instance == null || controller != GameNetworkManager.Instance.localPlayerController) return null;
            if (localVoice == null) localVoice = sor.voiceChatModule.FindPlayer(sor.voiceChatModule.LocalPlayerName);
            return localVoice;
        }

        private SkinnedMeshRenderer face;
        private VoicePlayerState localVoice;
        private int aa = -1;
        private int oh = -1;
        private int ou = -1;
        private int ee = -1;
        private int ih = -1;
        /// <summary>
        /// Smoothed mouth-open amount from 0 to 1, carried between frames.
        /// </summary>
        private float open;
        private float phase;
    }
}
