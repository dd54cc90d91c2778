using System.Drawing;

namespace RALRAREX.Editor
{
    /// <summary>
    /// Text style of a mode category: font name (null = the view's font), size added to the view's
    /// font size, font style and colour.
    /// </summary>
    public class DecorationStyle
    {
        public DecorationStyle(string fontName, sbyte fontSize, FontStyle fontStyle, Color fontColor)
        {
            FontName = fontName;
            FontSize = fontSize;
            FontStyle = fontStyle;
            FontColor = fontColor;
        }

        public string FontName { get; }

        public sbyte FontSize { get; }

        public FontStyle FontStyle { get; }

        public Color FontColor { get; }
    }
}
