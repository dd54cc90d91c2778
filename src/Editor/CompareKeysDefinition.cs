using System;
using System.Collections.Generic;
using System.Text;

namespace RALRAREX.Editor
{
    /// <summary>
    /// The key parts lines are compared by when sorting or looking for duplicates, e.g.
    /// "P1-20, C25-35": P counts the fields of the line split by the field delimiters, C counts
    /// character columns, both 1-based and inclusive, "*" meaning to the end; a bare range such as
    /// "5-10" counts columns. An upper-case letter compares without case, a lower-case one (and a
    /// bare range) with case. The text form of <see cref="ToString"/> ends with "D" and the
    /// delimiters, which the one-argument constructor reads back.
    /// </summary>
    public class CompareKeysDefinition
    {
        private struct KeyPart
        {
            public bool ByField;
            public bool IgnoreCase;
            public int First;   // 0-based
            public int Last;    // 0-based inclusive, int.MaxValue = to the end
        }

        private readonly KeyPart[] _parts;
        private readonly string _delimiters;

        /// <summary>Reads the form written by <see cref="ToString"/>.</summary>
        public CompareKeysDefinition(string keyColumns)
        {
            int d = -1;
            for (int i = 0, start = 0; i <= keyColumns.Length; i++)
            {
                if (i == keyColumns.Length || keyColumns[i] == ',')
                {
                    string part = keyColumns.Substring(start, i - start).TrimStart();
                    if (part.Length > 0 && char.ToUpperInvariant(part[0]) == 'D')
                    {
                        d = keyColumns.IndexOf(part, start, StringComparison.Ordinal);
                        break;
                    }
                    start = i + 1;
                }
            }
            _delimiters = d < 0 ? string.Empty : keyColumns.Substring(d + 1);
            _parts = Parse(d < 0 ? keyColumns : keyColumns.Substring(0, d));
        }

        /// <exception cref="FormatException">the definition is malformed</exception>
        public CompareKeysDefinition(string keyColumns, string fieldDelimiters)
        {
            _delimiters = fieldDelimiters ?? string.Empty;
            _parts = Parse(keyColumns);
        }

        private static KeyPart[] Parse(string keyColumns)
        {
            var parts = new List<KeyPart>();
            foreach (string text in keyColumns.Split(','))
            {
                string s = text.Trim();
                if (s.Length == 0)
                    continue;
                var part = new KeyPart();
                char letter = s[0];
                if (char.IsLetter(letter))
                {
                    if (char.ToUpperInvariant(letter) != 'P' && char.ToUpperInvariant(letter) != 'C')
                        throw new FormatException("Unknown key part: " + s);
                    part.ByField = char.ToUpperInvariant(letter) == 'P';
                    part.IgnoreCase = char.IsUpper(letter);
                    s = s.Substring(1).Trim();
                }
                int dash = s.IndexOf('-');
                string first = (dash < 0 ? s : s.Substring(0, dash)).Trim();
                string last = (dash < 0 ? s : s.Substring(dash + 1)).Trim();
                int n;
                if (!int.TryParse(first, out n) || n < 1)
                    throw new FormatException("Malformed key part: " + text.Trim());
                part.First = n - 1;
                if (last == "*")
                    part.Last = int.MaxValue;
                else if (int.TryParse(last, out n) && n > part.First)
                    part.Last = n - 1;
                else
                    throw new FormatException("Malformed key part: " + text.Trim());
                parts.Add(part);
            }
            if (parts.Count == 0)
                throw new FormatException("No key part.");
            return parts.ToArray();
        }

        /// <summary>
        /// The key of a line (without its line break): its key parts joined by '\0', those
        /// compared without case upper-cased, so keys compare ordinally. A part past the line end
        /// is empty.
        /// </summary>
        public string GetKey(string line)
        {
            var key = new StringBuilder();
            string[] fields = null;
            for (int i = 0; i < _parts.Length; i++)
            {
                KeyPart part = _parts[i];
                string value;
                if (!part.ByField)
                {
                    value = part.First >= line.Length ? string.Empty
                        : line.Substring(part.First, (int)Math.Min((long)part.Last + 1, line.Length) - part.First);
                }
                else
                {
                    if (fields == null)
                        fields = _delimiters.Length > 0 ? line.Split(_delimiters.ToCharArray()) : new[] { line };
                    int last = Math.Min(part.Last, fields.Length - 1);
                    value = part.First > last ? string.Empty
                        : string.Join(_delimiters.Substring(0, Math.Min(1, _delimiters.Length)), fields, part.First, last - part.First + 1);
                }
                if (i > 0)
                    key.Append('\0');
                key.Append(part.IgnoreCase ? value.ToUpperInvariant() : value);
            }
            return key.ToString();
        }

        public override string ToString()
        {
            var text = new StringBuilder();
            foreach (KeyPart part in _parts)
            {
                if (text.Length > 0)
                    text.Append(", ");
                char letter = part.ByField ? 'P' : 'C';
                text.Append(part.IgnoreCase ? letter : char.ToLowerInvariant(letter));
                text.Append(part.First + 1).Append('-');
                text.Append(part.Last == int.MaxValue ? "*" : (part.Last + 1).ToString());
            }
            if (_delimiters.Length > 0)
                text.Append(", D").Append(_delimiters);
            return text.ToString();
        }
    }
}
