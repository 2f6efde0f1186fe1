// Stand-in for the game (RoR2): the run and its stage, masters, local players and their input, chat, and the host's calls to drive them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace RoR2
{
    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunDestroyGlobal;
        static Run() => StandInLoop.Resetting += () => onRunDestroyGlobal = null;

        public ulong seed;
        public int stageClearCount;
        public bool isGameOver { get; private set; } // host: set once no player's body lives and no master holds preventGameOver

        void Awake() => instance = this;

        void FixedUpdate()
        {
            var masters = FindObjectsOfType<CharacterMaster>();
            if (!isGameOver && masters.Any(m => m.playerCharacterMasterController) && !masters.Any(m => m.preventGameOver ||
                m.playerCharacterMasterController && m.GetBody() && m.GetBody().healthComponent.alive)) isGameOver = true;
        }

        void OnDestroy()
        {
            onRunDestroyGlobal?.Invoke(this);
            if (instance == this) instance = null;
        }
    }

    public enum SceneType { Invalid, Stage }

    public class SceneDef : ScriptableObject
    {
        public string cachedName;
        public SceneType sceneType;
    }

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }
        public SceneDef sceneDef;
        void Awake() => instance = this;
        void OnDestroy() { if (instance == this) instance = null; }
    }

    public class CharacterMaster : MonoBehaviour
    {
        public bool preventGameOver;
        GameObject bodyInstanceObject;
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public GameObject GetBodyObject() => bodyInstanceObject ? bodyInstanceObject : null;
        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;

        internal void Adopt(CharacterBody body) { bodyInstanceObject = body.gameObject; body.master = this; }
    }

    public class NetworkUser : MonoBehaviour
    {
        public NetworkConnection connectionToClient;
    }

    public class LocalUser
    {
        public CharacterMaster cachedMaster;
        public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;
    }

    public static class LocalUserManager
    {
        internal static readonly List<LocalUser> localUsers = new List<LocalUser>();
        public static IReadOnlyList<LocalUser> readOnlyLocalUsersList => localUsers;
        static LocalUserManager() => StandInLoop.Resetting += localUsers.Clear;
    }

    // Pushes the player's input into its body's input bank at the start of each fixed step.
    [DefaultExecutionOrder(-1000)]
    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public static readonly string[] buttonNames = { "skill1", "skill2", "skill3", "skill4", "interact", "jump", "sprint" };
        public NetworkUser networkUser;
        public Vector3 moveInput, aimInput = Vector3.forward; // host: the move vector and aim direction (world space)
        bool[] held, pressed;
        internal LocalUser localUser;

        void Awake() { held = new bool[buttonNames.Length]; pressed = new bool[buttonNames.Length]; }

        // host: holds or releases a button (one of buttonNames); a press always reaches at least one fixed step
        public void SetButton(string button, bool down)
        {
            int i = Array.IndexOf(buttonNames, button);
            if (i < 0) throw new ArgumentException("Unknown button " + button);
            held[i] = down;
            pressed[i] |= down;
        }

        void FixedUpdate()
        {
            var master = GetComponent<CharacterMaster>();
            var bank = master && master.GetBody() ? master.GetBody().inputBank : null;
            if (!bank) return;
            bank.moveVector = moveInput;
            bank.aimDirection = aimInput;
            for (int i = 0; i < held.Length; i++) { Button(bank, i).PushState(held[i] || pressed[i]); pressed[i] = false; }
        }

        static ref InputBankTest.ButtonState Button(InputBankTest bank, int i)
        {
            switch (i)
            {
                case 0: return ref bank.skill1;
                case 1: return ref bank.skill2;
                case 2: return ref bank.skill3;
                case 3: return ref bank.skill4;
                case 4: return ref bank.interact;
                case 5: return ref bank.jump;
                default: return ref bank.sprint;
            }
        }

        void OnDestroy() => LocalUserManager.localUsers.Remove(localUser);
    }

    // The first local player's view camera, placed before the other LateUpdates read it: at the body's camera pivot (else its
    // core) raised by the pivot offset, plus the ideal local camera position turned by the aim's yaw, looking along the aim.
    [DefaultExecutionOrder(-1000)]
    class StandInCamera : MonoBehaviour
    {
        internal PlayerCharacterMasterController player;

        void LateUpdate()
        {
            if (!player) { Destroy(gameObject); return; }
            var body = player.GetComponent<CharacterMaster>().GetBody();
            if (!body) return;
            var target = body.GetComponent<CameraTargetParams>();
            var data = target && target.cameraParams ? target.cameraParams.data : default;
            var pivot = target && target.cameraPivotTransform ? target.cameraPivotTransform.position : body.corePosition;
            var aim = player.aimInput;
            transform.SetPositionAndRotation(pivot + Vector3.up * data.pivotVerticalOffset.value +
                Quaternion.Euler(0f, Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg, 0f) * data.idealLocalCameraPos.value, Quaternion.LookRotation(aim));
        }
    }

    public static class Chat
    {
        public static void AddMessage(string message) => Console.WriteLine("[Chat] " + message);
    }

    // The host's part of the game: runs, stages and spawning.
    public static class StandInGame
    {
        // host: hosts a run (NetworkServer.active) on the stage sceneName: loads that scene, then makes Run.instance
        // (ending any earlier run) with the seed, GlobalEventManager.instance and SceneInfo.instance for the stage (a combat stage)
        public static Run StartRun(string sceneName, ulong seed = 1)
        {
            EndRun();
            NetworkServer.active = true;
            SceneManager.LoadScene(sceneName);
            var runObject = new GameObject("Run");
            UnityEngine.Object.DontDestroyOnLoad(runObject);
            runObject.AddComponent<NetworkIdentity>();
            runObject.AddComponent<GlobalEventManager>();
            var run = runObject.AddComponent<Run>();
            run.seed = seed;
            NetworkServer.Spawn(runObject);
            var scene = ScriptableObject.CreateInstance<SceneDef>();
            scene.name = scene.cachedName = sceneName;
            scene.sceneType = SceneType.Stage;
            new GameObject("SceneInfo").AddComponent<SceneInfo>().sceneDef = scene;
            return run;
        }

        // host: ends the run at once, which raises Run.onRunDestroyGlobal
        public static void EndRun()
        {
            if (Run.instance) UnityEngine.Object.DestroyImmediate(Run.instance.gameObject);
        }

        // host: a local player: a master on the player team with a network user and its own connection, registered as a
        // local user, and its body from bodyPrefab standing at footPosition; the first local user gets the main camera
        public static CharacterMaster SpawnPlayer(GameObject bodyPrefab, Vector3 footPosition)
        {
            var connection = new NetworkConnection();
            var masterObject = new GameObject("PlayerMaster");
            masterObject.AddComponent<NetworkIdentity>();
            var master = masterObject.AddComponent<CharacterMaster>();
            var user = masterObject.AddComponent<NetworkUser>();
            user.connectionToClient = connection;
            var controller = masterObject.AddComponent<PlayerCharacterMasterController>();
            controller.networkUser = user;
            controller.localUser = new LocalUser { cachedMaster = master };
            if (LocalUserManager.localUsers.Count == 0)
            {
                var camera = new GameObject("Main Camera") { tag = "MainCamera" };
                camera.transform.SetParent(Run.instance ? Run.instance.transform : null, false); // goes with the run
                camera.AddComponent<Camera>();
                camera.AddComponent<StandInCamera>().player = controller;
            }
            LocalUserManager.localUsers.Add(controller.localUser);
            NetworkServer.SpawnWithClientAuthority(masterObject, connection);
            master.Adopt(Spawn(bodyPrefab, footPosition, TeamIndex.Player, connection));
            return master;
        }

        // host: a body from bodyPrefab on the team, standing at footPosition (a body without a motor, like a flyer, hovers there)
        public static CharacterBody SpawnBody(GameObject bodyPrefab, Vector3 footPosition, TeamIndex team) => Spawn(bodyPrefab, footPosition, team, null);

        // host: a networked object (a chest) at the position
        public static GameObject SpawnObject(GameObject prefab, Vector3 position)
        {
            var go = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            NetworkServer.Spawn(go);
            return go;
        }

        static CharacterBody Spawn(GameObject bodyPrefab, Vector3 footPosition, TeamIndex team, NetworkConnection owner)
        {
            var capsule = bodyPrefab.GetComponent<CharacterMotor>() ? bodyPrefab.GetComponent<CapsuleCollider>() : null;
            var centre = footPosition + (capsule ? Vector3.up * (capsule.height * 0.5f - capsule.center.y) : Vector3.zero);
            var go = UnityEngine.Object.Instantiate(bodyPrefab, centre, Quaternion.identity);
            var body = go.GetComponent<CharacterBody>();
            if (body.teamComponent) body.teamComponent.teamIndex = team;
            NetworkServer.SpawnWithClientAuthority(go, owner);
            return body;
        }
    }
}
