// Stand-in for the ModelReplacementAPI mod: it keeps the suit registrations and, when a player
// puts on a suit, adds the replacement registered for it to that player.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ModelReplacement
{
    public static class ModelReplacementAPI
    {
        private static readonly Dictionary<string, Type> suits = new Dictionary<string, Type>();

        public static void RegisterSuitModelReplacement(string suitName, Type type) => suits[suitName] = type;

        // Called by the host when a player puts on a suit; null for a suit with no replacement.
        public static BodyReplacementBase SuitChanged(PlayerControllerB player, string suitName) =>
            suits.TryGetValue(suitName, out Type type) ? (BodyReplacementBase)player.gameObject.AddComponent(type) : null;
    }

    public abstract class BodyReplacementBase : MonoBehaviour
    {
        public PlayerControllerB controller;
        public GameObject replacementModel;

        protected abstract GameObject LoadAssetsAndReturnModel();
        protected abstract void AddModelScripts();

        protected virtual void Awake()
        {
            controller = gameObject.GetComponent<PlayerControllerB>();
            GameObject model = LoadAssetsAndReturnModel();
            if (model == null) return;
            replacementModel = Instantiate(model);
            AddModelScripts();
        }

        public virtual void LateUpdate()
        {
        }
    }
}
