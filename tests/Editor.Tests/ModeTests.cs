/*
 * Tests how a view mode is chosen and applied. A file path maps to a shipped mode or to a fallback
 * name, and a menu item switches the mode of an open view. Path globs compile into a grammar in
 * which the earlier rule wins, and the C# lexer carries comment state from one line to the next. A
 * user mode file overrides the shipped one, and a bad pattern is reported by its text. Modes are
 * built through FormEditor's private CreateViewMode, and styled lines are compared as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

using RALRAREX.Common;
using RALRAREX.Common.RE;
using Xunit;

namespace RALRAREX.Editor.Tests
{
    public class ModeTests : IDisposable
    {
        /// <summary>
        /// Expected colors as six hex digits, matching the lower 24 bits of FontColor.ToArgb that
        /// Styled prints.
        /// </summary>
        private const string KEYWORD = "0000FF", STRING = "A31515", COMMENT = "008000", NUMBER = "098658";

        /// <summary>
        /// Only tests that need the folder create it, so Dispose checks that it exists first.
        /// </summary>
        private readonly string _dataHome = Path.Combine(Path.GetTempPath(), "ModeTests." + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_dataHome))
                Directory.Delete(_dataHome, true);
        }

        // The mode as FormEditor.SetViewMode loads it.
        private static ViewMode LoadMode(ModeLoader loader, string name)
        {
            // Wraps the private static CreateViewMode in a typed delegate; its signature must fit
            // this Func or CreateDelegate throws.
            var create = (Func<string, object, Stream, Stream, Stream, ViewMode>)Delegate.CreateDelegate(
                typeof(Func<string, object, Stream, Stream, Stream, ViewMode>),
                typeof(FormEditor).GetMethod("CreateViewMode", BindingFlags.NonPublic | BindingFlags.Static));
            // The mode is looked up by file name: the mode name plus .xml.
            return loader.Load(TimeSpan.Zero, name + ".xml", null, create);
        }

        private static IEnumerable<ToolStripMenuItem> MenuItems(ToolStripItemCollection items)
        {
            // The same depth-first walk as in the key binding tests, written as one expression:
            // each item, then its drop-down items.
            return items.OfType<ToolStripMenuItem>().SelectMany(i => new[] { i }.Concat(MenuItems(i.DropDownItems)));
        }

        private static string FirstTag(Matcher matcher, string path)
        {
            byte[] data = Encoding.UTF8.GetBytes(path);
            // Returns the first string tag in scan order over the path's UTF-8 bytes, or null when
            // no tagged rule matched.
            return matcher.Scan(data, 0, data.Length).Select(m => m.Tag as string).FirstOrDefault(t => t != null);
        }

        private static string Styled(ViewMode mode, Matcher lexer, string text, ref object state)
        {
            // Each tuple is start, length and style; unstyled runs print as bare text and styled
            // ones add a colon and the color, all joined by bars. The state is passed by ref so
            // one line's lexer state reaches the next call.
            return string.Join("|", mode.StyleLine(lexer, text, ref state).Select(
                r => text.Substring(r.Item1, r.Item2) + (r.Item3 == null ? "" : ":" + (r.Item3.FontColor.ToArgb() & 0xFFFFFF).ToString("X6"))));
        }

        [Fact]
        public void FilePathSelectsTheShippedModeOrTheFallback()
        {
            FormEditor.InitializeSharedState();
            // The extension decides and case is ignored (.CS picks C#); an unknown extension
            // yields the fallback the caller passed.
            Assert.Equal("Source.CSharp", FormEditor.GetDefaultViewMode(@"C:\work\Program.CS", "none"));
            Assert.Equal("Text", FormEditor.GetDefaultViewMode("/work/readme.txt", "none"));
            Assert.Equal("none", FormEditor.GetDefaultViewMode("/work/image.png", "none"));
        }

        [Fact]
        public void CSharpFileOpensInItsModeAndViewModesSwitchesIt()
        {
            Directory.CreateDirectory(_dataHome);
            string path = Path.Combine(_dataHome, "Program.cs");
            File.WriteAllText(path, "class A { }\n");
            FormEditor form = Program.Start(new[] { path });
            try
            {
                TextFileView view = form.ActiveView;
                // Opening the .cs file picks Source.CSharp with tab width 4; clicking the menu
                // item tagged Text switches the same view, and its tab width becomes 8.
                Assert.Equal("Source.CSharp", view.ViewModeName);
                Assert.Equal(4, view.TabWidth);
                ToolStripMenuItem text = MenuItems(form.Controls.OfType<MenuStrip>().Single().Items).Single(i => "Text".Equals(i.Tag));
                text.PerformClick();
                Assert.Equal("Text", view.ViewModeName);
                Assert.Equal(8, view.TabWidth);
            }
            finally
            {
                // ToList copies the open editors first, because closing a form changes
                // Application.OpenForms during enumeration.
                foreach (Form f in Application.OpenForms.OfType<FormEditor>().ToList())
                {
                    f.Close();
                    f.Dispose();
                }
            }
        }

        [Fact]
        public void GlobMatchesEitherSeparatorAndTheFirstRuleWins()
        {
            // IgnoreCase with both separator flags lets one glob match Windows and Unix paths as
            // well as upper-case folder names.
            var grammar = new Grammar(GrammarMode.IgnoreCase | GrammarMode.Backslash | GrammarMode.Slash);
            grammar.Add(PathUtil.ConvertGlobToRegExp("src/*.cs")).Tag = "src";
            grammar.Add(PathUtil.ConvertGlobToRegExp("*.cs")).Tag = "cs";
            var matcher = Matcher.Build(grammar, Encoding.UTF8, MatcherMode.Default);
            Assert.Equal("src", FirstTag(matcher, @"C:\w\SRC\a.cs"));
            Assert.Equal("src", FirstTag(matcher, "/w/src/a.cs"));
            Assert.Equal("cs", FirstTag(matcher, "/w/src/sub/a.cs"));
            Assert.Null(FirstTag(matcher, "/w/a.cs.bak"));

            grammar = new Grammar(GrammarMode.IgnoreCase | GrammarMode.Backslash | GrammarMode.Slash);
            grammar.Add(PathUtil.ConvertGlobToRegExp("*.cs")).Tag = "cs";
            grammar.Add(PathUtil.ConvertGlobToRegExp("src/*.cs")).Tag = "src";
            // With the order swapped, *.cs is the first rule and wins for the same src path.
            Assert.Equal("cs", FirstTag(Matcher.Build(grammar, Encoding.UTF8, MatcherMode.Default), "/w/src/a.cs"));
        }

        [Fact]
        public void CSharpLexerEntersAndLeavesACommentAcrossLines()
        {
            var mode = LoadMode(new ModeLoader(), "Source.CSharp");
            Assert.Equal(4, mode.TabWidth);
            var lexer = mode.MatcherFactory.New();
            object state = null;
            // Line one: the // inside the string stays part of the string, and the block comment
            // opened at the end takes the rest of the line, CRLF included.
            Assert.Equal("int:" + KEYWORD + "| x = |42:" + NUMBER + "|; |\"a // b\":" + STRING + "| |/* note\r\n:" + COMMENT,
                Styled(mode, lexer, "int x = 42; \"a // b\" /* note\r\n", ref state));
            Assert.Equal("if (x) */:" + COMMENT + "| |return:" + KEYWORD + "|; |// end:" + COMMENT + "|\r\n",
                Styled(mode, lexer, "if (x) */ return; // end\r\n", ref state));
            // Once the comment has closed, a plain line gets no style.
            Assert.Equal("x\r\n", Styled(mode, lexer, "x\r\n", ref state));
        }

        [Fact]
        public void UserModeFileOverridesTheShippedOne()
        {
            // The user's data folder (AppContext.LocalUserDataPath) is moved into a temporary folder.
            string savedDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // The variable is set only around the constructor, so the loader takes its user path
            // there, and the old value comes back even if the constructor throws.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
            ModeLoader loader;
            try
            {
                loader = new ModeLoader();
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", savedDataHome);
            }
            Directory.CreateDirectory(loader.UserBasePath);
            // The user file sets tab width 2, colors the Keyword category red and adds a rule that
            // marks zz as a keyword.
            File.WriteAllText(Path.Combine(loader.UserBasePath, "Source.CSharp.xml"),
                "<mode tabWidth='2'><categories><category name='Keyword' color='Red'/></categories>"
                + "<grammar name='spare'/><grammar><match pattern='zz' category='Keyword'/></grammar></mode>");
            var mode = LoadMode(loader, "Source.CSharp");
            Assert.Equal(2, mode.TabWidth);
            object state = null;
            // int is still styled as a keyword, so the shipped rules remain, now in the user's red
            // FF0000; zz comes from the user's rule.
            Assert.Equal("int:FF0000| |zz:FF0000", Styled(mode, mode.MatcherFactory.New(), "int zz", ref state));
        }

        [Fact]
        public void MalformedPatternIsReportedWithThePattern()
        {
            var grammar = new Grammar(GrammarMode.Lexer);
            grammar.Add("ok");
            grammar.Add("(unclosed");
            // Building fails with a RegExpException whose message contains the bad pattern, here
            // the unclosed group.
            var ex = Assert.Throws<RegExpException>(() => Matcher.BuildFactory(grammar, Encoding.UTF8, MatcherMode.NoOptimization));
            Assert.Contains("(unclosed", ex.Message);
        }
    }
}
