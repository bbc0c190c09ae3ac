/*
 * Provides a set kept in key order by storing its items as keys of a SortedDictionary with a dummy
 * bool value. A helper builds a new set from clones of another set's items. Membership,
 * enumeration and copying all go through the dictionary's keys, so every view of the set follows
 * the comparer's sorted order and holds no duplicates. ICloneable<T> is the contract CloneAll
 * relies on.
 */
using System.Collections;
using System.Collections.Generic;

public static class ItemCloner
{
    /// <summary>
    /// Each item is cloned through Clone(null). Clones that compare equal collapse into one entry.
    /// </summary>
    public static OrderedSet<T> CloneAll<T>(OrderedSet<T> items) where T : ICloneable<T>
    {
        OrderedSet<T> set = new OrderedSet<T>();
        foreach (T item in items)
        {
            set.Add(item.Clone(null));
        }
        return set;
    }
}

/// <summary>
/// The bool values carry no meaning; only the keys matter. Enumeration, CopyTo and ReplaceWith all
/// see items in ascending order of the dictionary's comparer.
/// </summary>
public sealed class OrderedSet<T> : SortedDictionary<T, bool>, ICollection<T>, IEnumerable<T>, IEnumerable, bt<OrderedSet<T>>
{
    public void AddAll(IEnumerable<T> enumer)
    {
        foreach (T t in enumer)
        {
            this.Add(t);
        }
    }
    /// <summary>
    /// Writing through the indexer turns a duplicate add into a harmless overwrite.
    /// SortedDictionary.Add would instead throw for an existing key.
    /// </summary>
    public void Add(T key)
    {
        base[key] = false;
    }
    public bool Contains(T key)
    {
        return base.ContainsKey(key);
    }
    /// <summary>
    /// Writes the items in sorted order starting at index, with no bounds check up front. An array
    /// that is too short fails with IndexOutOfRangeException partway through, after some slots are
    /// already written.
    /// </summary>
    public void CopyTo(T[] array, int index)
    {
        foreach (KeyValuePair<T, bool> keyValuePair in (SortedDictionary<T, bool>)this)
        {
            array[index++] = keyValuePair.Key;
        }
    }
    public IEnumerator<T> GetEnumerator()
    {
        return Keys.GetEnumerator();
    }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return Keys.GetEnumerator();
    }
    public bool IsReadOnly
    {
        get
        {
            return false;
        }
    }
    /// <summary>
    /// Clears first and then adds each item through Add, so duplicates in items collapse into one
    /// entry.
    /// </summary>
    public void ReplaceWith(OrderedSet<T> items)
    {
        this.Clear();
        foreach (T t in items)
        {
            this.Add(t);
        }
    }
}

/// <summary>
/// An item that gives its own clone through Clone.
/// </summary>
public interface ICloneable<T>
{
    /// <summary>
    /// CloneAll passes null for state.
    /// </summary>
    T Clone(object state);
}

public interface bt<T>
{
}
