/*
 * Exception subclass offering a parameterless and a message-only constructor.
 */
using System;
namespace RALRAREX.Common.RE {
    public class RegExpException : Exception {
        public RegExpException() {
        }

        public RegExpException(string message) : base(message) {
        }
    }
}
