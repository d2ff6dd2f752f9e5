// Stand-in for the game's own classes that the plug-in reads: the player, the round and the
// network manager, holding only the state the host sets.
using Dissonance;
using UnityEngine;

public class PlayerControllerB : MonoBehaviour
{
    public bool isPlayerDead;
    public VoicePlayerState voicePlayerState;
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public DissonanceComms voiceChatModule;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
}
