using DalbeNia.Emvvm.Interfaces;
using DalbeNia.Enums;
using DalbeNia.Models.Settings;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace DalbeNia.Services
{
    /// <summary>
    /// Stores objects as (optionally compressed) JSON files through <see cref="FileManager"/>'s
    /// safe writes. Names without a folder are in <see cref="AppFolder.Settings"/>. The Try…
    /// methods never throw: a failed load gives default (or a new object), a failed save false.
    /// </summary>
    internal static partial class SettingsManager
    {
        internal static Task<FilePresence> ExistsAsync(string name) => ExistsAsync(AppFolder.Settings, name);

        /// <summary>
        /// Found when the file is there, BackupFound when only the copy kept by an interrupted
        /// write is.
        /// </summary>
        internal static Task<FilePresence> ExistsAsync(AppFolder folder, string name)
        {
            string fullPath = FileManager.GetItemPath(folder, name);
            if (File.Exists(fullPath) || Directory.Exists(fullPath))
                return Task.FromResult(FilePresence.Found);
            return Task.FromResult(File.Exists(fullPath + FileManager.BackupSuffix) ? FilePresence.BackupFound : FilePresence.NotFound);
        }

        internal static Task ForceDeleteAsync(string name) => ForceDeleteAsync(AppFolder.Settings, name);

        /// <summary>
        /// Deletes the file (or folder) and any backup of it.
        /// </summary>
        internal static async Task ForceDeleteAsync(AppFolder folder, string name)
        {
            await FileManager.DeleteAsync(folder, name).ConfigureAwait(false);
            await FileManager.DeleteAsync(folder, name + FileManager.BackupSuffix).ConfigureAwait(false);
        }

        internal static async Task<T> TryLoadingJson<T>(string name, FilePresence presence, CompressionAlgorithm compressionAlgorithm)
            => (await TryLoading<T>(AppFolder.Settings, name, presence, compressionAlgorithm).ConfigureAwait(false)).Object;

        internal static Task TrySavingJson<T>(T obj, string name, CompressionAlgorithm compressionAlgorithm)
            => TrySavingJson(obj, AppFolder.Settings, name, compressionAlgorithm);

        internal static Task TrySavingJson<T>(T obj, AppFolder folder, string name, CompressionAlgorithm compressionAlgorithm)
            => TryWriting(JsonConvert.SerializeObject(obj), folder, name, compressionAlgorithm);

        /// <summary>
        /// Loads the object with the JSON it was read from, or a new object (and null JSON) when
        /// there is none or it cannot be read.
        /// </summary>
        internal static async Task<ObjectAndJsonTuple<T>> TryLoadingOrGetNew<T>(AppFolder folder, string name) where T : new()
        {
            var loaded = await TryLoading<T>(folder, name, await ExistsAsync(folder, name).ConfigureAwait(false), CompressionAlgorithm.None).ConfigureAwait(false);
            return loaded.Object != null ? loaded : new ObjectAndJsonTuple<T> { Object = new T() };
        }

        /// <summary>
        /// Saves <paramref name="instance"/> unless its JSON equals <paramref name="onSaving"/>
        /// (the JSON last saved or loaded). Returns the JSON now stored, which the caller passes
        /// as <paramref name="onSaving"/> next time.
        /// </summary>
        internal static async Task<string> TrySaving<T>(T instance, string onSaving, AppFolder folder, string name, CompressionAlgorithm compressionAlgorithm = CompressionAlgorithm.None)
        {
            string json = JsonConvert.SerializeObject(instance);
            if (json == onSaving)
                return onSaving;
            return await TryWriting(json, folder, name, compressionAlgorithm).ConfigureAwait(false) ? json : onSaving;
        }

        /// <summary>
        /// Saves the object unless its JSON equals its StateJson; StateJson then holds what is
        /// stored. False when the write failed.
        /// </summary>
        internal static async Task<bool> TrySavingStatefulAsJson(IStatefulAsJson obj, AppFolder folder, string name, CompressionAlgorithm compressionAlgorithm)
        {
            if (!TrySavingLockedStatefulAsJsonStep1(obj, out string json))
                return true;
            return await TryWritingStateful(obj, json, folder, name, compressionAlgorithm).ConfigureAwait(false);
        }

        /// <summary>
        /// First half of a save made while the caller holds a lock on the object: takes its JSON
        /// and returns whether it differs from what is stored.
        /// </summary>
        internal static bool TrySavingLockedStatefulAsJsonStep1(IStatefulAsJson obj, out string json)
        {
            try
            {
                json = JsonConvert.SerializeObject(obj);
                return json != obj.StateJson;
            }
            catch (Exception)
            {
                json = null;
                return false;
            }
        }

        /// <summary>
        /// Second half: writes the JSON taken in step 1, outside the caller's lock.
        /// </summary>
        internal static Task TrySavingLockedStatefulAsJsonStep2(IStatefulAsJson obj, string json, AppFolder folder, string name, CompressionAlgorithm compressionAlgorithm)
            => TryWritingStateful(obj, json, folder, name, compressionAlgorithm);

        internal static async Task<T> TryLoadingStatefulAsJson<T>(AppFolder folder, string name, FilePresence presence, CompressionAlgorithm compressionAlgorithm) where T : IStatefulAsJson
        {
            var loaded = await TryLoading<T>(folder, name, presence, compressionAlgorithm).ConfigureAwait(false);
            if (loaded.Object != null)
                loaded.Object.StateJson = loaded.Json;
            return loaded.Object;
        }

        private static async Task<bool> TryWritingStateful(IStatefulAsJson obj, string json, AppFolder folder, string name, CompressionAlgorithm compressionAlgorithm)
        {
            if (!await TryWriting(json, folder, name, compressionAlgorithm).ConfigureAwait(false))
                return false;
            obj.StateJson = json;
            return true;
        }

        private static async Task<bool> TryWriting(string json, AppFolder folder, string name, CompressionAlgorithm compressionAlgorithm)
        {
            try
            {
                await FileManager.CreateFileAsyncSafe(folder, name, Encoding.UTF8.GetBytes(json), compressionAlgorithm).ConfigureAwait(false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the file, or its backup when that is all there is.
        /// </summary>
        private static async Task<ObjectAndJsonTuple<T>> TryLoading<T>(AppFolder folder, string name, FilePresence presence, CompressionAlgorithm compressionAlgorithm)
        {
            if (presence == FilePresence.NotFound)
                return new ObjectAndJsonTuple<T>();
            try
            {
                string path = presence == FilePresence.BackupFound ? name + FileManager.BackupSuffix : name;
                using Stream stream = Compression.GetDecompressionStreamFor(await FileManager.ReadFileToStreamAsync(folder, path).ConfigureAwait(false), compressionAlgorithm);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                string json = await reader.ReadToEndAsync().ConfigureAwait(false);
                return new ObjectAndJsonTuple<T> { Object = JsonConvert.DeserializeObject<T>(json), Json = json };
            }
            catch (Exception)
            {
                return new ObjectAndJsonTuple<T>();
            }
        }
    }
}
