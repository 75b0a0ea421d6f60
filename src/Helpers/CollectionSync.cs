using System.Collections.ObjectModel;

namespace MiteZo.Helpers;

public static class CollectionSync
{
    /// <summary>
    /// Brings target into the order of source without replacing the collection, so bindings to it
    /// stay. Items are matched to source entries by reference through keyOf; a matched item is
    /// kept (moved if needed), a source entry with no item gets one from create, and items left
    /// over are removed and handed to onRemoved.
    /// </summary>
    public static void SyncInPlace<TItem, TSource>(
        IList<TItem> target,
        IList<TSource> source,
        Func<TItem, TSource> keyOf,
        Func<TSource, TItem> create,
        Action<TItem>? onRemoved)
        where TSource : class
    {
        for (int i = 0; i < source.Count; i++)
        {
            var wanted = source[i];

            // Only the part not yet placed is searched, so an entry listed twice gets two items.
            int found = -1;
            for (int j = i; j < target.Count; j++)
            {
                if (ReferenceEquals(keyOf(target[j]), wanted))
                {
                    found = j;
                    break;
                }
            }

            if (found == i)
            {
                continue;
            }

            if (found < 0)
            {
                target.Insert(i, create(wanted));
            }
            else if (target is ObservableCollection<TItem> observable)
            {
                // Move keeps the item's selection in a bound list; remove and insert would drop it.
                observable.Move(found, i);
            }
            else
            {
                var item = target[found];
                target.RemoveAt(found);
                target.Insert(i, item);
            }
        }

        while (target.Count > source.Count)
        {
            var removed = target[target.Count - 1];
            target.RemoveAt(target.Count - 1);
            onRemoved?.Invoke(removed);
        }
    }
}
