namespace RALRAREX.Editor {
    /// <summary>
    /// The unit, a length in a textual property is perceived in.
    /// </summary>
    public enum TextLengthUnit {
        /// <summary> 
        /// In bytes. Thus the length must be in a specific range of ut8, iso-8859-1, utf16 or similar encodings.
        /// </summary>
        Bytes = 0,
        /// <summary>
        /// In lines, i.e. converted by 'LengthOf("\n" * Property)'.
        /// </summary>
        Lines = 1,
        /// <summary>
        /// The length is in percent, relative to the containner String (typically a line). This unit is supported by
        /// PaddingEx only.
        /// </summary>
        Percent = 2,
    }
}
