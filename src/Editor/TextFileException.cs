using System;

namespace RALRAREX.Editor
{
    /// <summary>
    /// A text file or its content cannot be processed.
    /// </summary>
    public class TextFileException : Exception
    {
        public TextFileException(string message)
            : base(message)
        {
        }
    }
}
