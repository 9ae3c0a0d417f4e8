using System;
using System.Collections;

namespace DalbeNia.Helpers
{
    /// <summary>
    /// Releases fields that hold views, commands, collections and other disposable objects, and
    /// clears the field so the object can be collected.
    /// </summary>
    internal static class GCHelper
    {
        /// <summary>
        /// Disposes <paramref name="obj"/> when it is disposable (with <paramref name="disposeItems"/>,
        /// also each disposable item it enumerates) and sets the field to null. Returns whether
        /// anything was disposed.
        /// </summary>
        internal static bool DisposeAndSetNull<T>(ref T obj, bool disposeItems = false)
        {
            T current = obj;
            obj = default;
            if (current == null)
                return false;

            bool disposed = false;
            // The items are taken before the container is disposed, since a disposed container
            // may no longer enumerate.
            if (disposeItems && current is IEnumerable items)
            {
                var snapshot = new ArrayList();
                foreach (object item in items)
                    snapshot.Add(item);
                foreach (object item in snapshot)
                    disposed |= TryDispose(item);
                if (current is IList list && !list.IsFixedSize && !list.IsReadOnly)
                    list.Clear();
            }
            disposed |= TryDispose(current);
            return disposed;
        }

        /// <summary>
        /// Empties a list or collection (fixed-size ones, such as arrays, are left as they are)
        /// and sets the field to null.
        /// </summary>
        internal static void ClearAndSetNull<T>(ref T collection)
        {
            T current = collection;
            collection = default;
            if (current is IList list && !list.IsFixedSize && !list.IsReadOnly)
                list.Clear();
        }

        private static bool TryDispose(object obj)
        {
            if (obj is not IDisposable disposable)
                return false;
            try
            {
                disposable.Dispose();
                return true;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }
    }
}
