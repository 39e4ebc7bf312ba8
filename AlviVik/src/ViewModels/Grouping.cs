/*
 * An observable collection of items tagged with a key, for grouped list binding; the key is fixed
 * at construction.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace AlviVik.ViewModels
{
    public class Grouping<K, T> : ObservableCollection<T>
    {
        public Grouping(K key)
        {
            Key = key;
        }

        public Grouping(K key, IEnumerable<T> items) : base(items)
        {
            Key = key;
        }

        public K Key { get; private set; }
    }
}
