/*
 * Bit flags for grammar options; each value is a distinct power of two, so members combine with
 * bitwise OR.
 */
using System;

namespace RALRAREX.Common.RE {
    [Flags]
    public enum GrammarMode : ushort {
        Default = 0,
        IgnoreCase = 1,
        MultiLine = 2,
        SingleLine = 4,
        ExpliciteCapture = 8,
        NoCapture = 16,
        NoRegExp = 32,
        Lexer = 64,
        ASCII = 128,
        Unicode = 256,
        Escape = 512,
        Backslash = 1024,
        Slash = 2048
    }
}
