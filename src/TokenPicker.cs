/*
 * Picks the likeliest code from OCR word boxes. Each word, and each line of two or more words
 * joined together, goes through Clean and is scored by box height. The tallest candidate wins, and
 * when heights are within 0.5 the longer one wins. Clean maps full-width characters to ASCII,
 * fixes OCR confusions, uppercases, and accepts 1 to MaxLength letters or digits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MatchSnap
{
    public static class TokenPicker
    {
        public const int MaxLength = 6;

        public static string Pick(IList<WordBox> words)
        {
            string best = null;
            // Starting at -1 lets the first valid candidate of any height above -1 win through h >
            // bestHeight, so best is set before the tie-break reads best.Length.
            double bestHeight = -1;
            Action<string, double> consider = (raw, h) =>
            {
                string c = Clean(raw);
                if (c == null) return;
                if (h > bestHeight ||
                    (Math.Abs(h - bestHeight) < 0.5 && c.Length > best.Length))
                {
                    best = c;
                    bestHeight = h;
                }
            };
            foreach (var w in words)
                consider(w.Text, w.Height);
            foreach (var line in words.GroupBy(w => w.Line))
            {
                var row = line.ToList();
                if (row.Count < 2) continue;   // joining only ever rescues a split code
                // Words "AB" and "12" on one line give "AB12", scored at the row's tallest box.
                consider(string.Concat(row.Select(w => w.Text)), row.Max(w => w.Height));
            }
            return best;
        }

        /// <summary>
        /// Anchored, so only the whole string of 1 to 6 uppercase letters or digits matches.
        /// </summary>
        static readonly Regex Valid = new Regex(@"^[0-9A-Z]{1,"
            + MaxLength.ToString() + "}$");

        // Normalizes full-width characters, drops whitespace and punctuation,
        // and rejects any other symbol.
        public static string Clean(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            var sb = new StringBuilder();
            foreach (char c0 in raw)
            {
                char c = c0;
                if (c >= '\uFF10' && c <= '\uFF19') c = (char)('0' + c - '\uFF10');
                else if (c >= '\uFF21' && c <= '\uFF3A') c = (char)('A' + c - '\uFF21');
                else if (c >= '\uFF41' && c <= '\uFF5A') c = (char)('a' + c - '\uFF41');
                if (c >= '0' && c <= '9' || c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z' || c == '|')
                    sb.Append(c);
                else if (!char.IsWhiteSpace(c) && c != '.' && c != ',' && c != '-' && c != ':' && c != '\'' && c != '"')
                    return null;
            }
            if (sb.Length == 0) return null;
            if (!sb.ToString().Any(char.IsDigit)) return null; // codes contain at least one digit
            // OCR digit/letter confusions
            for (int i = 0; i < sb.Length; i++)
            {
                char c = sb[i];
                if (c == 'l' || c == 'i' || c == '|') sb[i] = '1';
                else if (c == 'o') sb[i] = '0';
            }
            string up = sb.ToString().ToUpperInvariant();
            return Valid.IsMatch(up) ? up : null;
        }
    }
}
