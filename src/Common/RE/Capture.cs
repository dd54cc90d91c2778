namespace RALRAREX.Common.RE
{
    /// <summary>
    /// A span of the scanned input: its byte position and length.
    /// </summary>
    public class Capture
    {
        public Capture(long position, long length)
        {
            Position = position;
            Length = length;
        }

        /// <summary>Byte position of the span, counted from the start of the scan.</summary>
        public long Position { get; }

        /// <summary>Length of the span in bytes.</summary>
        public long Length { get; }
    }
}
