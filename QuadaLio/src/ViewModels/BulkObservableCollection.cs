/*
 * Extends ObservableCollection with ReplaceAll, which refills the backing Items list directly so
 * no per-item events are raised. It then sends one Count notification, one indexer notification
 * and one Reset. InsertRange, by contrast, goes through InsertItem and raises one Add per item.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace QuadaLio.ViewModels;

/// <summary>
/// 高密度消息列表使用的可观察集合。CollectionChanged 语义仍与标准 ObservableCollection 对齐，
/// 批量替换时改为一次 Reset，避免 Avalonia ListBox 逐项物理移动造成的首屏动画。
/// </summary>
internal sealed class BulkObservableCollection<T> : ObservableCollection<T>
{
    public void ReplaceAll(IReadOnlyList<T> items)
    {
        // Applies the same reentrancy guard as the base mutators, because Items is edited directly
        // here.
        CheckReentrancy();
        Items.Clear();
        for (var index = 0; index < items.Count; index++)
        {
            Items.Add(items[index]);
        }

        RaiseReset();
    }

    public void InsertRange(int index, IReadOnlyList<T> items)
    {
        if (items.Count == 0)
        {
            return;
        }

        // Item k is placed at index + k, so inserting two items at 3 puts them at 3 and 4.
        for (var offset = 0; offset < items.Count; offset++)
        {
            InsertItem(index + offset, items[offset]);
        }
    }

    private void RaiseReset()
    {
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
