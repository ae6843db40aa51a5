// Stand-in for the game's masters and runs: CharacterMaster (spawns, transforms and kills its body,
// holds the inventory and the loadout choices), MasterSummon, the player's controller and input
// player, Inventory, Run (stages), and chat.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public bool isBoss;
        // The skill variant chosen for each slot, by the slot's skillName or primary/secondary/utility/special.
        public Dictionary<string, int> loadout = new Dictionary<string, int>();
        // The skin chosen for each body, by the body's name; a body not listed wears skin 0.
        public Dictionary<string, int> skins = new Dictionary<string, int>();
        private GameObject bodyInstance;

        public Inventory inventory => GetComponent<Inventory>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public CharacterBody GetBody() => bodyInstance ? bodyInstance.GetComponent<CharacterBody>() : null;
        public event Action<CharacterBody> onBodyStart;
        public event Action<CharacterBody> onBodyDeath;

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            var go = UnityEngine.Object.Instantiate(bodyPrefab, position, Quaternion.identity);
            var body = go.GetComponent<CharacterBody>();
            body.master = this;
            body.bodyIndex = BodyCatalog.FindBodyIndex(bodyPrefab);
            body.skinIndex = skins.TryGetValue(bodyPrefab.name, out int skin) ? skin : 0;
            var team = go.GetComponent<TeamComponent>();
            if (team) team.teamIndex = teamIndex;
            var direction = go.GetComponent<CharacterDirection>();
            if (direction) direction.forward = rotation * Vector3.forward;
            var input = go.GetComponent<InputBankTest>();
            if (input) input.aimDirection = rotation * Vector3.forward;
            ApplyLoadout(body);
            bodyInstance = go;
            body.RecalculateStats();
            if (body.healthComponent) body.healthComponent.health = body.healthComponent.fullHealth;
            onBodyStart?.Invoke(body);
            return body;
        }

        private void ApplyLoadout(CharacterBody body)
        {
            var locator = body.skillLocator;
            foreach (var slot in body.GetComponents<GenericSkill>())
            {
                string slotName = locator ? locator.FindSkillSlot(slot).ToString().ToLowerInvariant() : "";
                if (!loadout.TryGetValue(slot.skillName ?? "", out int variant) && !loadout.TryGetValue(slotName, out variant)) continue;
                var variants = slot.skillFamily ? slot.skillFamily.variants : new SkillFamily.Variant[0];
                if (variant >= 0 && variant < variants.Length) slot.SetBaseSkill(variants[variant].skillDef);
            }
        }

        public CharacterBody Respawn(Vector3 position, Quaternion rotation)
        {
            DestroyBody();
            return SpawnBody(position, rotation);
        }

        public void DestroyBody()
        {
            if (bodyInstance) UnityEngine.Object.DestroyImmediate(bodyInstance);
            bodyInstance = null;
        }

        // Swaps the body for another kind where it stands.
        public void TransformBody(string bodyName)
        {
            var prefab = BodyCatalog.FindBodyPrefab(bodyName);
            if (!prefab) return;
            var old = GetBody();
            var position = old ? old.transform.position : transform.position;
            var rotation = old && old.characterDirection ? Quaternion.LookRotation(old.characterDirection.forward) : Quaternion.identity;
            bodyPrefab = prefab;
            Respawn(position, rotation);
        }

        internal void OnBodyDeath(CharacterBody body)
        {
            onBodyDeath?.Invoke(body);
            if (!playerCharacterMasterController) Destroy(gameObject, 0.5f);
        }

        public void TrueKill()
        {
            var body = GetBody();
            if (body && body.healthComponent) body.healthComponent.Suicide();
            else Destroy(gameObject);
        }
    }

    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemIndex, int> items = new Dictionary<ItemIndex, int>();

        public int GetItemCount(ItemIndex index) => items.TryGetValue(index, out int n) ? n : 0;
        public int GetItemCount(ItemDef item) => item ? GetItemCount(item.itemIndex) : 0;
        public void GiveItem(ItemDef item, int count = 1) { if (item) GiveItem(item.itemIndex, count); }
        public void GiveItem(ItemIndex index, int count = 1)
        {
            items[index] = GetItemCount(index) + count;
            Changed();
        }
        public void CopyItemsFrom(Inventory other)
        {
            items.Clear();
            foreach (var pair in other.items) items[pair.Key] = pair.Value;
            Changed();
        }
        public IEnumerable<(ItemIndex item, int count)> All => items.Where(p => p.Value > 0).Select(p => (p.Key, p.Value));

        private void Changed()
        {
            var master = GetComponent<CharacterMaster>();
            var body = master ? master.GetBody() : null;
            if (body) body.OnInventoryChanged();
        }
    }

    public enum ItemIndex { None = -1 }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex { get; set; } = ItemIndex.None;
    }

    public static class ItemCatalog
    {
        private static ItemDef[] defs = new ItemDef[0];
        public static void SetItemDefs(ItemDef[] all)
        {
            defs = all;
            for (int i = 0; i < all.Length; i++) all[i].itemIndex = (ItemIndex)i;
        }
        public static ItemIndex FindItemIndex(string name) => defs.FirstOrDefault(d => d.name == name)?.itemIndex ?? ItemIndex.None;
        public static ItemDef GetItemDef(ItemIndex index) => index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;
    }

    // Spawns an ally of the summoner: a copy of a master prefab with its body.
    public class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public GameObject summonerBodyObject;
        /// <summary>
        /// Perform never reads ignoreTeamMemberLimit or useAmbientLevel in this stub. In the game,
        /// the first lets a summon go past its team's member limit, and the second sets the
        /// summon's level from the run's ambient level.
        /// </summary>
        public bool ignoreTeamMemberLimit;
        public Inventory inventoryToCopy;
        public bool useAmbientLevel;
        public TeamIndex? teamIndexOverride;

        public CharacterMaster Perform()
        {
            if (!masterPrefab) return null;
            var master = UnityEngine.Object.Instantiate(masterPrefab).GetComponent<CharacterMaster>();
            master.teamIndex = teamIndexOverride ?? TeamComponent.GetObjectTeam(summonerBodyObject);
            var ownership = master.gameObject.AddComponent<MinionOwnership>();
            var summonerBody = summonerBodyObject ? summonerBodyObject.GetComponent<CharacterBody>() : null;
            ownership.ownerMaster = summonerBody ? summonerBody.master : null;
            if (inventoryToCopy && master.inventory) master.inventory.CopyItemsFrom(inventoryToCopy);
            master.SpawnBody(position, rotation);
            return master;
        }
    }

    public class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster;
    }

    // Feeds the player's input to the body each step: the skill, jump and sprint buttons, the move
    // stick (axes 0 and 1, in world x and z) and the aim.
    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public NetworkUser networkUser { get; set; }
        public CharacterMaster master => GetComponent<CharacterMaster>();
        public Vector3 aimDirection = Vector3.forward;

        private void FixedUpdate()
        {
            var body = master.GetBody();
            var bank = body ? body.inputBank : null;
            var player = networkUser && networkUser.localUser != null ? networkUser.localUser.inputPlayer : null;
            if (!bank || player == null) return;
            bank.skill1.PushState(player.GetButton("skill1"));
            bank.skill2.PushState(player.GetButton("skill2"));
            bank.skill3.PushState(player.GetButton("skill3"));
            bank.skill4.PushState(player.GetButton("skill4"));
            bank.jump.PushState(player.GetButton("jump"));
            bank.sprint.PushState(player.GetButton("sprint"));
            bank.rawMoveData = new Vector2(player.GetAxis(0), player.GetAxis(1));
            bank.moveVector = Vector3.ClampMagnitude(new Vector3(bank.rawMoveData.x, 0f, bank.rawMoveData.y), 1f);
            bank.aimDirection = aimDirection;
        }
    }

    public class NetworkUser : MonoBehaviour
    {
        public LocalUser localUser { get; set; }
    }

    public class LocalUser
    {
        public Rewired.Player inputPlayer { get; set; } = new Rewired.Player();
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public int stageClearCount { get; set; }
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onStageStart;

        private void Awake() => instance = this;
        private void Start() => onRunStartGlobal?.Invoke(this);
        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        // The stage is over: the next one starts and the players respawn.
        public void AdvanceStage()
        {
            stageClearCount++;
            onStageStart?.Invoke(this);
        }
    }

    public static class Chat
    {
        public static event Action<string> onMessage;
        public static void AddMessage(string message)
        {
            if (onMessage != null) onMessage(message);
            else Debug.Log("[chat] " + message);
        }
    }
}

namespace Rewired
{
    // Stand-in for Rewired's input player: axis values and buttons the host sets.
    public class Player
    {
        /// <summary>
        /// Axis and button values in this stub are only what SetAxis and SetButton have stored, and
        /// an unset axis reads 0. Rewired's Player reads them from the controllers mapped to each
        /// action.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, float> axes = new System.Collections.Generic.Dictionary<int, float>();
        private readonly System.Collections.Generic.HashSet<string> buttons = new System.Collections.Generic.HashSet<string>();
        public float GetAxis(int actionId) => axes.TryGetValue(actionId, out float v) ? v : 0f;
        public void SetAxis(int actionId, float value) => axes[actionId] = value;
        public bool GetButton(string action) => buttons.Contains(action);
        public void SetButton(string action, bool down)
        {
            if (down) buttons.Add(action);
            else buttons.Remove(action);
        }
    }
}
