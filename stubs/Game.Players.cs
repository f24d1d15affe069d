// Stand-in for the game's players and held items (PlayerAgent, PlayerManager, Item, ItemEquippable,
// GlueGun, FirstPersonItemHolder): plain replacement so the plugin runs; not the real game code.
using Agents;
using Il2CppInterop.Runtime.InteropTypes;
using Player;
using SNetwork;
using UnityEngine;

namespace Player
{
    public class PlayerAgent : Agent
    {
        public SNet_Player Owner;
        public bool IsBeingRevived;
        public bool IsLocallyOwned => Owner != null && Owner.IsLocal;
        /// <summary>The head anchor; its up is the head's up.</summary>
        public Transform HeadBone;
        /// <summary>Where the player looks from and along (the local player's camera).</summary>
        public Transform EyeTransform;
        public FirstPersonItemHolder FPItemHolder = new();
    }

    public static class PlayerManager
    {
        public static List<PlayerAgent> PlayerAgentsInLevel { get; } = new();

        public static PlayerAgent? GetLocalPlayerAgent()
        {
            foreach (var player in PlayerAgentsInLevel)
                if (player != null && player.IsLocallyOwned) return player;
            return null;
        }
    }
}

public class Item : Il2CppObjectBase
{
    public PlayerAgent? Owner;
}

public class ItemEquippable : Item
{
    public GameData.GearCategoryDataBlock? GearCategoryData;
}

public class GlueGun : ItemEquippable { }

public class FirstPersonItemHolder : Il2CppObjectBase
{
    public ItemEquippable? WieldedItem;
}
