using System;
using System.Linq;

namespace RALRAREX.Common.RE
{
	sealed class BitmapMatcher: Matcher
	{
		readonly ulong[] _masks;
		ulong _terminal;
		ulong _status;
		ulong _postponed;
		long _position;
		STuple<object, Action<Match>, FixedCaptureDefinition[]>[] _matchesDef;
		LinkedMatch _firstMatch;
		LinkedMatch _recentMatch;

		BitmapMatcher(ulong[] masks, ulong terminal, STuple<object, Action<Match>, FixedCaptureDefinition[]>[] matchesDef)
		{
			_masks = masks;
			_terminal = terminal;
			int n = MathM.NumBitsSet(terminal);
			if (matchesDef.Length == n)
				_matchesDef = matchesDef;
			else
			{
				_matchesDef = new STuple<object, Action<Match>, FixedCaptureDefinition[]>[n];
				// The factory array grows ahead of use, so only the first n slots, one per
				// terminal bit, are kept.
				Array.Copy(matchesDef, _matchesDef, n);//n < matchesDef.Length
			}
		}

		public class Factory: Matcher.Factory
		{
			readonly ulong[] _masks;
			ulong _terminal;
			STuple<object, Action<Match>, FixedCaptureDefinition[]>[] _matchesDef;

			public Factory()
			{
				// Slots 0 to 255 hold per-byte masks; slot 255 + d holds the bits of pattern
				// positions at depth d from a pattern end.
				_masks = new ulong[321];
			}

			//pattern has a positive length
			public void AddPattern(byte[] patternDef, int patternLength, object tag, Action<Match> handler, FixedCaptureDefinition[] captureDef)
			{
				// Each pattern takes patternLength consecutive bits above the highest terminal bit
				// so far; all patterns together must fit in 64 bits.
				int i = MathM.FloorLog2(_terminal) + patternLength - 1;
				if (64 <= i)
					throw new ArgumentException("maximum capacity of patterns is reached");
				ulong termBit = 1ul << i, posBit = 0ul;
				_terminal |= termBit;
				// The definition is read from its end: each position is ranges as min,max pairs
				// followed by the range count, and the last position gets the highest bit.
				for (int j = patternDef.Length; 0 < j;)
				{
					for (int k = patternDef[--j]; 0 <= --k; )
					{
						int shiftMax = patternDef[--j];
						int shiftMin = patternDef[--j];
						do
							_masks[shiftMin++] |= termBit;
						while (shiftMin <= shiftMax);
					}
					posBit |= termBit;
					_masks[255 + patternLength--] |= posBit;
					termBit >>= 1;
				}
				i = MathM.NumBitsSet(_terminal) - 1;
				if (_matchesDef == null || _matchesDef.Length <= i)
					Array.Resize(ref _matchesDef, Math.Max(4, i * 2));
				_matchesDef[i] = STuple.New(tag, handler, captureDef);
			}

			public override Matcher New()
			{
				return new BitmapMatcher(_masks, _terminal, _matchesDef);
			}

			public override int SizeOfSharedData
			{
				get
				{
					return _masks.Length;
				}
			}
		}

		//length of the longest pattern
		public override int MinBufferLength
		{
			get
			{
				// Terminal bits mark pattern ends, so the gap between adjacent terminal bits gives
				// each pattern's length; the widest gap wins.
				ulong terminal = _terminal;
				if (terminal == 0ul)
					return 0;
				ulong
					widestGap = 0ul,
					postTerm = MathM.FloorPower2(terminal);

				for (ulong currTerm; postTerm < terminal; postTerm = currTerm)
				{
					terminal -= postTerm;
					currTerm = MathM.FloorPower2(terminal);
					widestGap = Math.Max(widestGap, postTerm/currTerm);
				}
				return MathM.NumBitsSet(Math.Max(widestGap, postTerm << 1) - 1);
			}
		}

		public override bool HasMatch
		{
			get
			{
				return _firstMatch != null && _postponed == 0;
			}
		}

		public override Match Match
		{
			get
			{
				if (_postponed != 0ul)
					return null;
				// The handler is called once, when the match is first given out.
				if (_firstMatch != null && _firstMatch.Handler != null)
				{
					var handler = _firstMatch.Handler;
					_firstMatch.Handler = null;
					handler(_firstMatch);
				}
				return _firstMatch;
			}
		}

		//position of the match which was or is expected to be found at most recent chunk or
		//current position of scanning algorithm if no match is available in buffer
		public override long SurmisedMatchPosition
		{
			get
			{
				if (_firstMatch != null)
					return _firstMatch.Position;
				if (0ul < _status)
				{
					int low = 1, high = 66;
					while (low < high)
					{
						int mid = (low + high) >> 1;
						// Binary search for the deepest active depth, which gives the start of the
						// longest partial match still alive.
						if ((_status & _masks[255 + mid]) == 0ul)
							high = mid;
						else low = mid + 1;
					}
					return _position + 1 - low;
				}
				return _position;
			}
		}

		//false is known to be returned exclusively if new match is not available
		//true is the best guess at this moment
		public override bool NextMatch()
		{
			if (_firstMatch == null || _postponed != 0ul)
				return false;
			LinkedMatch first = _firstMatch;
			_firstMatch = first.Next;
			if (_firstMatch == null)
			{
				_recentMatch = null;
				return false;
			}
			first.Next = null;
			// A later match found while an earlier one was pending can only be released once no
			// active state could still produce an overlapping earlier match.
			_postponed = _masks[255 + (int)(_position - _firstMatch.Position)];
			if ((_postponed & _status) != 0ul)
				return false;
			_postponed = 0ul;
			return true;
		}

		public override void Reset()
		{
			_position = 0;
			_status = 0ul;
			_postponed = 0ul;
			_firstMatch = null;
			_recentMatch = null;
		}

		public override int ScanChunk(byte[] data, int start, int length, bool finalChunk)
		{
			int i = start;
			length += start;
			if (!HasMatch)
				while (i < length)
				{
					//index of left-most output bit means the least amount of input symbols from which a pattern could have come from
					//1 means 1 + number-of-shifts-to-the-least-significant-bit-of-the-pattern(s), never more than MSB size
					_status = ((_status | _terminal) << 1 | 1ul) & _masks[data[i++]];
					ulong matches = _status & _terminal;
					if (matches != 0ul)
					{
						// Keeps the lowest match bit and every bit below it, so the first
						// registered pattern wins among patterns ending here.
						matches ^= matches - 1ul;//least-significant matching pattern
						ulong end = _terminal & matches >> 1;
						//consider having different end symbols for different patterns
						//end symbols of all patterns which provide minimal shift
						end |= end >> 1;
						end |= end >> 2;
						end |= end >> 4;
						end |= end >> 8;
						end |= end >> 16;
						end |= end >> 32;
						// Bits between the previous pattern's end and this terminal give the match
						// length; terminal bits below give its ordinal.
						int matchLength = MathM.NumBitsSet(matches ^ end);
						int ordMatch = MathM.NumBitsSet(end & _terminal);
						LinkedMatch match = new LinkedMatch(_position + i - start - matchLength, matchLength, _matchesDef[ordMatch].Item1, _matchesDef[ordMatch].Item3);
						match.Handler = _matchesDef[ordMatch].Item2;
						matches = _masks[255 + matchLength];
						// Clears states that started inside the match, so overlapping matches
						// starting within it are not reported.
						matches &= (~_terminal & matches) << 1 | end;
						_status &= matches;
						// Matches are kept sorted by position; later matches starting at or before
						// a queued one replace it.
						while (_recentMatch != null && _recentMatch.Position >= match.Position)
							_recentMatch = _recentMatch.Prev;
						match.Prev = _recentMatch;
						if (_recentMatch != null)
							_recentMatch.Next = match;
						else
						{
							_firstMatch = match;
							_postponed = matches;
						}
						_recentMatch = match;
					}
					else
					{
						if (_firstMatch == null)//if there is no match in the buffer
							continue;
						_postponed &= (~_terminal & _postponed) << 1;
					}
					if ((_status & _postponed) == 0ul)
					{
						//end symbols in the postponed mask are always ahead of the current input symbol (bottom of the input stream)
						//so no match would ever be allowed to come in place while processing with longer bit mask
						_postponed = 0ul;
						break;
					}
				}
			if (i == length && finalChunk)
			{
				// At end of input no further match can start earlier, so pending matches are
				// released and partial states dropped.
				_postponed = 0ul;
				_status = 0ul;
			}
			i -= start;
			_position += i;
			return i;
		}

		sealed class LinkedMatch: FixedCaptureMatch
		{
			public LinkedMatch Prev;
			public LinkedMatch Next;
			public Action<Match> Handler;

			public LinkedMatch(long position, long length, object tag, FixedCaptureDefinition[] captureDef)
				: base(position, length, tag, captureDef)
			{
				;
			}
		}
	}
}
