// Stand-in for Unity: Addressables over an in-memory catalog of assets by label that the host fills.
using System;
using System.Collections.Generic;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string PrimaryKey { get; }
        Type ResourceType { get; }
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private sealed class CatalogLocator : IResourceLocator
        {
        }

        private sealed class CatalogLocation : IResourceLocation
        {
            internal readonly UnityEngine.Object asset;

            internal CatalogLocation(UnityEngine.Object asset)
            {
                this.asset = asset;
                PrimaryKey = asset.name;
                ResourceType = asset.GetType();
            }

            public string PrimaryKey { get; }
            public Type ResourceType { get; }
        }

        // What a built catalog would hold: each asset under the labels it was registered with.
        public static class StandInCatalog
        {
            internal static readonly List<(string label, UnityEngine.Object asset)> entries = new List<(string label, UnityEngine.Object asset)>();

            public static void Register(string label, UnityEngine.Object asset)
            {
                if (!entries.Exists(e => e.label == label && ReferenceEquals(e.asset, asset)))
                {
                    entries.Add((label, asset));
                }
            }

            public static void Clear()
            {
                entries.Clear();
            }
        }

        public static AsyncOperationHandle<IResourceLocator> InitializeAsync()
        {
            // Completes at once with an empty locator and reads nothing; in Unity this call loads
            // the content catalog and completes later.
            return Completed<IResourceLocator>(new CatalogLocator(), AsyncOperationStatus.Succeeded);
        }

        // Always succeeds; the list is empty when nothing carries the label (and type).
        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key, Type type = null)
        {
            var locations = new List<IResourceLocation>();
            foreach (var (label, asset) in StandInCatalog.entries)
            {
                if (Equals(label, key) && (type == null || type.IsAssignableFrom(asset.GetType())))
                {
                    locations.Add(new CatalogLocation(asset));
                }
            }
            return Completed<IList<IResourceLocation>>(locations, AsyncOperationStatus.Succeeded);
        }

        // Fails as a whole (null result) when any location's asset is gone or not a TObject.
        public static AsyncOperationHandle<IList<TObject>> LoadAssetsAsync<TObject>(IList<IResourceLocation> locations, Action<TObject> callback = null)
        {
            var assets = new List<TObject>();
            foreach (var location in locations)
            {
                var asset = (location as CatalogLocation)?.asset;
                if (asset == null || !(asset is TObject typed))
                {
                    return Completed<IList<TObject>>(null, AsyncOperationStatus.Failed);
                }
                assets.Add(typed);
            }
            foreach (var asset in assets)
            {
                callback?.Invoke(asset);
            }
            return Completed<IList<TObject>>(assets, AsyncOperationStatus.Succeeded);
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle)
        {
            Release((AsyncOperationHandle)handle);
        }

        public static void Release(AsyncOperationHandle handle)
        {
            if (!handle.IsValid())
            {
                throw new InvalidOperationException("Attempting to release an invalid operation handle.");
            }
            // Only marks the operation released, which invalidates every handle that shares it;
            // nothing is unloaded and no count is kept, whereas Unity counts references and frees
            // the assets when the count reaches zero.
            handle.operation.released = true;
        }

        private static AsyncOperationHandle<T> Completed<T>(T result, AsyncOperationStatus status)
        {
            return new AsyncOperationHandle<T>(new StandInOperation { result = result, status = status });
        }
    }
}
