/*
 * Bundles a byte pattern, its length, captures and match index.
 */
namespace RALRAREX.Common.RE {
    internal struct FixedPatternDefinition {
        public byte[] Pattern;
        public int PatternLength;
        public FixedCaptureDefinition[] Captures;
        public int MatchIndex;
    }
}
