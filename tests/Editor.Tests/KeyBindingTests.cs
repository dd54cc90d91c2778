/*
 * Checks how FormEditor maps keystrokes to commands. The shipped binding document may only name
 * commands declared with KeyboardCommandAttribute. The tests also cover how LoadKeyBindings fills
 * the form and view key tables and the shortcut texts, how ProcessDialogKey handles single keys
 * and two-key sequences, and how Keystroke formats, parses and translates keys. Private members
 * are reached by reflection, and Get reads the binding tables with no target, so they are static;
 * the loader test therefore reloads the default bindings in its finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace RALRAREX.Editor.Tests
{
    public class KeyBindingTests
    {
        /// <summary>
        /// Commands expected to have neither a default key binding nor a menu item tagged with
        /// their name; the first test compares this sorted list with the commands left over.
        /// </summary>
        private static readonly string[] PromptTargets =
        {
            "Edit.InsertRegister", "AdEdit.RegisterClear", "AdEdit.RegisterStoreSelection", "AdEdit.RegisterStorePosition",
            "AdEdit.RegisterReturnToPosition", "AdEdit.RegisterIncrement", "AdEdit.RegisterDecrement",
            "AdEdit.MacroCapture", "AdEdit.MacroPlayback", "Tool.Execute", "View.SetBookmark", "View.JumpToBookmark",
        };

        /// <summary>
        /// Reads a private field, static or instance; target stays null for a static field, and the
        /// cast fails if the stored value is not a T.
        /// </summary>
        private static T Get<T>(string name, object target = null)
        {
            return (T)typeof(FormEditor).GetField(name, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        private static bool ProcessDialogKey(FormEditor form, Keys keys)
        {
            return (bool)typeof(FormEditor).GetMethod("ProcessDialogKey", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { keys });
        }

        /// <summary>
        /// Walks the menu depth first, yielding each item before the items in its drop-down; items
        /// that are not ToolStripMenuItem are skipped.
        /// </summary>
        private static IEnumerable<ToolStripMenuItem> MenuItems(ToolStripItemCollection items)
        {
            foreach (ToolStripMenuItem item in items.OfType<ToolStripMenuItem>())
            {
                yield return item;
                foreach (ToolStripMenuItem child in MenuItems(item.DropDownItems))
                    yield return child;
            }
        }

        [Fact]
        public void TheDefaultBindingsNameCommandsOnlyAndGiveKeysToEveryCommandWithoutAMenuItem()
        {
            FormEditor form = Program.Start(new string[0]);
            try
            {
                // The command set is the Command of every KeyboardCommandAttribute on FormEditor's
                // non-public static methods, and a method may carry several.
                HashSet<string> commands = new HashSet<string>(typeof(FormEditor).GetMethods(BindingFlags.Static | BindingFlags.NonPublic)
                    .SelectMany(m => m.GetCustomAttributes<FormEditor.KeyboardCommandAttribute>()).Select(a => a.Command));
                List<string> named;
                using (Stream stream = FormEditor.OpenDefaultKeyBindings())
                    named = XDocument.Load(stream).Descendants("bind").Select(b => (string)b.Attribute("command")).ToList();
                // Every command named by a bind element must exist in that set.
                Assert.Empty(named.Except(commands));

                List<ToolStripMenuItem> menu = MenuItems(form.MainMenuStrip.Items).Where(i => i.Tag is string).ToList();
                // Commands with neither a binding nor a tagged menu item must be exactly the
                // listed ones, so a new command needs a key, a menu item or a place in that list.
                Assert.Equal(PromptTargets.OrderBy(n => n), commands.Except(named).Except(menu.Select(i => (string)i.Tag)).OrderBy(n => n));
                // The File.Open menu item shows its shortcut as Ctrl+O.
                Assert.Equal("Ctrl+O", menu.Single(i => (string)i.Tag == "File.Open").ShortcutKeyDisplayString);
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void TheLoaderSkipsUnknownCommandsAndKeysAndNestsSequences()
        {
            Program.Start(new string[0]).Close();
            // Of the five bindings, the unknown command No.Such and the unknown key name Nothing
            // are dropped; Ctrl+K,N is a two-key sequence, and F9 is a second key for File.Open.
            const string xml = "<keybindings><bind command='File.Open' keys='Ctrl+O'/><bind command='No.Such' keys='Ctrl+P'/>" +
                "<bind command='File.Save' keys='Ctrl+Nothing'/><bind command='View.Narrow' keys='Ctrl+K,N'/><bind command='File.Open' keys='F9'/></keybindings>";
            try
            {
                FormEditor.LoadKeyBindings(new MemoryStream(Encoding.UTF8.GetBytes(xml)));
                var formKeys = Get<Dictionary<Keys, object>>("_formKeyEventHandler");
                var viewKeys = Get<Dictionary<Keys, object>>("_viewKeyEventHandler");
                var shortcuts = Get<Dictionary<string, string>>("_commandShortcuts");

                // The form table gets Ctrl+O, the sequence's first key Ctrl+K, and F9; ordering by
                // k == F9 moves F9 to the end and keeps the other two in enumeration order.
                Assert.Equal(new[] { Keys.Control | Keys.O, Keys.Control | Keys.K, Keys.F9 }, formKeys.Keys.OrderBy(k => k == Keys.F9).ToArray());
                // Under Ctrl+K sits a nested table whose N entry holds a view handler.
                Assert.IsType<TextFileView.KeyEventHandler>(((Dictionary<Keys, object>)formKeys[Keys.Control | Keys.K])[Keys.N]);
                // Only the sequence's first key also goes into the view table.
                Assert.Equal(new[] { Keys.Control | Keys.K }, viewKeys.Keys.ToArray());
                // The shortcut text keeps the first binding of File.Open, so F9 does not replace
                // Ctrl+O; File.Save gets no text because its key failed to parse.
                Assert.Equal(new Dictionary<string, string> { { "File.Open", "Ctrl+O" }, { "View.Narrow", "Ctrl+K,N" } }, shortcuts);
            }
            finally
            {
                // Reloading the shipped bindings restores the static tables for the other tests.
                using (Stream stream = FormEditor.OpenDefaultKeyBindings())
                    FormEditor.LoadKeyBindings(stream);
            }
        }

        [Fact]
        public void ProcessDialogKeyRunsFormCommandsHandsViewCommandsOnAndKeepsASequencePending()
        {
            FormEditor form = Program.Start(new string[0]);
            try
            {
                ToolStripStatusLabel messageBar = Get<ToolStripStatusLabel>("_messageBar", form);

                TextFileView view = form.ActiveView;
                view.Focus();
                Assert.True(view.Focused);
                // Shift+End is a view command: ProcessDialogKey returns false so the key goes on
                // to the view, and the view's single KeyEventHandler field now holds the
                // end-of-line caret handler.
                Assert.False(ProcessDialogKey(form, Keys.Shift | Keys.End));
                Delegate pending = (Delegate)typeof(TextFileView).GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                    .Single(f => f.FieldType == typeof(TextFileView.KeyEventHandler)).GetValue(view);
                Assert.Equal("CommandMoveCaretEndOfLine", pending.Method.Name);

                // Ctrl+T is handled by the form itself and adds a second view.
                Assert.True(ProcessDialogKey(form, Keys.Control | Keys.T));
                Assert.Equal(2, form.Controls.OfType<TextFileView>().Count());

                // Ctrl+K starts a sequence and is consumed; pressing Shift alone returns false
                // without ending the sequence, and Ctrl+Q then completes an unbound pair that is
                // reported with both keys.
                Assert.True(ProcessDialogKey(form, Keys.Control | Keys.K));
                Assert.Equal("Keystroke <Ctrl+K> captured. Await next ...", messageBar.Text);
                Assert.False(ProcessDialogKey(form, Keys.ShiftKey | Keys.Shift));
                Assert.False(ProcessDialogKey(form, Keys.Control | Keys.Q));
                Assert.Equal("Keystroke <Ctrl+K,Ctrl+Q> is unassigned.", messageBar.Text);
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void EscapeEndsAKeyPromptOfTheView()
        {
            FormEditor form = Program.Start(new string[0]);
            try
            {
                TextFileView view = form.ActiveView;
                view.IsReadOnly = true; // a captured key typed in must not leave the file changed
                view.CaptureNextCharacter();
                view.SetNextKeyHandler((v, e) => { });
                // Escape is consumed and ends both the pending key handler and the character
                // capture set up just before it.
                Assert.True(ProcessDialogKey(form, Keys.Escape));
                var key = new KeyEventArgs(Keys.Control | Keys.B);
                // OnKeyDown is protected, so it is called by reflection to hand the view a key
                // directly.
                typeof(TextFileView).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(view, new object[] { key });
                Assert.False(key.Handled); // neither the prompt nor the character capture takes the next key
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void KeystrokesFormatParseAndTranslate()
        {
            foreach (Keys keys in new[] { Keys.Control | Keys.Shift | Keys.PageUp, Keys.Control | Keys.D1, Keys.Back, Keys.Alt | Keys.Enter })
            {
                // Each key survives a Format then TryParse round trip unchanged, including Back
                // and a digit key.
                Assert.True(Keystroke.TryParse(Keystroke.Format(keys), out Keys parsed));
                Assert.Equal(keys, parsed);
            }
            Assert.Equal("Ctrl+Shift+PageUp", Keystroke.Format(Keys.Control | Keys.Shift | Keys.PageUp));
            // Parsing fails for an unknown key name, an unknown modifier, and a modifier with no
            // key.
            Assert.False(Keystroke.TryParse("Ctrl+Nothing", out _));
            Assert.False(Keystroke.TryParse("Hyper+A", out _));
            Assert.False(Keystroke.TryParse("Shift", out _));
            // IsModifierKey looks at the key code: ControlKey with the Control flag counts as a
            // modifier, while Ctrl+K does not.
            Assert.True(Keystroke.IsModifierKey(Keys.ControlKey | Keys.Control));
            Assert.False(Keystroke.IsModifierKey(Keys.Control | Keys.K));

            // Translate gives the typed character, lower or upper case depending on Shift, and a
            // zero char for F1, which types none.
            Assert.Equal(new[] { 'a', 'A', '7', '\0' }, new[] { Keys.A, Keys.Shift | Keys.A, Keys.D7, Keys.F1 }.Select(Keystroke.Translate));
            // Parsing an upper-case letter adds Shift, and translating the parse of z gives z
            // back.
            Assert.Equal("Shift+Z", Keystroke.Format(Keystroke.Parse('Z')));
            Assert.Equal('z', Keystroke.Translate(Keystroke.Parse('z')));
        }
    }
}
