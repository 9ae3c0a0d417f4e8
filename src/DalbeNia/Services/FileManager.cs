using DalbeNia.Enums;
using DalbeNia.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DalbeNia.Services
{
    /// <summary>
    /// The app's folders and files on the device. Every <see cref="AppFolder"/> but
    /// BooruNavPictures is a folder under the app's private files folder (Private is that folder
    /// itself); BooruNavPictures is "BooruNav" under the device's public pictures folder, usable
    /// once <see cref="Initialize"/> has run. Paths are relative to the folder.
    /// <para/>Safe writes go to "name.tmp"; the old file is kept as "name.bak" until the new one
    /// is in place, so a "name.bak" without "name" means the last write was interrupted.
    /// </summary>
    internal static class FileManager
    {
        internal const string TempSuffix = ".tmp";
        internal const string BackupSuffix = ".bak";

        private static string privateRoot;
        private static string picturesRoot;
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> writeGates = new ConcurrentDictionary<string, SemaphoreSlim>();

        /// <summary>
        /// True once the public pictures folder has been opened for downloads.
        /// </summary>
        internal static bool CanSaveDownloads { get; private set; }

        internal static ObservableCollection<StorageDeviceInfo> StorageDeviceInfos { get; } = new ObservableCollection<StorageDeviceInfo>();

        /// <summary>
        /// Opens the private folders and measures the storage they are on.
        /// </summary>
        internal static Task Preinitialize()
        {
            privateRoot = Android.App.Application.Context.FilesDir.AbsolutePath;
            foreach (AppFolder folder in Enum.GetValues<AppFolder>().Where(f => f != AppFolder.BooruNavPictures))
                Directory.CreateDirectory(GetItemPath(folder, string.Empty));
            UpdateStorageInfo();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Opens (creating it if needed) the public folder downloads are saved to; throws when it
        /// cannot be created.
        /// </summary>
        internal static Task Initialize()
        {
            string pictures = Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryPictures).AbsolutePath;
            picturesRoot = Directory.CreateDirectory(Path.Combine(pictures, "BooruNav")).FullName;
            CanSaveDownloads = true;
            UpdateStorageInfo();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Refreshes the size and usage of the storage the app writes to (the downloads folder's
        /// once opened, else the private folder's). Its Path "/" is the default storage path.
        /// </summary>
        internal static void UpdateStorageInfo()
        {
            string root = picturesRoot ?? privateRoot;
            if (root == null)
                return;
            var drive = new DriveInfo(root);
            StorageDeviceInfo info = StorageDeviceInfos.FirstOrDefault();
            if (info == null)
                StorageDeviceInfos.Add(info = new StorageDeviceInfo { Name = "Device storage", Path = "/", IsDefault = true });
            info.DisplayPath = root;
            info.TotalSpaceBytes = drive.TotalSize;
            info.UsedSpaceBytes = drive.TotalSize - drive.AvailableFreeSpace;
            info.UsagePercentage = drive.TotalSize > 0 ? (double)info.UsedSpaceBytes / drive.TotalSize : -1;
        }

        /// <summary>
        /// The full path of an item; with <paramref name="asUri"/>, as a "file://" URI.
        /// </summary>
        internal static string GetItemPath(AppFolder folder, string path, bool asUri = false)
        {
            string root = folder switch
            {
                AppFolder.Private => privateRoot,
                AppFolder.BooruNavPictures => picturesRoot,
                _ => Path.Combine(privateRoot, folder.ToString())
            };
            string fullPath = string.IsNullOrEmpty(path) ? root : Path.Combine(root, path);
            return asUri ? new Uri(fullPath).AbsoluteUri : fullPath;
        }

        internal static Android.Net.Uri GetItemAUri(AppFolder folder, string path)
            => Android.Net.Uri.Parse(GetItemPath(folder, path, true));

        internal static Task<bool> ExistsAsync(AppFolder folder, string path)
        {
            string fullPath = GetItemPath(folder, path);
            return Task.FromResult(File.Exists(fullPath) || Directory.Exists(fullPath));
        }

        /// <summary>
        /// Deletes a file, or a folder with everything in it; a missing item is not an error.
        /// </summary>
        internal static Task DeleteAsync(AppFolder folder, string path)
        {
            string fullPath = GetItemPath(folder, path);
            if (Directory.Exists(fullPath))
                Directory.Delete(fullPath, true);
            else
                File.Delete(fullPath);
            return Task.CompletedTask;
        }

        internal static Task CreateOrOpenFolderAsync(AppFolder folder, string path)
        {
            Directory.CreateDirectory(GetItemPath(folder, path));
            return Task.CompletedTask;
        }

        internal static Task<Stream> ReadFileToStreamAsync(AppFolder folder, string path)
            => Task.FromResult<Stream>(File.OpenRead(GetItemPath(folder, path)));

        /// <summary>
        /// Creates (or empties) the file, creating its folder if needed, and opens it for writing.
        /// </summary>
        internal static Task<Stream> CreateFileStreamAsync(AppFolder folder, string path)
        {
            string fullPath = GetItemPath(folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            return Task.FromResult<Stream>(new FileStream(fullPath, FileMode.Create, FileAccess.Write));
        }

        internal static Task CreateFileAsyncSafe(AppFolder folder, string path, byte[] content, CompressionAlgorithm compressionAlgorithm = CompressionAlgorithm.None)
            => CreateFileAsyncSafe(folder, path, new MemoryStream(content), compressionAlgorithm);

        /// <summary>
        /// Writes the rest of <paramref name="content"/> (compressed as asked) to the file,
        /// replacing it only once the whole content is written. Writes to one file run one at a
        /// time.
        /// </summary>
        internal static async Task CreateFileAsyncSafe(AppFolder folder, string path, Stream content, CompressionAlgorithm compressionAlgorithm = CompressionAlgorithm.None)
        {
            string fullPath = GetItemPath(folder, path);
            SemaphoreSlim gate = writeGates.GetOrAdd(fullPath, _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
                using (var file = new FileStream(fullPath + TempSuffix, FileMode.Create, FileAccess.Write))
                using (Stream target = Compression.GetCompressionStreamFor(file, compressionAlgorithm))
                    await content.CopyToAsync(target).ConfigureAwait(false);
                if (File.Exists(fullPath))
                    File.Move(fullPath, fullPath + BackupSuffix, true);
                File.Move(fullPath + TempSuffix, fullPath);
                File.Delete(fullPath + BackupSuffix);
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// Renames a file within its folder.
        /// </summary>
        internal static Task RenameAsync(AppFolder folder, string path, string newName)
        {
            string fullPath = GetItemPath(folder, path);
            File.Move(fullPath, Path.Combine(Path.GetDirectoryName(fullPath), newName));
            return Task.CompletedTask;
        }

        internal static Task UpdateModifiedTimestampAsync(AppFolder folder, string path)
        {
            File.SetLastWriteTime(GetItemPath(folder, path), DateTime.Now);
            return Task.CompletedTask;
        }

        internal static Task<long> GetFileSizeAsync(AppFolder folder, string path)
            => Task.FromResult(new FileInfo(GetItemPath(folder, path)).Length);

        /// <summary>
        /// Replaces the characters that file systems refuse (and control characters) with '_'.
        /// </summary>
        internal static string GetValidFilenameFor(string name)
        {
            var result = new StringBuilder(name.Length);
            foreach (char c in name)
                result.Append(char.IsControl(c) || "\\/:*?\"<>|".IndexOf(c) >= 0 ? '_' : c);
            return result.ToString();
        }

        /// <summary>
        /// A deep copy made by a JSON round trip (so only what is serialized is copied).
        /// </summary>
        internal static T GetDuplicateOfObjectUsingJSON<T>(T obj)
            => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(obj));

        /// <summary>
        /// Reads every JSON file directly in <paramref name="path"/>; the names returned are
        /// relative to <paramref name="folder"/>. Files that cannot be read are skipped.
        /// </summary>
        internal static async Task<IEnumerable<(string name, T obj)>> ReadObjectsFromJSONFolderAsync<T>(AppFolder folder, string path, CompressionAlgorithm compressionAlgorithm)
        {
            var results = new List<(string name, T obj)>();
            string fullPath = GetItemPath(folder, path);
            if (!Directory.Exists(fullPath))
                return results;
            foreach (string file in Directory.GetFiles(fullPath).Where(f => !f.EndsWith(TempSuffix) && !f.EndsWith(BackupSuffix)))
            {
                try
                {
                    using Stream stream = Compression.GetDecompressionStreamFor(File.OpenRead(file), compressionAlgorithm);
                    using var reader = new StreamReader(stream);
                    T obj = JsonConvert.DeserializeObject<T>(await reader.ReadToEndAsync().ConfigureAwait(false));
                    if (obj != null)
                        results.Add((Path.Combine(path, Path.GetFileName(file)), obj));
                }
                catch (Exception) { }
            }
            return results;
        }
    }
}
