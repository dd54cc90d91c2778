/*
 * Turns XML mode files into the editor's view modes and hosts the lookup popups for workspaces,
 * macros and open views. LoadEditModes gathers mode file names from the application and user
 * folders into _viewModes, and InitializeMenuEditModes turns them into a nested menu.
 * SetDefaultViewMode picks a mode for a file path through a selector matcher that _modeLoader
 * builds with CreateModeSelector. SetViewMode then loads the mode through CreateViewMode, which
 * layers resource, application and user copies of the file via ParseViewMode and maps grammar
 * action tags to style-table transitions. The ReadToElement overloads drive all XML walking,
 * bounded by element depth.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using RALRAREX.Common;
using RALRAREX.Common.RE;
using RALRAREX.WinAPI;
using RALRAREX.WinForms;

namespace RALRAREX.Editor
{
  // ==========================================================================
  internal partial class FormEditor : Form
  {
    #region MODES

    //----------------------------------------------------

    private static void LoadEditModes()
    {
      // A fresh dictionary replaces the old one, so a repeated call also drops modes whose files
      // are gone; it maps display name to file name without extension.
      _viewModes = new Dictionary<string, string>();

      var workingDir = _modeLoader.AppBasePath;

      if (Directory.Exists(workingDir))
      {
        // The application folder is read first, so a user file with the same display name, read in
        // the second pass, overwrites that entry.
        foreach (var filePath in Directory.EnumerateFiles(workingDir, "*.xml"))
        {
          var modeFileName = Path.GetFileNameWithoutExtension(filePath);
          // File names starting with an underscore are skipped and never listed as modes.
          if (!modeFileName.StartsWith("_"))
          {
            var modeName = GetModeName(modeFileName);    // Example: "Sql_Light" -> "Sql Light"

            _viewModes[modeName] = modeFileName;        // Can replace already existing objects
          }
        }
      }

      // Second pass, over the user folder, with the same filtering as the first.
      workingDir = _modeLoader.UserBasePath;

      if (Directory.Exists(workingDir))
      {
        foreach (var filePath in Directory.EnumerateFiles(workingDir, "*.xml"))
        {
          var modeFileName = Path.GetFileNameWithoutExtension(filePath);
          if (!modeFileName.StartsWith("_"))
          {
            var modeName = GetModeName(modeFileName);    // Example: "Sql_Light" -> "Sql Light"

            _viewModes[modeName] = modeFileName;        // Can replace already existing objects
          }
        }
      }
    }

    //----------------------------------------------------

    private void InitializeMenuEditModes()
    {
      // The menu is rebuilt from scratch on each call from the current _viewModes.
      _miViewModes.DropDownItems.Clear();

      // Submenus created so far, keyed by the full dotted prefix, so equal segment names under
      // different parents stay separate submenus.
      var popups = new Dictionary<string, ToolStripMenuItem>();

      foreach (var pair in _viewModes)
      {
        ToolStripMenuItem menu = _miViewModes;

        int index = 0, delim;

        // Each '.' in the display name opens one submenu level. Example "Code.CSharp.Dark": delim
        // 4 gives submenu "Code" (key "Code") and index 5; delim 11 gives "CSharp" (key
        // "Code.CSharp") and index 12; the leaf is "Dark". A dot at position 0 fails the 0 < delim
        // test, so such a name stays one leaf.
        while (0 < (delim = pair.Key.IndexOf('.', index)))
        {
          if (!popups.TryGetValue(pair.Key.Substring(0, delim), out var menuNext))
          {
            menuNext = new ToolStripMenuItem(pair.Key.Substring(index, delim - index));
            // Only submenus get the click and opening handlers; leaf items have none of their own,
            // so their clicks reach the handler through the parent's DropDownItemClicked.
            menuNext.DropDownItemClicked += OnEvent_ViewStyle_ItemClicked;
            menuNext.DropDownOpening += OnEvent_ViewStyle_DropDown;
            menu.DropDownItems.Add(menuNext);
            popups.Add(pair.Key.Substring(0, delim), menuNext);
          }

          menu = menuNext;

          index = delim + 1;
        }

        // Text after the last dot becomes the leaf, or the whole name when there is no dot.
        var menuItem = new ToolStripMenuItem(pair.Key.Substring(index));
        menuItem.Tag = pair.Value;                    // store mode file name tag
        menu.DropDownItems.Add(menuItem);
      }
    }

    //----------------------------------------------------

    public static string GetDefaultViewMode(string path, string fallback = null)
    {
      // Returned unchanged when no selector loads or no selector pattern matches the path.
      var res = fallback;

      // The selector matcher comes from _modeLoader, which builds it through CreateModeSelector;
      // the result is also kept in _modeSelector.
      var selector = _modeLoader.Load<Matcher>(TimeSpan.FromSeconds(10), MODESELECTOR_FILE_NAME, null, CreateModeSelector);

      _modeSelector = selector;

      if (selector != null)
      {
        // The path is scanned as UTF-8 bytes, the same encoding the selector matcher is built
        // with; a null path throws here.
        var buf = Encoding.UTF8.GetBytes(path);

        // The matcher instance is shared, so scans on it are serialized.
        lock (selector)
        {
          // Matches are taken in the order Scan yields them, and the first one whose tag is a
          // string wins.
          foreach (var m in selector.Scan(buf, 0, buf.Length))
          {
            var mode = m.Tag as String;
            if (mode != null)
            {
              res = mode;
              break;
            }
          }
        }
      }

      return res;
    }

    //----------------------------------------------------

    private static Matcher CreateModeSelector(string name, object userKey, Stream res, Stream app, Stream usr)
    {
      // One case-insensitive grammar collects the selector patterns of all three layers.
      var grammar = new Grammar(GrammarMode.IgnoreCase | GrammarMode.Backslash | GrammarMode.Slash);     // Create master grammar

      // User selectors are added first, then application, then resource ones; each action keeps
      // its mode name as tag for GetDefaultViewMode.
      if (usr != null) ParseModeSelector(usr, grammar);                                               // Parse mode selectors
      if (app != null) ParseModeSelector(app, grammar);
      if (res != null) ParseModeSelector(res, grammar);

      // Built for UTF-8 to match the byte encoding used when scanning paths.
      return Matcher.Build(grammar, Encoding.UTF8, MatcherMode.Default);
    }

    //----------------------------------------------------

    private static void ParseModeSelector(Stream stream, Grammar grammar)
    {
      using (var reader = XmlReader.Create(stream))
      {
        // A file without a selectors element adds nothing.
        if (!ReadToElement(reader, "selectors"))
          return;

        for (;;)
        {
          // Each following element is taken from anywhere in the rest of the document, not only
          // from the direct children of selectors.
          if (!ReadToElement(reader))
            return;

          // Only glob and rexp elements are accepted; the first element of any other name ends
          // parsing, so any selectors after it are ignored.
          bool isGlob; if (!(isGlob = (reader.LocalName == "glob")) && reader.LocalName != "rexp")
            return;

          var mode = reader["mode"];
          var path = reader["path"];

          // Entries without a non-blank mode are skipped. A glob path is converted to a regular
          // expression first; a rexp path is added as written.
          if (!String.IsNullOrWhiteSpace(mode))
          {
            var action = grammar.Add(isGlob ? PathUtil.ConvertGlobToRegExp(path) : path);

            // Matching is greedy, and the tag carries the mode file name.
            action.Greedy = true;
            action.Tag = mode;
          }
        }
      }
    }

    #region SET VIEW MODE

    //----------------------------------------------------

    public static void SetDefaultViewMode(TextFileView view)
    {
      // A mode file that does not load is reported on the view, which then opens without a mode.
      // The report waits until the open is done and the view shown, so it is not cleared.
      try
      {
        SetViewMode(view, GetDefaultViewMode(view.TextFile.FilePath, DEFAULT_MODE_NAME));
      }
      catch (Exception ex)
      {
        // The handler is declared first so the lambda can unsubscribe itself, making the report
        // run only once on the next idle; ex and view are captured.
        EventHandler report = null;
        report = (sender, e) =>
        {
          Application.Idle -= report;
          view.SetOperationErrorMessage("View mode not applied: " + ex.Message, ex);
        };
        Application.Idle += report;
      }
    }

    //----------------------------------------------------

    public static void SetViewMode(TextFileView view, string mode)
    {
      // A null mode leaves editMode null, so the view gets no mode applied.
      ViewMode editMode = null;

      if (mode != null)
      {
        // A mode name maps to its file by appending .xml; the loader calls CreateViewMode to build
        // the mode.
        editMode = _modeLoader.Load<ViewMode>(TimeSpan.FromSeconds(10), mode + ".xml", null, CreateViewMode);
      }

      view.ApplyViewMode(editMode);
    }

    //----------------------------------------------------

    private static ViewMode CreateViewMode(string name, object userKey, Stream res, Stream app, Stream usr)
    {
      // With no copy of the file in any layer there is no mode to build.
      if (res == null && app == null && usr == null)
        return null;

      // Falls back to UTF-8 when userKey is not an Encoding.
      var encoding = userKey as Encoding ?? Encoding.UTF8;

      var decorations = new Dictionary<string, DecorationStyle>();         // category mapping
      var grammars    = new Dictionary<string, LexerGrammar>();            // name mapping
      // Lower-cased names of files already parsed, shared by all layers and by base recursion, so
      // each base file is parsed at most once per mode.
      var loadedModes = new HashSet<string>();

      var mode        = new ViewMode(Path.GetFileNameWithoutExtension(name));

      // The mode's own file name is registered first, so a base attribute naming this same file,
      // differing at most in case, is not followed.
      loadedModes.Add(name.ToLowerInvariant());
  
      // Layers are parsed resource, application, user, so later layers overwrite categories and
      // add matches to grammars of the same name.
      if (res != null) ParseViewMode(res, loadedModes, mode, decorations, grammars);
      if (app != null) ParseViewMode(app, loadedModes, mode, decorations, grammars);
      if (usr != null) ParseViewMode(usr, loadedModes, mode, decorations, grammars);

      loadedModes = null;

  
      // Collect styles: Set mode.TextStyles
  
      if (decorations.TryGetValue("#TEXT", out var tvs))
        mode.DefaultTextStyle = tvs;
  
      // Style table that becomes mode.TextStyles; an index of -1 stands for no entry, and #TEXT is
      // fixed at -1 so it never gets a table entry, its style being DefaultTextStyle.
      var sList = new List<DecorationStyle>();                              // list of styles
      var sMap = new Dictionary<string, int>();                             // mapping style tag -> style index, 0 = none

      sMap.Add("#TEXT", -1);
  
      // Collect transitions: Set grammar match action tag to style translations
  
      var sTrans = new Dictionary<StyleTransition, StyleTransition>();
      // Grammars already queued, so each reachable grammar is processed once even when successors
      // form cycles.
      var gLoaded = new HashSet<Grammar>();
      var eStack = new Stack<LexerGrammar>();
  
      // The walk starts from every named grammar, including the root "@", and reaches unnamed
      // nested grammars through successors.
      foreach (var grammar in grammars.Values)
      {
        gLoaded.Add(grammar);
        eStack.Push(grammar);
      }
  
      while (0 < eStack.Count)
      {
        var grammar = eStack.Pop();
  
        foreach (var action in grammar.MatchActions)
        {
          if (action.Tag is string tag)                                     // Search or assign tag entry
          {
            // Style index for the action's own category, created on first sight; a category
            // without a decoration maps to -1 and is remembered so it is not looked up again.
            if (!sMap.TryGetValue(tag, out var sNext))
            {
              sNext = -1;

              if (decorations.TryGetValue(tag, out var style))              // Tag entry is style table entry based
              {
                sNext = sList.Count;
                sList.Add(style);
              }

              sMap.Add(tag, sNext);                                         // Assign style table entry
            }
  
            // The second index comes from the category of the grammar the action leads to, or of
            // the current grammar when there is no lexer successor; a null category leaves -1.
            var sPrev = -1;                                                 // Default category

            tag = action.Successor is LexerGrammar lg ? lg.Category : grammar.Category;

            if (tag != null && !sMap.TryGetValue(tag, out sPrev))           // Search or assign category entry
            {
              sPrev = -1;

              if (decorations.TryGetValue(tag, out var style))              // Category entry is style table entry based
              {
                sPrev = sList.Count;
                sList.Add(style);
              }

              sMap.Add(tag, sPrev);                                         // Assign style table entry
            }

            // Example: with decorations keyword and string, an action tagged keyword whose
            // successor grammar has category string gives (0, 1) when these are the first two tags
            // seen.
            var cNext = new StyleTransition(sNext, sPrev);                  // Create style transition object

            // Looked up in sTrans so actions with an equal pair, as StyleTransition defines
            // equality, share one object.
            if (!sTrans.TryGetValue(cNext, out var cTran))
            {
              sTrans.Add(cNext, cNext);
              cTran = cNext;
            }
  
            // The string tag is replaced by the transition, so after this walk action tags are no
            // longer category names.
            action.Tag = cTran;
          }
  
          // Successors not seen before are queued; HashSet.Add returning false stops revisits.
          if (action.Successor != null && gLoaded.Add(action.Successor))
          {
            eStack.Push(action.Successor as LexerGrammar);
          }
        }
      }
  
      // Create pattern matcher factory graph
  
      mode.MatcherFactory = grammars.TryGetValue("@", out var gRoot) ? Matcher.BuildFactory(gRoot, encoding, MatcherMode.NoOptimization) : null;
      // Indices stored in the transitions point into this array, in first-seen order. The matcher
      // factory above is built from the root grammar "@" only, without optimization, and stays
      // null when no root grammar was defined.
      mode.TextStyles = sList.ToArray();
  
      // Display style colors
  
      if (decorations.TryGetValue("#BACKGROUND", out var tvc))
        mode.BackgroundColor = tvc.FontColor;

      // These pseudo categories, like #BACKGROUND above, contribute only their font color.
      if (decorations.TryGetValue("#CARET", out tvc))
        mode.CaretColor = tvc.FontColor;

      if (decorations.TryGetValue("#HIGHLIGHT", out tvc))
        mode.HighlightColor = tvc.FontColor;

      if (decorations.TryGetValue("#SELECTION", out tvc))
        mode.SelectionColor = tvc.FontColor;

      if (decorations.TryGetValue("#INFO", out tvc))
        mode.InfoColor = tvc.FontColor;

      // Search frame colors come from #SEARCH, then #SEARCH1, #SEARCH2 and so on until the first
      // missing number. Example: #SEARCH, #SEARCH1 and #SEARCH3 give two colors, because #SEARCH2
      // is absent.
      if (decorations.TryGetValue("#SEARCH", out tvc))
      {
        var fL = new List<Color>();
        fL.Add(tvc.FontColor);

        while (decorations.TryGetValue(String.Format("#SEARCH{0}", fL.Count), out tvc))
          fL.Add(tvc.FontColor);

        mode.SearchFrameColors = fL.ToArray();
      }

      return mode;
    }

    //----------------------------------------------------

    private static void ParseViewMode(
      Stream stream,
      HashSet<string> load,
      ViewMode mode,
      Dictionary<string, DecorationStyle> categories,
      Dictionary<string, LexerGrammar> grammars
    )
    {
      using (var reader = XmlReader.Create(stream))
      {
        // A stream without a mode element contributes nothing.
        if (!ReadToElement(reader, "mode"))
          return;
  
        // Use "base" attribute to initialize categories and grammars from another file.
  
        var str = reader.GetAttribute("base");
        // The base file is parsed from each layer in turn before this file's own attributes and
        // elements, so this file's settings override it; the load set blocks repeats and cycles.
        if (str != null && load.Add(str.ToLowerInvariant()))
        {
          using (var baseStreamRes = _modeLoader.OpenResourceStream(str))
          {
            if (baseStreamRes != null)
              ParseViewMode(baseStreamRes, load, mode, categories, grammars);
          }

          using (var baseStreamApp = _modeLoader.OpenAppStream(str))
          {
            if (baseStreamApp != null)
              ParseViewMode(baseStreamApp, load, mode, categories, grammars);
          }

          using (var baseStreamUsr = _modeLoader.OpenUserStream(str))
          {
            if (baseStreamUsr != null)
              ParseViewMode(baseStreamUsr, load, mode, categories, grammars);
          }
        }

        // Parse attributes of "mode" entry
  
        str = reader.GetAttribute("tabWidth");
        // Values that do not parse or fall outside the type's range are silently ignored: tabWidth
        // must be 0 to 255, maxLineLength 0 to 65535.
        if (str != null && Byte.TryParse(str, out var tabWidth))            // the optional "tabWidth" attribute
          mode.TabWidth = tabWidth;
  
        str = reader.GetAttribute("maxLineLength");
        if (str != null && UInt16.TryParse(str, out var maxLineLength))     // the optional "maxLineLength" attribute
          mode.MaxLineLength = maxLineLength;
  
        str = reader.GetAttribute("autoIndent");
        // True stores 1 and false stores -1; when the attribute is absent the value set by a base
        // or earlier layer stays.
        if (str != null && Boolean.TryParse(str, out var autoIndent))       // the optional "autoIndent" attribute
          mode.AutoIndent = (short)(autoIndent ? 1 : -1);
  
        str = reader.GetAttribute("lineWrapMode");
        // Parsed case-insensitively against the LineWrapMode names.
        if (str != null && Enum.TryParse(str, true, out LineWrapMode wrapMode))  // the optional "lineWrapMode" attribute
          mode.LineWrapMode = wrapMode;
  
        // Parse "categories" element. Create and initialize categories if needed.
  
        var edepth = reader.Depth + 1;
  
        // edepth is the depth of mode's children. Only the first child element is checked for
        // categories; if it is something else, the reader stays on it, and the grammar loop below,
        // called with current true, can still take it.
        if (ReadToElement(reader, edepth, true) && reader.Name == "categories")
        {
          // Categories are the direct children of categories; a name already present from a base
          // or earlier layer is overwritten.
          while (ReadToElement(reader, "category", edepth + 1))
          {
            str = reader["name"];
            if (!String.IsNullOrEmpty(str))
            {
              // A fontSize that is present but not a number from -128 to 127 throws out of the
              // parse.
              categories[str] = new DecorationStyle(
                reader["fontName"],
                ParseFontSize(reader["fontSize"]),
                ParseFontStyle(reader["fontStyle"]),
                ColorTranslator.FromHtml(reader["color"])
              );
            }
          }
        }
  
        // Parse grammars. Create and compile grammars if needed.

        var gUndecided = new HashSet<Grammar>();                            // loaded grammars not yet parsed

        // gUndecided holds grammars created in this stream whose own definition is not finished;
        // actions are copied only from grammars outside it. Current true lets a grammar element
        // the previous read already landed on be used.
        while (ReadToElement(reader, "grammar", edepth, true))
        {
          LexerGrammar gCur;
          List<LexerGrammar> gStack = null;

          // A missing name means the root grammar "@". A grammar of the same name from a base, an
          // earlier layer or a forward reference is reused and extended.
          if (!grammars.TryGetValue(str = reader.GetAttribute("name") ?? "@", out gCur))
          {
            gCur = new LexerGrammar();
            grammars.Add(str, gCur);
            gUndecided.Add(gCur);
          }
  
          if ((str = reader.GetAttribute("category")) != null)
            gCur.Category = str;

          // caseSensitive true clears IgnoreCase and false sets it; any other value makes
          // Boolean.Parse throw.
          if ((str = reader.GetAttribute("caseSensitive")) != null)
            gCur.Mode = Boolean.Parse(str) ? gCur.Mode & ~GrammarMode.IgnoreCase : gCur.Mode | GrammarMode.IgnoreCase;
          
          // mdepth is the depth of the match elements of the grammar currently being filled; it
          // grows by one per nested level.
          var mdepth = edepth + 1;
  
          Grammar.MatchAction gCurAction;

          // Each pass fills one grammar level; when it ends, the loop pops back to the enclosing
          // grammar and continues with the siblings that follow.
          for (;;)
          {
            // gCurAction is the last action added at this level, which a nested match extends.
            gCurAction = null;
  
            // Reads the next match inside the current element; the search stops when the reader
            // leaves it, which ends this level.
            while (ReadToElement(reader, "match"))
            {
              // A match one level deeper than this level's matches nests under the previous match:
              // a new grammar is created for its children and becomes that match's successor.
              if (mdepth + 1 == reader.Depth)
              {
                // When no match with a pattern came before it at this level, the nested element is
                // skipped.
                if (gCurAction == null)
                {
                  continue;
                }
                else
                {
                  // The enclosing grammar is saved so the walk can return to it and so #n or ^n
                  // can name it.
                  gStack = gStack ?? new List<LexerGrammar>();
                  gStack.Add(gCur);
  
                  gCur = new LexerGrammar();

                  // The nested grammar takes the parent match's category, or else its successor's
                  // category.
                  gCur.Category = gCurAction.Tag as string ?? (gCurAction.Successor as LexerGrammar)?.Category;

                  gUndecided.Add(gCur);
  
                  // If the parent match already led to a finished grammar, the nested grammar
                  // starts as a copy of its mode and actions, so the children extend that grammar
                  // instead of replacing it. The copy is a snapshot, and a still undecided
                  // successor is not copied.
                  if (gCurAction.Successor != null && !gUndecided.Contains(gCurAction.Successor))
                  {
                    gCur.Mode = gCurAction.Successor.Mode;
  
                    foreach (var successorPair in gCurAction.Successor)
                    {
                      var newAction = gCur.Add(successorPair.Key);
                      newAction.Greedy = successorPair.Value.Greedy;
                      newAction.Tag = successorPair.Value.Tag;
                      newAction.Handler = successorPair.Value.Handler;
                      newAction.Successor = successorPair.Value.Successor;
                    }
                  }
  
                  // The match now leads to the nested grammar, and matches at the new depth belong
                  // to it until the level closes.
                  gCurAction.Successor = gCur;
                  gCurAction = null;
                  mdepth++;
                }
              }
  
              // A match without a pattern adds no action and keeps gCurAction from the match
              // before it.
              var pattern = reader.GetAttribute("pattern");
              if (pattern != null)
              {
                LexerGrammar gNext = null;
                // The grammar attribute names the successor: #n or ^n refer to enclosing grammars,
                // any other value to a named grammar.
                if ((str = reader.GetAttribute("grammar")) != null)
                {
                  if (str.StartsWith("#"))                                   // "#xx"     e.g. "#0" the outermost enclosing grammar
                  {
                    // #n indexes gStack from the outermost grammar of this grammar element; a bare
                    // # or unparsable text gives 0, and an index past the stack, or no stack at
                    // top level, gives no successor. Example: with gStack [G0, G1], #1 gives G1
                    // and #5 gives null.
                    var result = 0;

                    if (1 < str.Length)
                      Int32.TryParse(str.Substring(1), out result);

                    gNext = (gStack == null || result >= gStack.Count) ? null : gStack[result];
                  }
                  else if (str.StartsWith("^"))                              // "^xx"     e.g. "^1" skip back to previous grammar
                  {
                    // ^n counts n enclosing levels outward from the current grammar; a bare ^
                    // means 1, while 0, unparsable text or a count beyond the stack give no
                    // successor. Example: with gStack [G0, G1], ^1 gives G1 and ^2 gives G0.
                    var result = 1;

                    if (1 < str.Length)
                      Int32.TryParse(str.Substring(1), out result);

                    gNext = (0 < result && gStack != null && result <= gStack.Count) ? gStack[gStack.Count - result] : null;
                  }
                  else if (!grammars.TryGetValue(str, out gNext))
                  {
                    // An unknown name creates the grammar now as a forward reference; it stays in
                    // gUndecided until its own grammar element is parsed in this stream.
                    gNext = new LexerGrammar();

                    grammars.Add(str, gNext);
                    gUndecided.Add(gNext);
                  }
                }
  
                // Each pattern becomes a greedy action tagged with its own category or, lacking
                // one, the category the grammar had at this point.
                gCurAction = gCur.Add(pattern);
                gCurAction.Tag = reader.GetAttribute("category") ?? gCur.Category;
                gCurAction.Successor = gNext;
                gCurAction.Greedy = true;
              }
            }

            // The level just closed is complete, so later nested matches may copy it.
            gUndecided.Remove(gCur);

            // Back at the grammar element's own level, the grammar is done.
            if (gStack == null || gStack.Count <= 0)
              break;

            mdepth--;
  
            // Return to the enclosing grammar and continue reading its remaining sibling matches.
            gCur = gStack[gStack.Count - 1];
            gStack.RemoveAt(gStack.Count - 1);
          }
        }
      }
    }

    //----------------------------------------------------

    private static bool ReadToElement(XmlReader reader, bool current = false)
    {
      // With current true, an element the reader is already on counts; otherwise the next element
      // anywhere later in the document is taken, regardless of depth or name.
      if (current && reader.NodeType == XmlNodeType.Element)
        return true;

      while (reader.Read())
        if (reader.NodeType == XmlNodeType.Element)
          return true;

      return false;
    }

    //----------------------------------------------------

    private static bool ReadToElement(XmlReader reader, int depth, bool current = false)
    {
      // Finds the next element exactly at depth; deeper elements are skipped, and reading a node
      // shallower than depth returns false with the reader left on that node.
      if (current && reader.NodeType == XmlNodeType.Element && reader.Depth == depth)
        return true;

      while (reader.Read() && reader.Depth >= depth)
        if (reader.NodeType == XmlNodeType.Element && reader.Depth == depth)
          return true;

      return false;
    }

    //----------------------------------------------------

    private static bool ReadToElement(XmlReader reader, string name, bool current = false)
    {
      // Finds the next element with this name; current true accepts the element the reader is on.
      name = reader.NameTable.Add(name);

      if (current && reader.NodeType == XmlNodeType.Element && name == reader.Name)
        return true;

      // Search stays inside the element at the starting depth and stops when the reader leaves it;
      // from an element of another name, such as a grammar, it stays inside that element.
      var depth = reader.NodeType == XmlNodeType.Element && name != reader.Name ? reader.Depth + 1 : reader.Depth;
      while (reader.Read() && reader.Depth >= depth)
        if (reader.NodeType == XmlNodeType.Element && name == reader.Name)
          return true;

      return false;
    }

    //----------------------------------------------------

    private static bool ReadToElement(XmlReader reader, string name, int depth, bool current = false)
    {
      // Finds the next element with this name exactly at depth; other elements there or deeper are
      // skipped, and a shallower node ends the search with false, leaving the reader on it.
      name = reader.NameTable.Add(name);

      if (current && reader.NodeType == XmlNodeType.Element && reader.Depth == depth && name == reader.Name)
        return true;

      while (reader.Read() && reader.Depth >= depth)
        if (reader.NodeType == XmlNodeType.Element && reader.Depth == depth && name == reader.Name)
          return true;

      return false;
    }

    //----------------------------------------------------

    private static FontStyle ParseFontStyle(string fontStyle)
    {
      // Parts split on comma, semicolon or space are each matched case-sensitively to a FontStyle
      // name and ORed together; unknown parts are ignored. Example: "Bold, Italic" gives Bold |
      // Italic, and null or empty gives Regular.
      var style = FontStyle.Regular;

      if (!String.IsNullOrEmpty(fontStyle))
        foreach (var part in fontStyle.Split(new  char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
          if (Enum.TryParse(part, out FontStyle partStyle))
            style |= partStyle;

      return style;
    }

    //----------------------------------------------------

    private static sbyte ParseFontSize(string fontSize)
    {
      // A missing size gives 0; any other text must parse as a signed byte, or SByte.Parse throws.
      return (fontSize == null) ? (sbyte)0 : SByte.Parse(fontSize);
    }

    #endregion

    #endregion

    /// <summary>
    ///   Decorate a method with this attribute to add the method to the editor's key commands.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true, Inherited = true)]
    public class KeyboardCommandAttribute : Attribute
    {
      /// <summary>
      /// Command name the decorated method is registered under; a method may carry several of these
      /// attributes.
      /// </summary>
      public readonly string Command;

      public KeyboardCommandAttribute(string command)
      {
        Command = command;
      }
    }

    /// <summary>
    /// Lookup popup listing stored workspace names; choosing one restores it, and removing one
    /// deletes it.
    /// </summary>
    private class WorkspaceSelectorWindow : LookupWindow
    {
      private Point _anchorPoint;
      private string[] _workspaces;

      /// <summary>
      /// Must run before the window is shown: it fixes the screen anchor and loads the workspace
      /// list that the other overrides read.
      /// </summary>
      public void Prepare(Form form)
      {
        // Without a form, the popup centers on the screen's working area.
        if (form == null)
        {
          var area = System.Windows.Forms.SystemInformation.WorkingArea;
          _anchorPoint = new Point(area.Left + area.Width / 2, area.Top + area.Height / 2);
        }
        else
        {
          // Half the form's size, taken as a client point and converted to screen coordinates.
          _anchorPoint = new Point(form.Size);
          _anchorPoint.X /= 2;
          _anchorPoint.Y /= 2;
          _anchorPoint = form.PointToScreen(_anchorPoint);
        }

        LoadStoredWorkspaces();
        // The field refers to the same array as FormEditor._workspaces.
        _workspaces = FormEditor._workspaces;
      }

      protected override AnchorStyles Anchor { get { return AnchorStyles.None; } }

      protected override Point ScreenAnchorPoint { get { return _anchorPoint; } }

      protected override string GetItemText(int index)
      {
        return _workspaces[index];
      }

      protected override string GetItemToolTip(int index)
      {
        return null;
      }

      protected override System.Drawing.Icon GetIcon()
      {
        return RALRAREX.Editor.Properties.Resources.IconBinocular;
      }

      protected override int[] GetPatternMatchingStrips(string text, string pattern)
      {
        return LookupWindow.MatchToPatternForwards(text, pattern);
      }

      protected override void HideToolTip()
      {
      }

      /// <summary>
      /// Scans forward from the item after nextIndex, so -1 starts at the first item; -1 is
      /// returned when nothing further matches.
      /// </summary>
      protected override int SearchNextMatch(int nextIndex, string pattern)
      {
        if (_workspaces == null)
          return -1;

        while ((nextIndex += 1) < _workspaces.Length)
        {
          if (IsPatternMatch(_workspaces[nextIndex], pattern))
            return nextIndex;
        }

        return -1;
      }

      /// <summary>
      /// Restores the chosen workspace and brings forward the form of its first activated view;
      /// errors are swallowed and true is returned in every case.
      /// </summary>
      protected override bool CommitSelection(int index)
      {
        try
        {
          if (_workspaces != null && index < _workspaces.Length)
          {
            var activated = FormEditor.RestoreWorkspace(_workspaces[index]);
            if (activated != null && 0 < activated.Length)
            {
              activated[0].FindForm().Activate();
            }
          }
        }
        catch (Exception) { }

        return true;
      }

      protected override bool RemoveItem(int index)
      {
        // Removal happens only for a valid index and only when DeleteWorkspace reports success.
        if (_workspaces == null || index < 0 || index >= _workspaces.Length || !FormEditor.DeleteWorkspace(_workspaces[index]))
          return false;

        // Removing the item from the matching result window

        if (index + 1 < _workspaces.Length)
          System.Array.Copy(_workspaces, index + 1, _workspaces, index, _workspaces.Length - index - 1);

        // Later entries were shifted down by one, and Array.Resize then drops the last slot into a
        // new array. Example: a, b, c with index 1 becomes a, c.
        Array.Resize(ref _workspaces, _workspaces.Length - 1);

        return true;
      }
    }

    /// <summary>
    /// Lookup popup over stored macros, opened either to record or to play back.
    /// </summary>
    private class MacroSelectorWindow : LookupWindow
    {
      private Point      _anchorPoint;
      private TextFileView _view;
      private string[]   _macros;
      private bool       _recordMode;

      /// <summary>
      /// The view must belong to a form, since that form's center anchors the popup.
      /// </summary>
      public void Prepare(TextFileView view, bool recordMode)
      {
        var form = view.FindForm();
        _anchorPoint = new Point(form.Size);
        _anchorPoint.X /= 2;
        _anchorPoint.Y /= 2;
        _anchorPoint = form.PointToScreen(_anchorPoint);
        LoadStoredMacros();
        _view = view;
        _macros = FormEditor._macros;
        _recordMode = recordMode;
      }

      /// <summary>
      /// An existing window is only retitled; otherwise the window is created with the title.
      /// </summary>
      public void Show(IntPtr parent)
      {
        string title = _recordMode ? "Capture macro?" : "Playback macro?";

        if (IsHandleCreated)
          USER32.SetWindowText(Handle, title);
        else
          CreateHandle(parent, title, "macro");
      }

      /// <summary>
      /// Drops the view and macro references when the window goes away.
      /// </summary>
      public override void DestroyHandle()
      {
        _view = null;
        _macros = null;
        base.DestroyHandle();
      }

      protected override AnchorStyles Anchor { get { return AnchorStyles.None; } }

      protected override Point ScreenAnchorPoint { get { return _anchorPoint; } }

      protected override string GetItemText(int index)
      {
        return _macros[index];
      }

      protected override string GetItemToolTip(int index)
      {
        return null;
      }

      protected override System.Drawing.Icon GetIcon()
      {
        return RALRAREX.Editor.Properties.Resources.IconScrollRun;
      }

      protected override int[] GetPatternMatchingStrips(string text, string pattern)
      {
        return LookupWindow.MatchToPatternForwards(text, pattern);
      }

      protected override void HideToolTip()
      {
      }

      protected override int SearchNextMatch(int nextIndex, string pattern)
      {
        if (_macros == null)
          return -1;

        while ((nextIndex += 1) < _macros.Length)
        {
          if (IsPatternMatch(_macros[nextIndex], pattern))
            return nextIndex;
        }

        return -1;
      }

      protected override bool AutoSelectItem(int index)
      {
        return !_recordMode;
      }

      protected override bool CommitSelection(int index)
      {
        try
        {
          if (_macros != null && index < _macros.Length)
          {
            // Modifier keys choose the action: Ctrl alone edits the macro; with no modifier it
            // records into it in record mode or plays it back otherwise; any other combination
            // does nothing.
            var mods = Control.ModifierKeys;

            if (mods == Keys.Control)
            {
              FormEditor.EditMacro(_view, _macros[index]);
            }
            else if (mods == Keys.None && _recordMode)
            {
              FormEditor.StartMacroCapture(_view, _macros[index]);
            }
            else if (mods == Keys.None)
            {
              FormEditor.PlaybackMacro(_view, _macros[index]);
            }
          }
        }
        catch (Exception ex)
        {
          // Failures are shown on the owning form if that form is a FormEditor.
          var form = _view.FindForm() as FormEditor;
          if (form != null)
            form.ShowException(ex);
        }

        return true;
      }

      /// <summary>
      /// A typed name not in the list starts a new capture in record mode; in playback mode it is
      /// refused with false.
      /// </summary>
      protected override bool Commit(string name)
      {
        if (!_recordMode)
          return false;

        try
        {
          FormEditor.StartMacroCapture(_view, name);
        }
        catch (Exception ex)
        {
          var form = _view.FindForm() as FormEditor;
          if (form != null)
            form.ShowException(ex);
        }

        return true;
      }

      /// <summary>
      /// Same removal as in the workspace window, guarded by DeleteMacro succeeding.
      /// </summary>
      protected override bool RemoveItem(int index)
      {
        if (_macros == null || index < 0 || index >= _macros.Length || !FormEditor.DeleteMacro(_macros[index]))
          return false;

        // Removing the item from the matching result window

        if (index + 1 < _macros.Length)
          System.Array.Copy(_macros, index + 1, _macros, index, _macros.Length - index - 1);

        Array.Resize(ref _macros, _macros.Length - 1);

        return true;
      }
    }

    /// <summary>
    /// Tab bar that shows the binocular icon for its lookup.
    /// </summary>
    private class OwnTabBar : TabBar
    {
      protected override System.Drawing.Icon GetLookupIcon()
      {
        return RALRAREX.Editor.Properties.Resources.IconBinocular;
      }
    }

    /// <summary>
    /// Lookup popup over all open views, walked from _openViews.Top downward, previewing each
    /// candidate's form as it is selected.
    /// </summary>
    private class SeekTextViewWindow : LookupWindow
    {
      private Point _anchorPoint;

      public void SetAnchorWindow(Form form)
      {
        if (form == null)
        {
          var area = System.Windows.Forms.SystemInformation.WorkingArea;
          _anchorPoint = new Point(area.Left + area.Width / 2, area.Top + area.Height / 2);
          return;
        }

        _anchorPoint = new Point(form.Size);
        _anchorPoint.X /= 2;
        _anchorPoint.Y /= 2;
        _anchorPoint = form.PointToScreen(_anchorPoint);
      }

      protected override AnchorStyles Anchor { get { return AnchorStyles.None; } }

      protected override Point ScreenAnchorPoint { get { return _anchorPoint; } }

      /// <summary>
      /// Items are shown and matched by full file path.
      /// </summary>
      protected override string GetItemText(int index)
      {
        return _openViews[index].TextFile.FilePath;
      }

      protected override string GetItemToolTip(int index)
      {
        return _openViews[index].TextFile.FilePath;
      }

      protected override System.Drawing.Icon GetIcon()
      {
        return RALRAREX.Editor.Properties.Resources.IconBinocular;
      }

      /// <summary>
      /// Uses LookupWindow's backward pattern matching, where the other popups here use the forward
      /// one.
      /// </summary>
      protected override int[] GetPatternMatchingStrips(string text, string pattern)
      {
        return MatchToPatternBackwards(text, pattern);
      }

      protected override void HideToolTip()
      {
      }

      /// <summary>
      /// Win32 message whose wParam tells a window to draw its non-client area as active (1) or
      /// inactive (0).
      /// </summary>
      private const int WM_NCACTIVATE = 0x0086;

      /// <summary>
      /// A negative index starts at _openViews.Top; otherwise Below gives the next view down, and a
      /// negative result ends the search with -1.
      /// </summary>
      protected override int SearchNextMatch(int nextIndex, string pattern)
      {
        do
        {
          if (nextIndex < 0)  nextIndex = _openViews.Top;
          else if (0 > (nextIndex = _openViews.Below(nextIndex)))
            return -1;
        }
        while (!IsPatternMatch(_openViews[nextIndex].TextFile.FilePath, pattern));

        return nextIndex;
      }

      /// <summary>
      /// Previews a view without activating it: its tab is selected, a minimized form is shown, the
      /// form is placed directly behind this popup in z-order, and WM_NCACTIVATE with 1 draws its
      /// caption as active.
      /// </summary>
      protected override void SelectItem(int index)
      {
        var view = _openViews[index];
        var form = (FormEditor)view.FindForm();

        form._tabBar.SelectedIndex = form._tabBar.Items.IndexOfTag(view);

        // Show a minimized owner form without activating it

        if (form.WindowState == FormWindowState.Minimized)
          USER32.ShowWindow(form.Handle, USER32.WindowShowStyle.ShowNoActivate);

        USER32.SetWindowPos(form.Handle, Handle, 0, 0, 0, 0,
          USER32.SetWindowPosFlags.SWP_NOSIZE | USER32.SetWindowPosFlags.SWP_NOMOVE | USER32.SetWindowPosFlags.SWP_NOACTIVATE
        );

        USER32.SendMessage(form.Handle, WM_NCACTIVATE, new UIntPtr(1), new IntPtr(0));
      }

      protected override void CancelSelection(int index)
      {
        // Undoes the preview's active caption, then goes back to previewing the top view if a
        // different one was shown.
        USER32.SendMessage(_openViews[index].FindForm().Handle, WM_NCACTIVATE, new UIntPtr(0), new IntPtr(0));

        if (index != _openViews.Top)
        {
          SelectItem(_openViews.Top);
        }
      }

      /// <summary>
      /// Commits by passing the index to _openViews.PickUp and then activating that view; always
      /// returns true.
      /// </summary>
      protected override bool CommitSelection(int index)
      {
        _openViews.PickUp(index);
        ActivateView(_openViews[index]);

        return true;
      }
    }

    // ==========================================================================
    private class LexerGrammar : Grammar
    {
      /// <summary>
      /// Default tag for this grammar's match actions, and the source of the second style index in
      /// CreateViewMode.
      /// </summary>
      public string Category; // style category

      //----------------------------------------------------

      public LexerGrammar() : base(GrammarMode.Unicode | GrammarMode.Escape | GrammarMode.Lexer)
      {
      }
    }

    /// <summary>
    /// Signature for key handlers that also receive the editor form.
    /// </summary>
    private delegate void FormKeyEventHandler(FormEditor form, System.Windows.Forms.KeyEventArgs e);
  }
}
