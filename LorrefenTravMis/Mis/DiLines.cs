using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Lorrefen.TravMis.Mis
{
    /// <summary>
    /// One DI free-text line that the PNR already carries, with its line number and its text.
    ///
    /// The tail is the text that follows the FT- / FREE TEXT- marker. The prefix is consumed before the
    /// tail. The chunker splits on "+" rather than on "DI.".
    /// </summary>
    public sealed class DiLine
    {
        public int Line;
        public string Text;
    }

    public static class DiLines
    {
        private static readonly Regex LineRx = new Regex(
            @"^\s*(?:DOCI-\s*(?:(?<n>\d+)\.?\s*)?|(?<n>\d+)\.?\s+)(?:DI\.)?(?:FT|FREE TEXT)-(?<tail>.*)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>Lines that parse as a committed DI remark, with their written text.</summary>
        public static List<DiLine> Parse(IList<string> displayLines)
        {
            List<DiLine> o = new List<DiLine>();
            if (displayLines == null)
            {
                return o;
            }
            foreach (string raw in displayLines)
            {
                if (raw == null)
                {
                    continue;
                }
                Match m = LineRx.Match(raw);
                if (!m.Success)
                {
                    continue;
                }
                int n = 1;
                if (!m.Groups["n"].Success || int.TryParse(m.Groups["n"].Value, out n))
                {
                    o.Add(new DiLine { Line = n, Text = "DI.FT-" + m.Groups["tail"].Value.Trim() });
                }
            }
            return o;
        }

        /// <summary>
        /// A DI.n@ entry, which removes line n.
        /// </summary>
        public static string RemoveEntry(int n)
        {
            return "DI." + n + "@";
        }

        /// <summary>
        /// Every line of a removal, highest first.
        ///
        /// Removing the lowest line first moves the lines after it up by one. Every command that
        /// follows would then name a line that is no longer there. Working from the highest line down
        /// avoids this.
        /// </summary>
        public static List<string> RemoveEntries(IEnumerable<int> lines)
        {
            return lines.Distinct().OrderByDescending(n => n).Select(RemoveEntry).ToList();
        }

        /// <summary>
        /// Whether every entry of every chunk is a DI. entry with no "+" in it.
        ///
        /// The check runs on each entry rather than on the joined string. That way a "+" inside an
        /// entry's own text cannot hide a second command behind a valid first one.
        /// </summary>
        public static bool AllSafe(IEnumerable<string> chunks)
        {
            if (chunks == null)
            {
                return false;
            }
            foreach (string chunk in chunks)
            {
                List<string> entries = Entries(chunk);
                if (entries.Count == 0)
                {
                    return false;
                }
                foreach (string e in entries)
                {
                    if (!e.StartsWith("DI.", StringComparison.OrdinalIgnoreCase) || e.Contains("+"))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public static List<string> Entries(string chunk)
        {
            if (string.IsNullOrEmpty(chunk))
            {
                return new List<string>();
            }
            return chunk.Split('+').Select(e => e.Trim()).Where(e => e.Length > 0).ToList();
        }
    }

    /// <summary>
    /// What actually changed on a PNR, judged from the record as it reads afterwards. Texts are
    /// compared trimmed and upper-cased.
    /// </summary>
    public static class WriteVerifier
    {
        private static string Norm(string s)
        {
            return (s ?? string.Empty).Trim().ToUpperInvariant();
        }

        private static Dictionary<string, int> Counts(IEnumerable<string> texts)
        {
            Dictionary<string, int> d = new Dictionary<string, int>();
            foreach (string t in texts)
            {
                string k = Norm(t);
                int n;
                d.TryGetValue(k, out n);
                d[k] = n + 1;
            }
            return d;
        }

        private static int Get(Dictionary<string, int> d, string key)
        {
            int n;
            return d.TryGetValue(key, out n) ? n : 0;
        }

        /// <summary>
        /// The removal took out exactly the lines it was meant to, and everything else is still there.
        ///
        /// This is a multiset comparison rather than a subset test. Two lines can carry the same text,
        /// and a subset test would pass a removal that took the wrong one.
        /// </summary>
        public static bool RemovedCleanly(IList<DiLine> before, IList<int> removed, IList<DiLine> after)
        {
            HashSet<int> drop = new HashSet<int>(removed);
            List<string> expected = new List<string>();
            foreach (DiLine l in before)
            {
                if (!drop.Contains(l.Line))
                {
                    expected.Add(l.Text);
                }
            }
            List<string> actual = new List<string>();
            foreach (DiLine l in after)
            {
                actual.Add(l.Text);
            }

            Dictionary<string, int> want = Counts(expected);
            Dictionary<string, int> have = Counts(actual);
            if (want.Count != have.Count)
            {
                return false;
            }
            foreach (KeyValuePair<string, int> pair in want)
            {
                if (Get(have, pair.Key) != pair.Value)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Every line being removed was present before anything was taken out.</summary>
        public static bool AllPresent(IList<DiLine> before, IEnumerable<int> remove)
        {
            HashSet<int> have = new HashSet<int>();
            foreach (DiLine l in before)
            {
                have.Add(l.Line);
            }
            foreach (int n in remove)
            {
                if (!have.Contains(n))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// One chunk's entries are present after that chunk was written.
        ///
        /// The check is multiset inclusion by entry text rather than a diff. A chunk holds several
        /// lines, and the record still carries every other remark. Each entry must appear at least as
        /// many times more than it did before.
        /// </summary>
        public static bool ChunkWritten(IList<DiLine> before, IList<DiLine> after, string chunk)
        {
            List<string> want = DiLines.Entries(chunk);
            if (want.Count == 0)
            {
                return false;
            }
            Dictionary<string, int> expected = Counts(want);

            List<string> b = new List<string>();
            foreach (DiLine l in before)
            {
                b.Add(l.Text);
            }
            List<string> a = new List<string>();
            foreach (DiLine l in after)
            {
                a.Add(l.Text);
            }
            Dictionary<string, int> had = Counts(b);
            Dictionary<string, int> now = Counts(a);

            foreach (KeyValuePair<string, int> pair in expected)
            {
                if (Get(now, pair.Key) < Get(had, pair.Key) + pair.Value)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
