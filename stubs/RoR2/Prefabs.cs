// Stand-in for the game (RoR2): LegacyResourcesAPI and the prefabs it serves (the donor survivor body, monsters, chests) and the void hunters' spawn cards.
using System;
using System.Collections.Generic;
using EntityStates;
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    // Prefabs are built on first load under an inactive holder, so they never wake; instances made from them do.
    public static class LegacyResourcesAPI
    {
        static GameObject holder;
        static CharacterCameraParams standardCamera;
        static readonly Dictionary<string, GameObject> loaded = new Dictionary<string, GameObject>();
        static readonly Dictionary<string, Func<GameObject>> builders = new Dictionary<string, Func<GameObject>>
        {
            ["Prefabs/CharacterBodies/CommandoBody"] = Commando,
            ["Prefabs/CharacterBodies/LemurianBody"] = () => Body("LemurianBody", "LEMURIAN_BODY_NAME", TeamIndex.Monster, 80f, 12f, 7f, true, 1f, 2.5f),
            ["Prefabs/CharacterBodies/WispBody"] = () => Body("WispBody", "WISP_BODY_NAME", TeamIndex.Monster, 35f, 3.5f, 6f, false, 0.6f, 1.2f),
            ["Prefabs/CharacterBodies/VoidReaverBody"] = () => Body("VoidReaverBody", "VOIDREAVER_BODY_NAME", TeamIndex.Void, 400f, 18f, 6f, true, 1.5f, 5f),
            ["Prefabs/CharacterBodies/VoidJailerBody"] = () => Body("VoidJailerBody", "VOIDJAILER_BODY_NAME", TeamIndex.Void, 450f, 16f, 7f, true, 1.2f, 4f),
            ["Prefabs/CharacterBodies/VoidDevastatorBody"] = () => Body("VoidDevastatorBody", "VOIDDEVASTATOR_BODY_NAME", TeamIndex.Void, 1600f, 30f, 5f, true, 3f, 9f),
            ["Prefabs/NetworkedObjects/Chest1"] = () => Chest("Chest1", "CHEST1_NAME", new BasicPickupDropTable { tier1Weight = 0.8f, tier2Weight = 0.2f, tier3Weight = 0.01f }),
            ["Prefabs/NetworkedObjects/GoldChest"] = () => Chest("GoldChest", "GOLDCHEST_NAME", new BasicPickupDropTable { tier3Weight = 1f }),
        };
        static LegacyResourcesAPI() => StandInLoop.Resetting += loaded.Clear;

        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            // Only the eight paths in builders make a prefab here, and any other path gives null,
            // while the game serves its whole prefab set.
            if ((!loaded.TryGetValue(path, out var prefab) || !prefab) && builders.TryGetValue(path, out var build)) loaded[path] = prefab = build();
            return prefab as T;
        }

        static Transform Child(Transform parent, string name, Vector3 localPosition)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = localPosition;
            return t;
        }

        static GameObject Root(string name)
        {
            if (!holder) holder = World.InertHolder("LegacyResources");
            return Child(holder.transform, name, Vector3.zero).gameObject;
        }

        // A body whose transform is its centre. A walker stands on a CharacterMotor/KinematicCharacterMotor capsule;
        // a flyer has none and hovers. Its model (under ModelBase, at the feet) holds the renderer and a trigger hurtbox.
        static GameObject Body(string name, string token, TeamIndex team, float health, float damage, float speed, bool walks, float radius, float height)
        {
            var go = Root(name);
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<TeamComponent>().teamIndex = team;
            var body = go.AddComponent<CharacterBody>();
            body.baseNameToken = token;
            body.baseMaxHealth = health; body.levelMaxHealth = health * 0.3f;
            body.baseDamage = damage; body.levelDamage = damage * 0.2f;
            body.baseMoveSpeed = speed; body.baseRegen = 1f; body.levelRegen = 0.2f; body.baseJumpPower = 15f;
            var healthComponent = go.AddComponent<HealthComponent>();
            go.AddComponent<InputBankTest>();
            var modelBase = Child(go.transform, "ModelBase", Vector3.down * (height * 0.5f));
            var model = Child(modelBase, "mdl" + name.Replace("Body", ""), Vector3.zero);
            var mesh = Child(model, name.Replace("Body", "Mesh"), Vector3.zero);
            mesh.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = mesh.name };
            var renderer = mesh.gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = new Material(LegacyShaderAPI.Find("Game/Standard")) { name = "mat" + name.Replace("Body", "") };
            var characterModel = model.gameObject.AddComponent<CharacterModel>();
            characterModel.body = body;
            characterModel.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = renderer.sharedMaterial } };
            var hurtBox = Child(model, "HurtBox", Vector3.up * (height * 0.5f));
            hurtBox.gameObject.layer = LayerIndex.entityPrecise.intVal;
            if (walks) { var c = hurtBox.gameObject.AddComponent<CapsuleCollider>(); c.radius = radius; c.height = height; c.isTrigger = true; }
            else { var c = hurtBox.gameObject.AddComponent<SphereCollider>(); c.radius = radius; c.isTrigger = true; }
            var group = model.gameObject.AddComponent<HurtBoxGroup>();
            var box = hurtBox.gameObject.AddComponent<HurtBox>();
            box.healthComponent = healthComponent; box.hurtBoxGroup = group; box.isBullseye = true;
            group.hurtBoxes = new[] { box }; group.mainHurtBox = box; group.bullseyeCount = 1;
            var locator = go.AddComponent<ModelLocator>();
            locator.modelTransform = model; locator.modelBaseTransform = modelBase;
            if (walks)
            {
                var capsule = go.AddComponent<CapsuleCollider>();
                var rigidbody = go.AddComponent<Rigidbody>();
                rigidbody.isKinematic = true; rigidbody.useGravity = false;
                var kinematic = go.AddComponent<KinematicCharacterMotor>();
                kinematic.Capsule = capsule;
                kinematic.SetCapsuleDimensions(radius, height, 0f);
                go.AddComponent<CharacterMotor>();
                go.AddComponent<CharacterDirection>().targetTransform = modelBase;
            }
            var bodyMachine = Machine(go, "Body", typeof(GenericCharacterMain));
            var weaponMachine = Machine(go, "Weapon", typeof(Idle));
            go.AddComponent<NetworkStateMachine>().stateMachines = new[] { bodyMachine, weaponMachine };
            var death = go.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = bodyMachine;
            death.deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
            death.idleStateMachine = new[] { weaponMachine };
            return go;
        }

        static EntityStateMachine Machine(GameObject go, string name, Type state)
        {
            var machine = go.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(state);
            return machine;
        }

        // The survivor body the mod builds on: a walking player body with camera parameters, interaction, four skill
        // slots (no skills of their own), a child locator and a footstep component on the model.
        static GameObject Commando()
        {
            var go = Body("CommandoBody", "COMMANDO_BODY_NAME", TeamIndex.Player, 110f, 12f, 7f, true, 0.5f, 1.8f);
            if (!standardCamera)
            {
                standardCamera = ScriptableObject.CreateInstance<CharacterCameraParams>();
                standardCamera.name = "ccpStandard";
                standardCamera.data = new CharacterCameraParamsData
                {
                    idealLocalCameraPos = new CameraParam<Vector3>(new Vector3(0f, 0f, -10f)),
                    pivotVerticalOffset = new CameraParam<float>(1.6f), minPitch = new CameraParam<float>(-70f), maxPitch = new CameraParam<float>(70f),
                };
            }
            go.AddComponent<CameraTargetParams>().cameraParams = standardCamera;
            go.AddComponent<Interactor>();
            // These slots get no skill family, so their skillDef stays null and none of them ever
            // fires; the game's Commando has a family with skills for each slot.
            var skills = go.AddComponent<SkillLocator>();
            skills.primary = Skill(go, "FirePistol"); skills.secondary = Skill(go, "FireFMJ");
            skills.utility = Skill(go, "Roll"); skills.special = Skill(go, "Barrage");
            var model = go.GetComponent<ModelLocator>().modelTransform;
            var head = Child(model, "Head", Vector3.up * 1.6f);
            var muzzle = Child(model, "Muzzle", new Vector3(0f, 1.3f, 0.5f));
            model.gameObject.AddComponent<ChildLocator>().transformPairs = new[]
            {
                new ChildLocator.NameTransformPair { name = "Head", transform = head },
                new ChildLocator.NameTransformPair { name = "Muzzle", transform = muzzle },
            };
            model.gameObject.AddComponent<FootstepHandler>();
            go.GetComponent<CharacterBody>().aimOriginTransform = head;
            return go;
        }

        static GenericSkill Skill(GameObject go, string name)
        {
            var skill = go.AddComponent<GenericSkill>();
            skill.skillName = name;
            return skill;
        }

        static GameObject Chest(string name, string token, PickupDropTable dropTable)
        {
            var go = Root(name);
            go.AddComponent<NetworkIdentity>();
            var collider = go.AddComponent<BoxCollider>();
            collider.size = new Vector3(2f, 1.5f, 1.5f); collider.center = new Vector3(0f, 0.75f, 0f);
            go.AddComponent<PurchaseInteraction>().displayNameToken = token;
            dropTable.name = "dt" + name;
            go.AddComponent<ChestBehavior>().dropTable = dropTable;
            return go;
        }
    }

    // Places its prefab's body on the team, standing at the position.
    public class SpawnCard : ScriptableObject
    {
        public GameObject prefab;
        /// <summary>
        /// Here prefab is a body and Spawn returns that body with no master, while in the game a
        /// character spawn card holds a master prefab whose master then makes the body.
        /// </summary>
        public CharacterBody Spawn(Vector3 footPosition, TeamIndex team) => StandInGame.SpawnBody(prefab, footPosition, team);
    }

    // The void hunters' spawn cards, each made on first use from its body prefab.
    public static class VoidSpawnCards
    {
        static readonly Dictionary<string, SpawnCard> cards = new Dictionary<string, SpawnCard>();
        public static SpawnCard Reaver => Card("VoidReaverBody");
        public static SpawnCard Jailer => Card("VoidJailerBody");
        public static SpawnCard Devastator => Card("VoidDevastatorBody");

        static SpawnCard Card(string body)
        {
            if (cards.TryGetValue(body, out var card) && card) return card;
            card = ScriptableObject.CreateInstance<SpawnCard>();
            card.name = "csc" + body.Replace("Body", "");
            card.prefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/" + body);
            return cards[body] = card;
        }
    }

    // Plays the donor's footsteps in the game; this world has no footstep sounds.
    public class FootstepHandler : MonoBehaviour { }
}
