// Stand-in for the game's smaller services: effects and sounds (recorded, not played), Util, layers,
// the vanilla buffs the mod reads, the body and survivor catalogs, language tokens, damage over
// time, healing wards, sphere searches and team masks.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using RoR2.Audio;

namespace RoR2
{
    public enum EffectIndex { Invalid = -1 }

    public class EffectData
    {
        public Vector3 origin;
        public Vector3 start;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public Color32 color = new Color32(255, 255, 255, 255);
    }

    public class EffectComponent : MonoBehaviour
    {
    }

    public static class EffectManager
    {
        // What each spawned effect was, for a host to print.
        public static event Action<string, Vector3> onEffect;

        /// <summary>
        /// The prefab is never instantiated and transmit is ignored, so only the prefab's name and
        /// the data's origin reach onEffect. The game spawns the effect in the scene and, with
        /// transmit set, sends it to clients.
        /// </summary>
        public static void SpawnEffect(GameObject prefab, EffectData data, bool transmit)
        {
            if (prefab) onEffect?.Invoke(prefab.name, data.origin);
        }

        public static void SpawnEffect(EffectIndex index, EffectData data, bool transmit) => SpawnEffect(EffectCatalog.GetEffectPrefab(index), data, transmit);

        public static void SimpleImpactEffect(GameObject prefab, Vector3 position, Vector3 normal, bool transmit) =>
            SpawnEffect(prefab, new EffectData { origin = position, rotation = Util.QuaternionSafeLookRotation(normal) }, transmit);

        public static void SimpleMuzzleFlash(GameObject prefab, GameObject owner, string muzzleName, bool transmit)
        {
            if (!prefab || !owner) return;
            var locator = owner.GetComponent<ModelLocator>();
            var childLocator = locator && locator.modelTransform ? locator.modelTransform.GetComponent<ChildLocator>() : null;
            var muzzle = childLocator ? childLocator.FindChild(muzzleName) : null;
            if (muzzle) SpawnEffect(prefab, new EffectData { origin = muzzle.position }, transmit);
        }

        /// <summary>
        /// Position and transmit are ignored here: the event's name goes to PlaySound with no
        /// object. The game plays the sound at that position and can send it over the network.
        /// </summary>
        public static void SimpleSoundEffect(NetworkSoundEventIndex index, Vector3 position, bool transmit) =>
            Util.PlaySound(NetworkSoundEventCatalog.GetEventName(index), null);
    }

    public static class EffectCatalog
    {
        private static GameObject[] prefabs = new GameObject[0];
        public static void SetEffectPrefabs(GameObject[] all) => prefabs = all;
        public static EffectIndex FindEffectIndexFromPrefab(GameObject prefab) => prefab ? (EffectIndex)Array.IndexOf(prefabs, prefab) : EffectIndex.Invalid;
        public static GameObject GetEffectPrefab(EffectIndex index) => index >= 0 && (int)index < prefabs.Length ? prefabs[(int)index] : null;
    }

    public enum NetworkSoundEventIndex { Invalid = -1 }

    public class NetworkSoundEventDef : ScriptableObject
    {
        public string eventName;
        public NetworkSoundEventIndex index { get; set; } = NetworkSoundEventIndex.Invalid;
    }

}

namespace RoR2.Audio
{
    using RoR2;

    public static class NetworkSoundEventCatalog
    {
        private static NetworkSoundEventDef[] defs = new NetworkSoundEventDef[0];
        public static void SetDefs(NetworkSoundEventDef[] all)
        {
            defs = all;
            for (int i = 0; i < all.Length; i++) all[i].index = (NetworkSoundEventIndex)i;
        }
        public static string GetEventName(NetworkSoundEventIndex index) => index >= 0 && (int)index < defs.Length ? defs[(int)index].eventName : null;
    }
}

namespace RoR2
{
    using RoR2.Audio;

    public static class Trajectory
    {
        // The upward speed that covers the height in the time under the game's gravity.
        public static float CalculateInitialYSpeed(float timeToTarget, float destinationYOffset) =>
            (destinationYOffset - 0.5f * Physics.gravity.y * timeToTarget * timeToTarget) / timeToTarget;
    }

    // Plays footstep sounds from the model's animation events.
    public class FootstepHandler : MonoBehaviour
    {
        public string baseFootstepString;
    }

    public static class Util
    {
        // Every sound played, for a host to print.
        public static event Action<string, GameObject> onSound;

        /// <summary>
        /// Gives a fixed 1 for any non-empty name and 0 for a null or empty one. The game returns
        /// the sound engine's playing id for the posted event.
        /// </summary>
        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            if (string.IsNullOrEmpty(soundString)) return 0;
            onSound?.Invoke(soundString, gameObject);
            return 1;
        }

        /// <summary>
        /// attackSpeedStat is dropped, so this plays exactly as PlaySound does. The game also hands
        /// the attack speed to the sound engine so the sound can follow it.
        /// </summary>
        public static uint PlayAttackSpeedSound(string soundString, GameObject gameObject, float attackSpeedStat) => PlaySound(soundString, gameObject);

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) =>
            forward.sqrMagnitude > 1e-10f ? Quaternion.LookRotation(forward) : Quaternion.identity;

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward, Vector3 upwards) =>
            forward.sqrMagnitude > 1e-10f ? Quaternion.LookRotation(forward, upwards) : Quaternion.identity;

        /// <summary>
        /// master is ignored here, so luck never changes a roll. The game uses the master's luck to
        /// roll more than once.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster master = null) =>
            percentChance > 0f && UnityEngine.Random.Range(0f, 100f) < percentChance;
    }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex ragdoll = new LayerIndex { intVal = 12 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 22 };
        public static readonly LayerIndex enemyBody = new LayerIndex { intVal = 13 };
        public static readonly LayerIndex playerBody = new LayerIndex { intVal = 14 };
        public static readonly LayerIndex projectile = new LayerIndex { intVal = 15 };
    }

    public static class RoR2Content
    {
        // The vanilla buffs the mod reads, made once.
        public static class Buffs
        {
            public static readonly BuffDef HiddenInvincibility = Make("HiddenInvincibility", false, false);
            public static readonly BuffDef Immune = Make("Immune", false, false);
            public static readonly BuffDef Cloak = Make("Cloak", false, false);
            public static readonly BuffDef CloakSpeed = Make("CloakSpeed", false, false);
            public static readonly BuffDef Bleeding = Make("Bleeding", true, true);
            public static readonly BuffDef Weak = Make("Weak", false, true);
            public static readonly BuffDef BeetleJuice = Make("BeetleJuice", true, true);
            public static readonly BuffDef ClayGoo = Make("ClayGoo", true, true);
            public static readonly BuffDef OnFire = Make("OnFire", true, true);
            public static readonly BuffDef[] All = { HiddenInvincibility, Immune, Cloak, CloakSpeed, Bleeding, Weak, BeetleJuice, ClayGoo, OnFire };

            private static BuffDef Make(string name, bool canStack, bool isDebuff)
            {
                var buff = ScriptableObject.CreateInstance<BuffDef>();
                buff.name = "bd" + name;
                buff.canStack = canStack;
                buff.isDebuff = isDebuff;
                buff.iconSprite = Sprite.Create(new Texture2D(4, 4) { name = "tex" + name }, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
                return buff;
            }
        }
    }

    public static class BodyCatalog
    {
        private static GameObject[] prefabs = new GameObject[0];

        public static void SetBodyPrefabs(GameObject[] all)
        {
            prefabs = all;
            for (int i = 0; i < all.Length; i++) all[i].GetComponent<CharacterBody>().bodyIndex = (BodyIndex)i;
        }

        public static string GetBodyName(BodyIndex index) => index >= 0 && (int)index < prefabs.Length ? prefabs[(int)index].name : null;
        public static BodyIndex FindBodyIndex(string name) => (BodyIndex)Array.FindIndex(prefabs, p => p.name == name);
        public static BodyIndex FindBodyIndex(GameObject prefab) => (BodyIndex)Array.IndexOf(prefabs, prefab);
        public static GameObject FindBodyPrefab(string name) => prefabs.FirstOrDefault(p => p.name == name);
    }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
        public UnlockableDef unlockableDef;
        public bool hidden;
    }

    public static class SurvivorCatalog
    {
        private static SurvivorDef[] defs = new SurvivorDef[0];
        public static IEnumerable<SurvivorDef> orderedSurvivorDefs => defs.OrderBy(d => d.desiredSortPosition);
        public static void SetSurvivorDefs(SurvivorDef[] all) => defs = all;
        public static SurvivorDef FindSurvivorDef(string name) => defs.FirstOrDefault(d => d.cachedName == name || d.name == name);
    }

    public class UnlockableDef : ScriptableObject { }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public string name;
            public bool isFolder;
            public Node parent;
            public Node(string name, bool isFolder, Node parent = null)
            {
                this.name = name;
                this.isFolder = isFolder;
                this.parent = parent;
            }
        }
    }

    public static class Language
    {
        private static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public static void SetString(string token, string text) => strings[token] = text;
    }

    // Damage over time: a registered kind deals a share of the attacker's damage every interval while
    // its buff lasts on the victim.
    public class DotController : MonoBehaviour
    {
        public enum DotIndex { None = -1 }

        public class DotDef
        {
            public float interval;
            public float damageCoefficient;
            public DamageColorIndex damageColorIndex;
            public BuffDef associatedBuff;
        }

        private static readonly List<DotDef> dotDefs = new List<DotDef>();

        // Registers a kind of damage over time (R2API's DotAPI calls this).
        public static DotIndex RegisterDot(DotDef def)
        {
            dotDefs.Add(def);
            return (DotIndex)(dotDefs.Count - 1);
        }

        public static DotDef GetDotDef(DotIndex index) => index >= 0 && (int)index < dotDefs.Count ? dotDefs[(int)index] : null;

        private class DotStack
        {
            public DotIndex index;
            public GameObject attacker;
            public float damage, timeLeft, timer;
        }

        private readonly List<DotStack> stacks = new List<DotStack>();
        private CharacterBody victim;

        public static void InflictDot(GameObject victimObject, GameObject attackerObject, DotIndex dotIndex, float duration = 8f, float damageMultiplier = 1f)
        {
            var def = GetDotDef(dotIndex);
            var victimBody = victimObject ? victimObject.GetComponent<CharacterBody>() : null;
            if (def == null || !victimBody || !victimBody.healthComponent || !victimBody.healthComponent.alive) return;
            var controller = victimObject.GetComponent<DotController>() ?? victimObject.AddComponent<DotController>();
            controller.victim = victimBody;
            var attackerBody = attackerObject ? attackerObject.GetComponent<CharacterBody>() : null;
            controller.stacks.Add(new DotStack
            {
                index = dotIndex, attacker = attackerObject, timeLeft = duration, timer = def.interval,
                damage = (attackerBody ? attackerBody.damage : 0f) * def.damageCoefficient * damageMultiplier
            });
            if (def.associatedBuff) victimBody.AddBuff(def.associatedBuff);
        }


        private void FixedUpdate()
        {
            for (int i = stacks.Count - 1; i >= 0; i--)
            {
                var stack = stacks[i];
                var def = GetDotDef(stack.index);
                stack.timeLeft -= Time.fixedDeltaTime;
                stack.timer -= Time.fixedDeltaTime;
                if (stack.timer <= 0f && victim && victim.healthComponent)
                {
                    stack.timer += def.interval;
                    victim.healthComponent.TakeDamage(new DamageInfo
                    {
                        attacker = stack.attacker, damage = stack.damage, position = victim.corePosition, procCoefficient = 0f,
                        damageColorIndex = def.damageColorIndex, dotIndex = stack.index, damageType = new DamageTypeCombo(DamageType.Generic, DamageSource.DOT)
                    });
                }
                if (stack.timeLeft <= 0f)
                {
                    stacks.RemoveAt(i);
                    if (def.associatedBuff && victim) victim.RemoveBuff(def.associatedBuff);
                }
            }
        }
    }

    // Heals the owner's team inside its radius every interval.
    public class HealingWard : MonoBehaviour
    {
        public float radius = 5f;
        public float interval = 1f;
        public float healPoints;
        public float healFraction;
        /// <summary>
        /// floorWard is never read in this stub, so a ward always heals around its own position.
        /// </summary>
        public bool floorWard;
        private float timer;

        private void FixedUpdate()
        {
            timer -= Time.fixedDeltaTime;
            if (timer > 0f) return;
            timer = interval;
            var controller = GetComponent<Projectile.ProjectileController>();
            var team = controller ? controller.teamIndex : TeamComponent.GetObjectTeam(gameObject);
            foreach (var health in FindObjectsOfType<HealthComponent>())
            {
                if (!health.alive || TeamComponent.GetObjectTeam(health.gameObject) != team) continue;
                if ((health.transform.position - transform.position).magnitude > radius) continue;
                health.Heal(healPoints + healFraction * health.fullHealth, default);
            }
        }
    }

    public struct TeamMask
    {
        public int mask;
        public bool HasTeam(TeamIndex team) => team >= 0 && (mask & (1 << (int)team)) != 0;
        public static TeamMask GetEnemyTeams(TeamIndex team)
        {
            int all = (1 << 5) - 1;
            return new TeamMask { mask = team >= 0 ? all & ~(1 << (int)team) : all };
        }
    }

    // Finds hurt boxes within a sphere, then narrows them down.
    public class SphereSearch
    {
        public Vector3 origin;
        public float radius;
        public LayerMask mask;
        public QueryTriggerInteraction queryTriggerInteraction;
        private List<HurtBox> candidates = new List<HurtBox>();

        /// <summary>
        /// Candidates come from HurtBox.All by distance alone, and mask and queryTriggerInteraction
        /// are never read. The game gathers colliders with a physics overlap sphere limited to the
        /// mask.
        /// </summary>
        public SphereSearch RefreshCandidates()
        {
            candidates = HurtBox.All.Where(h => h.Within(origin, radius)).ToList();
            return this;
        }

        public SphereSearch FilterCandidatesByHurtBoxTeam(TeamMask teamMask)
        {
            candidates = candidates.Where(h => teamMask.HasTeam(h.teamIndex)).ToList();
            return this;
        }

        public SphereSearch FilterCandidatesByDistinctHurtBoxEntities()
        {
            candidates = candidates.GroupBy(h => h.healthComponent).Select(g => g.First()).ToList();
            return this;
        }

        public HurtBox[] GetHurtBoxes() => candidates.ToArray();
    }
}

namespace RoR2
{
    // The game's old resource paths ("Prefabs/CharacterBodies/CommandoBody"), looked up in the
    // catalog the game filled.
    public static class LegacyResourcesAPI
    {
        public static readonly System.Collections.Generic.Dictionary<string, Object> catalog = new System.Collections.Generic.Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object => catalog.TryGetValue(path, out var asset) ? asset as T : null;
    }
}

namespace RoR2.Orbs
{
    // Named by a using in the mod; nothing of it is called.
    public static class OrbManager { }
}

namespace RoR2.Networking
{
    // Named by a using in the mod; nothing of it is called.
    public static class NetworkManagerSystem { }
}

namespace RoR2.CharacterAI
{
    // The AI that drives a monster master's body: walks at the nearest enemy.
    public class BaseAI : MonoBehaviour
    {
        /// <summary>
        /// Never uses skills or jumps, and only looks at hurt boxes closer than 60 units. The
        /// game's BaseAI picks its targets and actions through its skill drivers.
        /// </summary>
        private void FixedUpdate()
        {
            var master = GetComponent<CharacterMaster>();
            var body = master ? master.GetBody() : null;
            if (!body || !body.inputBank) return;
            HurtBox target = null;
            float best = 60f;
            foreach (var hurtBox in HurtBox.All)
            {
                if (hurtBox.teamIndex == master.teamIndex || hurtBox.healthComponent == body.healthComponent) continue;
                float d = (hurtBox.transform.position - body.transform.position).magnitude;
                if (d < best) { best = d; target = hurtBox; }
            }
            var move = target ? Vector3.ProjectOnPlane(target.transform.position - body.transform.position, Vector3.up) : Vector3.zero;
            body.inputBank.moveVector = move.magnitude > 3f ? move.normalized : Vector3.zero;
            if (target) body.inputBank.aimDirection = target.transform.position - body.aimOrigin;
        }
    }
}
