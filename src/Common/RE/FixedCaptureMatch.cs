/*
 * Gives a match's captures by tag, building a table on the first lookup that turns each
 * definition's offset into an absolute position.
 */
using System.Collections.Generic;

namespace RALRAREX.Common.RE {
    internal class FixedCaptureMatch : Match {
        // Stands for the null tag, which a Dictionary cannot hold as a key.
        private static readonly object NullTag = new object();
        private readonly FixedCaptureDefinition[] _captureDef;
        private Dictionary<object, IReadOnlyList<Capture>> _captures;
        public FixedCaptureMatch(long position, long length, object tag, FixedCaptureDefinition[] captureDef)
           : base(position, length, tag) {
            this._captureDef = captureDef;
        }

        public override IReadOnlyList<Capture> this[object tag] {
            get {
                if (this._captures == null) {
                    // Without definitions the table is never built, so every lookup returns EMPTY.
                    if (this._captureDef == null)
                        return EMPTY;
                    this._captures = new Dictionary<object, IReadOnlyList<Capture>>();

                    // Walks the definitions from the end and turns each run of adjacent equal tags
                    // into one list, in reverse array order; a tag may form only one run, or Add
                    // throws. E.g. Position 10 with (A,0,2),(A,3,1) gives A: (13,1),(10,2).
                    int index = this._captureDef.Length - 1;
                    while (index >= 0) {
                        List<Capture> items = new List<Capture>();
                        object itemTag = this._captureDef[index].Tag;

                        do {
                            items.Add(new Capture(
                                this.Position + this._captureDef[index].Offset,
                                this._captureDef[index].Length));
                        }
                        while (--index >= 0 && object.Equals(itemTag, this._captureDef[index].Tag));

                        this._captures.Add(
                            itemTag ?? NullTag, items.ToArray());
                    }
                }
                IReadOnlyList<Capture> result;
                // Tags with no definitions yield EMPTY.
                if (!this._captures.TryGetValue(tag ?? NullTag, out result))
                    return EMPTY;
                return result;
            }
        }
    }
}
