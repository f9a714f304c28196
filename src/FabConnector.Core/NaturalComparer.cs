using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace FabConnector
{
    /// <summary>Orders marks as people read them: B2 before B10.</summary>
    public sealed class NaturalComparer : IComparer<string>
    {
        public static readonly NaturalComparer Instance = new NaturalComparer();
        static readonly Regex Chunks = new Regex(@"\d+|\D+", RegexOptions.Compiled);
        public int Compare(string a, string b)
        {
            // A null string compares as an empty one, and an empty string sorts before any
            // non-empty one.
            var x = Chunks.Matches(a ?? ""); var y = Chunks.Matches(b ?? "");
            for (int i = 0; i < Math.Min(x.Count, y.Count); i++)
            {
                string p = x[i].Value, q = y[i].Value;
                int cmp;
                if (char.IsDigit(p[0]) && char.IsDigit(q[0]))
                {
                    // Leading zeros are dropped and the longer digit run is the larger number, so
                    // runs of any length compare without parsing: "10" after "9", and "007" equal
                    // to "7".
                    string np = p.TrimStart('0'), nq = q.TrimStart('0');
                    cmp = np.Length != nq.Length ? np.Length.CompareTo(nq.Length) : string.CompareOrdinal(np, nq);
                }
                else cmp = string.Compare(p, q, StringComparison.OrdinalIgnoreCase);
                if (cmp != 0) return cmp;
            }
            // When every shared chunk matches, fewer chunks come first: "B2" before "B2a".
            return x.Count.CompareTo(y.Count);
        }
    }
}
