/*
 * Declares an incremental scanner over T values: Probe takes one letter, Scan takes a range, and
 * match state is read back through properties.
 */
namespace RALRAREX.Common {
    public interface IScanner<T> {
        int MaxMatchLength { get; }

        bool HasMatch { get; }
        int MatchIndex { get; }
        int MatchOffset { get; }
        int MatchLength { get; }

        int SurmisedMatchOffset { get; }

        void Reset();
        bool NextMatch();
        bool Probe(T letter);

        int Scan(T[] data, int start, int length);
        void Finish();
    }
}
