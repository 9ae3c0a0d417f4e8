/*
 * Counts how many downloads in its collection are still pending and turns that count into three
 * lengths of summary text plus a visibility flag for binding. Through the collection's change
 * events it subscribes to PropertyChanged on each added item and unsubscribes from removed ones.
 * Any change in any item triggers a full rescan under a lock on the collection, and Refresh forces
 * the same rescan. Once a pending download has been seen, an empty queue reads "All downloads
 * completed." instead of blank.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

using Android.Runtime;

using DalbeNia.Booru.Models;
using DalbeNia.Emvvm.Base;

using Newtonsoft.Json;

namespace BooruNav.Models
{
    [Register("boorunav.Models.DownloadsSummary")]
    [Preserve(AllMembers = true)]
    internal sealed class DownloadsSummary : ObservableObject
    {
        private string shortestSummaryText;
        private string shortSummaryText;
        private string summaryText;
        private bool downloadTextIsVisible = false;
        /// <summary>
        /// This flag is set the first time any download is seen pending and is never reset, which
        /// changes what an empty queue shows.
        /// </summary>
        private bool hadAlreadyDownloadedOnce = false;

        /// <summary>
        /// A copy that has no reference to that which produced it.
        /// </summary>
        internal ObservableCollection<ImageDataItem> DownloadsItems
        {
            get
            {
                // The snapshot locks the same collection object as the rescan, so it cannot be
                // taken halfway through a recomputation.
                lock(Downloads)
				{
                    return new ObservableCollection<ImageDataItem>(Downloads.Select(di => di.ImageDataItem));
                }
            }
        }
        /// <summary>
        /// Item subscriptions follow this collection's CollectionChanged event, which the
        /// constructor hooks once.
        /// </summary>
        internal ObservableCollection<DownloadInfo> Downloads { get; set; } = new ObservableCollection<DownloadInfo>();

        internal string ShortestSummaryText
        {
            get
            {
                return shortestSummaryText;
            }
            private set
            {
                this.SetProperty(ref shortestSummaryText, value);
            }
        }
        internal string ShortSummaryText
        {
            get
            {
                return shortSummaryText;
            }
            private set
            {
                this.SetProperty(ref shortSummaryText, value);
            }
        }
        internal string SummaryText
        {
            get
            {
                return summaryText;
            }
            private set
            {
                summaryText = value; //Prevent download progress showing partially when switching summaries (would show download progress on [Page Number bar])
                OnPropertyChanged();
            }
        }
        internal bool DownloadTextIsVisible
        {
            get
            {
                return downloadTextIsVisible;
            }
            private set
            {
                this.SetProperty(ref downloadTextIsVisible, value);
            }
        }

        internal DownloadsSummary()
        {
            Downloads.CollectionChanged += Downloads_CollectionChanged;
        }
        ~DownloadsSummary()
        {
            Downloads.CollectionChanged -= Downloads_CollectionChanged;
        }

        private void Downloads_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add, Remove and Replace change item subscriptions; Move and Reset leave them as
            // they are.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (DownloadInfo downloadInfo in e.NewItems)
                    {
                        downloadInfo.PropertyChanged += DownloadInfo_PropertyChanged;
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (DownloadInfo downloadInfo in e.OldItems)
                    {
                        downloadInfo.PropertyChanged -= DownloadInfo_PropertyChanged;
                    }
                    break;
                case NotifyCollectionChangedAction.Replace:
                    foreach (DownloadInfo downloadInfo in e.OldItems)
                    {
                        downloadInfo.PropertyChanged -= DownloadInfo_PropertyChanged;
                    }
                    foreach (DownloadInfo downloadInfo in e.NewItems)
                    {
                        downloadInfo.PropertyChanged += DownloadInfo_PropertyChanged;
                    }
                    break;
            }
        }

        /// <summary>
        /// Sender and arguments are ignored, and every call rescans the whole collection.
        /// </summary>
        private void DownloadInfo_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
			lock (Downloads)
			{
                int count = 0;
                DownloadInfo last = null;
                int i = 0;
                // The first loop finds the first pending item, kept for its percentage, and counts
                // it; the manual i++ is needed because break skips the loop increment, so the
                // second loop counts only the items after it.
                for (; i < Downloads.Count; i++)
				{
					if (Downloads[i].IsPending)
                    {
                        last = Downloads[i];
                        count++;
                        i++;
                        break;
                    }
                }
                for (; i < Downloads.Count; i++)
                {
                    if (Downloads[i].IsPending)
                        count++;
                }
                if (count > 0 && !hadAlreadyDownloadedOnce)
                {
                    hadAlreadyDownloadedOnce = true;
                }
                // Example: items that are pending, finished, pending, pending give a count of 3
                // and the texts "3 downloads left...", "3..." and "3".
                switch (count)
                {
                    // With nothing pending, only SummaryText and visibility change; the short
                    // texts keep their last values.
                    case 0:
                        if (hadAlreadyDownloadedOnce)
                        {
                            SummaryText = "All downloads completed.";
                        }
                        else
                        {
                            SummaryText = "";
                        }
                        DownloadTextIsVisible = false;
                        break;
                    case 1:
                        // With one item at 42% the texts are "1 download left (42%)...", "42%..."
                        // and "42%".
                        SummaryText = string.Format("1 download left ({0}%)...", last.DownloadProgress);
                        ShortSummaryText = string.Format("{0}%...", last.DownloadProgress);
                        ShortestSummaryText = string.Format("{0}%", last.DownloadProgress);
                        DownloadTextIsVisible = true;
                        break;
                    default:
                        SummaryText = string.Format("{0} downloads left...", count);
                        ShortSummaryText = string.Format("{0}...", count);
                        ShortestSummaryText = string.Format("{0}", count);
                        DownloadTextIsVisible = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Force show relevant info.
        /// </summary>
        internal void Refresh()
        {
			lock (Downloads)
			{
                // The lock is re-entered inside the handler, which Monitor allows on the same
                // thread; the sender is the first item or null and is not read.
                DownloadInfo_PropertyChanged(Downloads.Count > 0 ? Downloads[0] : null, new PropertyChangedEventArgs(nameof(DownloadInfo.DownloadProgress)));
            }
        }
    }
}
