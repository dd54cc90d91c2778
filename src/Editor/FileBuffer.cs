namespace RALRAREX.Editor
{
    /// <summary>
    /// A reusable read window over a file: Data[0..Bound) holds the bytes from file offset Position.
    /// </summary>
    public class FileBuffer
    {
        private const int DEFAULT_CAPACITY = 0x4000;

        public FileBuffer()
            : this(DEFAULT_CAPACITY)
        {
        }

        public FileBuffer(int capacity)
        {
            Data = new byte[capacity];
        }

        public byte[] Data { get; }

        /// <summary>File offset of Data[0].</summary>
        public long Position { get; set; }

        /// <summary>Number of valid bytes in Data.</summary>
        public int Bound { get; set; }
    }
}
