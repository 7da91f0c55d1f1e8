using System;
using System.Collections.Generic;
using System.Text;
using Lucene.Net.Analysis;

namespace Obbera.Lucene
{
    public class CharReplacerFilter : TokenFilter
    {
        private Dictionary<string, string> m_Map;

        public CharReplacerFilter(TokenStream input, Dictionary<string, string> map)
            : base(input)
        {
            m_Map = map;
        }
        
        public override Token Next()
        {
            Token token = input.Next();
            if (token == null)
                return null;

            StringBuilder sb = new StringBuilder(token.TermText());
            foreach (KeyValuePair<string, string> pair in m_Map)
            {
                sb.Replace(pair.Key, pair.Value);
            }

            return new Token(sb.ToString(), token.StartOffset(), token.EndOffset(), token.Type());
        }
    }

}
