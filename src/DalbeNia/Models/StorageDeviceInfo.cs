/*
 * Holds one storage volume's name, paths, default flag and byte counts as observable properties,
 * each setter storing through SetProperty so bound views can follow changes.
 */
using DalbeNia.Emvvm.Base;

namespace DalbeNia.Models
{
    /// <summary>
    /// A storage volume that downloads can be saved to. UsagePercentage is a fraction from 0 to 1,
    /// or negative when unknown.
    /// </summary>
    public class StorageDeviceInfo : ObservableObject
    {
        private string name;
        private string path;
        private string displayPath;
        private bool isDefault;
        private long totalSpaceBytes;
        private long usedSpaceBytes;
        /// <summary>
        /// Starts at -1, so a volume whose usage has not been measured yet reads as unknown instead
        /// of empty.
        /// </summary>
        private double usagePercentage = -1;

        public string Name { get => name; set => SetProperty(ref name, value); }
        public string Path { get => path; set => SetProperty(ref path, value); }
        public string DisplayPath { get => displayPath; set => SetProperty(ref displayPath, value); }
        public bool IsDefault { get => isDefault; set => SetProperty(ref isDefault, value); }
        public long TotalSpaceBytes { get => totalSpaceBytes; set => SetProperty(ref totalSpaceBytes, value); }
        public long UsedSpaceBytes { get => usedSpaceBytes; set => SetProperty(ref usedSpaceBytes, value); }
        /// <summary>
        /// As a fraction, 0.25 means a quarter of the space is used; show it as a percentage by
        /// multiplying by 100.
        /// </summary>
        public double UsagePercentage { get => usagePercentage; set => SetProperty(ref usagePercentage, value); }
    }
}
