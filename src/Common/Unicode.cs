/*
 * Tests whether a code point belongs to a Unicode general category and enumerates a category's
 * code point ranges, using a binary table embedded as a manifest resource. The static constructor
 * locates the resource once, and every lookup reads the table directly through the stream's
 * unmanaged pointer. The table begins with a little-endian offset to its data area. It is followed
 * by big-endian offsets, one slot per category number, and each category's 4-byte range records
 * lie between its offset and the next, which the lookup searches by bisection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace RALRAREX.Common {
    public static class Unicode {
        /// <summary>
        /// The resource stays loaded for the lifetime of the process, and its pointer is the base
        /// for every offset in the table.
        /// </summary>
        private static UnmanagedMemoryStream _resource;
        public static CodepointRangeEnumerator EnumerateCategoryRange(UnicodeCategory category) {
            // Unassigned code points yield the default enumerator. Its null pointers are equal, so
            // its first MoveNext returns false.
            if(category == UnicodeCategory.OtherNotAssigned) return default;
            return GetCategoryEnumerator((int)category);
        }

        static Unicode() {
            var asm = typeof(Unicode).Assembly;
            // First tries the resource name built from this type's namespace, then falls back to
            // the first name that ends with the same suffix.
            _resource = asm.GetManifestResourceStream(typeof(Unicode).Namespace + ".Resources.Unicode.Ranges.bin") as UnmanagedMemoryStream;
            if(_resource == null) {
                foreach(var n in asm.GetManifestResourceNames()) {
                    // アセンブリ名が変わると ManifestResourceStream の名前が変わるので、サフィックスが一致するところから探す
                    // (たとえば ILMerge を利用するとこの DLL は別アセンブリに合併されるので、探し直しが必要になる)
                    if(n.EndsWith(".Resources.Unicode.Ranges.bin")) {
                        _resource = asm.GetManifestResourceStream(n) as UnmanagedMemoryStream;
                        break;
                    }
                }
            }
        }

        private unsafe static byte* ResourceIndexPosition {
            get {
                // Returns the stream's current position pointer, to which every index offset is
                // added.
                return _resource == null ? (byte*)0 : _resource.PositionPointer;
            }
        }

        private unsafe static byte* ResourceDataPosition {
            get {
                if(_resource == null) return (byte*)0;
                var r = _resource.PositionPointer;
                // The first four bytes hold the data offset in little-endian order, and it is
                // added to the base.
                r += (*r) + (r[1] << 0x08) + (r[2] << 0x10) + (r[3] << 0x18);
                return r;
            }
        }

        public unsafe static bool IsCodepointInCategory(int codepoint, int category) {
            // Each category owns a 4-byte slot, and its slot and the next one give the start and
            // end of its records. The check rejects category numbers whose two slots would reach
            // into the data area.
            var rangeStart = ResourceIndexPosition + (category << 2);
            if(ResourceDataPosition < rangeStart + 8) throw new IndexOutOfRangeException();

            var start = ResourceIndexPosition + ((*(rangeStart)) << 0x18) + (rangeStart[1] << 0x10) + (rangeStart[2] << 0x08) + (rangeStart[3] << 0x00);
            var boundary = ResourceIndexPosition + (rangeStart[4] << 0x18) + (rangeStart[5] << 0x10) + (rangeStart[6] << 0x08) + (rangeStart[7] << 0x00);

            while(start < boundary) {
                // Picks the record near the middle: (boundary - start) >> 3 is half the record
                // count, and << 2 turns it back into bytes. With 5 records, 20 bytes, this gives
                // 8, the third record.
                rangeStart = start + (((boundary - start) >> 3) << 2);
                // A record stores its first code point in 21 bits, made of byte 0, byte 1 and the
                // low 5 bits of byte 2, most significant first.
                var rstart = ((*(rangeStart)) << 0x0d) + (rangeStart[1] << 0x05) + ((rangeStart[2]) & 0x1f);
                if(codepoint < rstart) { boundary = rangeStart; continue; }
                // The length is byte 3 plus the top 3 bits of byte 2 as bits 8 to 10. The end is
                // inclusive, so one record covers up to 2048 code points.
                var rend = rstart + (rangeStart[3]) + ((rangeStart[2] & 0xe0) << 3);
                if(rend < codepoint) { start = rangeStart + 4; continue; }
                return true;
            }

            return false;
        }

        public struct CodepointRangeEnumerator : IEnumerator<CodepointRange> {
            private unsafe byte* _start;
            private unsafe byte* _ptr;
            private unsafe byte* _bound;
            internal unsafe CodepointRangeEnumerator(byte* start, byte* bound) {
                _start = start;
                // Starts one record before the first so that the first MoveNext lands on the first
                // record.
                _ptr = start - 4;
                _bound = bound;
            }

            public unsafe CodepointRange Current {
                get {
                    CodepointRange r = default;
                    // Before the first MoveNext or after the end, Current returns a zero range
                    // instead of throwing.
                    if(_start <= _ptr && _ptr + 4 <= _bound) {
                        r.StartCodepoint = ((*_ptr) << 0x0d) + (_ptr[1] << 0x05) + ((_ptr[2]) & 0x1f);
                        r.FinishCodepoint = (r.StartCodepoint) + (_ptr[3]) + ((_ptr[2] & 0xe0) << 3);
                    }
                    return r;
                }
            }
            object System.Collections.IEnumerator.Current => this.Current;
            public void Dispose() { }
            public unsafe bool MoveNext() {
                if(_ptr == _bound) return false;
                _ptr += 4;
                // Stops when the pointer reaches the boundary, so a category with no records
                // yields nothing.
                return _ptr == _bound ? false : true;
            }
            public unsafe void Reset() {
                _ptr = _start - 4;
            }
        }

        public struct CodepointRange {
            public int StartCodepoint;
            public int FinishCodepoint;
        }

        /// <summary>
        /// Uses the same slot lookup as IsCodepointInCategory but returns the raw span of records
        /// for the caller to walk. Because the enumerator is a struct, each copy advances on its
        /// own.
        /// </summary>
        public static unsafe CodepointRangeEnumerator GetCategoryEnumerator(int category) {
            var rangeStart = ResourceIndexPosition + (category << 2);
            if(ResourceDataPosition < rangeStart + 8) throw new IndexOutOfRangeException();

            var start = ResourceIndexPosition + ((*(rangeStart)) << 0x18) + (rangeStart[1] << 0x10) + (rangeStart[2] << 0x08) + (rangeStart[3] << 0x00);
            var boundary = ResourceIndexPosition + (rangeStart[4] << 0x18) + (rangeStart[5] << 0x10) + (rangeStart[6] << 0x08) + (rangeStart[7] << 0x00);

            return new CodepointRangeEnumerator(start, boundary);
        }
    }
}
