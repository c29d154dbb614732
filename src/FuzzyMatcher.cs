/*
 * Measures how alike two strings are and trims file names down to a bare title. GetSimilarity
 * turns the edit distance from FuzzyStringCompare into a score from 0 to 1. CleanString drops the
 * extension, the given tag strings, a leading three-digit number and any bracketed text.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Security.Cryptography.X509Certificates;

namespace CSharpSDL2Test
{
    internal class FuzzyMatcher
    {
        /// <summary>
        /// Tag list to pass as CleanString's clean argument; its empty entry is skipped there.
        /// </summary>
        public static string[] CleanStringParts = new string[] { "(U)", "[U]", "[J]", "(J)", "[E]", "(E)", "[!]", "(NA)", "(Japan)", "" };
        /// <summary>
        /// Levenshtein distance: d[i,j] is the fewest inserts, deletes and substitutions that turn
        /// s's first i chars into t's first j; kitten to sitting gives 3.
        /// </summary>
        public static int FuzzyStringCompare(string s, string t)
        {
            int n = s.Length;
            int m = t.Length;
            int[,] d = new int[n + 1, m + 1];

            if (n == 0)
            {
                return m;
            }

            if (m == 0)
            {
                return n;
            }

            for (int i = 0; i <= n; d[i, 0] = i++){}
            for (int j = 0; j <= m; d[0, j] = j++){}

            for (int i = 1; i <= n; i++)
            {
                for (int j = 1; j <= m; j++)
                {
                    var cost = (t[j - 1] == s[i - 1]) ? 0 : 1;
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                }
            }
            return d[n, m];
        }

        /// <summary>
        /// Scales the distance by the longer length, so kitten and sitting give 1 - 3/7 ≈ 0.57; two
        /// empty strings score 1.
        /// </summary>
        public static float GetSimilarity(string string1, string string2)
        {
            float dis = FuzzyStringCompare(string1, string2);
            float maxLen = string1.Length;
            if (maxLen < string2.Length)
            {
                maxLen = string2.Length;
            }
            if (maxLen == 0.0F)
            {
                return 1.0F;
            }
            else
            {
                return 1.0F - (dis / maxLen);
            }
        }

        public static string CleanString(string fileName, params string[] clean)
        {
            fileName = Path.GetFileNameWithoutExtension(fileName);
            foreach (var cleanPart in clean)
            {
                // string.Replace throws on an empty search string.
                if (string.IsNullOrEmpty(cleanPart))
                {
                    continue;
                }
                fileName = fileName.Replace(cleanPart, "");
            }

            // remove numbers at start of title
            if (fileName.Length > 4 && char.IsNumber(fileName[0]) && char.IsNumber(fileName[1]) && char.IsNumber(fileName[2]) && fileName[3] == ' ')
            {
                // Needs a fifth char, so '001 Title' becomes 'Title' but '123 ' alone stays as it
                // is.
                fileName = fileName.Substring(4);
            }

            // remove everything in brackets
            string retval = "";
            // Bracket depth; chars are kept only at depth zero, so nested brackets drop out whole.
            int level = 0;
            foreach (char c in fileName)
            {
                if (c == '(' || c == '[')
                {
                    ++level;
                }
                else if (c == ')' || c == ']')
                {
                    --level;
                }
                else if (level == 0)
                {
                    retval += c;
                }
            }
            fileName = retval.Trim();

            return fileName;
        }
    }
}
