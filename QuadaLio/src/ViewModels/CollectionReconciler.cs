/*
 * Brings an observable collection into the order and content of a target list by keyed removals,
 * inserts, moves and in-place replacements, so bound views see step-by-step changes instead of a
 * reset.
 */
using System.Collections.ObjectModel;

namespace QuadaLio.ViewModels;

internal static class CollectionReconciler
{
    public static void Apply<T, TKey>(
        ObservableCollection<T> rows,
        IReadOnlyList<T> next,
        Func<T, TKey> key)
    {
        if (rows.SequenceEqual(next)) return;

        var nextOrder = next.Select(key).ToArray();
        var nextKeys = new HashSet<TKey>(nextOrder);
        // Duplicate target keys are rejected before any change; keys left in rows must also be
        // unique, or positions.Add throws.
        if (nextKeys.Count != nextOrder.Length)
        {
            throw new ArgumentException("Duplicate collection identity.", nameof(next));
        }

        for (var index = rows.Count - 1; index >= 0; index--)
        {
            if (!nextKeys.Contains(key(rows[index]))) rows.RemoveAt(index);
        }

        var positions = new Dictionary<TKey, int>(rows.Count);
        for (var index = 0; index < rows.Count; index++) positions.Add(key(rows[index]), index);

        for (var index = 0; index < next.Count; index++)
        {
            if (!positions.TryGetValue(nextOrder[index], out var current))
            {
                rows.Insert(index, next[index]);
                for (var row = index; row < rows.Count; row++) positions[key(rows[row])] = row;
            }
            else if (current != index)
            {
                // For rows [A, C] and next [C, A], C moves from 1 to 0, and only the span between
                // the old and new index is reindexed.
                rows.Move(current, index);
                for (var row = Math.Min(index, current); row <= Math.Max(index, current); row++)
                    positions[key(rows[row])] = row;
            }

            // When an item has the same key but is not equal, it is swapped in place.
            if (!EqualityComparer<T>.Default.Equals(rows[index], next[index])) rows[index] = next[index];
        }
    }
}
