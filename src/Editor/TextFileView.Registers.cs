/*
 * Keeps numbered registers in _dataRegister and _positionRegister, with every access under
 * _sentinel and an index out of range returning false. StoreInRegister reads the selected bytes
 * under the text file's lock and then _sentinel, and decodes them with the file's encoding.
 * IncrementRegister treats the stored value as a number.
 */
using System;

namespace RALRAREX.Editor
{
    partial class TextFileView
    {
        /// <summary>Largest selection, in bytes, that a register takes.</summary>
        private const int MAX_REGISTER_BYTES = 1 << 20;

        public bool ClearRegister(int r)
        {
            lock (_sentinel)
            {
                if (r < 0 || r >= _dataRegister.Length) return false;
                _dataRegister[r] = null;
                _positionRegister[r] = 0;
            }
            return true;
        }

        /// <summary>Stores the text of the selection.</summary>
        public bool StoreInRegister(int r)
        {
            TextFile textFile = _textFile;
            if (textFile == null) return false;
            lock (textFile)
            {
                lock (_sentinel)
                {
                    // Both selection ends must be set; equal ends store an empty string.
                    if (r < 0 || r >= _dataRegister.Length || _selectionStartPos < 0 || _selectionEndPos < 0) return false;
                    long p0 = Math.Min(_selectionStartPos, _selectionEndPos);
                    long p1 = Math.Max(_selectionStartPos, _selectionEndPos);
                    // The limit is 1 MiB (1 << 20 bytes), measured in bytes, not characters.
                    if (p1 - p0 > MAX_REGISTER_BYTES)
                    {
                        SetOperationErrorMessage("The selection is too large for a register.");
                        return false;
                    }
                    byte[] data = new byte[p1 - p0];
                    int length = 0, n;
                    // Read may return fewer bytes than asked, so it loops until the buffer is full
                    // or a read returns 0; only the bytes read are decoded.
                    while (length < data.Length && (n = textFile.Read(p0 + length, data.Length - length, data, length)) > 0)
                        length += n;
                    _dataRegister[r] = _textFileEncoding.GetString(data, 0, length);
                }
            }
            return true;
        }

        /// <summary>
        /// Adds a value to the number a register holds (an empty register counts as 0); false when
        /// the register holds text that is not a number.
        /// </summary>
        public bool IncrementRegister(int r, long value)
        {
            lock (_sentinel)
            {
                if (r < 0 || r >= _dataRegister.Length) return false;
                long number = 0;
                // The value is read through ToString and Trim, so stored text " 12 " parses as 12.
                if (_dataRegister[r] != null && !long.TryParse(_dataRegister[r].ToString().Trim(), out number))
                {
                    SetOperationErrorMessage("The register does not hold a number.");
                    return false;
                }
                // The sum is stored as a long, not as text: "41" plus 1 leaves the number 42.
                _dataRegister[r] = number + value;
            }
            return true;
        }
    }
}
