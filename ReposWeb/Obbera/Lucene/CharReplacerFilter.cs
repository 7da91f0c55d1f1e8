/*
 * A token filter that rewrites the text of each token by applying every key-to-value substring
 * replacement in the supplied map. It changes only the term text and passes the other attributes
 * through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.TokenAttributes;

namespace Obbera.Lucene
{
    public sealed class CharReplacerFilter : TokenFilter
    {
        private Dictionary<string, string> m_Map;
        private ICharTermAttribute m_TermAtt;

        public CharReplacerFilter(TokenStream input, Dictionary<string, string> map)
            : base(input)
        {
            m_Map = map;
            m_TermAtt = AddAttribute<ICharTermAttribute>();
        }
        
        public override bool IncrementToken()
        {
            if (!m_input.IncrementToken())
                return false;

            StringBuilder sb = new StringBuilder(m_TermAtt.ToString());

            // Each replacement runs on text already edited by the ones before it, in dictionary
            // enumeration order. With a→b and b→c, the token "a" can end up as "c".
            foreach (KeyValuePair<string, string> pair in m_Map)
            {
                sb.Replace(pair.Key, pair.Value);
            }

            m_TermAtt.SetEmpty().Append(sb);
            return true;
        }
    }

}
