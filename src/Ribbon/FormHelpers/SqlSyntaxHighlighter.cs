/*
 * Colours SQL in a RichTextBox in passes over the whole text: reset to the default colour, then
 * keywords, then single-quoted strings, then -- comments. Each later pass overwrites earlier
 * colouring, so a keyword inside a string or comment ends up in the string or comment colour.
 * Layout is suspended around the passes.
 */
using System.Drawing;
using System.Windows.Forms;

namespace obdanor.addin.Ribbon.FormHelpers
{
    /// <summary>
    /// Lightweight SQL keyword highlighter for RichTextBox.
    /// No external dependencies — pure string scanning.
    /// </summary>
    internal static class SqlSyntaxHighlighter
    {
        // Color palette
        private static readonly Color ColorDefault = Color.FromArgb(44, 62, 80);
        private static readonly Color ColorKeyword = Color.FromArgb(41, 128, 185);   // blue
        private static readonly Color ColorString = Color.FromArgb(211, 84, 0);      // amber
        private static readonly Color ColorComment = Color.DimGray;

        /// <summary>
        /// Two-word entries such as GROUP BY match only with exactly one space between the words.
        /// </summary>
        private static readonly string[] Keywords = new[]
        {
            "SELECT","FROM","WHERE","JOIN","LEFT","RIGHT","INNER","OUTER","FULL","CROSS",
            "ON","AS","AND","OR","NOT","IN","IS","NULL","LIKE","BETWEEN","EXISTS",
            "INSERT","INTO","VALUES","UPDATE","SET","DELETE","CREATE","TABLE","DROP",
            "ALTER","ADD","COLUMN","GROUP BY","ORDER BY","HAVING","LIMIT","OFFSET",
            "DISTINCT","UNION","ALL","CASE","WHEN","THEN","ELSE","END","WITH","OVER",
            "PARTITION BY","ASC","DESC","TOP","RETURNING"
        };

        /// <summary>Apply keyword colours to the full text of a RichTextBox.</summary>
        public static void Apply(RichTextBox rtb)
        {
            int selStart = rtb.SelectionStart;
            string text = rtb.Text;

            rtb.SuspendLayout();
            rtb.SelectAll();
            rtb.SelectionColor = ColorDefault;

            // Sort keywords longest-first to avoid partial matches
            var sorted = new System.Collections.Generic.List<string>(Keywords);
            sorted.Sort((a, b) => b.Length.CompareTo(a.Length));

            // Highlight each keyword (case-insensitive)
            string upper = text.ToUpperInvariant();
            foreach (string kw in sorted)
            {
                int pos = 0;
                // Searching the upper-cased copy makes matching case-insensitive, while the
                // boundary checks read the original text. A match counts only when the characters
                // on both sides are not letters or digits, so SELECT inside SELECTED is skipped,
                // but the one in x_SELECT is coloured because an underscore is neither.
                while ((pos = upper.IndexOf(kw, pos, System.StringComparison.Ordinal)) >= 0)
                {
                    bool boundaryBefore = pos == 0 || !char.IsLetterOrDigit(text[pos - 1]);
                    bool boundaryAfter = pos + kw.Length >= text.Length || !char.IsLetterOrDigit(text[pos + kw.Length]);
                    if (boundaryBefore && boundaryAfter)
                    {
                        rtb.Select(pos, kw.Length);
                        rtb.SelectionColor = ColorKeyword;
                    }
                    pos += kw.Length;
                }
            }

            // Highlight string literals  'value'
            int i = 0;
            while (i < text.Length)
            {
                if (text[i] == '\'')
                {
                    // A string runs from a quote to the next quote, and with no closing quote the
                    // rest of the text is coloured. A doubled quote ends one string and starts
                    // another, so the whole run still gets the string colour.
                    int end = text.IndexOf('\'', i + 1);
                    if (end == -1) end = text.Length - 1;
                    int len = end - i + 1;
                    rtb.Select(i, len);
                    rtb.SelectionColor = ColorString;
                    i = end + 1;
                }
                else i++;
            }

            // Highlight single-line comments  -- comment
            i = 0;
            while (i < text.Length - 1)
            {
                if (text[i] == '-' && text[i + 1] == '-')
                {
                    // The comment colour stops before the newline, or at the end of the text.
                    int end = text.IndexOf('\n', i);
                    if (end == -1) end = text.Length;
                    rtb.Select(i, end - i);
                    rtb.SelectionColor = ColorComment;
                    i = end;
                }
                else i++;
            }

            // Restore cursor and deselect
            rtb.Select(selStart, 0);
            // Resetting the colour at the caret keeps newly typed text in the default colour
            // rather than whatever colour the last pass left.
            rtb.SelectionColor = ColorDefault;
            rtb.SelectionLength = 0;
            rtb.ResumeLayout();
        }
    }
}
