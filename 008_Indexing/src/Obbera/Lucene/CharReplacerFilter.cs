using System;
using System.Collections.Generic;
using System.Text;
using Lucene.Net.Analysis;


namespace Obbera.Lucene
{
    public class CharReplacerFilter : TokenFilter
    {

        Dictionary<string, string> m_Map;

        public CharReplacerFilter(TokenStream input, Dictionary<string, string> map)
            : base(input)
        {
            m_Map = map;
        }

        public override global::Lucene.Net.Analysis.Token Next()
        {
            Token token = input.Next();
            if (null == token)
                return null; //EOF

            StringBuilder sbTerm = new StringBuilder(token.TermText());

            // Replacements run in dictionary order, each on the result of the last, so one
            // substitute can be rewritten by a later key.
            foreach (KeyValuePair<string, string> pair in m_Map)
            {
                sbTerm.Replace(pair.Key, pair.Value);
            }

            // Offsets come from the source token, so highlighting still points at the original
            // text even when replacements change the term's length.
            return new Token(sbTerm.ToString(), token.StartOffset(), token.EndOffset(), token.Type());
        }




    }
}
