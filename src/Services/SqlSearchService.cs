/*
 * Find and replace for a Scintilla editor, driven by a SqlSearchSettings object. Each operation
 * copies the case and whole-word options into the editor's SearchFlags and then searches inside
 * the editor's target range; ReplaceCurrent relies on the target that SelectionMatches leaves set.
 */
using ScintillaNET;
namespace RedshiftSQLab.Services;
internal sealed class SqlSearchSettings { internal string Query { get; set; } = ""; internal string Replacement { get; set; } = ""; internal bool MatchCase { get; set; } internal bool WholeWord { get; set; } internal bool Wrap { get; set; } }
internal readonly record struct SqlSearchResult(bool Found, bool Wrapped = false);
internal static class SqlSearchService
{
  private static void ApplyFlags(Scintilla editor, SqlSearchSettings settings) => editor.SearchFlags = (settings.MatchCase ? SearchFlags.MatchCase : SearchFlags.None) | (settings.WholeWord ? SearchFlags.WholeWord : SearchFlags.None);
  internal static SqlSearchResult Find(Scintilla editor, SqlSearchSettings settings, bool backwards)
  {
    if (settings.Query.Length == 0) return new(false);
    ApplyFlags(editor, settings);
    // Forward searches start at the selection end and backward ones at its start, so the current
    // match is not found again; a target start above its end makes Scintilla search backwards.
    var anchor = backwards ? editor.SelectionStart : editor.SelectionEnd;
    editor.SetTargetRange(anchor, backwards ? 0 : editor.TextLength);
    var wrapped = false;
    if (editor.SearchInTarget(settings.Query) < 0)
    {
      if (!settings.Wrap) return new(false);
      wrapped = true;
      // Wrapping covers the rest of the text up to the anchor: with length 50 and selection 10–15,
      // a forward search tries 15–50 and then 0–15.
      editor.SetTargetRange(backwards ? editor.TextLength : 0, anchor);
      if (editor.SearchInTarget(settings.Query) < 0) return new(false);
    }
    // The caret goes to the match end and the anchor to its start.
    editor.SetSelection(editor.TargetEnd, editor.TargetStart);
    editor.ScrollCaret();
    return new(true, wrapped);
  }
  internal static bool SelectionMatches(Scintilla editor, SqlSearchSettings settings)
  {
    if (settings.Query.Length == 0 || editor.SelectionStart == editor.SelectionEnd) return false;
    ApplyFlags(editor, settings);
    var start = editor.SelectionStart; var end = editor.SelectionEnd;
    editor.SetTargetRange(start, end);
    // True only when a match begins at the selection start and ends exactly at its end.
    return editor.SearchInTarget(settings.Query) == start && editor.TargetEnd == end;
  }
  internal static bool ReplaceCurrent(Scintilla editor, SqlSearchSettings settings)
  {
    if (!SelectionMatches(editor, settings)) return false;
    // ReplaceTarget uses the target left by SelectionMatches, and the undo grouping makes the
    // replacement a single undo step.
    editor.BeginUndoAction();
    try { editor.ReplaceTarget(settings.Replacement); editor.SetSelection(editor.TargetEnd, editor.TargetStart); }
    finally { editor.EndUndoAction(); }
    return true;
  }
  internal static int ReplaceAll(Scintilla editor, SqlSearchSettings settings)
  {
    if (settings.Query.Length == 0) return 0;
    ApplyFlags(editor, settings);
    var count = 0; var start = 0; var original = editor.CurrentPosition;
    editor.BeginUndoAction();
    try
    {
      while (start <= editor.TextLength)
      {
        editor.SetTargetRange(start, editor.TextLength);
        if (editor.SearchInTarget(settings.Query) < 0) break;
        editor.ReplaceTarget(settings.Replacement);
        // Resuming after the inserted text stops the replacement from being matched again:
        // replacing "a" with "aa" at 0 resumes at 2.
        start = editor.TargetEnd;
        count++;
      }
    }
    finally { editor.EndUndoAction(); }
    // The caret goes back near its old position, clamped because the text may have shrunk.
    if (count > 0) { editor.SetEmptySelection(Math.Min(original, editor.TextLength)); editor.ScrollCaret(); }
    return count;
  }
}
