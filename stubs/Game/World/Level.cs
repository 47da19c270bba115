// Stand-in for the game's content: its item and unit database (weapon prefabs with their gloved arms) and a level with the player rig (written from the plug-in's calls; not the game's code).
using System.Collections.Generic;
using CMF;
using PerfectRandom.Sulfur.Core.Effects;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Movement;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Units.AI;
using PerfectRandom.Sulfur.Core.Weapons;
using PerfectRandom.Sulfur.Gameplay.Items;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace PerfectRandom.Sulfur.Core
{
    /// <summary>
    /// Builds a playable scene at runtime out of generated box meshes. BuildDatabase creates the
    /// weapon, ammunition, attachment, enchantment and amulet definitions with their inactive
    /// prefabs, each holding a skinned glove arm rig, and fills the enchantment, resource and unit
    /// lists of the loaded assets. Build lays the ground and assembles the player rig: a world
    /// camera that leaves out the Weapons layer, with a weapon camera drawing only that layer on
    /// top. BuildContent places props, a ladder, a shrine and, on the first level of the caves, a
    /// cutscene. GiveStartingKit looks items up through AssetAccess, so it needs the database in
    /// place on the loaded assets and the player's stats set up first.
    /// </summary>
    public static class GameLevel
    {
        static int Layer(string n) => LayerMask.NameToLayer(n);

        // ---- meshes

        public static Mesh Box(Vector3 size, Vector3 centre)
        {
            var m = new Mesh { name = "Box" };
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++) v[i] = centre + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            m.vertices = v;
            m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            m.RecalculateNormals();
            return m;
        }

        public static GameObject Part(string name, Transform parent, Vector3 pos, Vector3 size, int layer, bool collider = false)
        {
            var go = new GameObject(name);
            go.layer = layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.AddComponent<MeshFilter>().sharedMesh = Box(size, Vector3.zero);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };
            if (collider) go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        static Transform Node(string name, Transform parent, Vector3 pos)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = pos;
            return t;
        }

        // A gloved arm: UpperArm > ForeArm > Wrist > five fingers of three bones, and its skinned glove "Hand.L"/"Hand.R".
        // The wrist sits at 'wrist' (item space); the hand points along 'forward', the index finger on the 'up' side.
        static void Arm(Transform item, Transform rig, bool left, Vector3 wrist, Vector3 forward, Vector3 up)
        {
            string s = left ? ".L" : ".R";
            forward.Normalize();
            up = Vector3.Normalize(up - Vector3.Dot(up, forward) * forward);
            Vector3 back = -forward;
            var upper = Node("UpperArm" + s, rig, wrist + back * 0.55f + (left ? Vector3.left : Vector3.right) * 0.1f - up * 0.1f);
            var fore = Node("ForeArm" + s, upper, wrist + back * 0.27f - upper.localPosition);
            var w = Node("Wrist" + s, fore, wrist - upper.localPosition - fore.localPosition);
            var bones = new List<Transform> { upper, fore, w };
            string[] fingers = { "Thumb", "Index", "Middle", "Ring", "Little" };
            for (int f = 0; f < 5; f++)
            {
                float across = f == 0 ? 0.035f : 0.027f - 0.018f * (f - 1);
                Vector3 root = f == 0 ? forward * 0.03f + up * 0.035f : forward * 0.1f + up * across;
                Vector3 dir = f == 0 ? (forward + up * 0.3f).normalized : forward;
                Transform parent = w;
                Vector3 at = root;
                for (int j = 1; j <= 3; j++)
                {
                    var b = Node(fingers[f] + ".0" + j + s, parent, j == 1 ? root : dir * 0.03f);
                    bones.Add(b);
                    parent = b;
                }
            }
            var hand = new GameObject(left ? "Hand.L" : "Hand.R");
            hand.layer = Layer("Weapons");
            hand.transform.SetParent(item, false);
            var smr = hand.AddComponent<SkinnedMeshRenderer>();
            var verts = new List<Vector3>();
            var weights = new List<BoneWeight>();
            var binds = new Matrix4x4[bones.Count];
            for (int i = 0; i < bones.Count; i++)
            {
                binds[i] = bones[i].worldToLocalMatrix * hand.transform.localToWorldMatrix;
                Vector3 p = hand.transform.InverseTransformPoint(bones[i].position);
                foreach (var o in new[] { up * 0.01f, -up * 0.01f, forward * 0.01f })
                {
                    verts.Add(p + o);
                    weights.Add(new BoneWeight { boneIndex0 = i });
                }
            }
            var mesh = new Mesh { name = hand.name };
            mesh.vertices = verts.ToArray();
            mesh.boneWeights = weights.ToArray();
            mesh.bindposes = binds;
            mesh.RecalculateBounds();
            smr.sharedMesh = mesh;
            smr.bones = bones.ToArray();
            smr.rootBone = upper;
            smr.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Glove" };
        }

        // ---- the database

        static readonly List<GameObject> prefabs = new List<GameObject>();

        static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            Object.DontDestroyOnLoad(go);
            go.layer = Layer("Weapons");
            prefabs.Add(go);
            return go;
        }

        static T Item<T>(ItemDatabase db, string field, string display, SlotType slot) where T : ItemDefinition
        {
            var d = ScriptableObject.CreateInstance<T>();
            d.name = field;
            d.id = (ItemId)typeof(ItemIds).GetField(field).GetValue(null);
            d.displayName = display;
            d.slotType = slot;
            db.items.Add(d);
            return d;
        }

        // A gun: a body, a trigger, a barrel and an ejection port; the right glove on the grip, the left under or ahead of it.
        static W Gun<W>(WeaponSO def, string prefab, float length, bool twoHanded) where W : Weapon
        {
            var go = Prefab(prefab);
            int weapons = Layer("Weapons");
            Part("Body", go.transform, new Vector3(0f, 0.05f, length * 0.5f - 0.04f), new Vector3(0.035f, 0.05f, length), weapons);
            Part("Grip", go.transform, new Vector3(0f, -0.02f, 0f), new Vector3(0.03f, 0.1f, 0.035f), weapons);
            Part("Trigger", go.transform, new Vector3(0f, 0.0f, 0.035f), new Vector3(0.005f, 0.02f, 0.008f), weapons);
            var w = go.AddComponent<W>();
            w.weaponDefinition = def;
            w.barrelTransform = Node("Barrel", go.transform, new Vector3(0f, 0.06f, length - 0.04f));
            w.ejectTransform = Node("Eject", go.transform, new Vector3(0.02f, 0.07f, 0.05f));
            w.weaponOffsetPosition = new Vector3(0.14f, -0.16f, 0.3f);
            w.weaponOffsetADSPosition = new Vector3(0f, -0.07f, 0.22f);
            var rig = Node("Armature", go.transform, Vector3.zero);
            Arm(go.transform, rig, false, new Vector3(0.0f, -0.06f, -0.06f), new Vector3(0f, 0.3f, 1f), Vector3.up);
            if (twoHanded) Arm(go.transform, rig, true, new Vector3(-0.02f, -0.01f, Mathf.Min(length * 0.55f, 0.25f)), new Vector3(0.3f, 0.1f, 1f), Vector3.up);
            else Arm(go.transform, rig, true, new Vector3(-0.06f, -0.09f, -0.04f), new Vector3(0.6f, 0.4f, 1f), Vector3.up);
            def.prefab = go;
            return w;
        }

        static WeaponSO Def(ItemDatabase db, string field, string display, WeaponTypes type, SlotType slot, CaliberTypes cal, WorldResources ammo, int mag, float rpm)
        {
            var d = Item<WeaponSO>(db, field, display, slot);
            d.weaponType = type;
            d.caliber = cal;
            d.usesResource = ammo;
            d.iAmmoMax = mag;
            d.rpm = rpm;
            d.HasRank = slot == SlotType.Weapon;
            d.maxDurability = slot == SlotType.Weapon ? 100f : 0f;
            d.inventorySize = slot == SlotType.Weapon ? new Vector2Int(3, 2) : new Vector2Int(1, 2);
            d.kickPower.Add(new CaliberKick { Caliber = cal, KickPower = mag > 10 ? 1.2f : 2.5f });
            d.rumbleAttack = new GamepadRumble.RumbleStereoData
            {
                left = new GamepadRumble.RumbleData { amplitude = 0.3f, duration = 0.1f },
                right = new GamepadRumble.RumbleData { amplitude = 0.6f, duration = 0.08f }
            };
            return d;
        }

        public static ItemDatabase BuildDatabase(AsyncAssetLoading assets)
        {
            var db = ScriptableObject.CreateInstance<ItemDatabase>();
            int weapons = Layer("Weapons");

            var snut = Def(db, "Weapon_Snut38", "Snut .38", WeaponTypes.Revolver, SlotType.Weapon, CaliberTypes.Cal9mm, WorldResources.Resource_Ammo_9mm, 6, 200f);
            snut.weightClass = HoldableWeightClass.Small;
            Gun<Weapon>(snut, "Snut38", 0.2f, false);
            var breacher = Def(db, "Weapon_Breacher8", "Breacher 8", WeaponTypes.Shotgun, SlotType.Weapon, CaliberTypes.Cal12Ga, WorldResources.Resource_Ammo_12Ga, 8, 70f);
            breacher.pelletCount = 8;
            breacher.spread = 4f;
            breacher.weightClass = HoldableWeightClass.Large;
            Gun<Weapon>(breacher, "Breacher8", 0.7f, true);
            var typhoon = Def(db, "Weapon_Typhoon", "Typhoon", WeaponTypes.AssaultRifle, SlotType.Weapon, CaliberTypes.Cal556, WorldResources.Resource_Ammo_556, 30, 600f);
            typhoon.baseAttributes.Add(new AttributeValue { attribute = ItemAttributes.FULLY_AUTOMATIC, value = 1f });
            Gun<Weapon>(typhoon, "Typhoon", 0.6f, true);
            var farsight = Def(db, "Weapon_Farsight", "Farsight", WeaponTypes.SniperRifle, SlotType.Weapon, CaliberTypes.Cal50BMG, WorldResources.Resource_Ammo_50BMG, 5, 40f);
            farsight.isRailgun = true;
            farsight.weightClass = HoldableWeightClass.Large;
            var scope = Part("Scope", Gun<Weapon>(farsight, "Farsight", 0.9f, true).transform, new Vector3(0f, 0.1f, 0.2f), new Vector3(0.03f, 0.03f, 0.15f), weapons);
            scope.AddComponent<WeaponAttachmentVisual>().scopeLens = Part("Lens", scope.transform, new Vector3(0f, 0f, -0.08f), new Vector3(0.025f, 0.025f, 0.002f), weapons);

            var pair = Def(db, "Weapon_StarAndWitness", "Star and Witness", WeaponTypes.Peacemaker2, SlotType.Weapon, CaliberTypes.Cal9mm, WorldResources.Resource_Ammo_9mm, 12, 300f);
            var sw = Gun<StarAndWitness>(pair, "StarAndWitness", 0.2f, false);
            Part("BodyLeft", sw.transform, new Vector3(-0.25f, -0.04f, 0.06f), new Vector3(0.035f, 0.05f, 0.2f), weapons);
            sw.barrelRight = sw.barrelTransform;
            sw.barrelLeft = Node("BarrelLeft", sw.transform, new Vector3(-0.25f, -0.03f, 0.16f));
            sw.barrelTransformOverrides = new[] { sw.barrelLeft, sw.barrelRight };
            Object.DestroyImmediate(sw.transform.Find("Hand.L").gameObject);
            var left = sw.transform.Find("Armature/UpperArm.L");
            if (left != null) Object.DestroyImmediate(left.gameObject);
            Arm(sw.transform, sw.transform.Find("Armature"), true, new Vector3(-0.25f, -0.1f, -0.06f), new Vector3(0f, 0.3f, 1f), Vector3.up);
            var wristL = sw.transform.Find("Armature/UpperArm.L/ForeArm.L/Wrist.L");   // the left pistol hangs under the left wrist
            sw.transform.Find("BodyLeft").SetParent(wristL, true);
            sw.barrelLeft.SetParent(wristL, true);

            foreach (var (field, display, len) in new[] { ("Weapon_Dirk", "Dirk", 0.25f), ("Weapon_Katana", "Katana", 0.9f) })
            {
                var d = Def(db, field, display, WeaponTypes.Melee, SlotType.Melee, CaliberTypes.None, WorldResources.None, 0, 90f);
                d.damage = 35f;
                d.parryEffectPrefab = Prefab("ParryFlash");
                var go = Prefab(field.Substring(7));
                var w = go.AddComponent<Weapon>();
                w.weaponDefinition = d;
                w.weaponOffsetPosition = new Vector3(0.2f, -0.25f, 0.35f);
                var rig = Node("Armature", go.transform, Vector3.zero);
                Arm(go.transform, rig, false, new Vector3(0f, -0.04f, -0.08f), Vector3.forward, Vector3.up);
                Arm(go.transform, rig, true, new Vector3(-0.3f, -0.2f, -0.1f), Vector3.forward, Vector3.up);
                var wrist = go.transform.Find("Armature/UpperArm.R/ForeArm.R/Wrist.R");
                Part("Blade", wrist, new Vector3(0f, 0.02f, 0.05f + len * 0.5f), new Vector3(0.01f, 0.03f, len), weapons);
                w.barrelTransform = Node("Tip", wrist, new Vector3(0f, 0.02f, 0.05f + len));
                d.meleeRange = len + 1f;
                d.prefab = go;
            }

            var knives = Def(db, "Weapon_ThrowingKnives", "Throwing Knives", WeaponTypes.Throwable, SlotType.Gadget, CaliberTypes.None, WorldResources.None, 5, 60f);
            var grenade = Def(db, "Weapon_PineappleGrenade", "Pineapple Grenade", WeaponTypes.Throwable, SlotType.Gadget, CaliberTypes.None, WorldResources.None, 3, 60f);
            foreach (var d in new[] { knives, grenade })
            {
                var go = Prefab(d.name.Substring(7));
                var t = go.AddComponent<ThrowableWeapon>();
                t.weaponDefinition = d;
                t.weaponOffsetPosition = new Vector3(0.15f, -0.2f, 0.3f);
                var rig = Node("Armature", go.transform, Vector3.zero);
                Arm(go.transform, rig, false, new Vector3(0f, -0.04f, -0.08f), Vector3.forward, Vector3.up);
                Arm(go.transform, rig, true, new Vector3(-0.3f, -0.2f, -0.1f), Vector3.forward, Vector3.up);
                var wrist = go.transform.Find("Armature/UpperArm.R/ForeArm.R/Wrist.R");
                Part(d == knives ? "Knife" : "Pineapple", wrist, new Vector3(-0.02f, 0f, 0.07f), d == knives ? new Vector3(0.01f, 0.02f, 0.2f) : new Vector3(0.06f, 0.08f, 0.06f), weapons);
                t.barrelTransform = Node("Release", wrist, new Vector3(-0.02f, 0f, 0.08f));
                t.animatorRef = go.AddComponent<Animator>();   // its looping idle is the hand's rest
                t.animatorRef.runtimeAnimatorController = new RuntimeAnimatorController { animationClips = new[] { new AnimationClip { name = "Idle", isLooping = true } } };
                d.prefab = go;
            }
            var knifeVisual = Prefab("ThrownKnife");
            Part("Knife", knifeVisual.transform, Vector3.zero, new Vector3(0.01f, 0.02f, 0.2f), 0);
            knives.prefab.GetComponent<ThrowableWeapon>().customVisuals = knifeVisual.transform;
            knives.damage = 40f;
            var body = Prefab("ThrownPineapple");
            body.layer = Layer("Breakable");
            Part("Pineapple", body.transform, Vector3.zero, new Vector3(0.06f, 0.08f, 0.06f), Layer("Breakable"), true);
            var rb = body.AddComponent<Rigidbody>();
            rb.mass = 0.4f;
            var br = body.AddComponent<Breakable>();
            br.Rigidbody = rb;
            br.explodes = true;
            br.Stats.SetAttribute(EntityAttributes.Max_Health, 10f);
            grenade.prefab.GetComponent<ThrowableWeapon>().prefabToThrow = body;

            var amulet = Item<ItemDefinition>(db, "Amulet_Holdable", "Amulet", SlotType.Amulet);
            var am = Prefab("HoldableAmulet");
            am.AddComponent<Holdable>().weaponOffsetPosition = new Vector3(0f, -0.1f, 0.1f);
            var helper = am.AddComponent<AmuletHelper>();
            helper.animator = am.AddComponent<Animator>();
            helper.loop = am.AddComponent<AudioSource>();
            helper.dialog = am.AddComponent<NodeCanvas.DialogueTrees.DialogueTreeController>();
            helper.dialogSpeaker = am.AddComponent<NodeCanvas.DialogueTrees.DialogueActor>();
            var amRig = Node("Armature", am.transform, Vector3.zero);
            Arm(am.transform, amRig, true, new Vector3(-0.05f, -0.1f, 0.25f), new Vector3(0f, 1f, 0.3f), Vector3.right);
            var root = Node("AmuletRootBone", am.transform, new Vector3(-0.05f, 0.02f, 0.3f));
            var pivot = Node("AmuletHangingPivot", root, new Vector3(0f, -0.05f, 0f));
            Part("Medallion", pivot, new Vector3(0f, -0.04f, 0f), new Vector3(0.05f, 0.05f, 0.008f), weapons);
            amulet.prefab = am;

            foreach (var (field, display, cal) in new[] { ("Ammo_9mm", "9mm", CaliberTypes.Cal9mm), ("Ammo_12Ga", "12 gauge", CaliberTypes.Cal12Ga), ("Ammo_556", "5.56", CaliberTypes.Cal556),
                ("Ammo_762", "7.62", CaliberTypes.Cal762), ("Ammo_50BMG", ".50 BMG", CaliberTypes.Cal50BMG), ("Ammo_EnergyCell", "Energy cell", CaliberTypes.EnergyCell) })
                Item<ItemDefinition>(db, field, display, SlotType.Utility);
            var insurance = Item<ItemDefinition>(db, "Attachment_Insurance", "Insurance", SlotType.Insurance);
            foreach (var (field, display) in new[] { ("Attachment_RedDot", "Red dot"), ("Attachment_Silencer", "Silencer") })
            {
                var a = Item<ItemDefinition>(db, field, display, SlotType.Attachment);
                foreach (var gun in new[] { snut, breacher, typhoon, farsight }) gun.compatibleAttachments.Add(a);
            }
            ushort ench = 1;
            foreach (var (field, display, elemental) in new[] { ("Enchantment_Fire", "Oil of fire", true), ("Enchantment_Vampiric", "Scroll of thirst", false) })
            {
                var e = Item<ItemDefinition>(db, field, display, SlotType.Utility);
                e.useType = UseType.Enchantment;
                e.appliesEnchantment = new EnchantmentId { value = ench };
                var def = ScriptableObject.CreateInstance<EnchantmentDefinition>();
                def.name = field;
                def.id = e.appliesEnchantment;
                def.IsElemental = elemental;
                assets.enchantments.Add(def);
                ench++;
            }
            var bandage = Item<ItemDefinition>(db, "Consumable_Bandage", "Bandage", SlotType.Gadget);
            bandage.useType = UseType.Consumable;

            foreach (WorldResources r in System.Enum.GetValues(typeof(WorldResources)))
            {
                var wr = ScriptableObject.CreateInstance<WorldResource>();
                wr.name = r.ToString();
                wr.resource = r;
                wr.maxAmountStored = r == WorldResources.Amulet ? 5 : 9999;
                assets.resources.Add(wr);
            }
            assets.units.Add(Enemy("GoblinSpearman", UnitIds.GoblinSpearman, 60f, 2.5f, 12f));
            assets.units.Add(Enemy("CorruptedGoblinArcher", UnitIds.CorruptedGoblinArcher, 40f, 2f, 8f));
            assets.units.Add(Enemy("TargetDummy", UnitIds.TargetDummy, 1000f, 0f, 0f));
            return db;
        }

        // An enemy prefab: body capsule, a larger hitmesh, the agent with its walker and dodge.
        static UnitSO Enemy(string name, UnitId id, float health, float speed, float damage)
        {
            var go = Prefab(name);
            int entities = Layer("Entities");
            go.layer = entities;
            var body = go.AddComponent<CapsuleCollider>();
            body.height = 1.8f;
            body.radius = 0.35f;
            body.center = new Vector3(0f, 0.9f, 0f);
            var hit = new GameObject("Hitmesh");
            hit.layer = entities;
            hit.transform.SetParent(go.transform, false);
            var hc = hit.AddComponent<CapsuleCollider>();
            hc.height = 1.9f;
            hc.radius = 0.4f;
            hc.center = body.center;
            Part("Model", go.transform, body.center, new Vector3(0.6f, 1.8f, 0.4f), entities);
            var npc = go.AddComponent<Npc>();
            hit.AddComponent<Hitmesh>().owner = npc;
            npc.mainCollider = body;
            npc.hitmeshCollider = hc;
            npc.eyeHeight = 1.6f;
            var agent = go.AddComponent<AiAgent>();
            agent.Owner = npc;
            agent.hitboxMask = LayerMask.GetMask("Entities");
            agent.attackDamage = damage;
            agent.navMeshAgent = go.AddComponent<NavAgent>();
            agent.navMeshAgent.speed = speed;
            agent.navMeshAgent.velocityModifier = go.AddComponent<AIVelocityModifier>();
            agent.navMeshAgent.velocityModifier.canDodge = speed > 0f;
            npc.AiAgent = agent;
            var so = ScriptableObject.CreateInstance<UnitSO>();
            so.name = name;
            so.id = id;
            so.prefab = go;
            so.maxHealth = health;
            return so;
        }

        // The held amulet's dialogue: its choices, back to the church or "Leave"; either ends the dialogue.
        public static NodeCanvas.DialogueTrees.DTNode AmuletDialogue(AmuletHelper helper)
        {
            var gm = StaticInstance<GameManager>.Instance;
            NodeCanvas.Tasks.Actions.ExecuteFunction_Multiplatform Call(object target, string method, params object[] args) =>
                new NodeCanvas.Tasks.Actions.ExecuteFunction_Multiplatform { target = target, targetMethod = target.GetType().GetMethod(method), args = args };
            NodeCanvas.DialogueTrees.ActionNode Then(string method) => new NodeCanvas.DialogueTrees.ActionNode
                { action = new NodeCanvas.Framework.ActionList { actions = { Call(gm, nameof(GameManager.SetInDialog), false), Call(helper, method) } } };
            var choices = new NodeCanvas.DialogueTrees.MultipleChoiceNode();
            var end = new NodeCanvas.DialogueTrees.FinishNode();
            choices.choices.Add(new NodeCanvas.DialogueTrees.Statement { text = "Take me back to the church" });
            choices.ConnectTo(Then(nameof(AmuletHelper.DoneChanneling))).ConnectTo(end);
            choices.choices.Add(new NodeCanvas.DialogueTrees.Statement { text = "Leave" });
            choices.ConnectTo(Then(nameof(AmuletHelper.PutDownAmulet))).ConnectTo(end);
            return choices;
        }

        // ---- the level

        // The ground, the player rig at the spawn, the game's cameras and render features.
        public static Player Build(GameManager gm, Transform level)
        {
            var ground = Part("Ground", level, new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f), 0, true);
            ground.isStatic = true;
            StaticInstance<DistanceLODManager>.Instance?.Register(ground.GetComponent<Collider>(), 0);
            gm.effectRoot.SetParent(level, false);

            var root = new GameObject("Player");
            root.layer = Layer("Player");
            var rb = root.AddComponent<Rigidbody>();
            rb.useGravity = false;
            rb.freezeRotation = true;
            rb.mass = 80f;
            var capsule = root.AddComponent<CapsuleCollider>();
            var mover = root.AddComponent<Mover>();
            var walker = root.AddComponent<ExtendedAdvancedWalkerController>();
            walker.playerCollider = capsule;
            var hitbox = new GameObject("Hitbox");
            hitbox.layer = root.layer;
            hitbox.transform.SetParent(root.transform, false);
            var hc = hitbox.AddComponent<CapsuleCollider>();
            hc.isTrigger = true;
            hc.height = 1.8f;
            hc.radius = 0.4f;
            hc.center = new Vector3(0f, 0.9f, 0f);
            walker.hitboxCollider = hc;
            mover.sensor.ignoreColliders = root.GetComponentsInChildren<Collider>(true);

            var crouch = Node("CameraRootParent", root.transform, Vector3.zero);
            walker.crouchRoot = crouch;
            var cameraRoot = Node("CameraRoot", crouch, new Vector3(0f, 1.6f, 0f));
            var controls = Node("CameraControls", cameraRoot, Vector3.zero);
            var camCtrl = controls.gameObject.AddComponent<CameraController>();
            walker.cameraTransform = controls;
            var recoilT = Node("Recoil", controls, Vector3.zero);
            var recoil = recoilT.gameObject.AddComponent<CameraRecoil>();
            var camGo = new GameObject("PlayerCamera");
            camGo.tag = "MainCamera";
            camGo.transform.SetParent(recoilT, false);
            var cam = camGo.AddComponent<Camera>();
            cam.fieldOfView = 75f;
            cam.nearClipPlane = 0.1f;
            cam.cullingMask = ~(1 << Layer("Weapons"));
            camGo.AddComponent<UniversalAdditionalCameraData>();
            camGo.AddComponent<AudioListener>();
            var wcGo = new GameObject("WeaponCamera");
            wcGo.transform.SetParent(camGo.transform, false);
            var wcam = wcGo.AddComponent<Camera>();
            wcam.fieldOfView = WeaponRendering.WeaponFOV;
            wcam.nearClipPlane = 0.01f;
            wcam.depth = 1f;
            wcam.clearFlags = CameraClearFlags.Depth;
            wcam.cullingMask = 1 << Layer("Weapons");
            var holder = Node("WeaponHolder", camGo.transform, Vector3.zero);
            var weaponsRoot = Node("WeaponsRoot", holder, Vector3.zero);

            var unit = root.AddComponent<Unit>();
            var player = root.AddComponent<Player>();
            player.playerCamera = cam;
            player.weaponCamera = wcam;
            player.cameraRoot = cameraRoot;
            player.cameraControls = controls;
            player.playerCamController = camCtrl;
            player.weaponsRoot = weaponsRoot;
            player.movement = walker;
            player.playerUnit = unit;
            player.cameraRecoil = recoil;
            player.rumble = root.AddComponent<GamepadRumble>();
            player.hitboxCollider = hc;
            player.hurtEffect = root.AddComponent<Volume>();
            player.lowHealthVignetteEffect = root.AddComponent<Volume>();
            unit.PlayerScript = player;
            unit.mainCollider = capsule;
            unit.Rigidbody = rb;
            unit.Stats = gm.playerStats;
            unit.Stats.SetAttribute(EntityAttributes.Max_Health, 100f);
            unit.Spawn();

            var em = root.AddComponent<EquipmentManager>();
            em.player = player;
            em.weaponCamera = wcam;
            em.baseFOV = em.targetFOV = cam.fieldOfView;
            player.equipmentManager = em;

            root.AddComponent<AimAssist>();
            gm.PlayerScript = player;
            gm.currentCamera = cam;
            return player;
        }

        // The game's URP asset with its own render features.
        public static void SetupPipeline()
        {
            if (GraphicsSettings.defaultRenderPipeline is UniversalRenderPipelineAsset) return;
            var asset = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
            var renderer = new ScriptableRenderer();
            renderer.rendererFeatures.Add(SulfurCustomRendering.instance);
            renderer.rendererFeatures.Add(ScriptableObject.CreateInstance<ScopeBlurringRendererFeature>());
            renderer.rendererFeatures.Add(FullscreenEffects.instance);
            asset.renderers.Add(renderer);
            GraphicsSettings.defaultRenderPipeline = asset;
        }

        // What the level holds around the spawn (the player at the origin, facing +z): a wall behind, a step on
        // the left, loose props ahead on the left, a ladder on the wall, a shrine ahead on the right; the caves'
        // first level opens with a cutscene.
        public static void BuildContent(GameManager gm, Transform level)
        {
            Part("Wall", level, new Vector3(0f, 1.5f, -1.35f), new Vector3(6f, 3f, 0.3f), 0, true).isStatic = true;
            Part("Step", level, new Vector3(-1.6f, 0.1f, -0.45f), new Vector3(2f, 0.2f, 1.5f), 0, true).isStatic = true;
            foreach (var (name, at, size, mass) in new[] { ("Crate", new Vector3(-0.5f, 0.3f, 0.95f), new Vector3(0.6f, 0.6f, 0.6f), 10f),
                ("Barrel", new Vector3(-1.3f, 0.45f, 1.1f), new Vector3(0.5f, 0.9f, 0.5f), 30f), ("Bottle", new Vector3(-0.95f, 0.15f, 0.65f), new Vector3(0.08f, 0.3f, 0.08f), 0.5f) })
                Part(name, level, at, size, Layer("Breakable"), true).AddComponent<Rigidbody>().mass = mass;

            // Climbed looking at the wall; its reach is the trigger.
            var ladder = Node("Ladder", level, new Vector3(2f, 1.25f, -1f));
            ladder.localRotation = Quaternion.Euler(0f, 180f, 0f);
            var reach = ladder.gameObject.AddComponent<BoxCollider>();
            reach.isTrigger = true;
            reach.size = new Vector3(0.8f, 2.5f, 0.4f);
            ladder.gameObject.AddComponent<World.Ladder>();
            Part("Rails", ladder, new Vector3(0f, 0f, 0.15f), new Vector3(0.5f, 2.5f, 0.05f), 0);

            var shrine = Node("Shrine", level, new Vector3(1.3f, 1f, 1.3f)).gameObject.AddComponent<Shrine>();
            Part("Altar", shrine.transform, new Vector3(0f, -0.5f, 0f), new Vector3(0.5f, 1f, 0.5f), 0);
            var im = StaticInstance<InteractionManager>.Instance;
            im._allInteractables.Add(shrine);
            im._activeInteractables.Add(shrine);

            if (gm.currentEnvironment.id != WorldEnvironmentIds.Caves || gm.currentLevelIndex != 0) return;
            var cut = Node("Cutscene", level, new Vector3(0f, 3f, 6f));
            cut.localRotation = Quaternion.Euler(20f, 180f, 0f);
            var cam = cut.gameObject.AddComponent<Camera>();
            cam.enabled = false;
            var cinematic = cut.gameObject.AddComponent<World.CinematicHandler>();
            cinematic.cinematicCamera = cam;
            cut.gameObject.AddComponent<World.LevelIntro>().cinematic = cinematic;
        }

        // A new game's kit: two guns, a blade, throwables, the amulet, ammunition and charges.
        public static void GiveStartingKit(GameManager gm)
        {
            var ui = StaticInstance<UIManager>.Instance;
            if (ui == null || ui.InventoryUI == null) return;
            void Put(ItemId id, InventorySlot slot) => ui.InventoryUI.SpawnItemInSlot(AssetAccess.GetAsset(id), slot, null);
            Put(ItemIds.Weapon_Snut38, InventorySlot.Weapon1);
            Put(ItemIds.Weapon_Breacher8, InventorySlot.Weapon2);
            Put(ItemIds.Weapon_Dirk, InventorySlot.MeleeWeapon);
            Put(ItemIds.Weapon_PineappleGrenade, InventorySlot.Gadget1);
            Put(ItemIds.Weapon_ThrowingKnives, InventorySlot.Gadget2);
            Put(ItemIds.Amulet_Holdable, InventorySlot.Amulet);
            var stats = gm.PlayerUnit.Stats;
            foreach (WorldResources r in System.Enum.GetValues(typeof(WorldResources)))
                if (r.ToString().StartsWith("Resource_Ammo_")) stats.ModifyWorldResource(r, 60);
            stats.ModifyWorldResource(WorldResources.Money, 100);
            stats.ModifyWorldResource(AssetAccess.GetAsset(WorldResources.Amulet), 5, null);
        }
    }
}
