/*
 * Bit flags that switch off matcher features; Default sets none.
 */
using System;

namespace RALRAREX.Common.RE {
    [Flags]
    public enum MatcherMode : ushort {
        Default = 0,
        NoPrefixSeeking = 1,
        NoOptimization = 2,
        NoCompilation = 4
    }
}
