/*
 * xUnit tests run the plug-in through the stubs the way the host does: Start adds the Plugin
 * component, whose Awake runs at once, and Wear puts the "Skitty" suit on a new player through
 * ModelReplacementAPI. They check that the suit texture is written beside the assembly, that a
 * failing write is logged while the start goes on, how the bundle's materials are changed, and how
 * the mouth blend shape follows the voice. The tests share Plugin.Bundle, the suit registrations
 * and the game singletons, all static, so each one sets up what it reads and the tests run one at
 * a time.
 */
using System;
using System.IO;
using System.Linq;
using Dissonance;
using FensaVex;
using ModelReplacement;
using UnityEngine;
using Xunit;

// Plugin.Bundle, the suit registrations and the game's singletons are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
    private static readonly string Folder = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "moresuits");
    private static readonly string Texture = Path.Combine(Folder, "Skitty.png");
    /// <summary>
    /// A second file in the same folder. It is deleted when its bytes match the embedded texture
    /// and kept when they differ.
    /// </summary>
    private static readonly string Stale = Path.Combine(Folder, "Renrevex.png");
    /// <summary>
    /// ReadBytes(1 &lt;&lt; 20) reads at most 1,048,576 bytes and stops early at the end of the
    /// resource.
    /// </summary>
    private static readonly byte[] Png = new BinaryReader(typeof(Plugin).Assembly.GetManifestResourceStream("FensaVex.Renrevex.png")).ReadBytes(1 << 20);

    // Starts the plug-in as BepInEx does.
    private static Plugin Start() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    private static MRRENREVEX Wear(VoicePlayerState voice = null)
    {
        PlayerControllerB player = new GameObject("Player").AddComponent<PlayerControllerB>();
        player.voicePlayerState = voice;
        // For an unregistered suit, SuitChanged gives null and the cast keeps it null, so Start
        // must run before this.
        return (MRRENREVEX)ModelReplacementAPI.SuitChanged(player, "Skitty");
    }

    // Runs frames at 60 fps and returns the "vrc.v_aa" weight after them.
    private static float Frames(MRRENREVEX replacement, int count)
    {
        Time.deltaTime = 1f / 60f;
        for (int i = 0; i < count; i++) replacement.LateUpdate();
        return replacement.replacementModel.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].GetBlendShapeWeight(0);
    }

    [Fact]
    public void SuitTextureIsRewrittenAndStaleCopyDeletedOnlyWhenTheyDiffer()
    {
        // With the folder gone, the first Start has to create the texture from nothing.
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        Start();
        Assert.Equal(Png, File.ReadAllBytes(Texture));

        File.WriteAllBytes(Stale, Png);
        File.SetLastWriteTime(Texture, new DateTime(2020, 1, 1));
        Start();
        Assert.Equal(2020, File.GetLastWriteTime(Texture).Year);
        Assert.False(File.Exists(Stale));

        // When the texture and the stale copy both differ from the resource, the texture is
        // rewritten and the copy is kept.
        File.WriteAllText(Texture, "other");
        File.WriteAllText(Stale, "other");
        Start();
        Assert.Equal(Png, File.ReadAllBytes(Texture));
        Assert.True(File.Exists(Stale));
    }

    [Fact]
    public void SuitTextureFailureIsLoggedAndTheStartGoesOn()
    {
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        // A file at the folder's path stops the folder from being created, so writing the texture
        // fails.
        File.WriteAllText(Folder, "");
        TextWriter console = Console.Out;
        var log = new StringWriter();
        // The stub logger writes to Console, so capturing Console.Out captures the log.
        Console.SetOut(log);
        Start();
        Console.SetOut(console);
        // The blocking file is removed so that later tests can create the folder.
        File.Delete(Folder);
        Assert.Contains("[Error  :fensaVex] Could not write the suit texture", log.ToString());
        Assert.Contains("[Info   :fensaVex] fensaVex 1.0.0 loaded", log.ToString());
        // The bundle still loads after the failed write, and each wearer gets its own copy of the
        // prefab, not the prefab itself.
        Assert.NotSame(Plugin.Bundle.LoadAsset<GameObject>("Renrevex"), Wear().replacementModel);

        // With Bundle null, the replacement gets no model, and the base Awake returns before it
        // instantiates anything.
        typeof(Plugin).GetProperty("Bundle").SetValue(null, null);
        Assert.Null(Wear().replacementModel);
    }

    [Fact]
    public void HdrpMaterialsAreResetAndTheEyesGlow()
    {
        Start();
        // Materials come in renderer order, which follows the bundle's child order, so indexes 0
        // to 2 depend on it.
        Material[] mats = Wear().replacementModel.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).ToArray();
        Assert.Equal("RenrevexEyeGlow", mats[0].GetTexture("_EmissiveColorMap").name);
        Assert.Equal(Color.white, mats[0].GetColor("_EmissiveColor"));
        Assert.True(mats[0].IsKeywordEnabled("_EMISSIVE_COLOR_MAP"));

        Assert.Null(mats[1].GetTexture("_NormalMap"));
        Assert.Equal(Color.black, mats[1].GetColor("_EmissiveColor"));
        // _CullMode 2 is CullMode.Back, and _DoubleSidedEnable 0 means one-sided.
        Assert.Equal(new[] { 0f, 0.2f, 0f, 2f }, new[] { "_Metallic", "_Smoothness", "_DoubleSidedEnable", "_CullMode" }.Select(mats[1].GetFloat));
        // The outline's shader is not HDRP's, so it keeps the bundle's values.
        Assert.Equal(1f, mats[2].GetFloat("_Metallic"));
    }

    [Fact]
    public void LocalPlayerMouthFollowsTheVoiceChatAndEasesShut()
    {
        // The name matches LocalPlayerName, so the local player's state is found through the
        // comms.
        var voice = new VoicePlayerState { Name = "Local", IsSpeaking = true, Amplitude = 0.1f };
        StartOfRound.Instance = new GameObject("Round").AddComponent<StartOfRound>();
        StartOfRound.Instance.voiceChatModule = new GameObject("Comms").AddComponent<DissonanceComms>();
        StartOfRound.Instance.voiceChatModule.LocalPlayerName = "Local";
        StartOfRound.Instance.voiceChatModule.Players.Add(voice);
        GameNetworkManager.Instance = new GameObject("Network").AddComponent<GameNetworkManager>();
        Start();
        MRRENREVEX replacement = Wear();
        // Set after Wear, because the player is created inside it.
        GameNetworkManager.Instance.localPlayerController = replacement.controller;

        float open = Frames(replacement, 10);
        Assert.True(open > 45f);
        voice.IsSpeaking = false;
        // One silent frame lowers the weight but leaves it at 1 or more, so the mouth eases shut
        // instead of snapping.
        Assert.InRange(Frames(replacement, 1), 1f, open);
        // After 120 frames, two seconds at 60 fps, the weight is under 0.1.
        Assert.True(Frames(replacement, 120) < 0.1f);

        // Another player with no voice state of its own stays closed.
        voice.IsSpeaking = true;
        // This new player is not the local one and its own voice state is null, so its weight
        // stays at 0 even while the local voice speaks.
        Assert.Equal(0f, Frames(Wear(), 10));

        // A remote player speaks through its own state; a dead one eases shut.
        replacement = Wear(voice);
        Assert.True(Frames(replacement, 10) > 45f);
        // Being dead overrides IsSpeaking, which is still true here.
        replacement.controller.isPlayerDead = true;
        Assert.True(Frames(replacement, 120) < 0.1f);
    }
}
