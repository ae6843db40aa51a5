// Stand-in for the game's own start-up and stage flow, which the example and the tests share:
// load the plug-in and the content, start a run as a survivor, spawn monsters and walls, end a
// stage, and run frames.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using KinematicCharacterController;
using RoR2.ContentManagement;
using UnityEngine;
using XenomorphAssets;

namespace RoR2
{
    public static class GameHost
    {
        private static bool booted;
        private static Vector3 spawnPoint;
        public static CharacterMaster player { get; private set; }
        public static CharacterBody playerBody => player ? player.GetBody() : null;
        public static PlayerCharacterMasterController playerController => player ? player.playerCharacterMasterController : null;
        public static Rewired.Player playerInput => playerController.networkUser.localUser.inputPlayer;

        // Loads the plug-in assembly (BepInEx's part) and then every content pack (the game's part).
        // Runs once per process, as the game loads once.
        public static void Boot(string pluginAssemblyPath)
        {
            if (booted) return;
            booted = true;
            Physics.groundLayer = LayerIndex.world.intVal;
            XenomorphBundle.Register();
            Chainloader.LoadPlugins(pluginAssemblyPath);
            ContentManager.LoadAll(VanillaContent.Build());
        }

        // A new run as the named survivor: the slots take the chosen variants and the survivor's body
        // the chosen skin ("skin"); the body spawns at the origin facing +z.
        public static CharacterBody StartRun(string survivorName, IDictionary<string, int> loadout = null, Vector3 position = default)
        {
            var survivor = SurvivorCatalog.FindSurvivorDef(survivorName);
            if (!survivor) throw new KeyNotFoundException("No survivor named " + survivorName);
            if (Run.instance) Object.DestroyImmediate(Run.instance.gameObject);
            if (player)
            {
                Object.DestroyImmediate(player.playerCharacterMasterController.networkUser.gameObject);
                Object.DestroyImmediate(player.gameObject);
            }
            PlayerLoop.Reset();
            var run = new GameObject("Run").AddComponent<Run>();
            Object.DontDestroyOnLoad(run);
            var master = new GameObject("PlayerMaster");
            Object.DontDestroyOnLoad(master);
            player = master.AddComponent<CharacterMaster>();
            player.bodyPrefab = survivor.bodyPrefab;
            player.teamIndex = TeamIndex.Player;
            player.loadout = new Dictionary<string, int>(loadout ?? new Dictionary<string, int>());
            if (player.loadout.TryGetValue("skin", out int skin)) player.skins[survivor.bodyPrefab.name] = skin;
            master.AddComponent<Inventory>();
            var user = new GameObject("NetworkUser").AddComponent<NetworkUser>();
            Object.DontDestroyOnLoad(user);
            user.localUser = new LocalUser();
            master.AddComponent<PlayerCharacterMasterController>().networkUser = user;
            spawnPoint = position;
            return SpawnPlayer();
        }

        private static CharacterBody SpawnPlayer()
        {
            var body = player.SpawnBody(Grounded(player.bodyPrefab, spawnPoint), Quaternion.identity);
            var camera = new GameObject("CameraRig").AddComponent<CameraRigController>();
            camera.target = body.gameObject;
            // One frame, so the body has started.
            PlayerLoop.Step();
            return body;
        }

        // A monster of the named body on the monster team, its feet at the position.
        public static CharacterBody SpawnMonster(string bodyName, Vector3 position, TeamIndex team = TeamIndex.Monster)
        {
            var prefab = BodyCatalog.FindBodyPrefab(bodyName);
            if (!prefab) throw new KeyNotFoundException("No body named " + bodyName);
            var master = new GameObject(bodyName + "Master").AddComponent<CharacterMaster>();
            master.bodyPrefab = prefab;
            master.teamIndex = team;
            master.gameObject.AddComponent<Inventory>();
            var toPlayer = playerBody ? playerBody.transform.position - position : Vector3.back;
            return master.SpawnBody(Grounded(prefab, position), Util.QuaternionSafeLookRotation(Vector3.ProjectOnPlane(toPlayer, Vector3.up)));
        }

        // A block of world geometry, centre and size.
        public static GameObject AddWall(Vector3 centre, Vector3 size)
        {
            var wall = new GameObject("Wall") { layer = LayerIndex.world.intVal };
            wall.transform.position = centre;
            wall.AddComponent<BoxCollider>().size = size;
            return wall;
        }

        // The stage ends: its scene goes, the next starts and the player respawns.
        public static CharacterBody NextStage()
        {
            PlayerLoop.Reset();
            Run.instance.AdvanceStage();
            return SpawnPlayer();
        }

        private static Vector3 Grounded(GameObject prefab, Vector3 feet)
        {
            var motor = prefab.GetComponent<KinematicCharacterMotor>();
            return motor ? feet + Vector3.up * (motor.Height * 0.5f - motor.YOffset) : feet;
        }
    }
}
