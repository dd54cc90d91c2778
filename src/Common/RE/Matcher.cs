using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RALRAREX.Common.RE
{
    /// <summary>
    /// Streaming matcher over bytes: input is fed in chunks through <see cref="ScanChunk"/> and the
    /// matches found are taken one by one through <see cref="HasMatch"/>, <see cref="Match"/> and
    /// <see cref="NextMatch"/>. <see cref="Build"/> and <see cref="BuildFactory"/> compile a
    /// <see cref="Grammar"/>: fixed byte strings go to <see cref="HorspoolMatcher"/> (one pattern) or
    /// <see cref="BitmapMatcher"/> (several short ones), anything else to <see cref="RegexMatcher"/>.
    /// </summary>
    public abstract class Matcher
    {
        /// <summary>
        /// Creates matchers that share the compiled patterns; each matcher keeps its own scan state.
        /// </summary>
        public abstract class Factory
        {
            public abstract Matcher New();

            public abstract int SizeOfSharedData { get; }
        }

        /// <summary>Length of the longest pattern (the least a chunk must hold to find any match).</summary>
        public abstract int MinBufferLength { get; }

        /// <summary>A match is available through <see cref="Match"/>.</summary>
        public abstract bool HasMatch { get; }

        /// <summary>The current match, null when there is none.</summary>
        public abstract Match Match { get; }

        /// <summary>Position of the current or expected match, or the scan position if none is pending.</summary>
        public abstract long SurmisedMatchPosition { get; }

        /// <summary>Drops the current match; false when no further match is available yet.</summary>
        public abstract bool NextMatch();

        /// <summary>Starts a new scan at position 0.</summary>
        public abstract void Reset();

        /// <summary>Scans a chunk and returns the number of bytes consumed; unconsumed bytes must be fed again.</summary>
        public abstract int ScanChunk(byte[] data, int start, int length, bool finalChunk);

        /// <summary>
        /// The grammar a lexer scan is in; null is the root grammar. <see cref="Reset"/> keeps it, so
        /// the scan of a line continues where the previous line ended; setting it restores a saved
        /// state. Matchers without grammar switching have none.
        /// </summary>
        public virtual object LexerState
        {
            get { return null; }
            set { }
        }

        /// <summary>
        /// Scans data[start .. start + length) as the whole input and yields the matches in order of
        /// position; match positions are relative to start.
        /// </summary>
        public IEnumerable<Match> Scan(byte[] data, int start, int length)
        {
            Reset();
            int end = start + length;
            for (;;)
            {
                int n = ScanChunk(data, start, end - start, true);
                start += n;
                if (HasMatch)
                {
                    do
                        yield return Match;
                    while (NextMatch());
                }
                else if (start >= end || n == 0)
                {
                    yield break;
                }
            }
        }

        public static Matcher Build(Grammar grammar, Encoding encoding, MatcherMode mode)
        {
            return BuildFactory(grammar, encoding, mode).New();
        }

        public static Factory BuildFactory(Grammar grammar, Encoding encoding, MatcherMode mode)
        {
            if ((mode & MatcherMode.NoOptimization) == 0 && (grammar.Mode & GrammarMode.Lexer) == 0)
            {
                var fixedFactory = BuildFixedFactory(grammar, encoding);
                if (fixedFactory != null)
                    return fixedFactory;
            }
            return new RegexMatcher.Factory(grammar, encoding);
        }

        // Fixed patterns: one Horspool pattern, or Bitmap patterns of at most 64 positions in all.
        static Factory BuildFixedFactory(Grammar grammar, Encoding encoding)
        {
            var patterns = new List<FixedPatternDefinition>();
            int total = 0;
            foreach (var pair in grammar)
            {
                if (pair.Value.Successor != null)
                    return null;
                var pattern = EncodeFixedPattern(pair.Key, grammar.Mode, encoding);
                if (pattern.Pattern == null)
                    return null;
                pattern.MatchIndex = patterns.Count;
                patterns.Add(pattern);
                total += pattern.PatternLength;
            }
            if (patterns.Count == 0)
                return null;
            var actions = grammar.MatchActions;
            if (patterns.Count == 1)
                return new HorspoolMatcher.Factory(patterns[0].PatternLength, patterns[0].Pattern, actions[0].Tag, actions[0].Handler, patterns[0].Captures);
            if (64 < total)
                return null;
            var factory = new BitmapMatcher.Factory();
            foreach (var p in patterns)
                factory.AddPattern(p.Pattern, p.PatternLength, actions[p.MatchIndex].Tag, actions[p.MatchIndex].Handler, p.Captures);
            return factory;
        }

        // Encodes an expression without regular-expression operators as byte positions, each a list
        // of (min, max) ranges followed by the range count. Pattern is null when the expression is
        // not such a fixed string.
        static FixedPatternDefinition EncodeFixedPattern(string expr, GrammarMode mode, Encoding encoding)
        {
            var def = new List<byte>();
            int length = 0;
            for (int i = 0; i < expr.Length; i++)
            {
                char c = expr[i];
                if ((mode & GrammarMode.NoRegExp) == 0)
                {
                    if (c == '\\')
                    {
                        if (++i == expr.Length || char.IsLetterOrDigit(c = expr[i]))
                            return default(FixedPatternDefinition);
                    }
                    else if (".^$*+?()[]{}|".IndexOf(c) >= 0)
                    {
                        return default(FixedPatternDefinition);
                    }
                }
                if (char.IsSurrogate(c))
                    return default(FixedPatternDefinition);
                var variants = new HashSet<char> { c };
                if ((mode & GrammarMode.IgnoreCase) != 0)
                {
                    variants.Add(char.ToLowerInvariant(c));
                    variants.Add(char.ToUpperInvariant(c));
                }
                if ((c == '/' && (mode & GrammarMode.Slash) != 0) || (c == '\\' && (mode & GrammarMode.Backslash) != 0))
                {
                    variants.Add('/');
                    variants.Add('\\');
                }
                var encoded = variants.Select(v => encoding.GetBytes(new[] { v })).ToList();
                int n = encoded[0].Length;
                // Variants of several bytes would combine into byte sequences that are none of them.
                if (n == 0 || encoded.Any(e => e.Length != n) || (1 < n && 1 < encoded.Count))
                    return default(FixedPatternDefinition);
                for (int k = 0; k < n; k++)
                {
                    var bytes = encoded.Select(e => e[k]).Distinct().OrderBy(b => b).ToList();
                    foreach (byte b in bytes)
                    {
                        def.Add(b);
                        def.Add(b);
                    }
                    def.Add((byte)bytes.Count);
                }
                length += n;
            }
            if (length == 0)
                return default(FixedPatternDefinition);
            return new FixedPatternDefinition { Pattern = def.ToArray(), PatternLength = length };
        }
    }
}
