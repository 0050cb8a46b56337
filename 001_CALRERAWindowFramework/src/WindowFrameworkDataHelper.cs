/*
 * Loads Addressables assets by label and keeps their load handles alive in a static keyed table,
 * so later calls reuse the loaded assets instead of loading them again. LoadAssetsByLabelAsync
 * initializes Addressables and looks up locations for the label and type. It then either awaits a
 * cached handle or starts and records a new asset load, and it turns failures into a logged empty
 * list. LoadAddressablesThemeDataAsync uses it to pick one theme asset. A separate synchronous
 * path counts locations per label with a 30-second cache, and ReleaseHandle drops a kept handle.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using CALRERA.WindowFramework.Telemetry;

namespace CALRERA.WindowFramework
{
    /// <summary>
    /// Data-driven asset loading helper for the window framework.
    /// Label-based lookups load asset locations by label, deduplicate via cache,
    /// and return an empty list when the configured label has no catalog locations.
    /// </summary>
    public static class WindowFrameworkDataHelper
    {
        // Cache for asset counts to avoid repeated loads
        private static Dictionary<string, AsyncOperationHandle> _activeHandles = new Dictionary<string, AsyncOperationHandle>();
        /// <summary>
        /// Location counts per label from GetAssetCountByLabelSync; entries are never removed, only
        /// overwritten when they expire and are reloaded.
        /// </summary>
        private static Dictionary<string, int> _cachedCounts = new Dictionary<string, int>();
        /// <summary>
        /// When each count in _cachedCounts was stored; IsCacheValid needs both entries present
        /// before it trusts a count.
        /// </summary>
        private static Dictionary<string, DateTime> _cacheTimestamps = new Dictionary<string, DateTime>();
        /// <summary>
        /// Age limit for a cached count, compared against DateTime.Now differences: a count stored
        /// at 0 s is reused at 29.9 s but reloaded at 30 s.
        /// </summary>
        private const float CACHE_DURATION_SECONDS = 30f;

        public static event Action OnAddressablesThemeDefaultChanged;

        /// <summary>
        /// Raises OnAddressablesThemeDefaultChanged for its subscribers; with none attached the
        /// null-conditional call does nothing.
        /// </summary>
        public static void OnAddressablesThemeDefaultChangedInternal() => OnAddressablesThemeDefaultChanged?.Invoke();

        /// <summary>
        /// Load theme data from Addressables using the labeled location helper.
        /// </summary>
        public static async Task<WindowFrameThemeData> LoadAddressablesThemeDataAsync()
        {
            // The label loader returns failures as an empty list rather than an exception, so the
            // count check below covers them too.
            var themeDataList = await LoadAssetsByLabelAsync<WindowFrameThemeData>("ACTIVE_THEME_DATA");

            // Only the first asset is used; null means no theme asset was found or loading failed.
            return themeDataList.Count > 0 ? themeDataList[0] : null;
        }

        /// <summary>
        /// Load all assets of a specific type with a given Addressables label.
        /// Uses LoadResourceLocationsAsync and a handle cache for deduplication.
        /// </summary>
        public static async Task<IList<T>> LoadAssetsByLabelAsync<T>(string label) where T : UnityEngine.Object
        {
            // Stays default until a new asset load starts; the outer finally releases it only
            // while it is still valid, which is how a failed load gets cleaned up.
            AsyncOperationHandle<IList<T>> handle = default;

            try
            {
                // Initialize Addressables before any label/asset lookup.
                var initStart = UnityEngine.Time.realtimeSinceStartupAsDouble;
                WindowFrameTelemetry.LogStartup("STARTUP_ADDRESSABLES_INIT_BEGIN", typeof(T).Name);
                // Runs on every call, even when the assets are already cached, because the cache
                // is checked only after the location lookup.
                var initializeOperation = UnityEngine.AddressableAssets.Addressables.InitializeAsync();
                WindowFrameTelemetry.LogStartup(
                    "STARTUP_ADDRESSABLES_INIT_REQUEST_RETURNED",
                    typeof(T).Name,
                    initStart);
                await initializeOperation.Task;
                WindowFrameTelemetry.LogStartup("STARTUP_ADDRESSABLES_INIT_END", typeof(T).Name, initStart);

                var locationStart = UnityEngine.Time.realtimeSinceStartupAsDouble;
                WindowFrameTelemetry.LogStartup("STARTUP_ADDRESSABLES_LOCATIONS_BEGIN", typeof(T).Name);
                // Filtering by typeof(T) ignores locations of other types under the same label.
                var locationHandle = UnityEngine.AddressableAssets.Addressables.LoadResourceLocationsAsync(label, typeof(T));
                WindowFrameTelemetry.LogStartup(
                    "STARTUP_ADDRESSABLES_LOCATIONS_REQUEST_RETURNED",
                    typeof(T).Name,
                    locationStart);

                try
                {
                    var locations = await locationHandle.Task;
                    WindowFrameTelemetry.LogStartup(
                        "STARTUP_ADDRESSABLES_LOCATIONS_END",
                        typeof(T).Name,
                        locationStart,
                        $"status={locationHandle.Status}; count={locations?.Count ?? 0}");

                    // Throwing here reaches the outer catch, which logs and returns an empty list;
                    // the inner finally releases the location handle first.
                    if (locationHandle.Status != AsyncOperationStatus.Succeeded)
                        throw new InvalidOperationException("Configured label location lookup failed.");

                    // An empty lookup returns a fresh empty list without touching _activeHandles,
                    // so nothing is cached for this label.
                    if (locations == null || locations.Count == 0)
                    {
                        Debug.LogError(
                            $"No Addressables locations found for configured label '{label}' and type {typeof(T).Name}. " +
                            "Check the built catalog labels.");
                        return new List<T>();
                    }

                    // Cache by label and type to avoid loading the same assets twice
                    var cacheKey = $"load_{label}_{typeof(T).Name}";
                    // A stored handle is reused only while valid; after ReleaseHandle it fails
                    // IsValid and a new load starts. The key uses the short type name, so label
                    // "Frames" with WindowFrameThemeData gives "load_Frames_WindowFrameThemeData".
                    if (_activeHandles.TryGetValue(cacheKey, out var existingHandle) && existingHandle.IsValid())
                    {
                        var cacheStart = UnityEngine.Time.realtimeSinceStartupAsDouble;
                        WindowFrameTelemetry.LogStartup("STARTUP_ADDRESSABLES_CACHE_BEGIN", typeof(T).Name);
                        // Convert gives a typed view of the stored non-generic handle; awaiting it
                        // yields the list the first load produced, without reloading.
                        var cachedResult = await existingHandle.Convert<IList<T>>().Task;
                        WindowFrameTelemetry.LogStartup(
                            "STARTUP_ADDRESSABLES_CACHE_END",
                            typeof(T).Name,
                            cacheStart);
                        return cachedResult;
                    }

                    var assetStart = UnityEngine.Time.realtimeSinceStartupAsDouble;
                    WindowFrameTelemetry.LogStartup("STARTUP_ADDRESSABLES_ASSETS_BEGIN", typeof(T).Name);
                    handle = UnityEngine.AddressableAssets.Addressables.LoadAssetsAsync<T>(locations);
                    WindowFrameTelemetry.LogStartup(
                        "STARTUP_ADDRESSABLES_ASSETS_REQUEST_RETURNED",
                        typeof(T).Name,
                        assetStart);
                    // Stored before the await, so a call arriving while this load is in flight
                    // finds the handle and awaits the same operation.
                    _activeHandles[cacheKey] = handle;

                    var result = await handle.Task;
                    WindowFrameTelemetry.LogStartup(
                        "STARTUP_ADDRESSABLES_ASSETS_END",
                        typeof(T).Name,
                        assetStart,
                        $"status={handle.Status}; count={result?.Count ?? 0}");

                    if (handle.Status != AsyncOperationStatus.Succeeded)
                    {
                        // Dropping the key makes the next call start a fresh load; handle is still
                        // set, so the outer finally releases it.
                        _activeHandles.Remove(cacheKey);
                        throw new InvalidOperationException("Configured labeled assets failed to load.");
                    }

                    // Intentionally DO NOT release the handle here. 
                    // Addressables caches loaded resources and clears references when released.
                    // Holding the handle prevents premature destruction of our global singletons.
                    handle = default;

                    // With handle reset to default, the outer finally skips releasing it, so the
                    // load stays held in _activeHandles until ReleaseHandle is called.
                    return result ?? new List<T>();
                }
                finally
                {
                    // The locations are only needed to start the asset load, so their handle is
                    // released on every exit from the inner block.
                    if (locationHandle.IsValid())
                        UnityEngine.AddressableAssets.Addressables.Release(locationHandle);
                }
            }
            catch (Exception ex)
            {
                // Every exception, including the two thrown above, ends here; callers see an empty
                // list, never an exception.
                Debug.LogError($"Failed to load assets with label '{label}': {ex.Message}");
                return new List<T>();
            }
            finally
            {
                if (handle.IsValid())
                    UnityEngine.AddressableAssets.Addressables.Release(handle);
            }
        }

        /// <summary>
        /// Synchronous method to get asset count
        /// </summary>
        public static int GetAssetCountByLabelSync(string label)
        {
            // Check cache first
            if (IsCacheValid(label))
            {
                return _cachedCounts[label];
            }

            try
            {
                // Load resource locations synchronously
                var handle = UnityEngine.AddressableAssets.Addressables.LoadResourceLocationsAsync(label);
                // WaitForCompletion blocks the calling thread until the lookup finishes. No type
                // filter is given, so every location under the label is counted.
                var locations = handle.WaitForCompletion();
                // A null result counts as zero and is cached like any other count for the next 30
                // seconds.
                var count = locations?.Count ?? 0;

                // Cache the result
                _cachedCounts[label] = count;
                _cacheTimestamps[label] = DateTime.Now;

                // Clean up handle
                UnityEngine.AddressableAssets.Addressables.Release(handle);

                return count;
            }
            catch (Exception e)
            {
                Debug.LogError($"Failed to get asset count for label '{label}': {e.Message}");
                // Errors return 0 without caching, so the next call tries the lookup again.
                return 0;
            }
        }

        /// <summary>
        /// Check if cached data is still valid
        /// </summary>
        private static bool IsCacheValid(string label)
        {
            if (!_cachedCounts.ContainsKey(label) || !_cacheTimestamps.ContainsKey(label))
                return false;

            var timeSinceCache = (DateTime.Now - _cacheTimestamps[label]).TotalSeconds;
            return timeSinceCache < CACHE_DURATION_SECONDS;
        }

        /// <summary>
        /// Release a handle by key
        /// </summary>
        public static void ReleaseHandle(string key)
        {
            // To hit handles from LoadAssetsByLabelAsync, the key must have the form "load_" +
            // label + "_" + type name; an unknown key does nothing.
            if (_activeHandles.TryGetValue(key, out var handle))
            {
                if (handle.IsValid())
                    UnityEngine.AddressableAssets.Addressables.Release(handle);
                // The entry is removed even when the handle was already invalid, so the next load
                // for that key starts over.
                _activeHandles.Remove(key);
            }
        }
    }
}
