/*
 * An observable collection that reorders itself in place by a key selector, ascending, descending
 * or with a comparer, through Move calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Torritix.Core
{
	public class SortableObservableCollection<T> : ObservableCollection<T>
	{
		public SortableObservableCollection(List<T> list) : base(list) { }

		public SortableObservableCollection(IEnumerable<T> collection) : base(collection) { }

		public void Sort<TKey>(Func<T, TKey> keySelector, ListSortDirection direction)
		{
			switch (direction)
			{
				case ListSortDirection.Ascending:
					{
						ApplySort(Items.OrderBy(keySelector));
						break;
					}
				case ListSortDirection.Descending:
					{
						ApplySort(Items.OrderByDescending(keySelector));
						break;
					}
			}
		}

		public void Sort<TKey>(Func<T, TKey> keySelector, IComparer<TKey> comparer)
		{
			ApplySort(Items.OrderBy(keySelector, comparer));
		}

		private void ApplySort(IEnumerable<T> sortedItems)
		{
			var sortedItemsList = sortedItems.ToList();

			foreach (var item in sortedItemsList)
			{
				// Items are placed in sorted order one at a time, each moved from its current
				// index to its target. Positions before it are already final, and observers get
				// Move notifications.
				Move(IndexOf(item), sortedItemsList.IndexOf(item));
			}
		}
	}
}
