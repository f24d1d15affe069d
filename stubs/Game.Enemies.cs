// Stand-in for the game's enemies, data blocks, network roles and game states (EnemyAgent, locomotion
// states, GameDataBlockBase, SNet, GameStateManager): plain replacement so the plugin runs; not the real game code.
using System.Runtime.CompilerServices;
using Agents;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace Enemies
{
    public enum ES_StateEnum { PathMove = 1, Sleeping, Dead = 4 }

    /// <summary>Also the type of ES_HitreactBase.CurrentReactionType (0 and 1 are idle).</summary>
    public enum ES_HitreactType { None = 1, Light = 3, Heavy = 4 }

    public class ES_HitreactBase : Il2CppObjectBase
    {
        public bool HitreactForbidden;
        public ES_HitreactType CurrentReactionType = ES_HitreactType.None;
        public float m_reactionTimeLeft;

        public void ActivateReaction(ES_HitreactType type)
        {
            CurrentReactionType = type;
            m_reactionTimeLeft = type == ES_HitreactType.Heavy ? 1.2f : 0.6f;
        }

        /// <summary>A running reaction ends after its time and the state is idle again.</summary>
        public void Tick(float dt)
        {
            if (m_reactionTimeLeft <= 0f) return;
            m_reactionTimeLeft -= dt;
            if (m_reactionTimeLeft <= 0f) CurrentReactionType = ES_HitreactType.None;
        }
    }

    public class ES_Dead : Il2CppObjectBase
    {
        /// <summary>The corpse's own decay under the model.</summary>
        public Decay? m_decay;

        /// <summary>Waits delay seconds of game time, then plays m_decay for duration seconds.</summary>
        public Il2CppSystem.Collections.IEnumerator DecayDelayed(float delay, float duration) =>
            new Il2CppSystem.Collections.IEnumerator(Delayed(Stubs.World.Clock + delay, duration));

        private System.Collections.IEnumerator Delayed(float end, float duration)
        {
            while (Stubs.World.Clock < end) yield return null;
            if (m_decay != null && !m_decay.m_playing) m_decay.Play(duration);
        }
    }

    public class EnemyLocomotion : Il2CppObjectBase
    {
        public ES_StateEnum CurrentStateEnum = ES_StateEnum.PathMove;
        public ES_HitreactBase Hitreact = new();
        public ES_Dead Dead = new();
    }

    public class EnemyModelRefs : Il2CppObjectBase
    {
        public Transform? m_chestBone;
    }

    public class EnemyAgent : Agent
    {
        private static ushort _nextGlobalId;

        public Dam_EnemyDamageBase Damage;
        public GameData.EnemyDataBlock? EnemyData;
        public GameData.EnemyBehaviorDataBlock? EnemyBehaviorData;
        public uint EnemyDataID;
        public ushort GlobalID;
        public EnemyLocomotion Locomotion = new();
        public EnemyModelRefs ModelRef = new();
        public GameObject MainModelGO;
        /// <summary>The ragdoll, handed out once the enemy died.</summary>
        public GameObject? RagdollInstance;
        /// <summary>The ragdoll built with the enemy, inactive while it lives.</summary>
        public GameObject? m_ragdoll;

        /// <summary>(Re)spawn: full health, awake, calm, ragdoll packed away, a new network life.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup()
        {
            Alive = true;
            gameObject.SetActive(true);
            GlobalID = ++_nextGlobalId == 0 ? ++_nextGlobalId : _nextGlobalId;
            if (Damage != null)
            {
                Damage.Health = Damage.HealthMax;
                Damage.m_damBuildToHitreact = 0f;
                Damage.m_pendingMasterDamage = 0f;
            }
            Locomotion.CurrentStateEnum = ES_StateEnum.PathMove;
            Locomotion.Hitreact.CurrentReactionType = ES_HitreactType.None;
            Locomotion.Hitreact.m_reactionTimeLeft = 0f;
            RagdollInstance = null;
            if (m_ragdoll != null)
            {
                m_ragdoll.SetActive(false);
                var script = m_ragdoll.GetComponent<RagdollScript>();
                if (script != null) script.ragdolled = false;
                foreach (var body in m_ragdoll.GetComponentsInChildren<Rigidbody>(true))
                {
                    body.isKinematic = true;
                    body.velocity = Vector3.zero;
                }
            }
        }

        /// <summary>Death: not alive, dead state, the ragdoll takes over with live bodies.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDead()
        {
            if (!Alive) return;
            Alive = false;
            Locomotion.CurrentStateEnum = ES_StateEnum.Dead;
            Locomotion.Hitreact.CurrentReactionType = ES_HitreactType.None;
            Locomotion.Hitreact.m_reactionTimeLeft = 0f;
            if (m_ragdoll == null) return;
            m_ragdoll.SetActive(true);
            var script = m_ragdoll.GetComponent<RagdollScript>();
            if (script != null) script.ragdolled = true;
            foreach (var body in m_ragdoll.GetComponentsInChildren<Rigidbody>(true))
            {
                body.isKinematic = false;
                body.useGravity = true;
                body.detectCollisions = true;
                body.WakeUp();
            }
            RagdollInstance = m_ragdoll;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDeSpawn()
        {
            Alive = false;
            gameObject.SetActive(false);
        }

        /// <summary>Plays the decided hitreact; any damage wakes a sleeper.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTakeDamage(ES_HitreactType hitreact)
        {
            if (Locomotion.CurrentStateEnum == ES_StateEnum.Sleeping) Locomotion.CurrentStateEnum = ES_StateEnum.PathMove;
            if (hitreact == ES_HitreactType.Light || hitreact == ES_HitreactType.Heavy) Locomotion.Hitreact.ActivateReaction(hitreact);
        }
    }
}

namespace GameData
{
    public class GameDataBlockBase<T> : Il2CppObjectBase where T : GameDataBlockBase<T>
    {
        private static readonly Dictionary<uint, T> Blocks = new();

        public string name = "";
        public uint persistentID;

        public static T? GetBlock(uint id) => Blocks.TryGetValue(id, out var block) ? block : null;
        public static void AddBlock(T block) => Blocks[block.persistentID] = block;
        public static void RemoveAllBlocks() => Blocks.Clear();
    }

    public class EnemyDataBlock : GameDataBlockBase<EnemyDataBlock>
    {
        public uint BehaviorDataId;
    }

    public class EnemyBehaviorDataBlock : GameDataBlockBase<EnemyBehaviorDataBlock>
    {
        public bool IsFlyer;
    }

    public class GearCategoryDataBlock : GameDataBlockBase<GearCategoryDataBlock> { }

    public class ArchetypeDataBlock : GameDataBlockBase<ArchetypeDataBlock>
    {
        public int ShotgunBulletCount = 1;
        public float Damage;
        /// <summary>Pellet cone half-angle in degrees.</summary>
        public float ShotgunBulletSpread;
    }
}

namespace SNetwork
{
    public static class SNet
    {
        public static bool IsMaster { get; set; } = true;
    }

    public class SNet_Player : Il2CppObjectBase
    {
        public bool IsLocal;
        public bool IsBot;
        public ulong Lookup;
    }
}

namespace StateMachines
{
    /// <summary>Placeholder: the plugin imports this namespace but uses nothing from it.</summary>
    public class StateMachine { }
}

public enum eGameStateName { NoLobby, Lobby, InLevel = 4 }

public class GameStateManager
{
    public static eGameStateName CurrentStateName { get; private set; } = eGameStateName.NoLobby;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DoChangeState(eGameStateName nextState)
    {
        CurrentStateName = nextState;
    }
}
