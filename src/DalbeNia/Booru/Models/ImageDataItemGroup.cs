/*
 * Each group is a window [FromPosition, ToPosition) into one flat observable list that all groups
 * share. Adding through a group inserts into the flat list and then shifts the windows of every
 * group in the shared group list. Removals made on the flat list are tracked by each group's own
 * CollectionChanged handler. Add and Insert take the flat-list lock and the group-list lock one
 * after the other.
 */
using DalbeNia.Booru.Enums;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace DalbeNia.Booru.Models
{
    internal class ImageDataItemGroup : IDisposable
    {
        private List<ImageDataItemGroup> _groupedItemsSource;
        private ObservableCollection<object> _ungroupedItems;

        internal int Order { get; set; }
        internal string DateLabel { get; set; }
        internal int HeaderHeight { get; set; } = 30;

        internal ImageDataItemGroup(List<ImageDataItemGroup> groupedItemsSource, ObservableCollection<object> ungroupedItems)
        {
            _groupedItemsSource = groupedItemsSource;
            _ungroupedItems = ungroupedItems;
            FromPosition = 0;
            ToPosition = 0;
            _ungroupedItems.CollectionChanged += UngroupedItems_CollectionChanged;
        }

        /// <summary>
        /// Places this still-empty group at position and moves both ends of every group whose
        /// window ends after position forward by one. A group whose ToPosition equals position is
        /// not moved, so this group stays put. Example: groups [0,4) and [4,6), SetPosition(4)
        /// leaves the first alone and makes the second [5,7).
        /// </summary>
        internal void SetPosition(int position)
        {
            FromPosition = position;
            ToPosition = position;
            lock (_groupedItemsSource)
            {
                foreach (ImageDataItemGroup group in _groupedItemsSource)
                {
                    if (position < group.ToPosition)
                    {
                        group.FromPosition++;
                        group.ToPosition++;
                    }
                }
            }
        }

        /// <summary>
        /// Only Remove is handled here. Add notifications raised by the list itself change nothing;
        /// inserts are handled by UpdatePositionsForInsert.
        /// </summary>
        private void UngroupedItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                    lock (_groupedItemsSource)
                    {
                        // A removal before the window start moves the start back. A removal
                        // before the end moves the end back. Each shift equals the number
                        // of items removed.
                        if (e.OldStartingIndex < FromPosition)
                        {
                            // Example: with the window [5,10), removing one item at index 3 gives
                            // [4,9); removing it at index 7 gives [5,9).
                            FromPosition -= e.OldItems.Count;
                        }
                        if (e.OldStartingIndex < ToPosition)
                        {
                            ToPosition -= e.OldItems.Count;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// A group starting at the insert point moves forward unless it is this group, so an insert
        /// at this group's start stays in this group while a neighbour starting there is pushed
        /// back. ToPosition uses &lt;=, so an insert at a window's end grows that window. Example:
        /// A [0,3) and B [3,5); A adds at 3, giving A [0,4) and B [4,6).
        /// </summary>
        private void UpdatePositionsForInsert(int position, int count)
        {
            lock (_groupedItemsSource)
            {
                foreach (var group in _groupedItemsSource)
                {
                    if (position < group.FromPosition || (position == group.FromPosition && group != this))
                    {
                        group.FromPosition += count;
                    }
                    if (position <= group.ToPosition)
                    {
                        group.ToPosition += count;
                    }
                }
            }
        }

        internal int Count => ToPosition - FromPosition;
        internal int FromPosition { get; set; }
        internal int ToPosition { get; set; }

        /// <summary>
        /// Inserts at the window's end, or appends when the window reaches the end of the flat
        /// list. The shift uses ToPosition as it was before the insert, because the list's own Add
        /// notification does not move it.
        /// </summary>
        internal void Add(ImageDataItem idi)
        {
            lock (_ungroupedItems)
            {
                if (ToPosition < _ungroupedItems.Count)
                {
                    _ungroupedItems.Insert(ToPosition, idi);
                }
                else
                {
                    _ungroupedItems.Add(idi);
                }
            }

            UpdatePositionsForInsert(ToPosition, 1);
        }

        /// <summary>
        /// insertAt counts from FromPosition. An insert at 0 becomes the group's first item,
        /// because UpdatePositionsForInsert keeps this group's start in place.
        /// </summary>
        internal void Insert(int insertAt, ImageDataItem idi)
        {
            lock (_ungroupedItems)
            {
                if (FromPosition + insertAt < _ungroupedItems.Count)
                {
                    _ungroupedItems.Insert(FromPosition + insertAt, idi);
                }
                else
                {
                    _ungroupedItems.Add(idi);
                }
            }

            UpdatePositionsForInsert(FromPosition + insertAt, 1);
        }

        /// <summary>
        /// index counts from FromPosition. Any index at or past the window end, or past the flat
        /// list's length, throws IndexOutOfRangeException. An entry that is not an ImageDataItem
        /// comes back as null.
        /// </summary>
        internal ImageDataItem this[int index]
        {
            get
            {
                var indexInListWrapper = FromPosition + index;

                if (indexInListWrapper < ToPosition)
                {
                    if (indexInListWrapper < _ungroupedItems.Count)
                    {
                        return _ungroupedItems[indexInListWrapper] as ImageDataItem;
                    }
                }

                throw new IndexOutOfRangeException();
            }
        }

        /// <summary>
        /// After this the group holds no lists, so it must not be used again.
        /// </summary>
        public void Dispose()
        {
            _ungroupedItems.CollectionChanged -= UngroupedItems_CollectionChanged;
            _ungroupedItems = null;
            _groupedItemsSource = null;
        }
    }
}
