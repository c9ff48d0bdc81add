/*
 * Extension helpers for the UI: TimeSpan ratio and clock-style formatting, reading, writing and
 * partly coloring the whole text of a RichTextBox, word counting, and a check that a string can be
 * used as a Windows file name. None of them keeps state.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Say
{
    public static class Extensions
    {
        /// <summary>
        /// Returns how many times s fits into t, computed from total milliseconds; for example, 90
        /// s divided by 60 s gives 1.5.
        /// </summary>
        public static double Div(this TimeSpan t, TimeSpan s)
        {
            var m = t.TotalMilliseconds;
            var n = s.TotalMilliseconds;
            return m / n;
        }

        /// <summary>
        /// Leading zero units are dropped, and only the first field is left unpadded: 1 day 2 h 3
        /// min 4 s gives 1:02:03:04, and 5 min 7 s gives 5:07.
        /// </summary>
        public static String Format(this TimeSpan ts)
        {
            var Day = ts.Days;
            var Hour = ts.Hours;
            var Minute = ts.Minutes;
            var Second = ts.Seconds;

            if(Day != 0)
            {
                return String.Format("{0}:{1:d2}:{2:d2}:{3:d2}", Day, Hour, Minute, Second);
            }
            else if(Hour != 0)
            {
                return String.Format("{0}:{1:d2}:{2:d2}", Hour, Minute, Second);
            }
            else
            {
                return String.Format("{0}:{1:d2}", Minute, Second);
            }
        }
        public static void SetText(this RichTextBox rtb, string text)
        {
            TextRange tr = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
            // Null is written as an empty string, so passing null clears the document.
            tr.Text = text == null ? "" : text;
        }
        public static string GetText(this RichTextBox rtb)
        {
            TextRange tr = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
            return tr.Text;
        }

        /// <summary>
        /// Colors the first ratio share of the document. The share is measured in content offsets,
        /// which count element boundaries as well as characters; ratio 0.5 over 40 offsets colors
        /// up to offset 20. If no position is found there, the whole document is colored.
        /// </summary>
        public static void Paint(this RichTextBox rtb, Brush brush, double ratio)
        {
            var start = rtb.Document.ContentStart;
            var end = rtb.Document.ContentEnd;
            int texts = start.GetOffsetToPosition(end);
            var p = start.GetPositionAtOffset((int)(texts * ratio));
            var tr = new TextRange(start, p == null ? end : p);
            tr.ApplyPropertyValue(TextElement.ForegroundProperty, brush);
        }
        public static int GetWordCount(this string s)
        {
            // Split with no arguments breaks on whitespace, and the empty pieces left by repeated
            // spaces are not counted.
            var sWords = s.Split();
            var Words = from w in sWords where w.Length > 0 select w;
            return Words.Count();
        }

        public static bool IsProperFileName(this string name)
        {
            foreach(var c in name)
            {
                switch(c)
                {
                    case '/':
                        return false;
                    case '\\':
                        return false;
                    case ':':
                        return false;
                    case '*':
                    case '?':
                    case '"':
                    case '<':
                    case '>':
                    case '|':
                        return false;
                }
            }

            // Only the part before the first dot is compared with the reserved device names,
            // ignoring case, so con.txt is rejected while content.txt passes.
            var filename = name.Split('.')[0];
            var startWord = filename.ToUpper();
            var windowsFilenames = new string[] { "CON", "PRN", "AUX", "NUL" };
            if (windowsFilenames.Any(x => x == startWord)) return false;
            // COM or LPT followed by a single digit, such as LPT1, is reserved as well.
            if(startWord.Length == 4 && '0' <= startWord[3] && startWord[3] <= '9')
            {
                if (startWord.Substring(0, 3) == "COM") return false;
                if (startWord.Substring(0, 3) == "LPT") return false;
            }

            return true;
        }
    }
}
