/*
 * Orders version strings numerically and uses that order to find the highest version of a web app
 * listed in a repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belveza.Runtime.Wrappers.ELOIndexServerBS.Setup
{
    public class StringVersionComparer : IComparer<string>
    {
        /// <summary>
        /// Both strings go through System.Version, so null, a single number such as "5", or
        /// non-numeric parts throw instead of comparing.
        /// </summary>
        public int Compare(string x, string y)
        {
            Version versionX = new Version(x);
            Version versionY = new Version(y);

            return versionX.CompareTo(versionY);
        }
    }

    public class WebAppRepositoryItem
    {
        public string Name { get; set; }
        public List<string> Versions { get; set; } = new List<string>();
        public string SourceFileName { get; set; }

        /// <summary>
        /// For ["1.2.0-beta", "1.10", "1.9.3"], the list becomes ["1.2.0", "1.10", "1.9.3"], and
        /// sorting gives 1.10 as highest because minor 10 &gt; 9; the suffix is not part of the
        /// result.
        /// </summary>
        public string MaxVersion()
        {
            List<string> ordered = new List<string>();

            foreach (string vstr in this.Versions)
            {
                // Only the text before the first hyphen is kept, so that System.Version can parse
                // it.
                if (vstr.Contains("-"))
                {
                    string[] vparts = vstr.Split('-');
                    ordered.Add(vparts[0]);
                }
                else
                {
                    ordered.Add(vstr);
                }
            }

            ordered.Sort(new StringVersionComparer());

            // An empty Versions list gives null.
            if (ordered.Count > 0)
            {
                return ordered[ordered.Count - 1];
            }

            return null;
        }
    }
}
