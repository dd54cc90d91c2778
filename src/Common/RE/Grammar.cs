/*
 * Keeps an insertion-ordered list of expression strings, each with one MatchAction that callers
 * configure fluently (capture tag, greediness, callback, follow-up grammar). Lookups go through an
 * open-addressing hash table of entry indexes that is built lazily on the first search and then
 * kept up to date by Add until the entry array grows. ExpressionCollection and
 * MatchActionCollection are views over the live entries, so they reflect later Adds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace RALRAREX.Common.RE
{
	public class Grammar: IEnumerable<KeyValuePair<string, Grammar.MatchAction>>
	{
		struct Entry
		{
			public string Expression;
			public MatchAction Action;
		}

		int _counter;
		Entry[] _entries;
		int _shift;
		int[] _hashTable;

		/// <summary>
		/// Sizes the table from the entry array's capacity, not the count, so it stays below
		/// two-thirds full and probing always reaches an empty slot. The step is the prime just
		/// below the prime table size, so stepping visits every slot. Slots hold index + 1, so 0
		/// marks an empty slot.
		/// </summary>
		void RebuildLookupTable()
		{
			_hashTable = null;
			if (_counter == 0)
				return;
			_hashTable = new int[MathM.GetNextPrime(_entries.Length * 3 >> 1)];
			_shift = MathM.GetPriorPrime(_hashTable.Length);
			for (int i = 0; i < _counter; i++)
			{
				int j = (int)((uint)_entries[i].Expression.GetHashCode() % (uint)_hashTable.Length);
				while (_hashTable[j] != 0)
					j = (j + _shift) % _hashTable.Length;
				_hashTable[j] = 1 + i;
			}
		}

		public Grammar()
		{
			Mode = GrammarMode.Default;
		}

		public Grammar(GrammarMode mode)
		{
			Mode = mode;
		}

		public GrammarMode Mode { get; set; }

		public int Count
		{
			get
			{
				return _counter;
			}
		}

		/// <summary>
		/// A null expression gives null, and a duplicate returns the existing action, so repeated
		/// Adds configure the same entry.
		/// </summary>
		public MatchAction Add(string expr)
		{
			int index;
			if (expr == null)
				return null;
			if (0 <= (index = Find(expr)))
				return _entries[index].Action;
			// The table's size depends on the array's capacity, so it is dropped on growth and
			// rebuilt on the next Find; 8 entries grow to 16.
			if (_entries == null || _entries.Length == _counter)
			{
				Array.Resize(ref _entries, Math.Max(8, _counter << 1));
				_hashTable = null;
			}
			index = _counter++;
			MatchAction action = new MatchAction();
			_entries[index] = new Entry
			{
				Expression = expr,
				Action = action
			};
			// When the table exists, the new entry is placed with the same probe sequence that
			// Find follows.
			if (_hashTable != null)
			{
				int j = (int)((uint)expr.GetHashCode() % (uint)_hashTable.Length);
				while (_hashTable[j] != 0)
					j = (j + _shift) % _hashTable.Length;
				_hashTable[j] = 1 + index;
			}
			return action;
		}

		public MatchAction this[string expr]
		{
			get
			{
				int index = Find(expr);
				return 0 <= index ? _entries[index].Action : null;
			}
		}

		public bool Contains(string expr)
		{
			return 0 <= Find(expr);
		}

		public int Find(string expr)
		{
			if (expr == null || _counter == 0)
				return -1;
			// One entry is compared directly, so no table is built for it.
			if (_counter == 1)
				return expr.Equals(_entries[0].Expression) ? 0 : -1;
			if (_hashTable == null)
				RebuildLookupTable();
			int hash = expr.GetHashCode();
			int i = (int)((uint)hash % (uint)_hashTable.Length);
			// A slot value of 0 gives j = -1 and ends the probe; the cheap hash check runs before
			// the full string comparison.
			for (int j = _hashTable[i] - 1; 0 <= j; i = (i + _shift) % _hashTable.Length, j = _hashTable[i] - 1)
				if (hash == _entries[j].Expression.GetHashCode() && expr.Equals(_entries[j].Expression))
					return j;
			return -1;
		}

		public ExpressionCollection Expressions
		{
			get
			{
				return new ExpressionCollection(this);
			}
		}

		public MatchActionCollection MatchActions
		{
			get
			{
				return new MatchActionCollection(this);
			}
		}

		public IEnumerator<KeyValuePair<string, MatchAction>> GetEnumerator()
		{
			for (int i = 0; i < _counter; ++i)
				yield return new KeyValuePair<string, MatchAction>(_entries[i].Expression, _entries[i].Action);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public class MatchAction
		{
			public MatchAction()
			{
				;
			}

			public MatchAction Capture(bool greedy, object tag = null)
			{
				// An earlier tag is kept when none is passed, and a new object is made when
				// neither exists, so Tag is never null after Capture.
				Tag = tag ?? Tag ?? new object();
				Greedy = greedy;
				return this;
			}

			public MatchAction Capture(object tag = null)
			{
				Tag = tag ?? Tag ?? new object();
				return this;
			}

			public MatchAction Callback(Action<Match> handler)
			{
				// Handlers combine with +=, so repeated calls add to the handler instead of
				// replacing it.
				Handler += handler;
				return this;
			}

			public MatchAction ContinueWith(Grammar grammar)
			{
				Successor = grammar;
				return this;
			}

			public bool Greedy { get; set; }
			public object Tag { get; set; }
			public Grammar Successor { get; set; }
			public Action<Match> Handler { get; set; }
		}

		public struct ExpressionCollection: IReadOnlyList<string>
		{
			readonly Grammar _grammar;

			public ExpressionCollection(Grammar grammar)
			{
				_grammar = grammar;
			}

			public string this[int index]
			{
				get
				{
					if (index < 0 || _grammar._counter <= index)
						throw new IndexOutOfRangeException();
					return _grammar._entries[index].Expression;
				}
			}

			public int Count
			{
				get
				{
					return _grammar._counter;
				}
			}

			public IEnumerator<string> GetEnumerator()
			{
				for (int i = 0; i < _grammar._counter; ++i)
					yield return _grammar._entries[i].Expression;
			}

			IEnumerator IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}
		}

		public struct MatchActionCollection: IReadOnlyList<MatchAction>
		{
			readonly Grammar _grammar;

			public MatchActionCollection(Grammar grammar)
			{
				_grammar = grammar;
			}

			public MatchAction this[int index]
			{
				get
				{
					if (index < 0 || _grammar._counter <= index)
						throw new IndexOutOfRangeException();
					return _grammar._entries[index].Action;
				}
			}

			public int Count
			{
				get
				{
					return _grammar._counter;
				}
			}

			public IEnumerator<MatchAction> GetEnumerator()
			{
				for (int i = 0; i < _grammar._counter; ++i)
					yield return _grammar._entries[i].Action;
			}

			IEnumerator IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}
		}
	}
}
