// Stands in for the dtSearch .NET engine (dtSearchNetApi): SearchJob treats each index path as the folder of
// the documents it indexes and returns those whose text holds every word of the request (no index files, no query syntax).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace dtSearch.Engine
{
    public class SearchJob
    {
        public string Request = string.Empty;
        public StringCollection IndexesToSearch = new StringCollection();
        public int MaxFilesToRetrieve;
        public SearchResults Results = new SearchResults();
        public JobErrorInfo Errors = new JobErrorInfo();

        public void Execute()
        {
            string[] sWords = Words(Request);
            foreach (string sIndex in IndexesToSearch)
            {
                if (!Directory.Exists(sIndex))
                {
                    Errors.oMessages.Add("Index not found: " + sIndex);
                    continue;
                }
                foreach (string sFile in Directory.GetFiles(sIndex, "*", SearchOption.AllDirectories))
                {
                    if (MaxFilesToRetrieve > 0 && Results.Count >= MaxFilesToRetrieve)
                        return;
                    HashSet<string> oDocWords = new HashSet<string>(Words(File.ReadAllText(sFile)));
                    if (sWords.Length > 0 && sWords.All(oDocWords.Contains))
                        Results.oDocs.Add(sFile);
                }
            }
        }

        private static string[] Words(string sText)
        {
            return Regex.Split(sText.ToLowerInvariant(), @"\W+").Where(s => s.Length > 0).ToArray();
        }
    }

    public class SearchResults
    {
        internal List<string> oDocs = new List<string>();
        public int Count { get { return oDocs.Count; } }
        public string DocName { get; private set; }
        public bool GetNthDoc(int i)
        {
            DocName = oDocs[i];
            return true;
        }
    }

    public class JobErrorInfo
    {
        internal List<string> oMessages = new List<string>();
        public int Count { get { return oMessages.Count; } }
        public string Message(int i) { return oMessages[i]; }
    }
}
