// Stand-in for the game's content loading: content pack providers register themselves, the loader
// runs their three steps, and the catalogs are built from every pack.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2.Audio;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        private readonly List<T> items = new List<T>();
        public int Length => items.Count;
        public void Add(T[] assets) => items.AddRange(assets);
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier;
        public NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> projectilePrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();
        public NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public NamedAssetCollection<ItemDef> itemDefs = new NamedAssetCollection<ItemDef>();
        public NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public NamedAssetCollection<NetworkSoundEventDef> networkSoundEventDefs = new NamedAssetCollection<NetworkSoundEventDef>();
        public NamedAssetCollection<EntityStateConfiguration> entityStateConfigurations = new NamedAssetCollection<EntityStateConfiguration>();

        public static void Copy(ContentPack from, ContentPack to)
        {
            to.identifier = from.identifier;
            foreach (var field in typeof(ContentPack).GetFields().Where(f => f.FieldType.IsGenericType))
            {
                var source = (IEnumerable)field.GetValue(from);
                var target = field.GetValue(to);
                var add = field.FieldType.GetMethod("Add");
                var elementType = field.FieldType.GetGenericArguments()[0];
                var items = source.Cast<object>().ToArray();
                var array = Array.CreateInstance(elementType, items.Length);
                Array.Copy(items, array, items.Length);
                add.Invoke(target, new object[] { array });
            }
        }
    }

    public class EffectDef
    {
        public GameObject prefab;
        public EffectDef(GameObject prefab) { this.prefab = prefab; }
    }

    public class LoadStaticContentAsyncArgs
    {
        /// <summary>
        /// ReportProgress has an empty body in this stub, so any progress a provider reports is
        /// dropped; in the game, the reported progress feeds the content loader's overall progress.
        /// </summary>
        public void ReportProgress(float progress) { }
    }

    public class GetContentPackAsyncArgs
    {
        public ContentPack output = new ContentPack();
        public void ReportProgress(float progress) { }
    }

    public class FinalizeAsyncArgs
    {
        public void ReportProgress(float progress) { }
    }

    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider provider);

        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;
        public static readonly List<ContentPack> allLoadedContentPacks = new List<ContentPack>();
        public static IEnumerable<EntityStateConfiguration> entityStateConfigurations => allLoadedContentPacks.SelectMany(p => p.entityStateConfigurations);

        // Loads the game's own pack and every registered provider's, then builds the catalogs.
        public static void LoadAll(ContentPack gamePack)
        {
            allLoadedContentPacks.Clear();
            allLoadedContentPacks.Add(gamePack);
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            foreach (var provider in providers) Drain(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            foreach (var provider in providers)
            {
                var args = new GetContentPackAsyncArgs();
                Drain(provider.GenerateContentPackAsync(args));
                args.output.identifier = provider.identifier;
                allLoadedContentPacks.Add(args.output);
            }
            foreach (var provider in providers) Drain(provider.FinalizeAsync(new FinalizeAsyncArgs()));
            var packs = allLoadedContentPacks;
            BodyCatalog.SetBodyPrefabs(packs.SelectMany(p => p.bodyPrefabs).ToArray());
            BuffCatalog.SetBuffDefs(packs.SelectMany(p => p.buffDefs).ToArray());
            ItemCatalog.SetItemDefs(packs.SelectMany(p => p.itemDefs).ToArray());
            SurvivorCatalog.SetSurvivorDefs(packs.SelectMany(p => p.survivorDefs).ToArray());
            ProjectileCatalog.SetProjectilePrefabs(packs.SelectMany(p => p.projectilePrefabs).ToArray());
            EffectCatalog.SetEffectPrefabs(packs.SelectMany(p => p.effectDefs).Select(e => e.prefab).ToArray());
            NetworkSoundEventCatalog.SetDefs(packs.SelectMany(p => p.networkSoundEventDefs).ToArray());
            RoR2Application.FinishLoading();
        }

        /// <summary>
        /// Drain runs a coroutine to its end at once and steps into any nested IEnumerator it
        /// yields, so every provider step finishes inside LoadAll. Any other yielded value, such as
        /// a wait, does nothing here. The game's ContentManager instead runs these steps as
        /// coroutines spread over frames.
        /// </summary>
        private static void Drain(IEnumerator routine)
        {
            while (routine != null && routine.MoveNext())
            {
                if (routine.Current is IEnumerator inner) Drain(inner);
            }
        }
    }
}

namespace RoR2
{
    public static class RoR2Application
    {
        public static event Action onLoad;
        public static bool loadFinished { get; private set; }

        internal static void FinishLoading()
        {
            loadFinished = true;
            var handlers = onLoad;
            onLoad = null;
            handlers?.Invoke();
        }
    }

    // The values an entity state type's [SerializeField] fields get when a state of it is made.
    public class EntityStateConfiguration : ScriptableObject
    {
        public SerializableEntityStateType targetType;
        public SerializedFieldCollection serializedFieldsCollection = new SerializedFieldCollection { serializedFields = new SerializedField[0] };

        public void SetValue(string fieldName, UnityEngine.Object value)
        {
            var fields = serializedFieldsCollection.serializedFields.ToList();
            fields.RemoveAll(f => f.fieldName == fieldName);
            fields.Add(new SerializedField { fieldName = fieldName, fieldValue = new SerializedValue { objectValue = value } });
            serializedFieldsCollection.serializedFields = fields.ToArray();
        }
    }

    [Serializable]
    public struct SerializedFieldCollection
    {
        public SerializedField[] serializedFields;
    }

    [Serializable]
    public struct SerializedField
    {
        public string fieldName;
        public SerializedValue fieldValue;
    }

    [Serializable]
    public struct SerializedValue
    {
        public UnityEngine.Object objectValue;
        public string stringValue;
    }
}
