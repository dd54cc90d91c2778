using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace RALRAREX.Common.RE
{
    /// <summary>
    /// Matcher for grammars of general regular expressions, built on System.Text.RegularExpressions.
    /// The expressions of a grammar are tried as alternatives of one expression, so at one position
    /// the earliest added expression wins. The input is decoded with the grammar's encoding when the
    /// final chunk arrives; match positions and lengths are in bytes. A match whose action has a
    /// <see cref="Grammar.MatchAction.Successor"/> switches the scan to that grammar. How much a
    /// match takes is up to the expression's own quantifiers.
    /// </summary>
    sealed class RegexMatcher : Matcher
    {
        sealed class Rules
        {
            public Regex Regex;
            public int[] Groups;
            public Grammar.MatchAction[] Actions;
            public Rules[] Successors;
        }

        public new sealed class Factory : Matcher.Factory
        {
            readonly Rules _root;
            readonly Encoding _encoding;
            readonly int _grammarCount;

            public Factory(Grammar grammar, Encoding encoding)
            {
                var compiled = new Dictionary<Grammar, Rules>();
                _root = Compile(grammar, compiled);
                _encoding = encoding;
                _grammarCount = compiled.Count;
            }

            public override Matcher New()
            {
                return new RegexMatcher(_root, _encoding);
            }

            public override int SizeOfSharedData
            {
                get
                {
                    return _grammarCount;
                }
            }

            static Rules Compile(Grammar grammar, Dictionary<Grammar, Rules> compiled)
            {
                Rules rules;
                if (compiled.TryGetValue(grammar, out rules))
                    return rules;
                compiled.Add(grammar, rules = new Rules());
                var options = RegexOptions.CultureInvariant;
                if ((grammar.Mode & GrammarMode.IgnoreCase) != 0)
                    options |= RegexOptions.IgnoreCase;
                var expression = new StringBuilder();
                var actions = new List<Grammar.MatchAction>();
                foreach (var pair in grammar)
                {
                    string expr = Translate(pair.Key, grammar.Mode);
                    try
                    {
                        new Regex(expr, options);
                    }
                    catch (ArgumentException ex)
                    {
                        throw new RegExpException(string.Format("Invalid pattern \"{0}\": {1}", pair.Key, ex.Message));
                    }
                    if (0 < actions.Count)
                        expression.Append('|');
                    expression.Append("(?<__m").Append(actions.Count).Append('>').Append(expr).Append(')');
                    actions.Add(pair.Value);
                }
                rules.Actions = actions.ToArray();
                rules.Successors = new Rules[actions.Count];
                rules.Groups = new int[actions.Count];
                if (0 < actions.Count)
                {
                    rules.Regex = new Regex(expression.ToString(), options);
                    for (int i = 0; i < actions.Count; i++)
                        rules.Groups[i] = rules.Regex.GroupNumberFromName("__m" + i);
                }
                for (int i = 0; i < actions.Count; i++)
                {
                    if (actions[i].Successor != null)
                        rules.Successors[i] = Compile(actions[i].Successor, compiled);
                }
                return rules;
            }

            // Grammar syntax is that of System.Text.RegularExpressions (escapes and \p{..} classes
            // included); NoRegExp takes the text literally, and Slash / Backslash make '/' and '\\'
            // match either separator.
            static string Translate(string expr, GrammarMode mode)
            {
                if ((mode & GrammarMode.NoRegExp) != 0)
                    expr = Regex.Escape(expr);
                bool slash = (mode & GrammarMode.Slash) != 0, backslash = (mode & GrammarMode.Backslash) != 0;
                if (!slash && !backslash)
                    return expr;
                var b = new StringBuilder(expr.Length);
                bool inClass = false;
                for (int i = 0; i < expr.Length; i++)
                {
                    char c = expr[i];
                    bool separator = (c == '/' && slash) || (c == '\\' && backslash && i + 1 < expr.Length && expr[i + 1] == '\\');
                    if (separator)
                    {
                        b.Append(inClass ? @"\\/" : @"[\\/]");
                        if (c == '\\')
                            i++;
                        continue;
                    }
                    b.Append(c);
                    if (c == '\\' && i + 1 < expr.Length)
                        b.Append(expr[++i]);
                    else if (c == '[')
                        inClass = true;
                    else if (c == ']')
                        inClass = false;
                }
                return b.ToString();
            }
        }

        readonly Rules _root;
        readonly Encoding _encoding;
        readonly List<Match> _matches = new List<Match>();
        Rules _current;
        byte[] _buffer = new byte[256];
        int _bufferLength;
        int _matchIndex;
        long _position;

        RegexMatcher(Rules root, Encoding encoding)
        {
            _root = root;
            _encoding = encoding;
        }

        // The whole input is buffered until the final chunk, so no minimum chunk length applies.
        public override int MinBufferLength
        {
            get
            {
                return 0;
            }
        }

        public override bool HasMatch
        {
            get
            {
                return _matchIndex < _matches.Count;
            }
        }

        public override Match Match
        {
            get
            {
                return HasMatch ? _matches[_matchIndex] : null;
            }
        }

        public override long SurmisedMatchPosition
        {
            get
            {
                return HasMatch ? _matches[_matchIndex].Position : _position + _bufferLength;
            }
        }

        public override object LexerState
        {
            get
            {
                return _current;
            }
            set
            {
                _current = value as Rules;
            }
        }

        public override bool NextMatch()
        {
            if (HasMatch)
                _matchIndex++;
            return HasMatch;
        }

        public override void Reset()
        {
            _position = 0;
            _bufferLength = 0;
            _matches.Clear();
            _matchIndex = 0;
        }

        public override int ScanChunk(byte[] data, int start, int length, bool finalChunk)
        {
            // Pending matches are given out before more input is taken.
            if (HasMatch)
                return 0;
            if (_buffer.Length < _bufferLength + length)
                Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _bufferLength + length));
            Buffer.BlockCopy(data, start, _buffer, _bufferLength, length);
            _bufferLength += length;
            if (finalChunk && 0 < _bufferLength)
                ScanBuffer();
            return length;
        }

        void ScanBuffer()
        {
            _matches.Clear();
            _matchIndex = 0;
            string text = _encoding.GetString(_buffer, 0, _bufferLength);
            char[] chars = text.ToCharArray();
            Rules rules = _current ?? _root;
            int charPos = 0, mappedChar = 0;
            long mappedByte = _position;
            while (rules.Regex != null && charPos <= text.Length)
            {
                var m = rules.Regex.Match(text, charPos);
                if (!m.Success)
                    break;
                int k = 0;
                while (!m.Groups[rules.Groups[k]].Success)
                    k++;
                long bytePos = mappedByte + _encoding.GetByteCount(chars, mappedChar, m.Index - mappedChar);
                long byteLength = _encoding.GetByteCount(chars, m.Index, m.Length);
                mappedChar = m.Index;
                mappedByte = bytePos;
                var action = rules.Actions[k];
                var match = new FixedCaptureMatch(bytePos, byteLength, action.Tag, null);
                _matches.Add(match);
                action.Handler?.Invoke(match);
                if (rules.Successors[k] != null)
                    rules = rules.Successors[k];
                charPos = m.Index + Math.Max(1, m.Length);
            }
            _current = rules == _root ? null : rules;
            _position += _bufferLength;
            _bufferLength = 0;
        }
    }
}
