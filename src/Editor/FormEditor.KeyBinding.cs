using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;

namespace RALRAREX.Editor
{
    /// <summary>
    /// Binds the [KeyboardCommand] methods to keys through the key-binding file:
    /// <c>&lt;keybindings&gt;&lt;bind command="File.Open" keys="Ctrl+O"/&gt;...&lt;/keybindings&gt;</c>,
    /// where keys is a sequence of strokes joined by ',' (e.g. "Ctrl+K,Ctrl+B").
    /// </summary>
    internal partial class FormEditor : Form
    {
        /// <summary>
        /// Loads the user's key-binding file when it exists, else the embedded default.
        /// </summary>
        private static void LoadKeyBindings()
        {
            string userFile = Path.Combine(AppContext.LocalUserDataPath, KEYBINDING_FILE_NAME);
            using (Stream stream = File.Exists(userFile) ? File.OpenRead(userFile) : OpenDefaultKeyBindings())
            {
                LoadKeyBindings(stream);
            }
        }

        internal static Stream OpenDefaultKeyBindings()
        {
            Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(AppConstant.RESOURCE_PREFIX + AppConstant.RESOURCE_NAME_KEYBINDING);
            return new GZipStream(resource, CompressionMode.Decompress);
        }

        /// <summary>
        /// Fills _formKeyEventHandler (every command), _viewKeyEventHandler (the view commands) and
        /// _commandShortcuts (command name to the text of its first keys) from a key-binding file.
        /// A binding whose command has no method or whose keys do not parse is skipped.
        /// </summary>
        internal static void LoadKeyBindings(Stream stream)
        {
            Dictionary<string, Delegate> commands = new Dictionary<string, Delegate>();
            foreach (MethodInfo method in typeof(FormEditor).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                foreach (KeyboardCommandAttribute attribute in method.GetCustomAttributes(typeof(KeyboardCommandAttribute), false))
                {
                    Type handlerType = method.GetParameters()[0].ParameterType == typeof(FormEditor) ? typeof(FormKeyEventHandler) : typeof(TextFileView.KeyEventHandler);
                    commands[attribute.Command] = Delegate.CreateDelegate(handlerType, method);
                }
            }

            Dictionary<Keys, object> formKeys = new Dictionary<Keys, object>();
            Dictionary<Keys, object> viewKeys = new Dictionary<Keys, object>();
            Dictionary<string, string> shortcuts = new Dictionary<string, string>();
            using (XmlReader reader = XmlReader.Create(stream))
            {
                while (reader.ReadToFollowing("bind"))
                {
                    string command = reader.GetAttribute("command");
                    Keys[] keys = ParseKeySequence(reader.GetAttribute("keys"));
                    Delegate handler;
                    if (command == null || keys == null || !commands.TryGetValue(command, out handler))
                    {
                        continue;
                    }
                    AddKeyBinding(formKeys, keys, handler);
                    if (handler is TextFileView.KeyEventHandler)
                    {
                        AddKeyBinding(viewKeys, keys, handler);
                    }
                    if (!shortcuts.ContainsKey(command))
                    {
                        shortcuts[command] = string.Join(",", Array.ConvertAll(keys, Keystroke.Format));
                    }
                }
            }
            _formKeyEventHandler = formKeys;
            _viewKeyEventHandler = viewKeys;
            _commandShortcuts = shortcuts;
        }

        /// <summary>
        /// The strokes of "Ctrl+K,Ctrl+B", or null if one of them names no key.
        /// </summary>
        private static Keys[] ParseKeySequence(string text)
        {
            if (text == null)
            {
                return null;
            }
            string[] strokes = text.Split(',');
            Keys[] keys = new Keys[strokes.Length];
            for (int i = 0; i < strokes.Length; i++)
            {
                if (!Keystroke.TryParse(strokes[i], out keys[i]))
                {
                    return null;
                }
            }
            return keys;
        }

        /// <summary>
        /// Every stroke but the last leads to a nested table; the last one holds the handler.
        /// </summary>
        private static void AddKeyBinding(Dictionary<Keys, object> table, Keys[] keys, Delegate handler)
        {
            for (int i = 0; i < keys.Length - 1; i++)
            {
                object next;
                if (!table.TryGetValue(keys[i], out next) || !(next is Dictionary<Keys, object>))
                {
                    table[keys[i]] = next = new Dictionary<Keys, object>();
                }
                table = (Dictionary<Keys, object>)next;
            }
            table[keys[keys.Length - 1]] = handler;
        }

        /// <summary>
        /// Shows the keys bound to each menu item's command (its Tag).
        /// </summary>
        private static void InitializeMenuShortcuts(ToolStripItemCollection items)
        {
            foreach (ToolStripItem item in items)
            {
                ToolStripMenuItem menuItem = item as ToolStripMenuItem;
                if (menuItem != null)
                {
                    string command = menuItem.Tag as string;
                    string keys;
                    if (command != null && _commandShortcuts != null && _commandShortcuts.TryGetValue(command, out keys))
                    {
                        menuItem.ShortcutKeyDisplayString = keys;
                    }
                    InitializeMenuShortcuts(menuItem.DropDownItems);
                }
            }
        }
    }
}
