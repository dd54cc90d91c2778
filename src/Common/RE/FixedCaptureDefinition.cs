/*
 * Describes a capture by tag, offset and length, and can sort a list of them so that entries with
 * equal tags sit together.
 */
using System.Collections.Generic;

namespace RALRAREX.Common.RE {
    internal struct FixedCaptureDefinition {
        public readonly object Tag;
        public readonly int Offset, Length;

        public FixedCaptureDefinition(object tag, int offset, int length) {
            Tag = tag;
            Offset = offset;
            Length = length;
        }

        public static void GroupByTag(List<FixedCaptureDefinition> captures) {
            var tags = new Dictionary<object, int>();
            captures.Sort((FixedCaptureDefinition x, FixedCaptureDefinition y) => {
                int d, tagindex_x = -1, tagindex_y = -1;
                // Each tag gets a rank in the order the comparer first meets it, so the groups
                // follow that order and not the tag values; null tags keep rank -1 and sort first.
                if (x.Tag != null && !tags.TryGetValue(x.Tag, out tagindex_x))
                    tags.Add(x.Tag, tagindex_x = tags.Count);
                if (y.Tag != null && !tags.TryGetValue(y.Tag, out tagindex_y))
                    tags.Add(y.Tag, tagindex_y = tags.Count);
                if ((d = tagindex_x - tagindex_y) != 0) return d;
                // Within one tag, entries sort by offset, then by length.
                if ((d = x.Offset - y.Offset) != 0) return d;
                return x.Length - y.Length;
            });
        }
    }
}
