using System;
using System.Windows.Forms;

namespace RALRAREX.Editor
{
    /// <summary>
    /// Text form of key strokes as used in the key-binding file and the status bar, e.g.
    /// "Ctrl+Shift+K"; a sequence joins its strokes with ','.
    /// </summary>
    internal static class Keystroke
    {
        /// <summary>
        /// True for a bare Shift, Ctrl or Alt key.
        /// </summary>
        public static bool IsModifierKey(Keys keys)
        {
            switch (keys & Keys.KeyCode)
            {
                case Keys.ShiftKey:
                case Keys.LShiftKey:
                case Keys.RShiftKey:
                case Keys.ControlKey:
                case Keys.LControlKey:
                case Keys.RControlKey:
                case Keys.Menu:
                case Keys.LMenu:
                case Keys.RMenu:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// "Ctrl+Alt+Shift+Key"; digit keys are written as the digit, e.g. Keys.Control | Keys.D1 gives "Ctrl+1".
        /// </summary>
        public static string Format(Keys keys)
        {
            string text = string.Empty;
            if ((keys & Keys.Control) != 0)
                text += "Ctrl+";
            if ((keys & Keys.Alt) != 0)
                text += "Alt+";
            if ((keys & Keys.Shift) != 0)
                text += "Shift+";
            Keys code = keys & Keys.KeyCode;
            switch (code)
            {
                case Keys.Enter: return text + "Enter";
                case Keys.PageUp: return text + "PageUp";
                case Keys.PageDown: return text + "PageDown";
                case Keys.Back: return text + "Backspace";
            }
            if (code >= Keys.D0 && code <= Keys.D9)
                return text + (char)('0' + (code - Keys.D0));
            return text + code.ToString();
        }

        /// <summary>
        /// The inverse of <see cref="Format"/> for one stroke; false if the text names no key.
        /// </summary>
        public static bool TryParse(string text, out Keys keys)
        {
            keys = Keys.None;
            string[] parts = text.Split('+');
            for (int i = 0; i < parts.Length - 1; i++)
            {
                switch (parts[i].Trim().ToLowerInvariant())
                {
                    case "ctrl": keys |= Keys.Control; break;
                    case "alt": keys |= Keys.Alt; break;
                    case "shift": keys |= Keys.Shift; break;
                    default: return false;
                }
            }
            string name = parts[parts.Length - 1].Trim();
            Keys code;
            if (name.Length == 1 && name[0] >= '0' && name[0] <= '9')
                code = Keys.D0 + (name[0] - '0');
            else if (string.Equals(name, "Backspace", StringComparison.OrdinalIgnoreCase))
                code = Keys.Back;
            else if (name.Length == 0 || char.IsDigit(name[0]) || !Enum.TryParse(name, true, out code) || code != (code & Keys.KeyCode))
                return false;
            keys |= code;
            return true;
        }

        /// <summary>
        /// The key of a shortcut character: a digit, a lower-case letter, or Shift with an
        /// upper-case letter.
        /// </summary>
        public static Keys Parse(char shortcut)
        {
            if (shortcut >= '0' && shortcut <= '9')
                return Keys.D0 + (shortcut - '0');
            if (shortcut >= 'a' && shortcut <= 'z')
                return Keys.A + (shortcut - 'a');
            if (shortcut >= 'A' && shortcut <= 'Z')
                return Keys.Shift | (Keys.A + (shortcut - 'A'));
            return Keys.None;
        }

        /// <summary>
        /// The shortcut character of a digit or letter key (upper case with Shift), else '\0'.
        /// </summary>
        public static char Translate(Keys keys)
        {
            Keys code = keys & Keys.KeyCode;
            if (code >= Keys.D0 && code <= Keys.D9)
                return (char)('0' + (code - Keys.D0));
            if (code >= Keys.A && code <= Keys.Z)
                return (char)(((keys & Keys.Shift) != 0 ? 'A' : 'a') + (code - Keys.A));
            return '\0';
        }
    }
}
