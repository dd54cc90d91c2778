using System.Collections.Generic;

namespace RALRAREX.Common.RE {
    /// <summary>
    /// A match is itself the capture of the whole matched span; per-rule captures are looked up by
    /// tag through the indexer.
    /// </summary>
    public class Match : Capture {

        /// <summary>
        /// One shared read-only empty list, returned whenever a tag has no captures, so callers
        /// never receive null.
        /// </summary>
        public static readonly IReadOnlyList<Capture> EMPTY = new EmptyList<Capture>();

        /// <summary>A tag object that represents the rule, for which this match has been found</summary>
        public object Tag { get; }

        protected Match(long position, long length, object tag)
            : base(position, length) {
            this.Tag = tag;
        }

        /// <summary>
        /// Returns the capture, for which tag is tag.
        /// Null is the tag for captured group 0, i.e. the entier match-array
        /// </summary>
        public virtual IReadOnlyList<Capture> this[object tag] => EMPTY;
    }
}
