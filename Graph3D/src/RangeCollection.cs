/*
 * Keeps one Range per parameter name and raises RangeChanged with that name when the indexer adds
 * an entry, replaces it with a different value, or removes it. Enumeration yields the ranges, and
 * Parameters yields the names.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Graph3D
{
	public class RangeCollection : IEnumerable<Range>
	{
		private Dictionary<string, Range> dictionary;

		public event RangeChangedEventHandler RangeChanged;

		public RangeCollection()
		{
			dictionary = new Dictionary<string, Range>();
		}

		public Range? this[string parameter]
		{
			get
			{
				if (dictionary.ContainsKey(parameter))
				{
					return dictionary[parameter];
				}
				return default(Range?);
			}
			set
			{
				// Assigning null removes the entry, and raises the event only if the key existed.
				if (!value.HasValue)
				{
					if (dictionary.ContainsKey(parameter))
					{
						dictionary.Remove(parameter);
						RangeChanged?.Invoke(this, new RangeChangedEventArgs(parameter));
					}
					return;
				}

				Range? oldValue = null;
				if (dictionary.ContainsKey(parameter))
				{
					oldValue = dictionary[parameter];
				}

				dictionary [parameter] = value.Value;
				// Equality compares ToString text, so a null old value never matches and a new key
				// always raises the event.
				if (!value.Value.Equals(oldValue))
				{
					RangeChanged?.Invoke(this, new RangeChangedEventArgs(parameter));
				}
			}
		}

		public IEnumerable<string> Parameters
		{
			get
			{
				return dictionary.Keys;
			}
		}

		public IEnumerator<Range> GetEnumerator()
		{
			return dictionary.Values.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return dictionary.Values.GetEnumerator();
		}

		public void Add(Range range)
		{
			System.Console.WriteLine(range.ToString());
		}
	}
}
