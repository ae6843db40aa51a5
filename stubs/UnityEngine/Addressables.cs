// Stand-in for Unity's Addressables: assets looked up by key in the catalog the game filled.
using System.Collections.Generic;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        internal T result;
        public T Result => result;
        public T WaitForCompletion() => result;
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        // Key to asset; the game stand-in registers its content here.
        public static readonly Dictionary<string, Object> catalog = new Dictionary<string, Object>();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            catalog.TryGetValue(key as string ?? "", out var asset);
            return new AsyncOperationHandle<T> { result = asset as T ?? (asset is GameObject go && typeof(Component).IsAssignableFrom(typeof(T)) ? go.GetComponent<T>() : null) };
        }
    }
}
