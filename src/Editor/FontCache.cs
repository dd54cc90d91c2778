/*
 * Caches GDI+ fonts and their native GDI handles, keyed by name, size and style, so repeated
 * requests reuse one Font and at most one handle for each combination. The dictionary is created
 * on first use. GetHFont makes the handles only when first asked for one, and Dispose deletes
 * every handle and font together.
 */
using RALRAREX.Common;
using RALRAREX.WinAPI;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace RALRAREX.Editor
{

    #region FontCache

    /// <summary>
    /// The dictionary is created inside whichever struct copy the call is made on, so the cache has
    /// to be used through one stored field rather than a copied value.
    /// </summary>
    internal struct FontCache : IDisposable
    {
        #region Cache

        // PERF: when font or style very/rarely changes
        private Dictionary<STuple<string, float, FontStyle>, STuple<IntPtr, Font>> _lookup;

        #endregion

        #region Operations

        /// <summary>
        /// Reserve new font from font name-size-style combination
        /// </summary>
        public Font GetFont(string name, float size, FontStyle style, byte gdiCharSet = 1)
        {
            // The charset is not part of the key, so the first request for a given name, size and
            // style sets it.
            if (_lookup == null)
                _lookup = new Dictionary<STuple<string, float, FontStyle>, STuple<IntPtr, Font>>();
            STuple<IntPtr, Font> e;
            var key = RALRAREX.Common.STuple.New(name, size, style);
            if (!_lookup.TryGetValue(key, out e))
            {
                e = RALRAREX.Common.STuple.New(IntPtr.Zero, new Font(name, size, style, System.Drawing.GraphicsUnit.Point, gdiCharSet));
                _lookup.Add(key, e);
            }
            return e.Item2;
        }

        /// <summary>
        /// Reserve new font from font name-size-style combination
        /// </summary>
        public IntPtr GetHFont(string name, float size, FontStyle style, byte gdiCharSet = 1)
        {
            if (_lookup == null)
                _lookup = new Dictionary<STuple<string, float, FontStyle>, STuple<IntPtr, Font>>();
            STuple<IntPtr, Font> e;
            var key = RALRAREX.Common.STuple.New(name, size, style);
            if (!_lookup.TryGetValue(key, out e))
            {
                var font = new Font(name, size, style, System.Drawing.GraphicsUnit.Point, gdiCharSet);
                e = RALRAREX.Common.STuple.New(font.ToHfont(), font);
                _lookup.Add(key, e);
            }
            else if (e.Item1 == IntPtr.Zero)
            {
                // An entry made by GetFont has no handle yet; one is created now and the pair is
                // written back to the dictionary.
                e = RALRAREX.Common.STuple.New(e.Item2.ToHfont(), e.Item2);
                _lookup[key] = e;
            }
            return e.Item1;
        }

        /// <summary>
        /// The style's size is added to the base size, so a 10pt base with 2 gives 12pt. A null
        /// style or base returns the base font itself.
        /// </summary>
        public Font GetFont(Font baseFont, DecorationStyle style)
        {
            if (style == null || baseFont == null) return baseFont;
            return (style != null)
                ? GetFont(style.FontName ?? baseFont.Name, style.FontSize + baseFont.SizeInPoints, style.FontStyle, 1)
                : GetFont(baseFont.Name, baseFont.SizeInPoints, baseFont.Style, baseFont.GdiCharSet);
        }

        /// <summary>
        /// With no style, the base font's own name, size, style and charset are looked up; a null
        /// base gives a zero handle.
        /// </summary>
        public IntPtr GetHFont(Font baseFont, DecorationStyle style)
        {
            if (baseFont == null)
                return IntPtr.Zero;
            return (style != null)
                ? GetHFont(style.FontName ?? baseFont.Name, style.FontSize + baseFont.SizeInPoints, style.FontStyle, 1)
                : GetHFont(baseFont.Name, baseFont.SizeInPoints, baseFont.Style, baseFont.GdiCharSet);
        }

        // IDisposable support
        public void Dispose()
        {
            // Setting the field to null makes a second Dispose do nothing. Fonts and handles
            // handed out earlier must not be used after this.
            if (_lookup != null) {
                foreach (var font in _lookup.Values) {
                    if (font.Item1 != IntPtr.Zero) GDI32.DeleteObject(font.Item1);
                    if (font.Item2 != null) font.Item2.Dispose();
                }
                _lookup = null;
            }
        }

        #endregion
    }

    #endregion
}
