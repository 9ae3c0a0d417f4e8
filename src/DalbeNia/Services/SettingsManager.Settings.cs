using BooruNav.Models.Settings;
using DalbeNia.BooruClient.Models.BooruAPIHandlers;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.BooruClient.Services;
using DalbeNia.Enums;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DalbeNia.Services
{
    /// <summary>
    /// The app's settings: the whole <see cref="SettingsSet"/> (its Cloud, Device, Local and
    /// Roaming groups) is one JSON file, rewritten only when its JSON changed.
    /// </summary>
    internal static partial class SettingsManager
    {
        private const string SettingsFileName = "settings";
        private const string DefaultSafebooruFqdn = "safebooru.org";

        private static readonly SemaphoreSlim settingsGate = new SemaphoreSlim(1, 1);
        private static string savedSettingsJson;

        /// <summary>
        /// Loads the stored settings; on first run (nothing stored) the default Safebooru profile
        /// is added and selected. Each profile's handler is given the loaded set.
        /// </summary>
        internal static async Task<SettingsSet> LoadSettings()
        {
            var settingsSet = new SettingsSet();
            FilePresence presence = await ExistsAsync(SettingsFileName).ConfigureAwait(false);
            var loaded = await TryLoading<object>(AppFolder.Settings, SettingsFileName, presence, CompressionAlgorithm.None).ConfigureAwait(false);
            if (loaded.Json == null)
            {
                AddAndSelectDefaultSafebooru(settingsSet);
                return settingsSet;
            }
            // Populating keeps the groups the set created and linked to itself.
            JsonConvert.PopulateObject(loaded.Json, settingsSet);
            foreach (BooruProfile profile in settingsSet.CloudSettings.BooruProfiles.Where(p => p.BooruAPIHandler != null))
                profile.BooruAPIHandler.Initialize(settingsSet, profile);
            savedSettingsJson = loaded.Json;
            return settingsSet;
        }

        /// <summary>
        /// Writes the settings when their JSON differs from the last one saved or loaded. Calls
        /// run one at a time.
        /// </summary>
        internal static async Task SaveSettings(SettingsSet settingsSet)
        {
            await settingsGate.WaitAsync().ConfigureAwait(false);
            try
            {
                savedSettingsJson = await TrySaving(settingsSet, savedSettingsJson, AppFolder.Settings, SettingsFileName).ConfigureAwait(false);
            }
            finally
            {
                settingsGate.Release();
            }
        }

        /// <summary>
        /// Forgets the last saved JSON, so the next save writes whatever it gets.
        /// </summary>
        internal static void ClearCache()
        {
            savedSettingsJson = null;
        }

        /// <summary>
        /// Wipes the stored settings and stores the live ones (whose groups the caller has
        /// reset) with the default Safebooru profile selected.
        /// </summary>
        internal static async Task ResetSettings()
        {
            await ForceDeleteAsync(SettingsFileName).ConfigureAwait(false);
            ClearCache();
            if (BooruNav.State.SettingsSet is SettingsSet settingsSet)
            {
                AddAndSelectDefaultSafebooru(settingsSet);
                await SaveSettings(settingsSet).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Whether the profile is the built-in Safebooru one (false for null).
        /// </summary>
        internal static bool IsDefaultSafebooru(BooruProfile booruProfile)
            => booruProfile?.BooruAPIHandler is SafebooruAPIHandler && booruProfile.FQDN == DefaultSafebooruFqdn;

        /// <summary>
        /// Adds the built-in Safebooru profile unless the set has it, and selects it.
        /// </summary>
        internal static void AddAndSelectDefaultSafebooru(SettingsSet settingsSet)
        {
            BooruProfile profile = settingsSet.CloudSettings.BooruProfiles.FirstOrDefault(IsDefaultSafebooru);
            if (profile == null)
            {
                profile = new BooruProfile { Name = "Safebooru", FQDN = DefaultSafebooruFqdn, Protocols = new List<string> { "https" } };
                profile.BooruAPIHandler = BooruAPIHandlersManager.GetBooruAPIHandlerObjectFor("Safebooru");
                profile.BooruAPIHandler.Initialize(settingsSet, profile);
                settingsSet.CloudSettings.BooruProfiles.Add(profile);
            }
            settingsSet.LocalSettings.SelectedBooruProfileItem = profile;
        }
    }
}
