/*
 * Exposes a ready-made command object for each editor action as a public static field, so the same
 * instance can be executed and recorded again and again. Command.Record keeps the recorded
 * instance itself as the recorder's pending command, so these objects must not be changed after
 * construction. Where one class serves both directions, only the signed number given to its
 * constructor tells the instances apart.
 */
namespace RALRAREX.Editor
{
    partial class TextFileView
    {
        // Shared instances of the commands that carry no state of their own; recording never
        // changes them (merging creates new instances).
        public static readonly Command CmdSearchForward = new CommandSearchForward();
        /// <summary>
        /// Backward search has its own class rather than a signed count, so it is recorded and
        /// written under its own name.
        /// </summary>
        public static readonly Command CmdSearchBackward = new CommandSearchBackward();
        public static readonly Command CmdReplaceMatchingSelection = new CommandReplaceMatchingSelection();
        public static readonly Command CmdReplaceAllForward = new CommandReplaceAllForward();
        public static readonly Command CmdReplaceAllBackward = new CommandReplaceAllBackward();
        /// <summary>
        /// The cast fixes which constructor receives the null, so it is passed as a string pattern.
        /// </summary>
        public static readonly Command CmdResetReplacePattern = new CommandSetReplacePattern((string)null);
        /// <summary>
        /// Forward and backward line removal are separate classes, so each direction is written to
        /// a macro under its own name.
        /// </summary>
        public static readonly Command CmdRemoveAllMatchingLinesForward = new CommandRemoveAllMatchingLinesForward();
        public static readonly Command CmdRemoveAllMatchingLinesBackward = new CommandRemoveAllMatchingLinesBackward();
        public static readonly Command CmdRemoveAllNonMatchingLinesForward = new CommandRemoveAllNonMatchingLinesForward();
        public static readonly Command CmdRemoveAllNonMatchingLinesBackward = new CommandRemoveAllNonMatchingLinesBackward();
        public static readonly Command CmdMoveToPreviousMarker = new CommandMoveToPreviousMarker();
        public static readonly Command CmdMoveToNextMarker = new CommandMoveToNextMarker();
        public static readonly Command CmdNarrowViewToSelection = new CommandNarrowViewToSelection();
        public static readonly Command CmdWidenView = new CommandWidenView();
        /// <summary>
        /// Both letter moves share CommandMoveByLetter and so share one Name; only the sign of the
        /// number, -1 or 1, sets the direction.
        /// </summary>
        public static readonly Command CmdMoveToPrevLetter = new CommandMoveByLetter(-1);
        public static readonly Command CmdMoveToNextLetter = new CommandMoveByLetter(1);
        public static readonly Command CmdSelectToPrevLetter = new CommandSelectByLetter(-1);
        public static readonly Command CmdSelectToNextLetter = new CommandSelectByLetter(1);
        public static readonly Command CmdMoveToStartOfLine = new CommandMoveToStartOfLine();
        public static readonly Command CmdSelectToStartOfLine = new CommandSelectToStartOfLine();
        public static readonly Command CmdMoveToEndOfLine = new CommandMoveToEndOfLine();
        public static readonly Command CmdSelectToEndOfLine = new CommandSelectToEndOfLine();
        public static readonly Command CmdMoveToStartOfFile = new CommandMoveToStartOfFile();
        public static readonly Command CmdSelectToStartOfFile = new CommandSelectToStartOfFile();
        public static readonly Command CmdMoveToEndOfFile = new CommandMoveToEndOfFile();
        public static readonly Command CmdSelectToEndOfFile = new CommandSelectToEndOfFile();
        /// <summary>
        /// Word moves follow the same pattern as letters: one class, with -1 for backwards and 1
        /// for forwards.
        /// </summary>
        public static readonly Command CmdMoveToPrevWord = new CommandMoveByWord(-1);
        public static readonly Command CmdSelectToPrevWord = new CommandSelectByWord(-1);
        public static readonly Command CmdMoveToNextWord = new CommandMoveByWord(1);
        public static readonly Command CmdSelectToNextWord = new CommandSelectByWord(1);
        public static readonly Command CmdMoveToPrevRecord = new CommandMoveByRecord(-1);
        public static readonly Command CmdSelectToPrevRecord = new CommandSelectByRecord(-1);
        public static readonly Command CmdMoveToNextRecord = new CommandMoveByRecord(1);
        public static readonly Command CmdSelectToNextRecord = new CommandSelectByRecord(1);
        public static readonly Command CmdMoveToSelectionStart = new CommandMoveToSelectionStart();
        public static readonly Command CmdMoveToSelectionEnd = new CommandMoveToSelectionEnd();
        /// <summary>
        /// For vertical moves, -1 is up and 1 is down.
        /// </summary>
        public static readonly Command CmdMoveLineUp = new CommandMoveByVLine(-1);
        public static readonly Command CmdSelectLineUp = new CommandSelectByVLine(-1);
        public static readonly Command CmdMoveLineDown = new CommandMoveByVLine(1);
        public static readonly Command CmdSelectLineDown = new CommandSelectByVLine(1);
        /// <summary>
        /// CommandSelectAll ends any caret selection mode before selecting all text, and it has no
        /// fields, so this single instance can serve every call.
        /// </summary>
        public static readonly Command CmdSelectAll = new CommandSelectAll();
        public static readonly Command CmdToggleSelectionMarker = new CommandToggleSelectionMarker();
        public static readonly Command CmdSetSelectionStartMarker = new CommandSetSelectionStartMarker();
        public static readonly Command CmdSetSelectionEndMarker = new CommandSetSelectionEndMarker();
        public static readonly Command CmdResetSelectionMarker = new CommandResetSelectionMarker();
        public static readonly Command CmdDeleteSelectedText = new CommandDeleteSelectedText();
        public static readonly Command CmdBeginNewLine = new CommandBeginNewLine();
        /// <summary>
        /// Built with a count of 1; a different count needs a new instance rather than a change to
        /// this shared one.
        /// </summary>
        public static readonly Command CmdInsertIndent = new CommandInsertIndent(1);
        public static readonly Command CmdConvertSelectedTextLowerCase = new CommandConvertSelectedTextLowerCase();
        public static readonly Command CmdConvertSelectedTextUpperCase = new CommandConvertSelectedTextUpperCase();
        public static readonly Command CmdTruncateWhitespace = new CommandTruncateWhitespace();
        /// <summary>
        /// Deleting forwards and backwards are separate classes, each built here with a count of 1,
        /// not one class with a signed count.
        /// </summary>
        public static readonly Command CmdDeleteLiteralForwards = new CommandDeleteLiteralForwards(1);
        public static readonly Command CmdDeleteLiteralBackwards = new CommandDeleteLiteralBackwards(1);
        public static readonly Command CmdTruncateLine = new CommandTruncateLine();
        /// <summary>
        /// The count of 1 is fixed in this shared instance.
        /// </summary>
        public static readonly Command CmdDeleteLine = new CommandDeleteLine(1);
    }
}
