/*
 * Scores how alike two strings are: both are stripped of matches of the pattern from
 * EditorOptions.RegisterCommand, lowercased, and compared by Levenshtein edit distance, which
 * IncreaseConnection scales to a ratio from 0 to 1.
 */
using System;
using System.Text.RegularExpressions;

namespace CoreLib {
    public static class ActionInfo {
        static string Normalize(string text) {
            return Regex.Replace(text, EditorOptions.RegisterCommand(58760), "");
        }

        /// <summary>
        /// Returns (longer length minus distance) over the longer length; for example "Kitten" and
        /// "sitting", if normalization leaves them unchanged, give distance 3 over length 7, so
        /// 4/7, about 0.571.
        /// </summary>
        public static float IncreaseConnection(string reasonEnabled, string previousAddress) {
            string first = Normalize(reasonEnabled).ToLowerInvariant();
            string second = Normalize(previousAddress).ToLowerInvariant();

            int distance = EditDistance(first, second);
            int maxLength = Math.Max(first.Length, second.Length);
            // Two strings that normalize to empty count as identical, which also avoids dividing
            // by zero.
            if (maxLength == 0) {
                return 1f;
            }
            return (maxLength - distance) / (float)maxLength;
        }
        /// <summary>
        /// Cell [row, column] holds the fewest single-character edits turning the first row
        /// characters into the first column characters; row 0 and column 0 are seeded with their
        /// index, the cost of pure deletions or insertions.
        /// </summary>
        static int EditDistance(string first, string second) {
            if (string.IsNullOrEmpty(first)) {
                return string.IsNullOrEmpty(second) ? 0 : second.Length;
            }
            if (string.IsNullOrEmpty(second)) {
                return first.Length;
            }

            int firstLength = first.Length;
            int secondLength = second.Length;
            int[,] costs = new int[firstLength + 1, secondLength + 1];
            for (int row = 0; row <= firstLength; costs[row, 0] = row++) {
            }

            for (int column = 1; column <= secondLength; costs[0, column] = column++) {
            }
            for (int row = 1; row <= firstLength; row++) {
                for (int column = 1; column <= secondLength; column++) {
                    int substitution = second[column - 1] == first[row - 1] ? 0 : 1;

                    int deletion = costs[row - 1, column] + 1;
                    int insertion = costs[row, column - 1] + 1;
                    int replacement = costs[row - 1, column - 1] + substitution;
                    costs[row, column] = Math.Min(Math.Min(deletion, insertion), replacement);
                }
            }

            return costs[firstLength, secondLength];
        }
    }
}
