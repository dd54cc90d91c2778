using System.Collections.Generic;
using System.Drawing;
using System.Text;
using RALRAREX.Common;
using RALRAREX.Common.RE;

namespace RALRAREX.Editor
{
    /// <summary>
    /// View settings read from a mode file: styles, colours, layout and the lexer that styles the
    /// lines. Colours left empty, TabWidth/MaxLineLength 0, AutoIndent 0 and LineWrapMode.Undefined
    /// mean the mode does not set them.
    /// </summary>
    public class ViewMode
    {
        public ViewMode(string name)
        {
            Name = name;
        }

        /// <summary>Mode file name without extension.</summary>
        public string Name { get; }

        public DecorationStyle DefaultTextStyle { get; set; }

        /// <summary>Styles indexed by the StyleTransition values of the lexer's match tags.</summary>
        public DecorationStyle[] TextStyles { get; set; }

        /// <summary>Lexer of the mode; null when the mode has no grammar.</summary>
        public Matcher.Factory MatcherFactory { get; set; }

        public Color BackgroundColor { get; set; }

        public Color CaretColor { get; set; }

        public Color HighlightColor { get; set; }

        public Color SelectionColor { get; set; }

        public Color InfoColor { get; set; }

        public Color[] SearchFrameColors { get; set; }

        public ushort TabWidth { get; set; }

        public ushort MaxLineLength { get; set; }

        /// <summary>1 on, -1 off, 0 unset.</summary>
        public short AutoIndent { get; set; }

        public LineWrapMode LineWrapMode { get; set; }

        /// <summary>
        /// Splits one line into style runs (char start, char length, style; a null style is the
        /// default text style; neighbours of one style are joined) that cover the whole text, by scanning it with the lexer made by
        /// <see cref="MatcherFactory"/>. <paramref name="state"/> carries the lexer grammar and the
        /// style in effect from the end of the line before (null at the start of the file) to the
        /// end of this line.
        /// </summary>
        public List<STuple<int, int, DecorationStyle>> StyleLine(Matcher lexer, string text, ref object state)
        {
            var lineState = state as LineState ?? new LineState { Style = -1 };
            var runs = new List<STuple<int, int, DecorationStyle>>();
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            int style = lineState.Style, charPos = 0, mappedChar = 0, mappedByte = 0;
            lexer.LexerState = lineState.Lexer;
            foreach (Match m in lexer.Scan(bytes, 0, bytes.Length))
            {
                if (!(m.Tag is StyleTransition transition))
                    continue;
                int start = mappedChar + Encoding.UTF8.GetCharCount(bytes, mappedByte, (int)m.Position - mappedByte);
                int end = start + Encoding.UTF8.GetCharCount(bytes, (int)m.Position, (int)m.Length);
                mappedChar = end;
                mappedByte = (int)(m.Position + m.Length);
                AddRun(runs, charPos, start, style);
                AddRun(runs, start, end, transition.MatchStyle);
                style = transition.FollowStyle;
                charPos = end;
            }
            AddRun(runs, charPos, text.Length, style);
            state = new LineState { Lexer = lexer.LexerState, Style = style };
            return runs;
        }

        void AddRun(List<STuple<int, int, DecorationStyle>> runs, int start, int end, int style)
        {
            if (start >= end)
                return;
            var decoration = style < 0 || TextStyles == null || TextStyles.Length <= style ? null : TextStyles[style];
            int last = runs.Count - 1;
            if (0 <= last && runs[last].Item3 == decoration)
                runs[last] = STuple.New(runs[last].Item1, end - runs[last].Item1, decoration);
            else
                runs.Add(STuple.New(start, end - start, decoration));
        }

        sealed class LineState
        {
            public object Lexer;
            public int Style;
        }
    }
}
