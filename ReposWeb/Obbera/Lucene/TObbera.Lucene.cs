/*
 * Sets up a Lucene.Net 4.8 analyzer for Farsi text. Tokens go through the classic tokenizer and
 * filter, lower-casing and English stop-word removal, and then a CharReplacerFilter that gets a
 * statically built map of one-character strings. Every FarsiAnalyzer holds a reference to that one
 * dictionary, not a copy of it.
 */
using System.Collections.Generic;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Core;
using Lucene.Net.Util;
using System.IO;

namespace Obbera.Lucene
{
    public class FarsiMap
    {
        /// <summary>
        /// The static constructor fills this once with two entries. It is public and can be
        /// changed, and any change reaches every analyzer.
        /// </summary>
        public static Dictionary<string, string> FarsiReplaceMap;

        static FarsiMap()
        {
            char arabicKaf = (char)0x0643;  // arabic kaf
            char arabicYa = (char)0x064a;   // arabic ya

            char farsiKaf = (char)0x06a9;   // kaf
            char FarsiYa = (char)0x06cc;    // ya

            FarsiReplaceMap = new Dictionary<string, string>();
            FarsiReplaceMap.Add(FarsiYa.ToString(), arabicYa.ToString()); // 06CC -> 064A
            FarsiReplaceMap.Add(arabicKaf.ToString(), farsiKaf.ToString()); // 0643 -> 06A9
        }
    }

    public class FarsiAnalyzer : Analyzer
    {
        private Dictionary<string, string> m_Map;

        public FarsiAnalyzer()
        {
            InitializeMap();
        }
        private void InitializeMap()
        {
            // The map is shared, not copied.
            m_Map = Obbera.Lucene.FarsiMap.FarsiReplaceMap;
        }

        // The 2.x StandardAnalyzer's chain (named Classic* since 3.1), then the replacer.
        protected override TokenStreamComponents CreateComponents(string fieldName, TextReader reader)
        {
            Tokenizer source = new ClassicTokenizer(LuceneVersion.LUCENE_48, reader);
            // Stop words are removed before the replacer runs, so they are matched against
            // lower-cased tokens that have not been mapped yet.
            TokenStream result = new StopFilter(LuceneVersion.LUCENE_48, new LowerCaseFilter(LuceneVersion.LUCENE_48, new ClassicFilter(source)), StopAnalyzer.ENGLISH_STOP_WORDS_SET);
            return new TokenStreamComponents(source, new CharReplacerFilter(result, m_Map));
        }
    }
}
