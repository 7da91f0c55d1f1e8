/*
 * SearchResult wraps a list of KeyResult items, starting empty. KeyResult is a key and score pair
 * set only by its constructor.
 */
using System.Collections.Generic;

namespace RequestProcessor
{
    public class SearchResult
    {
        protected List<KeyResult> _result = new List<KeyResult>();
        /// <summary>
        /// The setter replaces the whole list, so another list, or null, can take its place.
        /// </summary>
        public List<KeyResult> KeyResults
        {
            get { return _result; }
            set { _result = value; }
        }

        public SearchResult()
        {

        }
    }

    public class KeyResult
    {
        protected int _key;
        protected float _score;

        public KeyResult(int ItemKey, float ItemScore)
        {
            _key = ItemKey;
            _score = ItemScore;
        }

        public float Score
        {
            get
            { return _score; }
        }

        public int Key
        {
            get
            { return _key; }
        }
    }
}
