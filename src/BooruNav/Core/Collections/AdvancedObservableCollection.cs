/*
 * Tracks whether any CollectionChanged event has fired, so NotifyUpdated can raise Updated once
 * for a batch of edits and then clear the flag. SmartReplace makes the contents match a new
 * sequence and raises item events only where positions differ.
 */
using Android.Runtime;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace BooruNav.Core.Collections
{
    [Register("boorunav.Core.Collections.AdvancedObservableCollection")]
    public class AdvancedObservableCollection<T> : ObservableCollection<T> where T : IEquatable<T>
    {
        bool thereWereChanges;

        public AdvancedObservableCollection()
        {
            CollectionChanged += (o, e) => { thereWereChanges = true; };
        }

        public event Action Updated;

        public void NotifyUpdated()
        {
            if (thereWereChanges)
            {
                this.Updated?.Invoke();
                thereWereChanges = false;
            }
        }

        /// <summary>
        /// Keeps the longest equal prefix untouched, overwrites later positions with SetItem,
        /// appends any surplus, then trims the tail. Example: [A,B,C] replaced by [A,X] keeps A,
        /// sets index 1 to X, then removes C at index 2.
        /// </summary>
        public void SmartReplace(IEnumerable<T> newItems)
        {
            var i = 0;
            bool alreadyWasChanged = false, readyForAdd = false;
            var count = 0;
            foreach (var item in newItems)
            {
                count++;
                if (!alreadyWasChanged)
                {
                    if (i < Items.Count && Items[i].Equals(item))
                    {
                        i++;
                        continue;
                    }
                    else
                    {
                        alreadyWasChanged = true;
                    }
                }

                if (!readyForAdd)
                {
                    if (i < Items.Count)
                    {
                        SetItem(i++, item);
                        continue;
                    }
                    else
                    {
                        readyForAdd = true;
                    }
                }

                Add(item);
            }

            // An empty sequence clears everything with one Clear call.
            if (count == 0)
                Clear();
            else
                while (Items.Count > count)
                    RemoveAt(i);
        }
    }
}
