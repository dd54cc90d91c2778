namespace RALRAREX.Editor
{
    /// <summary>
    /// Called after an edit of a file: at position, stripLength bytes were removed and editLength bytes inserted.
    /// </summary>
    public delegate void RawDataFileModifiedHandler(RawDataFile file, long position, long stripLength, long editLength);
}
