// Stand-in for Dissonance voice chat: each player's voice state, set by the voice chat, and the
// comms module that finds a player's state by name.
using System.Collections.Generic;
using UnityEngine;

namespace Dissonance
{
    public class VoicePlayerState
    {
        public string Name { get; set; }
        public bool IsSpeaking { get; set; }
        public float Amplitude { get; set; }
    }

    public class DissonanceComms : MonoBehaviour
    {
        public string LocalPlayerName { get; set; }
        public List<VoicePlayerState> Players { get; } = new List<VoicePlayerState>();
        public VoicePlayerState FindPlayer(string playerId) => Players.Find(p => p.Name == playerId);
    }
}
