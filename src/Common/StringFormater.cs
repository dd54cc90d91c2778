/*
 * Expands ${name} placeholders in a string by asking a lookup for each name, and lists the names a
 * string contains. Both methods scan by hand: a placeholder runs from "${" to the first "}" after
 * it, and an opening with no closing brace raises FormatException. The dictionary overload turns
 * missing keys into null, which removes the placeholder.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace RALRAREX.Common {
    public static class StringFormater {
        // 辞書指定パース
        public static string Format(string str, IDictionary<string,string> dict)
            => Format(str, n => dict.TryGetValue(n, out var v) ? v : null);
        // 関数指定パース
        public static string Format(string str, Func<string, string> provider) {
            // Null, empty or whitespace-only input is returned unchanged without calling the
            // provider.
            if(string.IsNullOrWhiteSpace(str)) return str;

            // The builder is created at the first placeholder, so a string with no placeholders is
            // returned as the same instance.
            StringBuilder buf = null;
            var i = 0;
            for(;;) {
                // 手動parse
                var pos = str.IndexOf("${", i);
                if(pos < 0) break;
                var endPos = str.IndexOf("}", pos + 2);
                if(endPos < 0) throw new FormatException("invalid format string");
                // Names are taken exactly as written, with no trimming. A nested opening becomes
                // part of the name, so ${a${b}} yields the name a${b followed by a literal }.
                var keyword = str.Substring(pos + 2, endPos - pos - 2);

                // keyword置換
                keyword = provider(keyword);

                // バッファ
                if(buf == null) buf = new StringBuilder();
                if(i != pos) buf.Append(str, i, pos - i);
                // A null or empty replacement drops the placeholder. For example, a${x}b with x
                // mapped to 1 copies a, appends 1, moves i to 5 and then copies b, giving a1b.
                if(!string.IsNullOrEmpty(keyword)) buf.Append(keyword);

                // 次の
                i = endPos + 1;
            }

            if(buf == null) return str;
            if(i < str.Length) buf.Append(str, i, str.Length - i);

            return buf.ToString();
        }

        // 置換キーワードの列挙
        public static IEnumerable<string> ExtractParameters(string str) {
            // Names are yielded lazily in order, duplicates included, and a malformed placeholder
            // throws only when enumeration reaches it.
            if(string.IsNullOrEmpty(str)) yield break;
            for(var i = 0;;) {
                // 手動parse
                var pos = str.IndexOf("${", i);
                if(pos < 0) yield break;
                var endPos = str.IndexOf("}", pos + 2);
                if(endPos < 0) throw new FormatException("invalid format string");
                var keyword = str.Substring(pos + 2, endPos - pos - 2);
                yield return keyword;
                i = endPos + 1;
            }
        }
    }
}
