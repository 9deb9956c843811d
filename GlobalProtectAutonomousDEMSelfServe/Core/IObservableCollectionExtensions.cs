/*
 * Helpers that fill an ObservableCollection from a sequence one item at a time, so each item
 * raises its own add notification.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace GlobalProtectAutonomousDEMSelfServe.Core
{
    public static class IObservableCollectionExtensions
    {
        /// <summary>
        /// Clears the collection, then re-adds everything, so observers see a reset followed by the
        /// adds; an empty sequence leaves it empty.
        /// </summary>
        public static void Assign<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            collection.Clear();
            collection.Add(items);
        }

        public static void Add<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }
    }
}
