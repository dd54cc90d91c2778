using System;
using System.Linq;

namespace RALRAREX.Common.RE
{
	sealed class HorspoolMatcher: Matcher
	{
		readonly byte[] _patternDef;
		readonly int _patternLength;
		readonly int _patternStartMatch;
		readonly object _matchTag;
		readonly Action<Match> _matchHandler;
		readonly FixedCaptureDefinition[] _captureDef;
		readonly ushort[] _codeShifts;
		readonly ushort _lastShift;
		bool _matchFound;
		Match _match;
		long _position;

		HorspoolMatcher(int patternLength, byte[] patternDef, object matchTag, Action<Match> matchHandler, FixedCaptureDefinition[] captureDef, int patternStartMatch, ushort[] codeShifts, ushort lastShift)
		{
			_patternDef = patternDef;
			_patternLength = patternLength;
			_matchTag = matchTag;
			_matchHandler = matchHandler;
			_captureDef = captureDef;
			_patternStartMatch = patternStartMatch;
			_codeShifts = codeShifts;
			_lastShift = lastShift;
		}

		public class Factory: Matcher.Factory
		{
			readonly byte[] _patternDef;
			readonly int _patternLength;
			readonly int _patternStartMatch;
			readonly object _matchTag;
			readonly Action<Match> _matchHandler;
			readonly FixedCaptureDefinition[] _captureDef;
			readonly ushort[] _codeShifts;
			readonly ushort _lastShift;

			public Factory(int patternLength, byte[] patternDef, object matchTag, Action<Match> matchHandler, FixedCaptureDefinition[] captureDef)
			{
				_patternLength = patternLength;
				_patternDef = patternDef;
				_matchTag = matchTag;
				_matchHandler = matchHandler;
				_captureDef = captureDef;

				_codeShifts = new ushort[256];
				ushort shift = 0;
				// Table is built from the last position backwards, so each byte keeps the shift of
				// its nearest occurrence to the pattern end.
				for (int i = _patternDef.Length; 0 < i;)
				{
					for (int j = patternDef[--i]; 0 <= --j;)
					{
						int shiftMax = patternDef[--i];
						for (int shiftMin = patternDef[--i]; shiftMin <= shiftMax; ++shiftMin)
							if (_codeShifts[shiftMin] == 0)
								_codeShifts[shiftMin] = shift;
					}
					if (shift < ushort.MaxValue)
						shift++;
				}
				// Bytes not in the pattern skip the whole pattern length.
				for (int i = _codeShifts.Length; 0 <= --i;)
					if (_codeShifts[i] == 0)
						_codeShifts[i] = shift;
				// Bytes allowed at the last position get shift 0, signalling a full comparison;
				// the smallest shift they had becomes the fallback skip after a mismatch.
				int end = _patternDef.Length;
				if (0 < end)
					for (int j = patternDef[--end]; 0 <= --j;)
					{
						int shiftMax = patternDef[--end];
						for (int shiftMin = patternDef[--end]; shiftMin <= shiftMax; ++shiftMin)
						{
							shift = Math.Min(shift, _codeShifts[shiftMin]);
							_codeShifts[shiftMin] = 0;
						}
					}
				// Index in the definition where the positions before the last one begin.
				_patternStartMatch = end;
				_lastShift = shift;
			}

			public override Matcher New()
			{
				return new HorspoolMatcher(_patternLength, _patternDef, _matchTag, _matchHandler, _captureDef, _patternStartMatch, _codeShifts, _lastShift);
			}

			public override int SizeOfSharedData
			{
				get
				{
					return _patternDef.Length;
				}
			}
		}

		//length of the longest pattern
		public override int MinBufferLength
		{
			get
			{
				return _patternLength;
			}
		}

		public override bool HasMatch
		{
			get
			{
				return _matchFound;
			}
		}

		public override Match Match
		{
			get
			{
				if (_match == null && _matchFound)
					_match = new FixedCaptureMatch(_position - _patternLength, _patternLength, _matchTag, _captureDef);
				return _match;
			}
		}

		//position of the match which was or is expected to be found at most recent chunk or
		//current position of scanning algorithm if no match is available in buffer
		public override long SurmisedMatchPosition
		{
			get
			{
				return _matchFound ? _position - _patternLength : _position;
			}
		}

		//false is known to be returned exclusively if new match is not available
		//true is the best guess at this moment
		public override bool NextMatch()
		{
			_matchFound = false;
			_match = null;
			return false;
		}

		public override void Reset()
		{
			_position = 0;
			_matchFound = false;
			_match = null;
		}

		public override int ScanChunk(byte[] data, int start, int length, bool finalChunk)
		{
			if (_matchFound)
				return 0;
			length += start;
			// The window is aligned so that i points at the byte under the pattern's last
			// position.
			int i = start + _patternLength - 1;
			while (i < length)
			{
				ushort shift = _codeShifts[data[i]];
				if (shift != 0)
					i += shift;
				else
				{
					int k = 0;
					bool mismatch = false;
					for (int j = _patternStartMatch; 0 < j;)
					{
						k++;
						byte dataByte = data[--i];
						int shiftMin = _patternDef[--j];
						// More than 11 ranges at one position are searched by binary search over
						// sorted min,max pairs instead of linearly.
						if (11 < shiftMin)
						{
							int top = j;
							j -= shiftMin << 1;//reusing variables changed their meaning, be aware
							shiftMin = j;
							while (shiftMin < top)
							{
								// Midpoint is rounded down to an even offset so it always lands on
								// a min of a pair.
								int shiftMid = shiftMin + ((top - shiftMin >> 1) & ~1);
								if (dataByte < _patternDef[shiftMid])
									top = shiftMid;
								else if (dataByte <= _patternDef[shiftMid + 1])
									break;
								else
									shiftMin = shiftMid + 2;
							}
							if (shiftMin < top)
								continue;
						}
						else
						{
							//we are in a short pattern, it is faster to test all ranges than to use binary search
							while (0 <= --shiftMin)
							{
								int shiftMax = _patternDef[--j];
								if (_patternDef[--j] <= dataByte && dataByte <= shiftMax)
									break;
							}
							if (0 <= shiftMin)
							{
								j -= shiftMin << 1;
								continue;
							}
						}
						//we know there is no match with the current pattern here
						i = Math.Max(i + k + _lastShift, i + _codeShifts[dataByte]);
						mismatch = true;
						break;
					}
					if (mismatch)
						continue;
					//else we have matched!
					_matchFound = true;
					// Consumed length stops right after the match, so the match ends exactly at
					// the new position.
					length = i + _patternLength - start;
					_position += length;
					if (_matchHandler != null)
					{
						_match = new FixedCaptureMatch(_position - _patternLength, _patternLength, _matchTag, _captureDef);
						_matchHandler(_match);
					}
					return length;//we have to return as first complete match should be given to the client
				}
			}
			// On a non-final chunk, the unchecked tail shorter than the pattern is left unconsumed
			// so the caller resends it with the next data.
			length = (finalChunk ? length : i - _patternLength + 1) - start;
			_position += length;
			return length;
		}
	}
}
