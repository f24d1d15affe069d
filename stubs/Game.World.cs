// Stand-in helper (no real counterpart): the game's part of a running level for the host example and the
// tests, built from the game stand-ins: plain replacement so the plugin runs; not the real game. One plain
// method per action; every action goes through the game entry points the plugin patches.
using Agents;
using CharacterDestruction;
using Enemies;
using GameData;
using Gear;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using SNetwork;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Stubs
{
    public static class World
    {
        /// <summary>One hitbox: name (also its debug name), damage type, body part (Unspecified: not destructible), offset from the enemy's position.</summary>
        public readonly record struct LimbSpec(string Name, eLimbDamageType Type, CD_BodypartType Part, Vector3 Offset);

        public const uint RifleCategoryId = 101, ShotgunCategoryId = 102, MeleeCategoryId = 103, GlueCategoryId = 104;
        private const int UiLayer = 5, EnemyDeadLayer = 11, EnemyDamagableLayer = 13;
        private const float FloorFriction = 0.6f;

        private static readonly List<GameObject> Roots = new();
        private static readonly List<EnemyAgent> _enemies = new();
        private static readonly Dictionary<IntPtr, (BulletWeapon Rifle, Shotgun Shotgun)> Guns = new();
        private static ulong _nextLookup = 76561198000000000UL;
        private static GameObject? _gibPrefab;

        static World() => Build();

        /// <summary>Game time, advanced by Step.</summary>
        public static float Clock { get; private set; }
        public static PlayerAgent LocalPlayer { get; private set; } = null!;
        public static BulletWeapon Rifle => Guns[LocalPlayer.Pointer].Rifle;
        public static GlueGun GlueGun { get; private set; } = null!;
        public static IReadOnlyList<EnemyAgent> Enemies => _enemies;

        /// <summary>Leaves a running level, then rebuilds everything: local player and camera, HUD, decay pool, data blocks.</summary>
        public static void Reset()
        {
            if (GameStateManager.CurrentStateName == eGameStateName.InLevel) LeaveLevel();
            foreach (var go in Roots) Object.Destroy(go);
            foreach (var gib in Object.FindObjectsOfType<CD_Gib>()) Object.Destroy(gib.gameObject);
            Roots.Clear();
            _enemies.Clear();
            Guns.Clear();
            PlayerManager.PlayerAgentsInLevel.Clear();
            // Unity runs coroutines itself; here they sit in a static list that only Step
            // advances, so clearing it keeps routines from a former build from stepping on.
            MonoBehaviour.Coroutines.Clear();
            GameDataBlockBase<EnemyDataBlock>.RemoveAllBlocks();
            GameDataBlockBase<EnemyBehaviorDataBlock>.RemoveAllBlocks();
            GameDataBlockBase<GearCategoryDataBlock>.RemoveAllBlocks();
            SNet.IsMaster = true;
            Build();
        }

        private static void Build()
        {
            Clock = 0f;
            foreach (var (id, name) in new[] { (RifleCategoryId, "Assault Rifle"), (ShotgunCategoryId, "Shotgun"), (MeleeCategoryId, "Hammer"), (GlueCategoryId, "Glue Gun") })
                GameDataBlockBase<GearCategoryDataBlock>.AddBlock(new GearCategoryDataBlock { persistentID = id, name = name });

            var flyerDeath = Track(new GameObject("FXC_FlyerDeath"));
            flyerDeath.SetActive(false);
            // Unity's Resources only loads assets that ship with the project and has no Register;
            // here a prefab made at run time is entered under a name instead.
            Resources.Register("FXC_FlyerDeath", flyerDeath);
            _gibPrefab = Track(new GameObject("Gib"));
            _gibPrefab.SetActive(false);

            Decay.prefab = Track(new GameObject("Decay"));
            Decay.prefab.SetActive(false);
            var template = Decay.prefab.AddComponent<Decay>();
            template.m_stopAction = DecayStopAction.Deactivate;
            Decay.pool = new DecayPool { m_minCount = 3 };
            for (int i = 0; i < 3; i++)
            {
                var instance = Track(new GameObject("Decay(Clone)"));
                instance.SetActive(false);
                instance.AddComponent<Decay>().m_stopAction = DecayStopAction.Deactivate;
                Decay.pool.m_freeInstances.AddLast(instance);
            }

            BuildHud();
            GuiManager.CrosshairLayer = new CrosshairGuiLayer();
            LocalPlayer = MakePlayer("Local", Vector3.zero, true, false);
            GlueGun = new GlueGun { Owner = LocalPlayer, GearCategoryData = GameDataBlockBase<GearCategoryDataBlock>.GetBlock(GlueCategoryId) };
        }

        /// <summary>The HUD: an orthographic UI camera (1 unit = 1 pixel) and the health bar low on the left.</summary>
        private static void BuildHud()
        {
            var origin = new Vector3(0f, 5000f, 0f);
            var cameraGo = Track(new GameObject("UI_Camera") { layer = UiLayer });
            cameraGo.transform.position = origin;
            var uiCamera = cameraGo.AddComponent<Camera>();
            uiCamera.orthographic = true;
            uiCamera.orthographicSize = Screen.height / 2f;
            uiCamera.cullingMask = 1 << UiLayer;
            var root = new RectTransform(IntPtr.Zero);
            Track(root.gameObject).name = "CellUI";
            root.position = origin;
            var statusGo = Track(new GameObject("PUI_LocalPlayerStatus") { layer = UiLayer });
            statusGo.transform.SetParent(root);
            statusGo.transform.position = origin + new Vector3(-Screen.width / 2f, -Screen.height / 2f, 10f);
            var status = statusGo.AddComponent<PUI_LocalPlayerStatus>();
            status.m_healthWidth = 300f;
            status.m_healthStartPos = new Vector2(60f, 80f);
            var healthGo = new GameObject("Health1") { layer = UiLayer };
            healthGo.transform.SetParent(statusGo.transform);
            healthGo.transform.localPosition = new Vector3(60f, 80f, 0f);
            healthGo.transform.localScale = new Vector3(300f, 16f, 1f);
            status.m_health1 = healthGo.AddComponent<SpriteRenderer>();
            // In Unity a Sprite comes from Sprite.Create and its bounds are read-only; here both
            // the name and the bounds are set directly, with the centre at x = 0.5 so the
            // unit-wide sprite spans 0 to 1 from its pivot.
            status.m_health1.sprite = new Sprite { name = "health_bar", bounds = new Bounds(new Vector3(0.5f, 0f, 0f), new Vector3(1f, 1f, 0f)) };
            GuiManager.PlayerLayer = new PlayerGuiLayer
            {
                m_playerStatus = status,
                GuiLayerBase = new GuiLayerBase { m_cellUICanvas = new UI_Canvas { m_UICamera = uiCamera, m_rectTransform = root } },
            };
        }

        private static PlayerAgent MakePlayer(string name, Vector3 position, bool local, bool bot)
        {
            var go = Track(new GameObject(name));
            go.transform.position = position;
            var player = go.AddComponent<PlayerAgent>();
            player.Owner = new SNet_Player { IsLocal = local, IsBot = bot, Lookup = ++_nextLookup };
            player.HeadBone = Child(go, "Head", position + new Vector3(0f, 1.7f, 0f)).transform;
            var eye = Child(go, local ? "PlayerCamera" : "Eye", position + new Vector3(0f, 1.6f, 0f));
            player.EyeTransform = eye.transform;
            if (local)
            {
                var camera = eye.AddComponent<Camera>();
                camera.cullingMask = ~(1 << UiLayer);
                CameraManager.Current = camera;
            }
            BulletWeapon rifle = local ? new BulletWeapon() : new BulletWeaponSynced();
            Shotgun shotgun = local ? new Shotgun() : new ShotgunSynced();
            Arm(rifle, player, RifleCategoryId, new ArchetypeDataBlock { name = "Rifle", ShotgunBulletCount = 1, Damage = 5f });
            Arm(shotgun, player, ShotgunCategoryId, new ArchetypeDataBlock { name = "Shotgun", ShotgunBulletCount = 8, Damage = 3f, ShotgunBulletSpread = 0.5f });
            Guns[player.Pointer] = (rifle, shotgun);
            player.FPItemHolder.WieldedItem = rifle;
            PlayerManager.PlayerAgentsInLevel.Add(player);
            return player;
        }

        private static void Arm(BulletWeapon gun, PlayerAgent owner, uint categoryId, ArchetypeDataBlock data)
        {
            gun.Owner = owner;
            gun.GearCategoryData = GameDataBlockBase<GearCategoryDataBlock>.GetBlock(categoryId);
            gun.m_archeType = new BulletWeaponArchetype { m_archetypeData = data };
        }

        public static void EnterLevel() => GameStateManager.DoChangeState(eGameStateName.InLevel);

        public static void LeaveLevel() => GameStateManager.DoChangeState(eGameStateName.Lobby);

        public static LimbSpec Limb(string name, eLimbDamageType type, CD_BodypartType part, Vector3 offset) => new(name, type, part, offset);

        /// <summary>
        /// Builds an enemy facing the local player (model with a skinned body, chest bone and its own Decay; one
        /// hitbox per limb spec; an inactive ragdoll) and runs Setup. Weakspots take 2x, armour 0x.
        /// </summary>
        public static EnemyAgent SpawnEnemy(string name, uint dataId, float health, Vector3 position, bool flyer, params LimbSpec[] limbs)
        {
            GameDataBlockBase<EnemyDataBlock>.AddBlock(new EnemyDataBlock { persistentID = dataId, name = name, BehaviorDataId = dataId });
            GameDataBlockBase<EnemyBehaviorDataBlock>.AddBlock(new EnemyBehaviorDataBlock { persistentID = dataId, name = name, IsFlyer = flyer });
            var root = Track(new GameObject(name) { layer = 12 });
            root.transform.position = position;
            var facing = LocalPlayer.transform.position - position;
            facing.y = 0f;
            if (facing.sqrMagnitude > 1e-6f) root.transform.rotation = Quaternion.LookRotation(facing);
            var agent = root.AddComponent<EnemyAgent>();
            var damage = root.AddComponent<Dam_EnemyDamageBase>();
            damage.Owner = agent;
            damage.HealthMax = damage.Health = health;
            damage.DamageUntilHitreact = health * 0.25f;
            damage.m_glueTolerance = MathF.Round(health / 10f);
            agent.Damage = damage;
            agent.EnemyDataID = dataId;
            agent.EnemyData = GameDataBlockBase<EnemyDataBlock>.GetBlock(dataId);
            agent.EnemyBehaviorData = GameDataBlockBase<EnemyBehaviorDataBlock>.GetBlock(dataId);
            var destruction = root.AddComponent<CD_CharacterDestruction>();

            var model = Child(root, "Model", position);
            agent.MainModelGO = model;
            var bodyGo = Child(model, "Body", position + new Vector3(0f, 0.9f, 0f));
            var body = bodyGo.AddComponent<SkinnedMeshRenderer>();
            // Unity's Mesh.vertexCount is read-only and follows from the vertices given; here the
            // count is set outright on an empty mesh.
            body.sharedMesh = new Mesh { name = name + "_mesh", vertexCount = 2400 };
            body.localBounds = new Bounds(Vector3.zero, new Vector3(0.8f, 1.8f, 0.5f));
            bodyGo.AddComponent<BurnableSkinnedMesh>().m_skinnedMesh = body;
            agent.ModelRef.m_chestBone = Child(model, "Chest", position + new Vector3(0f, 1.3f, 0f)).transform;
            var decay = Child(model, "Decay", position).AddComponent<Decay>();
            decay.Initialize(body, new Il2CppSystem.Collections.Generic.List<IRF.InstancedRenderFeature>());
            agent.Locomotion.Dead.m_decay = decay;

            var hitboxes = new Dam_EnemyDamageLimb[limbs.Length];
            for (int i = 0; i < limbs.Length; i++)
            {
                var spec = limbs[i];
                var limbGo = Child(model, spec.Name, position + spec.Offset);
                limbGo.layer = EnemyDamagableLayer;
                // Unity's BoxCollider is sized through center and size and has no localBounds;
                // here the box is given as local bounds around the object's position.
                limbGo.AddComponent<BoxCollider>().localBounds = new Bounds(Vector3.zero, Vector3.one * 0.35f);
                var limb = hitboxes[i] = limbGo.AddComponent<Dam_EnemyDamageLimb>();
                limb.m_base = damage;
                limb.m_limbID = i;
                limb.m_type = spec.Type;
                limb.DebugName = spec.Name;
                limb.m_healthMax = limb.m_health = MathF.Round(health * 0.4f);
                limb.m_armorDamageMulti = spec.Type == eLimbDamageType.Armor ? 0f : 1f;
                if (spec.Part == CD_BodypartType.Unspecified) continue;
                var collider = limbGo.AddComponent<CD_CharacterDestructionCollider>();
                collider.m_bodyPart = spec.Part;
                collider.m_characterDestruction = destruction;
                var gibs = new CD_GibData[2];
                for (int g = 0; g < gibs.Length; g++) (gibs[g] = limbGo.AddComponent<CD_GibData>()).m_gibPrefab = _gibPrefab;
                collider.m_allowedDestructions.Add(new CD_DestructionSetup { m_id = (byte)(i + 1), m_gibDatas = new Il2CppReferenceArray<CD_GibData>(gibs) });
                limb.m_destruction = collider;
            }
            damage.DamageLimbs = new Il2CppReferenceArray<Dam_EnemyDamageLimb>(hitboxes);

            var ragdoll = Child(root, "Ragdoll", position);
            ragdoll.AddComponent<RagdollScript>();
            var bodies = new List<Rigidbody>();
            foreach (var (bone, height) in new[] { ("Pelvis", 0.9f), ("Spine", 1.3f), ("Head", 1.7f) })
            {
                var boneGo = Child(ragdoll, "RB_" + bone, position + new Vector3(0f, height, 0f));
                boneGo.layer = EnemyDeadLayer;
                boneGo.AddComponent<BoxCollider>().localBounds = new Bounds(Vector3.zero, Vector3.one * 0.3f);
                var rigidbody = boneGo.AddComponent<Rigidbody>();
                rigidbody.isKinematic = true;
                rigidbody.drag = 0.5f;
                bodies.Add(rigidbody);
            }
            ragdoll.AddComponent<EnemyRagdollRef>().m_rigidBodyLookup = bodies.ToArray();
            ragdoll.SetActive(false);
            agent.m_ragdoll = ragdoll;

            _enemies.Add(agent);
            agent.Setup();
            return agent;
        }

        /// <summary>A wall (world geometry, layer Default) that stops pellets and the focus ray.</summary>
        public static GameObject SpawnWall(Vector3 center, Vector3 size)
        {
            var wall = Track(new GameObject("Wall"));
            wall.transform.position = center;
            wall.AddComponent<BoxCollider>().localBounds = new Bounds(Vector3.zero, size);
            return wall;
        }

        public static void Despawn(EnemyAgent enemy)
        {
            enemy.OnDeSpawn();
            _enemies.Remove(enemy);
            Roots.Remove(enemy.gameObject);
            Object.Destroy(enemy.gameObject);
        }

        /// <summary>Turns the local camera toward a point.</summary>
        public static void AimAt(Vector3 point) => Aim(LocalPlayer, point);

        /// <summary>Turns an enemy round on the spot, so that it faces away from where it faced.</summary>
        public static void TurnAround(EnemyAgent enemy) => enemy.transform.rotation = Quaternion.LookRotation(enemy.transform.forward * -1f);

        /// <summary>Unarms the enemy's own Decay (the game's Cleanup), so its corpse can only fade through a pooled one.</summary>
        public static void UnarmDecay(EnemyAgent enemy) => enemy.Locomotion.Dead.m_decay?.Cleanup();

        /// <summary>A bullet straight into one limb (its BulletDamage), by the local player unless a teammate is given.</summary>
        public static void Shoot(EnemyAgent enemy, int limbIndex, float damage, PlayerAgent? by = null)
        {
            var shooter = by ?? LocalPlayer;
            var limb = enemy.Damage.DamageLimbs[limbIndex];
            var point = limb.transform.position;
            Aim(shooter, point);
            limb.BulletDamage(damage, shooter, point, (point - shooter.EyeTransform.position).normalized, 1f, true, RifleCategoryId);
        }

        public static void Melee(EnemyAgent enemy, int limbIndex, float damage, PlayerAgent? by = null, float backstabberMulti = 1.5f, float sleeperMulti = 3f)
        {
            var attacker = by ?? LocalPlayer;
            var limb = enemy.Damage.DamageLimbs[limbIndex];
            var point = limb.transform.position;
            Aim(attacker, point);
            limb.MeleeDamage(damage, attacker, point, (point - attacker.EyeTransform.position).normalized, 1f, backstabberMulti, sleeperMulti, MeleeCategoryId);
        }

        /// <summary>Aims at the limb and fires the shooter's shotgun (Shotgun.Fire, ShotgunSynced.Fire for teammates).</summary>
        public static void ShotgunVolley(EnemyAgent enemy, int pellets, float damagePerPellet, int limbIndex = 0, PlayerAgent? by = null)
        {
            var shooter = by ?? LocalPlayer;
            FireAt(Guns[shooter.Pointer].Shotgun, shooter, enemy, limbIndex, pellets, damagePerPellet);
        }

        /// <summary>Aims at the limb and fires the shooter's rifle (BulletWeapon.Fire, one bullet).</summary>
        public static void RifleShot(EnemyAgent enemy, float damage, int limbIndex = 0, PlayerAgent? by = null)
        {
            var shooter = by ?? LocalPlayer;
            FireAt(Guns[shooter.Pointer].Rifle, shooter, enemy, limbIndex, 1, damage);
        }

        public static void FireDamage(EnemyAgent enemy, float damage, PlayerAgent? by = null)
        {
            if (SNet.IsMaster) enemy.Damage.ReceiveFireDamage(by ?? LocalPlayer, damage);
            else enemy.Damage.m_pendingMasterDamage += damage;
        }

        public static void PushDamage(EnemyAgent enemy, float damage, PlayerAgent? by = null)
        {
            var source = by ?? LocalPlayer;
            if (SNet.IsMaster) enemy.Damage.ReceivePushDamage(source, damage, (enemy.transform.position - source.transform.position).normalized);
            else enemy.Damage.m_pendingMasterDamage += damage;
        }

        public static PlayerAgent AddTeammate(string name, bool bot, Vector3 position) => MakePlayer(name, position, false, bot);

        public static void Down(PlayerAgent player)
        {
            player.Alive = false;
            player.IsBeingRevived = false;
        }

        /// <summary>inProgress: a revive has started and the player is still down; otherwise the player is up again.</summary>
        public static void Revive(PlayerAgent player, bool inProgress = false)
        {
            player.IsBeingRevived = inProgress;
            if (!inProgress) player.Alive = true;
        }

        public static void Wield(ItemEquippable item) => LocalPlayer.FPItemHolder.WieldedItem = item;

        /// <summary>
        /// Advances the game by dt seconds: the master's health reaches clients, hitreacts wear off, Decay fades
        /// advance, coroutines step once, and live rigidbodies move (floor at y = 0, with friction).
        /// </summary>
        public static void Step(float dt)
        {
            Clock += dt;
            foreach (var enemy in _enemies.ToArray())
            {
                if (enemy == null) continue;
                var damage = enemy.Damage;
                if (damage.m_pendingMasterDamage > 0f)
                {
                    float pending = damage.m_pendingMasterDamage;
                    damage.m_pendingMasterDamage = 0f;
                    damage.ReceiveSetHealth(damage.Health - pending);
                }
                enemy.Locomotion.Hitreact.Tick(dt);
            }
            foreach (var decay in Object.FindObjectsOfType<Decay>())
                if (decay.gameObject.activeInHierarchy) decay.Tick(dt);
            // Unlike Unity, which moves coroutines on by itself each frame, each routine here
            // moves one step per Step call, and one that reports it is finished is dropped from
            // the list.
            foreach (var routine in MonoBehaviour.Coroutines.ToArray())
                if (!routine.MoveNext()) MonoBehaviour.Coroutines.Remove(routine);
            // Unity moves rigidbodies in its own physics step; here an active body moves only when
            // Step calls body.Step. After that, a non-kinematic body below y = 0 is put back onto
            // the floor and loses its vertical velocity. Its remaining speed then drops by
            // friction times gravity times dt, with zero as the floor. For example, at speed 2,
            // gravity −9.81 and dt 0.1, the loss is 0.6 × 9.81 × 0.1 ≈ 0.59. The body keeps about
            // 1.41, so its velocity is scaled by about 0.71.
            foreach (var body in Object.FindObjectsOfType<Rigidbody>())
            {
                if (!body.gameObject.activeInHierarchy) continue;
                body.Step(dt);
                if (body.isKinematic || body.position.y >= 0f) continue;
                var position = body.position;
                position.y = 0f;
                body.position = position;
                var velocity = body.velocity;
                velocity.y = 0f;
                // Sliding on the floor loses speed to friction (Unity's default dynamic friction, 0.6).
                float speed = velocity.magnitude;
                if (speed > 0f) velocity *= MathF.Max(0f, speed - FloorFriction * -Physics.gravity.y * dt) / speed;
                body.velocity = velocity;
            }
        }

        private static void FireAt(BulletWeapon gun, PlayerAgent shooter, EnemyAgent enemy, int limbIndex, int bullets, float damagePerBullet)
        {
            gun.m_archeType!.m_archetypeData!.ShotgunBulletCount = bullets;
            gun.m_archeType.m_archetypeData.Damage = damagePerBullet;
            Aim(shooter, enemy.Damage.DamageLimbs[limbIndex].transform.position);
            gun.Fire(true);
        }

        private static void Aim(PlayerAgent player, Vector3 point)
        {
            var eye = player.EyeTransform;
            var look = point - eye.position;
            if (look.sqrMagnitude > 1e-8f) eye.rotation = Quaternion.LookRotation(look);
        }

        private static GameObject Child(GameObject parent, string name, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform);
            go.transform.position = position;
            return go;
        }

        private static GameObject Track(GameObject go)
        {
            Roots.Add(go);
            return go;
        }
    }
}
