using System.Collections.Generic;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis;
using System.IO;

namespace Obbera.Lucene
{
    public class FarsiMap
    {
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

    public class FarsiAnalyzer : StandardAnalyzer
    {
        private Dictionary<string, string> m_Map;

        public FarsiAnalyzer()
        {
            InitializeMap();
        }
        private void InitializeMap()
        {
            m_Map = Obbera.Lucene.FarsiMap.FarsiReplaceMap;
        }

        public override TokenStream TokenStream(string fieldName, TextReader reader)
        {
            return new CharReplacerFilter(base.TokenStream(fieldName, reader), m_Map);
        }
    }
}
