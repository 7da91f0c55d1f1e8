/*
 * Runs a search request given as XML against a Lucene index on disk and a SQL Server table of
 * digital objects, and answers with a Response XML document. HandleRequest and
 * HandleLuceneOnlyRequest store the request and call GetResponse, which fills the shared
 * DigObjKeys list of keys and scores. Lucene hits come first, then word-index matches, then
 * attribute or PublicTerm filters that may rebuild the list. FeedSearchResult then pages through
 * that list, and CreateXmlResult renders the page. Every SQL step reuses the one SqlCommand the
 * caller supplies, and GetSQLResultFieldNames sets resultFields flags that the row reader and the
 * XML writer consult afterwards.
 */
using System;
using System.Xml;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RequestProcessor
{
    /// <summary>
    /// Keeps the request, DigObjKeys, resultFields and the command's parameters in fields, so an
    /// instance handles one request at a time. A non-empty DigObjKeys left by one call is reused by
    /// the next call instead of searching again.
    /// </summary>
    public class SearchRequestProcessor
    {
        /// <summary>
        /// Folder of the Lucene index. ApplyLuceneSearchResult treats null or empty as no index and
        /// skips Lucene. Otherwise the folder is opened with FSDirectory.
        /// </summary>
        private string m_IndexPath;
        /// <summary>
        /// The single command every query here runs through, and the caller must give it a
        /// connection before a request. Each step overwrites CommandText, and the filter branch of
        /// GetSelectSQL clears Parameters, so the command only ever holds the state of the last
        /// query built.
        /// </summary>
        SqlCommand m_SqlCommand;
        /// <summary>
        /// Separator SqlParamList splits list values on.
        /// </summary>
        char[] split_char = new char[] { ',' };
        /// <summary>
        /// Comparison operators GetTermWhereClause accepts, compared after Trim and ToUpper. So '
        /// not like ' passes, while '==' raises InvalidSQLQuery. The operator text is then written
        /// into the SQL exactly as the request sent it.
        /// </summary>
        static readonly string[] sqlOperators = { "=", "<>", "!=", "<", ">", "<=", ">=", "LIKE", "NOT LIKE", "IN", "NOT IN", "IS", "IS NOT" };
        /// <summary>
        /// Logical operators a term may be joined with. Any other value, an empty one included,
        /// fails the same check.
        /// </summary>
        static readonly string[] logicalOperators = { "AND", "OR" };
        /// <summary>
        /// Echoed back as the srchHolderKey attribute of the response root. It stays 1 until the
        /// caller sets CurSrchHolderKey.
        /// </summary>
        int m_curSrchHolderkey = 1;

        /// <summary>
        /// True selects Persian-calendar CreateDate and ModifiedDate attributes in the response and
        /// the wording of the date-format error. It is also copied into the analyzer whenever
        /// GetSQLResultFieldNames runs.
        /// </summary>
        private bool m_isLangFarsi = true;
        private SearchRequestAnalyzer srchAnalyzer;
        /// <summary>
        /// Ordered key and score list that the response is paged from. GetResponse searches only
        /// while it is empty, so a caller can preset it and skip searching, and after a search the
        /// result stays here for later calls on the same instance.
        /// </summary>
        private List<KeyResult> m_DigObjKey;

        /// <summary>
        /// Template selector for the result field list. GetSQLResultFieldNames and CreateXmlResult
        /// compare it only with string.Empty, so a null value also counts as set and takes the
        /// template branch.
        /// </summary>
        private string m_BriefFieldFromTemplate;
        /// <summary>
        /// When 1, CreateXmlResult writes ItemFields and Field pairs built by the analyzer instead
        /// of Item attributes.
        /// </summary>
        private int m_includeFieldItem;
        /// <summary>
        /// Copied into the analyzer as DescKind whenever GetSQLResultFieldNames runs.
        /// </summary>
        private int m_BriefDescKind;
        /// <summary>
        /// Index into DigObjKeys where feeding starts. Earlier keys are skipped but still counted
        /// in totalCount.
        /// </summary>
        private int m_start;
        /// <summary>
        /// SQL condition text joined with 'and' onto the where clause of every filter query
        /// GetSelectSQL builds with isFeed false.
        /// </summary>
        private string m_UserSecurityWhereClause = string.Empty;
        /// <summary>
        /// Request being handled. It is set by the two Handle methods and read by the query and
        /// response builders below, so those may only run after one of them.
        /// </summary>
        private XmlDocument requestXml;
        /// <summary>
        /// Flags for the columns the feed query selected. GetSQLResultFieldNames sets them,
        /// ExecuteAndFeedResult reads only flagged columns, and CreateXmlResult writes only flagged
        /// attributes.
        /// </summary>
        private ResultFields resultFields;

        public int CurSrchHolderKey
        {
            get { return m_curSrchHolderkey; }
            set { m_curSrchHolderkey = value; }
        }

        public int StratIndex
        {
            get { return m_start; }
            set { m_start = value; }
        }

        public string IndexPath
        {
            get { return m_IndexPath; }
            set { m_IndexPath = value; }
        }

        public bool IsLangFarsi
        {
            get { return m_isLangFarsi; }
            set { m_isLangFarsi = value; }
        }

        public SqlCommand SqlCommand
        {
            get { return m_SqlCommand; }
            set { m_SqlCommand = value; }
        }

        public List<KeyResult> DigObjKeys
        {
            get { return m_DigObjKey; }
            set { m_DigObjKey = value; }
        }

        public string BriefFieldFromTemplate
        {
            get { return m_BriefFieldFromTemplate; }
            set { m_BriefFieldFromTemplate = value; }
        }

        public int BriefDescKind
        {
            get { return m_BriefDescKind; }
            set { m_BriefDescKind = value; }
        }

        public int IncludeFieldItems
        {
            get { return m_includeFieldItem; }
            set { m_includeFieldItem = value; }
        }

        public string UserSecurityWhereClause
        {
            get { return m_UserSecurityWhereClause; }
            set { m_UserSecurityWhereClause = value; }
        }

        /// <summary>
        /// Creates the analyzer, the flags object and an empty DigObjKeys so that the first request
        /// searches. SqlCommand and IndexPath must still be set by the caller.
        /// </summary>
        public SearchRequestProcessor()
        {
            resultFields = new ResultFields();
            srchAnalyzer = new SearchRequestAnalyzer();
            DigObjKeys = new List<KeyResult>();
        }

        /// <summary>
        /// Processes a search request using database only
        /// </summary>
        /// <param name="xmlDocument"></param>
        /// <returns></returns>
        public XmlDocument HandleRequest(XmlDocument xmlDocument)
        {
            // Stored before GetResponse because the helpers read the request from this field
            // rather than from a parameter.
            requestXml = xmlDocument;
            return GetResponse(false);
        }
        /// <summary>
        /// Processes a search request using Lucene only
        /// </summary>
        /// <param name="xmlDocument"></param>
        /// <returns></returns>
        public XmlDocument HandleLuceneOnlyRequest(XmlDocument xmlDocument)
        {         
            // Lucene-only feeding never calls GetSQLResultFieldNames, so this flag is set here to
            // make CreateXmlResult write the Id attribute.
            resultFields.hasId = true;
            requestXml = xmlDocument;
            return GetResponse(true);
        }
        /// <summary>
        /// Generate Search Response
        /// </summary>
        /// <param name="luceneOnly">When true the search responese comes only from lucene</param>
        /// <returns>Search result</returns>
        XmlDocument GetResponse(bool luceneOnly)
        {
            /*
             * Execute query on lucene indexis and on database.
             * this function returns list of items which is include:
             * Key , searchScore , query kind , parent kery ,fileName , fileExtension , footNote , extensionGuid ,
             * al items can be nagetive if the search is a publisherss alike search
             */
            List<QueryResult> searchResult = new List<QueryResult>();

            /*
             * there is not a prepared keyResult but processor should execute the query and collects the result
             */
            if (DigObjKeys.Count == 0)
            {
                // Collects keys in stage order: Lucene hits first, then word-index matches, after
                // which the database stage may rebuild the list.
                List<KeyResult> keyResult = new List<KeyResult>();
                // Returns false only when no index path is set or the request has no Content or
                // PublicTerm term. A search that runs but finds nothing still returns true.
                bool luceneResultExists = ApplyLuceneSearchResult(keyResult);

                if (!luceneOnly)
                {
                    // Lucene hits arrive in descending score order and already scaled to at most
                    // 1, so the first entry is the top score. With no hits the word-index scores
                    // are scaled against 1.
                    float maxLuceneScore = 1;
                    if (keyResult.Count > 0) 
                        maxLuceneScore = keyResult[0].Score;

                    // Adds objects whose indexed words match the content text.
                    // DoQueryWPVSearchResult adds only keys that are not yet present, so keys
                    // Lucene found keep their Lucene score.
                    ApplyWPVFullTextSearchResult(keyResult, maxLuceneScore);
                    // Adds label and bookmark matches with score 0, again only for keys not yet
                    // present.
                    ApplyWPVLabelBookmarkSearchResult(keyResult);
                }

                // Despite its name, this counts every key found so far, Lucene hits included.
                bool wpvResultExists = (keyResult.Count > 0);
                // Tested on the raw request, before GetSQLQueryTerms adds the do_ prefix to field
                // names.
                bool parseTermExists = requestXml.SelectNodes("Request/Term[@FieldName='PublicTerm']").Count > 0;

                // The database stage is skipped only when Lucene ran, nothing at all matched and
                // there is no PublicTerm term. For example, a Content search with no hits returns
                // an empty list without querying the attribute filters.
                if ((!luceneResultExists) || (wpvResultExists) || (parseTermExists))
                {
                    if (!luceneOnly)
                    {
                        if (parseTermExists) // Executing public operator has the third priority
                            ApplyDBPublicSearchResult(ref keyResult);
                        else
                            ApplyDBSearchResult(keyResult, wpvResultExists); // Execute normal filter by attribute  search has second priority
                    }
                    if ((wpvResultExists) || parseTermExists) // Execute order by has forth priority
                    {
                        // With a SortFields element the SQL order is kept. Otherwise scores are
                        // sorted descending, so 0.4, 2.99, 1.98 becomes 2.99, 1.98, 0.4. List.Sort
                        // is not stable, so equal scores may swap places.
                        if (!SortFieldIsSpecified())
                            keyResult.Sort((item1, item2) => item1.Score < item2.Score ? 1 : item1.Score > item2.Score ? -1 : 0);
                    }
                }
                // Stored on the instance so that FeedSearchResult and the totalCount in
                // CreateXmlResult read the same list.
                DigObjKeys = keyResult;
            }

            // luceneOnly is passed as includeNullGUIDs. In that mode items are built from key and
            // score alone, with no database query per key.
            FeedSearchResult(luceneOnly, searchResult);

            /*
             * Creating query result xmldocument
             */
            return CreateXmlResult(searchResult);
        }
        /// <summary>
        /// Apply Lucen result on keyResult, if error occured returns false
        /// </summary>
        /// <param name="keyResult"></param>
        bool ApplyLuceneSearchResult(List<KeyResult> keyResult)
        {
            // Returns whether Lucene ran, not whether it matched. Errors always leave as
            // RequestException.
            string previousCurrentDir;
            /*
             * Validate indexPath and change CurrentDir if needed
             * if IndexPath is not specified then return
             */
            string indexPath = IndexPath;

            if (System.String.IsNullOrEmpty(indexPath))
                return false;

            // Environment.CurrentDirectory is process-wide. It is switched to the index folder for
            // the search and put back in the finally block, whether the search returns or throws.
            previousCurrentDir = Environment.CurrentDirectory;
            Environment.CurrentDirectory = IndexPath;

            try
            {
                /*
                 * doing actual search job and return result to calling function
                 */
                return DoApplyLuceneSearchResult(keyResult);
            }
            catch (Exception e)
            {
                // A RequestException passes through unchanged. Any other failure, such as a query
                // syntax error or a stored Key that is not an integer, is rethrown as LuceneError
                // carrying the original message.
                if (!(e is RequestException))
                    e = new RequestException(RequestErrorIds.LuceneError, e.Message);
                throw e;
            }
            finally
            {
                /*
                 * Restore CurrentDirectory
                 */
                Environment.CurrentDirectory = previousCurrentDir;
            }
        }
        /// <summary>
        /// filling keyResult with the result of lucene searche
        /// </summary>
        /// <param name="keyResult"></param>
        /// <returns></returns>
        bool DoApplyLuceneSearchResult(List<KeyResult> keyResult)
        {
            // if query term for Lucene search can not found in request, then luceneSearch is omiited
            SearchQueryTerm CQTerm = GetContentQueryTerm();
            // With no Content or PublicTerm term, Lucene is skipped and the caller sees false.
            if (CQTerm == null)
                return false;

            // GetContentQueryTerm builds a new term object on every call. This rewrite therefore
            // changes only the Lucene query text, not the database stages that read the term
            // again.
            CQTerm.Value = ReplaceFarsiChars(CQTerm.Value);

            Lucene.Net.Analysis.Analyzer analyzer = new Obbera.Lucene.FarsiAnalyzer();
            // Parses the text against the Content field with the Farsi analyzer.
            // AutoGeneratePhraseQueries turns a word that the analyzer splits into several tokens
            // into a phrase query. A syntax error throws here and becomes LuceneError in the
            // caller.
            Lucene.Net.Search.Query query = new Lucene.Net.QueryParsers.Classic.QueryParser(Lucene.Net.Util.LuceneVersion.LUCENE_48, "Content", analyzer) { AutoGeneratePhraseQueries = true }.Parse(CQTerm.Value);

            Lucene.Net.Search.IndexSearcher searcher = new Lucene.Net.Search.IndexSearcher(Lucene.Net.Index.DirectoryReader.Open(Lucene.Net.Store.FSDirectory.Open(IndexPath)));
            // Asks for as many hits as the index has documents, so every match is returned.
            // Math.Max keeps the count at least 1 for an empty index, where MaxDoc is 0.
            Lucene.Net.Search.TopDocs hits = searcher.Search(query, Math.Max(1, searcher.IndexReader.MaxDoc));
            float scoreNorm = hits.MaxScore > 1.0f ? 1.0f / hits.MaxScore : 1.0f; // 2.x Hits scaled scores to at most 1

            System.Collections.IEnumerator hitEnum = hits.ScoreDocs.GetEnumerator();
            hitEnum.Reset();
            while (hitEnum.MoveNext())
            {
                Lucene.Net.Search.ScoreDoc hit = (Lucene.Net.Search.ScoreDoc)hitEnum.Current;
                Lucene.Net.Documents.Document d = searcher.IndexReader.Document(hit.Doc);
                // Each score is multiplied by scoreNorm. With MaxScore 2.5 that factor is 0.4, so
                // hits of 2.5 and 1.25 become 1.0 and 0.5. ScoreDocs are in descending score
                // order, which keeps keyResult sorted, and the stored Key field must parse as int.
                keyResult.Add(new KeyResult(int.Parse(d.Get("Key")), hit.Score * scoreNorm));
            }
            searcher.IndexReader.Dispose();
            return true;
        }
        /// <summary>
        /// True when the text holds '*', '%' or '?'. In GetTermWhereClause the '?' has already
        /// become '_', so 'ab?c' arrives as 'ab_c' and is not treated as a wildcard. It then gets
        /// the contains pattern, where '_' still matches any one character.
        /// </summary>
        bool HasWildCard(string AQueryTerm)
        {
            if (AQueryTerm.Contains("*")) return true;
            if (AQueryTerm.Contains("%")) return true;
            if (AQueryTerm.Contains("?")) return true;
            return false;
        }//HasWildCard

        /// <summary>
        /// Doubles single quotes so the value can sit inside a quoted SQL literal, turning O'Neil
        /// into O''Neil. Null is returned as null.
        /// </summary>
        string EscapeSqlString(string AStr)
        {
            if (AStr == null) return AStr;
            return AStr.Replace("'", "''");
        }//EscapeSqlString

        /*
         * a request value goes into the query as a parameter of the command; returns its name
         */
        string SqlParam(object AValue)
        {
            // Names follow the collection's current count, so after GetSelectSQL clears the
            // collection the first parameter is @p0 and the next @p1. AddWithValue infers the SQL
            // type from the value: an int for QueryTop and a string for every other caller here.
            string name = "@p" + m_SqlCommand.Parameters.Count;
            m_SqlCommand.Parameters.AddWithValue(name, AValue);
            return name;
        }//SqlParam

        /*
         * the values of a list such as "(1,2,3)" as parameters: "(@p0,@p1,@p2)"
         */
        string SqlParamList(string AList)
        {
            // '(1, 2,3)' is trimmed, loses its outer brackets and is split on commas. Each trimmed
            // piece becomes a string parameter, giving '(@p0,@p1,@p2)' on an empty collection.
            // '()' yields a single parameter holding the empty string.
            string names = string.Empty;
            foreach (string s in AList.Trim().TrimStart('(').TrimEnd(')').Split(split_char))
                names += (names == string.Empty ? "" : ",") + SqlParam(s.Trim());
            return "(" + names + ")";
        }//SqlParamList

        /*
         * a term's value as parameters: a list for IN, NULL for IS, else one value
         */
        string SqlTermValue(SearchQueryTerm ATerm)
        {
            // IS and IS NOT with the value NULL get the NULL keyword itself, since T-SQL takes
            // only NULL after IS. Operators ending in IN, so IN and NOT IN, get a parameter list,
            // and any other operator gets one parameter. For example, ' not in ' with '(3,4)'
            // gives '(@p0,@p1)' on an empty collection.
            string op = ATerm.Operator.Trim().ToUpper();
            if (op.StartsWith("IS") && ATerm.Value.Trim().ToUpper() == "NULL")
                return "NULL";
            return op.EndsWith("IN") ? SqlParamList(ATerm.Value) : SqlParam(ATerm.Value);
        }//SqlTermValue

        /// <summary>
        /// Builds a prefix match that finds the text at the start of the field or right after a
        /// comma or a space. For field wpvw_Word and 'book' it joins three LIKE tests with or:
        /// N'book%', N'%,book%' and N'% book%'. The text is quote-escaped, and any LIKE wildcards
        /// in it keep their meaning.
        /// </summary>
        string SingleWordSuitableQueryStr(string AFieldName, string AStr)
        {
            AStr = EscapeSqlString(AStr);
            return "((" + AFieldName + " LIKE N'" + AStr + "%') or (" + AFieldName + " LIKE N'%," + AStr + "%') or (" + AFieldName + " LIKE N'% " + AStr + "%'))";
        }//SingleWordSuitableQueryStr

        /// <summary>
        /// A value with '*', '%' or '?' becomes one LIKE on the whole pattern. A value in double
        /// quotes is stripped and used as one prefix phrase. Otherwise words shorter than
        /// AMinWordLen are dropped: loose mode needs each word as its own prefix, joined with and,
        /// while strict mode rejoins the words with single spaces, so '  red   car ' looks for 'red
        /// car'. Every call in this class uses strict mode with length 1.
        /// </summary>
        string MultipleWordSuitableQueryStr(string AFieldName, string AStr, bool ALooseSearch, int AMinWordLen)
        {
            if (HasWildCard(AStr))
                return "(" + AFieldName + " LIKE N'" + EscapeSqlString(AStr) + "')";

            bool strHasQuot = false;
            if ((AStr.StartsWith("\"")) && (AStr.EndsWith("\"")))
            {
                // A quoted value needs at least one character between the quotes. Two quotes
                // alone, or a lone quote, return an empty condition.
                if (AStr.Length < 3) return "";
                AStr = AStr.Substring(1, AStr.Length - 2).Trim();
                strHasQuot = true;
            }

            if (strHasQuot)
                return SingleWordSuitableQueryStr(AFieldName, AStr);

            string[] strarr = AStr.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string strresult = string.Empty;

            if (ALooseSearch)
            {
                foreach (string s in strarr)
                    if (s.Length >= AMinWordLen)
                    {
                        if (string.IsNullOrEmpty(strresult))
                            strresult = SingleWordSuitableQueryStr(AFieldName, s);
                        else
                            strresult = strresult + " and " + SingleWordSuitableQueryStr(AFieldName, s);
                    }
            }
            else
            {
                foreach (string s in strarr)
                    if (s.Length >= AMinWordLen)
                    {
                        if (string.IsNullOrEmpty(strresult))
                            strresult = s;
                        else
                            strresult = strresult + " " + s;
                    }
                // In strict mode with no word left, the phrase is empty and the first prefix test,
                // N'%', matches every non-null value.
                strresult = SingleWordSuitableQueryStr(AFieldName, strresult);
            }
            return "(" + strresult + ")";
        }//MultipleWordSuitableQueryStr

        /// <summary>
        /// Finds objects whose words with wpvw_Kind other than 0 match the content text as a prefix
        /// phrase, and appends their keys with score 0. The text goes through filterFarsiChars,
        /// like the other database-side searches.
        /// </summary>
        bool ApplyWPVLabelBookmarkSearchResult(List<KeyResult> keyResult)
        {
            SearchQueryTerm CQTerm = GetContentQueryTerm();
            if (CQTerm == null)
                return false;

            CQTerm.Value = filterFarsiChars(CQTerm.Value);
            string StrCond = MultipleWordSuitableQueryStr("wpvw_Word", CQTerm.Value, false, 1);
            SqlCommand sqlCmd = m_SqlCommand;
            sqlCmd.CommandText = "SELECT DISTINCT wpvw_DigitalObject FROM _WPVWordIndex WHERE (wpvw_Kind <> 0) and " + StrCond;

            SqlDataReader sqlDataReader;
            try
            {
                sqlDataReader = sqlCmd.ExecuteReader();
            }
            catch (Exception e)
            {
                // A failing command is rethrown as InvalidSQLQuery carrying the server's message,
                // the same pattern every query method here follows.
                throw new RequestException(RequestErrorIds.InvalidSQLQuery, e.Message);
            }

            try
            {
                // Keys already in the list keep their score, and Find scans the whole list once
                // per row.
                while (sqlDataReader.Read())
                {
                    int digKey = sqlDataReader.GetInt32(0);
                    KeyResult item = keyResult.Find(delegate (KeyResult p) { return p.Key == digKey; });

                    if (item == null)
                        keyResult.Add(new KeyResult(digKey, 0));
                }
            }
            finally
            {
                sqlDataReader.Close();
                sqlDataReader.Dispose();
            }
            return true;
        }//ApplyWPVLabelBookmarkSearchResult

        /// <summary>
        /// Queries the word index with the words of the content text that are longer than two
        /// characters. The first query nests one select per word, so for 'cat sat mat' it keeps
        /// objects holding mat among those holding sat among those holding cat, and gives them the
        /// full maxScore. When the text has more than one word, a second query scores partial
        /// matches.
        /// </summary>
        bool ApplyWPVFullTextSearchResult(List<KeyResult> keyResult, float maxScore)
        {
            SearchQueryTerm CQTerm = GetContentQueryTerm();
            if (CQTerm == null)
                return false;

            // Normalized like the other database-side searches; the Lucene text goes through
            // ReplaceFarsiChars instead.
            CQTerm.Value = filterFarsiChars(CQTerm.Value);
            string[] strarr = CQTerm.Value.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string str = string.Empty;

            foreach (string s in strarr)
            {
                // Words of one or two characters are skipped, and if none is left the first query
                // does not run.
                if (s.Length > 2)
                {
                    if (string.IsNullOrEmpty(str))
                        str = string.Format("SELECT DISTINCT wpvw_DigitalObject FROM _WPVWordIndex WHERE wpvw_Word=N'{0}'", EscapeSqlString(s));
                    else
                        str = string.Format("SELECT DISTINCT wpvw_DigitalObject FROM _WPVWordIndex WHERE wpvw_Word=N'{0}' AND wpvw_DigitalObject in ({1})", EscapeSqlString(s), str);
                }
            }
            if (!string.IsNullOrEmpty(str))
                DoQueryWPVSearchResult(keyResult, str, maxScore, false);

            // The word count is taken before the length filter. So 'to be' enters this branch, but
            // it builds no query because both words are dropped.
            if (strarr.Length > 1)
            {
                str = string.Empty;

                foreach (string s in strarr)
                {
                    if (s.Length > 2)
                    {
                        if (string.IsNullOrEmpty(str))
                            str = string.Format("N'{0}'", EscapeSqlString(s));
                        else
                            str += string.Format(",N'{0}'", EscapeSqlString(s));
                    }
                }
                if (!string.IsNullOrEmpty(str))
                {
                    // COUNT counts index rows, so an object with rows for two of the words is
                    // scored from 2. Objects already added by the first query keep their full
                    // score.
                    str = string.Format("SELECT wpvw_DigitalObject, Count(wpvw_DigitalObject) FROM _WPVWordIndex WHERE wpvw_Word in ({0}) GROUP BY wpvw_DigitalObject", str);
                    DoQueryWPVSearchResult(keyResult, str, maxScore, true);
                }
            }
            return true;
        }//ApplyWPVFullTextSearchResult

        /// <summary>
        /// Reads the key from the first column. Without AComputeScore each new key gets maxScore.
        /// With it, the second column n gives maxScore * (1 - 0.9 / n): n=1 gives 0.1, n=2 gives
        /// 0.55 and n=3 gives 0.7 times maxScore, and n=0 gives 0. Keys already in the list are
        /// left unchanged.
        /// </summary>
        void DoQueryWPVSearchResult(List<KeyResult> keyResult, string AQueryStr, float maxScore, bool AComputeScore)
        {
            SqlCommand sqlCmd = m_SqlCommand;
            sqlCmd.CommandText = AQueryStr;

            SqlDataReader sqlDataReader;
            try
            {
                sqlDataReader = sqlCmd.ExecuteReader();
            }
            catch (Exception e)
            {
                throw new RequestException(RequestErrorIds.InvalidSQLQuery, e.Message);
            }

            try
            {
                while (sqlDataReader.Read())
                {

                    int digKey = sqlDataReader.GetInt32(0);
                    float score = maxScore;
                    int wordCount;
                    if (AComputeScore)
                    {
                        wordCount = sqlDataReader.GetInt32(1);
                        if (wordCount == 0)
                            score = 0;
                        else
                            score = maxScore * (float)(1 - (0.9 / wordCount));
                    }

                    KeyResult item = keyResult.Find(delegate (KeyResult p) { return p.Key == digKey; });

                    if (item == null)
                        keyResult.Add(new KeyResult(digKey, score));
                }
            }
            finally
            {
                sqlDataReader.Close();
                sqlDataReader.Dispose();
            }
        }//DoQueryWPVSearchResult

        /// <summary>
        /// Runs the attribute filters and replaces keyResult with the returned rows, in database
        /// order. Earlier keys reach the SQL only through a Content term, which becomes do_ID IN
        /// (keys). Keys that fail the filters drop out, and surviving keys keep their earlier
        /// score, while new ones get 0.
        /// </summary>
        void ApplyDBSearchResult(List<KeyResult> keyResult, bool contentSearch)
        {
            string queryString = string.Empty;

            List<SearchQueryTerm> queryTerms = GetSQLQueryTerms();
            queryString = GetSelectSQL(queryTerms, MakeKeyClause(keyResult), false, 0, -1);
            // The sort clause is read after GetSelectSQL has rewritten the terms. So when no
            // content match exists, a do_ContentGroups term, renamed do_ContentType there, yields
            // the fallback order do_ContentType,do_FileName.
            queryString += GetSQLSortFields(queryTerms, contentSearch);

            SqlCommand sqlCmd = m_SqlCommand;
            SqlDataReader sqlDataReader;
            try
            {
                sqlCmd.CommandText = queryString;
                sqlDataReader = sqlCmd.ExecuteReader();
            }
            catch (Exception e)
            {
                throw new RequestException(RequestErrorIds.InvalidSQLQuery, e.Message);
            }

            try
            {
                // The old list is copied before clearing so that scores can still be looked up by
                // key while the list is rebuilt from the rows.
                List<KeyResult> contentResult = new List<KeyResult>(keyResult);
                keyResult.Clear();
                while (sqlDataReader.Read())
                {
                    int key = sqlDataReader.GetInt32(0);
                    KeyResult item = contentResult.Find(delegate (KeyResult p) { return p.Key == key; });
                    keyResult.Add(new KeyResult(key, item == null ? 0 : item.Score));
                }
            }
            finally
            {
                sqlDataReader.Close();
                sqlDataReader.Dispose();
            }
        }//ApplyDBSearchResult

        /// <summary>
        /// Appends each returned key not yet in AResult with ABaseScore plus a step that starts at
        /// 0.99 and shrinks by 1% per row, so base 2 gives 2.99, 2.9801, 2.9703. The step stays
        /// between 0 and 1, so the tiers keep separate bands, (2,3), (1,2) and (0,1). Row order
        /// inside a tier therefore survives the later sort by score.
        /// </summary>
        void DoDBPublicSearch(string ACommandText, List<KeyResult> AResult, float ABaseScore)
        {
            /*
             * assuming keyResult has result of lucene search sorted
             * openning cursor for query based result
             */
            SqlCommand sqlCmd = m_SqlCommand;
            SqlDataReader sqlDataReader;
            try
            {
                sqlCmd.CommandText = ACommandText;
                sqlDataReader = sqlCmd.ExecuteReader();
            }
            catch (Exception e)
            {
                throw new RequestException(RequestErrorIds.InvalidSQLQuery, e.Message);
            }
            /*
             *  all results must have thier score
             *  start node is the first item
             */
            try
            {
                float score = 1;
                while (sqlDataReader.Read())
                {
                    score = score * 0.99F; // the score is decreased gradually
                    int key = sqlDataReader.GetInt32(0);
                    // The step also shrinks for rows whose key is skipped, so each score follows
                    // the row's position in the query.
                    KeyResult item = AResult.Find(delegate (KeyResult p) { return p.Key == key; });

                    if (item == null)
                        AResult.Add(new KeyResult(key, ABaseScore + score));
                }
            }
            finally
            {
                sqlDataReader.Close();
                sqlDataReader.Dispose();
            }
        }//DoDBPublicSearch

        /// <summary>
        /// Builds the PublicTerm result in three tiers, each its own query combined with the other
        /// terms. Tier base 2 holds descriptions containing the text at a word start, base 1 holds
        /// tag or note matches, and base 0 holds keys found by the content search. Each key lands
        /// once, in the highest tier it appears in, and keys matching no tier are dropped when
        /// keyResult is replaced at the end.
        /// </summary>
        void ApplyDBPublicSearchResult(ref List<KeyResult> keyResult)
        {
            /*
             * std_root:2   root:1    anythingElse:0
             * 1- Non standard keys in the top list
             * 2- Non standard keys below the top list
             * 3- Non standard keys in non adjacnet position
             */
            List<KeyResult> resultList = new List<KeyResult>();
            // Keys found so far by Lucene and the word index, which only the base 0 tier uses.
            string keykeyClause = MakeKeyClause(keyResult);

            string queryString = string.Empty;
            List<SearchQueryTerm> queryTerms = GetSQLQueryTerms();
            // Computed once with contentSearch true, which gives ORDER BY do_Description unless
            // SortFields is set, and then reused for all three queries.
            string sortClause = GetSQLSortFields(queryTerms, true);
            queryString = GetSelectSQL(queryTerms, keykeyClause, false, 0, 0); // for std_root nodes
            queryString += sortClause;

            /*
             * Query the database and create result set after the searching non standard key in the top list
             */
            DoDBPublicSearch(queryString, resultList, 2);

            // The terms are read again because GetTermWhereClause blanks the PublicTerm term's
            // operator. A reused list would then fail the operator check.
            queryTerms = GetSQLQueryTerms();
            queryString = GetSelectSQL(queryTerms, keykeyClause, false, 0, 1); // for root nodes
            queryString += sortClause;

            /*
             * Query the database and create result set after the searching non standard key below the top list
             */
            DoDBPublicSearch(queryString, resultList, 1);

            /*
             * Query the database and create result set after the searching non standard key in non-adjacent positions
             */
            if (string.IsNullOrEmpty(keykeyClause) == false) // prevent slow response
            {
                queryTerms = GetSQLQueryTerms();
                queryString = GetSelectSQL(queryTerms, keykeyClause, false, 0, 2); // for all nodes
                queryString += sortClause;

                DoDBPublicSearch(queryString, resultList, 0);
            }
            // Replaces the caller's list through ref.
            keyResult = resultList;
        }//ApplyDBPublicSearchResult

        /*
         * Assumes keyResult is sorted
         */
        void FeedSearchResult(bool includeNullGUIDs, List<QueryResult> searchResult)
        {
            int i = 0;
            int remaining = 0;
            string sqlQueryByKey = string.Empty;

            //start from untill output size is reached or keyResult.Count has been reached
            i = StratIndex;
            // Count is the page size. A missing, non-numeric or 0 attribute parses to 0 and means
            // no limit. With 25 keys, StratIndex 10 and Count 10, the loop feeds indices 10 to 19.
            Int32.TryParse(requestXml.DocumentElement.GetAttribute("Count"), out remaining);

            if (remaining == 0) remaining = Int32.MaxValue;

            List<SearchQueryTerm> queryTerms = GetSQLQueryTerms();
            for (; (i < DigObjKeys.Count) && (remaining > 0); i++)
            {
                if (includeNullGUIDs)
                {
                    // Lucene-only mode: the item carries only the key and its score.
                    searchResult.Add(new QueryResult(DigObjKeys[i].Key, DigObjKeys[i].Score));
                    remaining--;
                }
                else
                {
                    List<KeyResult> key = new List<KeyResult>();
                    key.Add(new KeyResult(DigObjKeys[i].Key, 1));
                    // One feed query per key selects the result fields for that do_ID.
                    // GetSQLResultFieldNames runs inside it on each call and resets the
                    // resultFields flags.
                    sqlQueryByKey = GetSelectSQL(queryTerms, MakeKeyClause(key), true, DigObjKeys[i].Key, -1);
                    ExecuteAndFeedResult(ref sqlQueryByKey, searchResult, includeNullGUIDs);
                    remaining--;
                }
            }
        }//FeedSearchResult

        /// <summary>
        /// Runs a feed query and turns each row into a QueryResult, reading only the columns
        /// resultFields marks as selected. do_ID and do_ParentKey are always read, since
        /// GetSQLResultFieldNames always adds them, and NULL or unflagged columns keep the defaults
        /// set at the top of the loop.
        /// </summary>
        void ExecuteAndFeedResult(ref string sqlCommandText, List<QueryResult> searchResult, bool IncludeNullGUID)
        {
            QueryResult item;
            SqlCommand sqlCmd = m_SqlCommand;
            SqlDataReader sqlDataReader;
            try
            {
                sqlCmd.CommandText = sqlCommandText;
                sqlDataReader = sqlCmd.ExecuteReader();
            }
            catch (Exception e)
            {
                throw new RequestException(RequestErrorIds.InvalidSQLQuery, e.Message);
            }

            try
            {
                // An empty result means a key from the search has no row in the table, which is
                // reported as a mismatch between index and database.
                if (sqlDataReader.HasRows == false)
                    throw new RequestException(RequestErrorIds.LuceneAndDbDoNotMatch, "System Error. Database and Lucene results does not match.");

                while (sqlDataReader.Read())
                {
                    // set to default values
                    string extension = "";
                    string description = "";
                    // -1 stays when the object has no parent, so QueryAndSaveParentDOList runs no
                    // query for it. Both dates default to the current time, and the other fields
                    // to empty strings and zeros.
                    int parentKey = -1;
                    int key = -1;
                    string filename = "";
                    string guid = "";
                    int contentKind = 0;
                    int contentType = 0;
                    int dept = 0;
                    string tag = "";
                    string code = "";
                    int level = 0;
                    long size = 0;
                    int ordIndex = -1;
                    DateTime createDate = DateTime.Now;
                    DateTime modifiedDate = DateTime.Now;
                    string levelName = "";
                    string levelEngName = "";
                    string BrainCenterId = "";
                    string version = "";
                    string versionDesc = "";
                    string url = "";
                    int WPVPageWidth = 0;
                    int WPVPageHeight = 0;
                    int WPVPageCount = 0;
                    int WPVColorDepth = 0;
                    int WPVDetailKind = 0;
                    int WPVDuration = 0;

                    ordIndex = sqlDataReader.GetOrdinal("do_ID");
                    if (ordIndex >= 0)
                        key = sqlDataReader.GetInt32(ordIndex);

                    ordIndex = sqlDataReader.GetOrdinal("do_ParentKey");
                    if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                        parentKey = sqlDataReader.GetInt32(ordIndex);

                    if (resultFields.hasCreateDate)
                    {
                        ordIndex = sqlDataReader.GetOrdinal("do_CreateDate");
                        if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                            createDate = sqlDataReader.GetDateTime(ordIndex);
                    }

                    if (resultFields.hasModifiedDate)
                    {
                        ordIndex = sqlDataReader.GetOrdinal("do_ModifiedDate");
                        if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                            modifiedDate = sqlDataReader.GetDateTime(ordIndex);
                    }

                    if (resultFields.hasGUID)
                    {
                        ordIndex = sqlDataReader.GetOrdinal("do_GUID");
                        if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                            guid = sqlDataReader.GetString(ordIndex);
                    }

                    if (resultFields.hasBrainCenterId)
                    {
                        ordIndex = sqlDataReader.GetOrdinal("do_BrainCenterId");
                        if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                            BrainCenterId = sqlDataReader.GetString(ordIndex);
                    }

                    if (resultFields.hasUrl)
                    {
                        ordIndex = sqlDataReader.GetOrdinal("do_url");
                        if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                            url = sqlDataReader.GetString(ordIndex);
                    }

                    if (resultFields.hasVersion)
                    {
                        ordIndex = sqlDataReader.GetOrdinal("do_Version");
                        if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                            version = sqlDataReader.GetInt32(ordIndex).ToString();
                    }

                    if (resultFields.hasVersionDesc)
                    {
                        ordIndex = sqlDataReader.GetOrdinal("do_VersionDesc");
                        if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                            versionDesc = sqlDataReader.GetString(ordIndex);
                    }

                    if (resultFields.hasFileName)
                    {
                        ordIndex = sqlDataReader.GetOrdinal("do_FileName");
                        if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                            filename = sqlDataReader.GetString(ordIndex);
                    }

                    if (resultFields.hasExtension)
                    {
                        ordIndex = sqlDataReader.GetOrdinal("do_Extension");
                        if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                            extension = sqlDataReader.GetString(ordIndex);
                    }

                    if (resultFields.hasSize)
                    {
                        ordIndex = sqlDataReader.GetOrdinal("do_Size");
                        // do_Size is read as a 32-bit int and widened to long.
                        if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                            size = sqlDataReader.GetInt32(ordIndex);
                    }

                    if (resultFields.hasDescription)
                    {
                        ordIndex = sqlDataReader.GetOrdinal("do_Description");
                        if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                            description = sqlDataReader.GetString(ordIndex);
                    }

                    if (resultFields.hasContentType)
                    {
                        ordIndex = sqlDataReader.GetOrdinal("do_ContentType");
                        if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                            contentType = sqlDataReader.GetInt32(ordIndex);
                    }

                    if (resultFields.hasContentKind)
                    {
                        ordIndex = sqlDataReader.GetOrdinal("do_ContentKind");
                        if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                            contentKind = sqlDataReader.GetInt32(ordIndex);
                    }

                    if (resultFields.hasDept)
                    {
                        ordIndex = sqlDataReader.GetOrdinal("do_Dept");
                        if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                            dept = sqlDataReader.GetInt32(ordIndex);
                    }

                    if (resultFields.hasTag)
                    {
                        ordIndex = sqlDataReader.GetOrdinal("do_Tag");
                        if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                            tag = sqlDataReader.GetString(ordIndex);
                    }

                    if (resultFields.hasCode)
                    {
                        ordIndex = sqlDataReader.GetOrdinal("do_Code");
                        if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                            code = sqlDataReader.GetString(ordIndex);
                    }

                    if (resultFields.hasLevel)
                    {
                        ordIndex = sqlDataReader.GetOrdinal("do_Level");
                        if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                            level = sqlDataReader.GetInt32(ordIndex);
                    }

                    if (resultFields.hasLevelName)
                    {
                        ordIndex = sqlDataReader.GetOrdinal("doln_name");
                        if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                            levelName = sqlDataReader.GetString(ordIndex);
                    }

                    if (resultFields.hasLevelEngName)
                    {
                        ordIndex = sqlDataReader.GetOrdinal("doln_engName");
                        if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                            levelEngName = sqlDataReader.GetString(ordIndex);
                    }

                    if (resultFields.hasWPVPageWidth)
                    {
                        ordIndex = sqlDataReader.GetOrdinal("do_wpvPageWidth");
                        if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                            WPVPageWidth = sqlDataReader.GetInt32(ordIndex);
                    }

                    if (resultFields.hasWPVPageHeight)
                    {
                        ordIndex = sqlDataReader.GetOrdinal("do_wpvPageHeight");
                        if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                            WPVPageHeight = sqlDataReader.GetInt32(ordIndex);
                    }

                    if (resultFields.hasWPVPageCount)
                    {
                        ordIndex = sqlDataReader.GetOrdinal("do_wpvPageCount");
                        if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                            WPVPageCount = sqlDataReader.GetInt32(ordIndex);
                    }

                    if (resultFields.hasWPVColorDepth)
                    {
                        ordIndex = sqlDataReader.GetOrdinal("do_wpvColorDepth");
                        if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                            WPVColorDepth = sqlDataReader.GetInt32(ordIndex);
                    }

                    if (resultFields.hasWPVDetailKind)
                    {
                        ordIndex = sqlDataReader.GetOrdinal("do_wpvDetailKind");
                        if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                            WPVDetailKind = sqlDataReader.GetInt32(ordIndex);
                    }

                    if (resultFields.hasWPVDuration)
                    {
                        ordIndex = sqlDataReader.GetOrdinal("do_wpvDuration");
                        if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                            WPVDuration = sqlDataReader.GetInt32(ordIndex);
                    }

                    if ((!IncludeNullGUID) && (guid == null))
                        throw new RequestException(RequestErrorIds.LuceneAndDbDoNotMatch, "System Error. Database and Lucene results does not match.");

                    item = new QueryResult(key, 1);
                    item.Key = key;
                    item.ParentKey = parentKey;
                    item.FileName = filename;
                    item.Extension = extension;
                    item.Description = description;
                    item.Guid = guid;
                    item.Size = size;
                    item.ContentType = contentType;
                    item.ContentKind = contentKind;
                    item.Dept = dept;
                    item.Tag = tag;
                    item.Code = code;
                    item.Level = level;
                    item.CreateDate = createDate;
                    item.ModifiedDate = modifiedDate;
                    item.LevelName = levelName;
                    item.LevelEngName = levelEngName;
                    item.BrainCenterId = BrainCenterId;
                    item.Version = version;
                    item.VersionDesc = versionDesc;
                    item.Url = url;
                    item.WPVPageWidth = WPVPageWidth;
                    item.WPVPageHeight = WPVPageHeight;
                    item.WPVPageCount = WPVPageCount;
                    item.WPVColorDepth = WPVColorDepth;
                    item.WPVDetailKind = WPVDetailKind;
                    item.WPVDuration = WPVDuration;
                    searchResult.Add(item);
                }
            }
            finally
            {
                sqlDataReader.Close();
                sqlDataReader.Dispose();
            }
        }//ExecuteAndFeedResult

        /// <summary>
        /// True as soon as a SortFields element exists, even an empty one, although
        /// GetSQLSortFields falls back to its own order for an empty one. GetResponse then keeps
        /// the SQL order instead of sorting by score.
        /// </summary>
        bool SortFieldIsSpecified()
        {
            XmlNode sortclauseNode = requestXml.SelectSingleNode("Request/SortFields");
            return sortclauseNode != null;
        }//SortFieldIsSpecified

        /// <summary>
        /// Returns an ORDER BY clause or an empty string. A non-empty SortFields element is used as
        /// written once it passes the pattern check. Otherwise a content search sorts by
        /// do_Description, and other searches take the first of do_Code, do_ContentKind,
        /// do_ContentType, do_Dept, do_Extension, do_Size and do_Description that a term names. For
        /// example, terms on do_Size and do_Dept give ' ORDER BY do_Dept,do_FileName '.
        /// </summary>
        string GetSQLSortFields(List<SearchQueryTerm> QueryTerm, bool contentSearch)
        {
            XmlNode sortclauseNode = requestXml.SelectSingleNode("Request/SortFields");
            // Names with an optional ASC or DESC, separated by commas, pass, as in 'do_Code DESC,
            // do_Size'. Text such as 'LEN(do_Code)' or 'do_Code + 1' raises InvalidSQLQuery.
            if ((sortclauseNode != null) && (sortclauseNode.InnerText != string.Empty))
            {
                // column names, each with an optional direction, are all that may be sorted by
                if (!Regex.IsMatch(sortclauseNode.InnerText, @"^\s*[\w.]+(\s+(ASC|DESC))?\s*(,\s*[\w.]+(\s+(ASC|DESC))?\s*)*$", RegexOptions.IgnoreCase))
                    throw new RequestException(RequestErrorIds.InvalidSQLQuery, "Invalid sort fields");
                return string.Format(" ORDER BY {0} ", sortclauseNode.InnerText);
            }

            // if sort result is not specified then try to locate a proper sort field by quering terms
            string orderItems = string.Empty;
            SearchQueryTerm term;

            if (contentSearch) // if the query is a content search then the sort items are determined otherwise
                orderItems = "do_Description";
            else
            {
                term = QueryTerm.Find(delegate (SearchQueryTerm p) { return p.FieldName == "do_Code"; });
                if (term != null)
                    orderItems += "do_Code";
                else
                {
                    term = QueryTerm.Find(delegate (SearchQueryTerm p) { return p.FieldName == "do_ContentKind"; });
                    if (term != null)
                        orderItems += "do_ContentKind,do_FileName";
                    else
                    {
                        term = QueryTerm.Find(delegate (SearchQueryTerm p) { return p.FieldName == "do_ContentType"; });
                        if (term != null)
                            orderItems += "do_ContentType,do_FileName";
                        else
                        {
                            term = QueryTerm.Find(delegate (SearchQueryTerm p) { return p.FieldName == "do_Dept"; });
                            if (term != null)
                                orderItems += "do_Dept,do_FileName";
                            else
                            {
                                term = QueryTerm.Find(delegate (SearchQueryTerm p) { return p.FieldName == "do_Extension"; });
                                if (term != null)
                                    orderItems += "do_Extension,do_FileName";
                                else
                                {
                                    term = QueryTerm.Find(delegate (SearchQueryTerm p) { return p.FieldName == "do_Size"; });
                                    if (term != null)
                                        orderItems += "do_Size";
                                    else
                                    {
                                        term = QueryTerm.Find(delegate (SearchQueryTerm p) { return p.FieldName == "do_Description"; });
                                        if (term != null)
                                            orderItems += "do_Description";
                                    }
                                }
                            }
                        }
                    }
                }
            }
            if (orderItems != string.Empty)
                orderItems = string.Format(" ORDER BY {0} ", orderItems);
            return orderItems;
        }//GetSQLSortFields

        /// <summary>
        /// Builds new term objects from every Request/Term node, Content and PublicTerm included,
        /// and prefixes their field names. A new list per call matters because the query builders
        /// change the terms they are given.
        /// </summary>
        List<SearchQueryTerm> GetSQLQueryTerms()
        {
            List<SearchQueryTerm> queryTerms = new List<SearchQueryTerm>();
            XmlNodeList termNodes = requestXml.SelectNodes("Request/Term");
            foreach (XmlNode node in termNodes)
            {
                queryTerms.Add(new SearchQueryTerm(node));
            }

            TranslateSQLFieldNames(queryTerms);
            return queryTerms;
        }//GetSQLQueryTerms

        /* more info at http://msdn.microsoft.com/en-us/library/ms190209.aspx */
        string GetSelectSQL(List<SearchQueryTerm> terms, string fullTextKeyClause, bool isFeed, int feedKey, int publicKind)
        {
            // Filter queries, with isFeed false, select do_ID, optionally limited by TOP, under
            // the term conditions. Feed queries select the result fields of one object by do_ID.
            if (isFeed == false)
            {
                // Clearing here restarts parameter names at @p0. It has to happen before GetSQLTop
                // and GetTermWhereClause, which add the parameters this query uses, so a TOP value
                // is always @p0.
                m_SqlCommand.Parameters.Clear();
                string sqlJoin = string.Empty;
                string selectStr = string.Format("SELECT {0} {1} FROM _DigitalObjects ", GetSQLTop(), " do_ID ");
                string whereConds = GetTermWhereClause(terms, ref sqlJoin, fullTextKeyClause, publicKind);

                /*
                 * Security check filter
                 */
                if (!String.IsNullOrEmpty(UserSecurityWhereClause))
                {
                    // The term conditions are bracketed, so terms joined with OR stay grouped and
                    // the added clause applies to all of them.
                    whereConds = "(" + whereConds + ") and " + UserSecurityWhereClause;
                }

                selectStr += sqlJoin;
                // With no terms and no security clause the query has no WHERE clause and selects
                // every row, up to the TOP limit.
                if (whereConds != "")
                    selectStr = selectStr + "WHERE " + whereConds;
                return selectStr;
            }
            else
            {
                // feeding
                string sqlJoin = string.Empty;
                // Builds the column list and any join, and refreshes resultFields for this query.
                string selectStr = string.Format("SELECT {0} FROM _DigitalObjects ", GetSQLResultFieldNames(ref sqlJoin));
                // The key is an int, so it is written into the text as a number.
                string whereConds = string.Format(" {0} = {1}", "do_ID", feedKey);

                selectStr += sqlJoin;
                if (whereConds != "")
                    selectStr = selectStr + "WHERE " + whereConds;
                return selectStr;
            }
        }//GetSelectSQL

        string GetSQLResultFieldNames(ref string AJoinStr)
        {
            /*
             * If a webtemplate name is defined this function look for a field list configuration the the database after that
             * it looks at the request xml document first, after that if no field list is not available in the request then default
             * fields are returned.
             */
            string retValue = "";
            // Copies the template, description kind, command and language into the analyzer on
            // each call, before the template branch uses it.
            srchAnalyzer.FieldTemplateStr = BriefFieldFromTemplate;
            srchAnalyzer.DescKind = BriefDescKind;
            srchAnalyzer.SqlCommand = SqlCommand;
            srchAnalyzer.IsLangFarsi = IsLangFarsi;
            if (BriefFieldFromTemplate != string.Empty)
            {
                srchAnalyzer.FieldTemplateStr = BriefFieldFromTemplate;
                srchAnalyzer.RequestKind = (int)SearchRequestAnalyzer.RequestIdentifier.BriefSearch;
                retValue = srchAnalyzer.GetSQLResultFieldNamesFromWebTemplate(ref AJoinStr);
            }
            else
            {
                srchAnalyzer.RequestKind = 0;
                XmlNode resultNameNode = requestXml.SelectSingleNode("Request/ResultFields");
                if (resultNameNode == null)
                // these fields are the minimum amount of fields required for filling an item
                    retValue = "do_ID, do_ParentKey, do_GUID, do_FileName, do_Extension, do_Size, do_ContentType, do_ContentKind, " +
                               "do_Dept, do_Description, do_Tag, do_Code, do_Level, do_CreateDate, do_ModifiedDate, do_GUID, " +
                               "do_BrainCenterId, do_version, do_versiondesc, do_url, do_wpvPageCount, do_wpvDuration";
                else
                {
                    retValue = resultNameNode.InnerXml;
                    // Only comma-separated names made of letters, digits, underscores and dots
                    // pass, as in 'do_ID, do_Size'. Anything else raises InvalidSQLQuery.
                    if (!Regex.IsMatch(retValue, @"^\s*[\w.]+\s*(,\s*[\w.]+\s*)*$"))
                        throw new RequestException(RequestErrorIds.InvalidSQLQuery, "Invalid result fields");
                }
            }

            // do_ID and do_ParentKey are appended when missing because ExecuteAndFeedResult reads
            // both without checking a flag.
            if (retValue.IndexOf("do_ID") < 0)
                retValue += ", do_ID";

            if (retValue.IndexOf("do_ParentKey") < 0)
                retValue += ", do_ParentKey";

            // Each flag is a substring test on the uppercased list, and a match at index 0 does
            // not count. fieldsCount is the number of flags that end up set.
            resultFields.fieldsCount = 0;
            resultFields.hasId = retValue.ToUpper().IndexOf("_ID") > 0;
            if (resultFields.hasId) resultFields.fieldsCount++;

            resultFields.hasGUID = retValue.ToUpper().IndexOf("GUID") > 0;
            if (resultFields.hasGUID) resultFields.fieldsCount++;

            resultFields.hasFileName = retValue.ToUpper().IndexOf("FILENAME") > 0;
            if (resultFields.hasFileName) resultFields.fieldsCount++;

            resultFields.hasExtension = retValue.ToUpper().IndexOf("EXTENSION") > 0;
            if (resultFields.hasExtension) resultFields.fieldsCount++;

            resultFields.hasSize = retValue.ToUpper().IndexOf("SIZE") > 0;
            if (resultFields.hasSize) resultFields.fieldsCount++;

            resultFields.hasDescription = retValue.ToUpper().IndexOf("DESCRIPTION") > 0;
            if (resultFields.hasDescription) resultFields.fieldsCount++;

            resultFields.hasContentKind = retValue.ToUpper().IndexOf("CONTENTKIND") > 0;
            if (resultFields.hasContentKind) resultFields.fieldsCount++;

            resultFields.hasContentType = retValue.ToUpper().IndexOf("CONTENTTYPE") > 0;
            if (resultFields.hasContentType) resultFields.fieldsCount++;

            resultFields.hasDept = retValue.ToUpper().IndexOf("DEPT") > 0;
            if (resultFields.hasDept) resultFields.fieldsCount++;

            resultFields.hasTag = retValue.ToUpper().IndexOf("TAG") > 0;
            if (resultFields.hasTag) resultFields.fieldsCount++;

            resultFields.hasCode = retValue.ToUpper().IndexOf("CODE") > 0;
            if (resultFields.hasCode) resultFields.fieldsCount++;

            resultFields.hasLevel = retValue.ToUpper().IndexOf("LEVEL") > 0;
            if (resultFields.hasLevel) resultFields.fieldsCount++;

            resultFields.hasCreateDate = retValue.ToUpper().IndexOf("CREATEDATE") > 0;
            if (resultFields.hasCreateDate) resultFields.fieldsCount++;

            resultFields.hasModifiedDate = retValue.ToUpper().IndexOf("MODIFIEDDATE") > 0;
            if (resultFields.hasModifiedDate) resultFields.fieldsCount++;

            resultFields.hasLevelName = retValue.ToUpper().IndexOf("DOLN_NAME") > 0;
            if (resultFields.hasLevelName) resultFields.fieldsCount++;

            resultFields.hasLevelEngName = retValue.ToUpper().IndexOf("DOLN_ENGNAME") > 0;
            if (resultFields.hasLevelEngName) resultFields.fieldsCount++;

            resultFields.hasBrainCenterId = retValue.ToUpper().IndexOf("BRAINCENTERID") > 0;
            if (resultFields.hasBrainCenterId) resultFields.fieldsCount++;

            resultFields.hasUrl = retValue.ToUpper().IndexOf("DO_URL") > 0;
            if (resultFields.hasUrl) resultFields.fieldsCount++;

            // VERSIONDESC is removed before the test, so a list holding do_VersionDesc but not
            // do_Version sets hasVersionDesc only.
            resultFields.hasVersion = retValue.ToUpper().Replace("VERSIONDESC", "").IndexOf("VERSION") > 0;
            if (resultFields.hasVersion) resultFields.fieldsCount++;

            resultFields.hasVersionDesc = retValue.ToUpper().IndexOf("VERSIONDESC") > 0;
            if (resultFields.hasVersionDesc) resultFields.fieldsCount++;

            int tmpGetProcessDesc = 0;
            // Process descriptions are switched on by the request attribute GetProcessDsec with
            // value 1, not by the field list.
            Int32.TryParse(requestXml.DocumentElement.GetAttribute("GetProcessDsec"), out tmpGetProcessDesc);
            if (tmpGetProcessDesc == 1) resultFields.hasProcessDesc = true;
            if (resultFields.hasProcessDesc) resultFields.fieldsCount++;

            // hasNote makes CreateXmlResult run a notes query per item. The default list contains
            // no NOTE.
            resultFields.hasNote = retValue.ToUpper().IndexOf("NOTE") > 0;
            if (resultFields.hasNote) resultFields.fieldsCount++;

            resultFields.hasWPVPageWidth = retValue.ToUpper().IndexOf("WPVPAGEWIDTH") > 0;
            if (resultFields.hasWPVPageWidth) resultFields.fieldsCount++;

            resultFields.hasWPVPageHeight = retValue.ToUpper().IndexOf("WPVPAGEHEIGHT") > 0;
            if (resultFields.hasWPVPageHeight) resultFields.fieldsCount++;

            resultFields.hasWPVPageCount = retValue.ToUpper().IndexOf("WPVPAGECOUNT") > 0;
            if (resultFields.hasWPVPageCount) resultFields.fieldsCount++;

            resultFields.hasWPVColorDepth = retValue.ToUpper().IndexOf("WPVCOLORDEPTH") > 0;
            if (resultFields.hasWPVColorDepth) resultFields.fieldsCount++;

            resultFields.hasWPVDetailKind = retValue.ToUpper().IndexOf("WPVDETAILKIND") > 0;
            if (resultFields.hasWPVDetailKind) resultFields.fieldsCount++;

            resultFields.hasWPVDuration = retValue.ToUpper().IndexOf("WPVDURATION") > 0;
            if (resultFields.hasWPVDuration) resultFields.fieldsCount++;

            return retValue;
        }//GetSQLResultFieldNames
        /// <summary>
        /// A QueryTop element limits filter queries with TOP over a parameter. Its text is parsed
        /// with Int32.Parse, so a non-numeric value throws FormatException.
        /// </summary>
        string GetSQLTop()
        {
            XmlNode queryTopNode = requestXml.SelectSingleNode("Request/QueryTop");
            if (queryTopNode != null)
                return "TOP (" + SqlParam(Int32.Parse(queryTopNode.InnerText)) + ")";
            return "";

        }//GetSQLTop
        /// <summary>
        /// Turns each term into one condition and hands it, with the term's logical operator, to
        /// DBUtils.CmdBldr.AddCond to extend WhereStr. Conditions are format strings with {0} for
        /// the field, {1} for the operator and {2} for the value. Many cases rewrite those three,
        /// or blank them and put the whole condition in effectiveSQL. publicKind -1 builds the full
        /// PublicTerm condition, while 0, 1 and 2 each build one tier, and the given terms are
        /// changed in place.
        /// </summary>
        string GetTermWhereClause(List<SearchQueryTerm> terms, ref string AjoinStr, string fullTextKeyClause, int publicKind)
        {
            string WhereStr = "";
            string effectiveSQL = "";
            // Validation looks at the operator as sent. Several cases below replace it afterwards,
            // but such terms still need a listed operator, and an empty logical operator fails as
            // well.
            foreach (SearchQueryTerm searchterm in terms)
            {
                // operators are written into the query, so only these may come with a term
                if ((Array.IndexOf(sqlOperators, searchterm.Operator.Trim().ToUpper()) < 0) || (Array.IndexOf(logicalOperators, searchterm.LogicalOperator.Trim().ToUpper()) < 0))
                    throw new RequestException(RequestErrorIds.InvalidSQLQuery, "Invalid operator");
                switch (searchterm.FieldName)
                {
                    case "do_Note":
                        searchterm.Value = filterFarsiChars(searchterm.Value);
                        // Note values take the form qualifier, underscore, text. '12_river'
                        // searches note text like '%river%' with qualifier 12 passed as a
                        // parameter, while '0_river' searches every qualifier. The text after the
                        // first underscore is quote-escaped into the LIKE, and the term becomes
                        // do_ID IN that subquery.
                        if (searchterm.Value.StartsWith("0_"))
                        {
                            searchterm.Value = "(select distinct don_digitalobject From _digitalobjectnotes where don_text like '%" + EscapeSqlString(searchterm.Value.Substring(searchterm.Value.IndexOf("_") + 1, searchterm.Value.Length - searchterm.Value.IndexOf("_") - 1)) + "%')";

                            searchterm.FieldName = "do_ID";
                            searchterm.Operator = " IN ";
                            effectiveSQL = "{0} {1} {2}";
                        }
                        else
                        {
                            searchterm.Value = "(select distinct don_digitalobject From _digitalobjectnotes where don_text like '%" + EscapeSqlString(searchterm.Value.Substring(searchterm.Value.IndexOf("_") + 1, searchterm.Value.Length - searchterm.Value.IndexOf("_") - 1)) + "%' and don_qualifier=" + SqlParam(searchterm.Value.Substring(0, searchterm.Value.IndexOf("_"))) + ")";
                            searchterm.FieldName = "do_ID";
                            searchterm.Operator = " IN ";
                            effectiveSQL = "{0} {1} {2}";
                        }
                        break;
                    case "do_NoFile":
                        // The request's operator and value are replaced, so any value selects
                        // objects whose do_FileName is NULL.
                        searchterm.FieldName = "do_FileName";
                        searchterm.Operator = " IS ";
                        searchterm.Value = " NULL ";
                        effectiveSQL = "{0} {1} {2}";
                        break;
                    case "do_NoFileInDB":
                        // Blanking field, operator and value leaves a fixed condition that has no
                        // placeholders.
                        searchterm.FieldName = "";
                        searchterm.Operator = "";
                        searchterm.Value = "";
                        effectiveSQL = "(do_Bin is null) and (do_FileName is not null)";
                        break;
                    case "do_FileInDB":
                        searchterm.FieldName = "do_Bin";
                        searchterm.Operator = " IS Not ";
                        searchterm.Value = " NULL ";
                        effectiveSQL = "{0} {1} {2}";
                        break;
                    case "do_FreeText":
                    case "do_Thumbnail":
                        // Value 1 selects non-NULL columns and 0 selects NULL ones. Any other
                        // value keeps the request's operator, and the value is NULL in every case.
                        if (searchterm.Value == "1")
                            searchterm.Operator = " IS NOT ";
                        else
                        {
                            if (searchterm.Value == "0")
                                searchterm.Operator = " IS ";
                        }
                        searchterm.Value = "NULL";
                        effectiveSQL = "{0} {1} {2}";
                        break;
                    case "do_LastVersion":
                        if (searchterm.Value == "1")
                        {
                            // Value 1 joins the last-version view, and the condition added after
                            // the switch requires do_ID to equal dolv_ID. The term itself never
                            // becomes a condition, because its field name stays do_LastVersion.
                            AjoinStr += " left outer join _DigitalObjectLastVersionView on dolv_VersionCollection = do_VersionCollection ";
                        }
                        effectiveSQL = "{0} {1} {2}";
                        break;
                    case "do_Level":
                        // A list of level name ids becomes a subquery matched against do_ID with
                        // the request's operator. For example, '(3,5)' with IN gives do_ID IN
                        // (select doln_ID ... In with two parameters).
                        searchterm.Value = "(select doln_ID  From _DigitalObjectsLevelName where doln_NameId In " + SqlParamList(searchterm.Value) + ")";
                        searchterm.FieldName = "do_ID";
                        effectiveSQL = "{0} {1} {2}";
                        break;
                    case "do_ID":
                        searchterm.Value = SqlTermValue(searchterm);
                        effectiveSQL = "{0} {1} {2}";
                        break;
                    case "do_CreateDate":
                    case "do_ModifiedDate":
                        // Accepts a Persian-calendar date with a 13xx or 14xx year, a month from
                        // 01 to 12, a day from 01 to 31, and '-', '/' or '.' as separators. The
                        // pattern is not anchored.
                        Regex reg = new Regex(@"(13|14)\d\d[-/.](0[1-9]|1[012])[-/.](0[1-9]|[12][0-9]|3[01])");
                        if (reg.IsMatch(searchterm.Value))
                        {
                            // Separators become '-', so year, month and day can be cut at the
                            // first and last dash.
                            if (searchterm.Value.IndexOf("/") > 0)
                                searchterm.Value = searchterm.Value.Replace("/", "-");
                            if (searchterm.Value.IndexOf(".") > 0)
                                searchterm.Value = searchterm.Value.Replace(".", "-");
                            // The Persian date is converted to a Gregorian DateTime at midnight
                            // and written as a quoted yyyy/MM/dd literal in invariant culture. A
                            // day that does not exist in that month makes ToDateTime throw.
                            PersianCalendar calendar = new PersianCalendar();

                            // Ceate a datetime object using persian calendar
                            searchterm.Value = calendar.ToDateTime(int.Parse(searchterm.Value.Substring(0, searchterm.Value.IndexOf("-"))),
                                int.Parse(searchterm.Value.Substring(searchterm.Value.IndexOf("-") + 1, searchterm.Value.LastIndexOf("-")
                                - searchterm.Value.IndexOf("-") - 1)), int.Parse(searchterm.Value.Substring(searchterm.Value.LastIndexOf("-") + 1, searchterm.Value.Length
                                - searchterm.Value.LastIndexOf("-") - 1)), 0, 0, 0, 0).ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                            effectiveSQL = "{0} {1} '{2}'";
                        }
                        else
                        {
                            // A value without a matching date raises a plain Exception, not a
                            // RequestException, with the message chosen by the language flag.
                            if (m_isLangFarsi)
                                throw new Exception("فرمت تاريخ صحيح نمی باشد");
                            else
                                throw new Exception("Date format is not valid");
                        }
                        break;
                    case "do_Description":
                    case "do_FileName":
                    case "do_GUID":
                    case "do_VersionDesc":
                    case "do_Code":
                        searchterm.Value = filterFarsiChars(searchterm.Value);
                        // '?' becomes '_', the LIKE wildcard for one character, so 'rep?rt' with
                        // LIKE matches 'report'.
                        searchterm.Value = searchterm.Value.Replace("?", "_");
                        if (searchterm.Operator.ToUpper() == "IN")
                        {
                            searchterm.Value = SqlTermValue(searchterm);
                            effectiveSQL = "{0} {1} {2}";
                        }
                        else
                        {
                            // Other operators take the escaped value as a quoted literal. With
                            // LIKE the request supplies any '%' itself, so 'rep%' gives do_Code
                            // LIKE 'rep%'.
                            searchterm.Value = EscapeSqlString(searchterm.Value);
                            effectiveSQL = "{0} {1} '{2}'";
                        }
                        break;
                    /*
                     *  (do_Tag like N'%string%') or 
                     *  (do_ID in (select wpvw_DigitalObject from _WPVWordIndex where (wpvw_Kind = 0) and (wpvw_Key in (select wpvn_WordIndex from _WPVNotes where (wpvn_Note LIKE N'%string%')))))
                     */
                    case "do_Tag":
                        searchterm.Value = filterFarsiChars(searchterm.Value);
                        searchterm.Value = searchterm.Value.Replace("?", "_");
                        // Both conditions use the same prefix phrase. The term's own fields are
                        // blanked below, so only the combined condition is used and the request's
                        // operator has no effect on it.
                        string StrCond1 = MultipleWordSuitableQueryStr("do_Tag", searchterm.Value, false, 1);
                        string StrCond2 = MultipleWordSuitableQueryStr("wpvn_Note", searchterm.Value, false, 1);
                        searchterm.FieldName = "";
                        searchterm.Operator = "";
                        searchterm.Value = "";
                        effectiveSQL = "(" + StrCond1 + ") or (do_Id in (select wpvw_DigitalObject from _WPVWordIndex where (wpvw_Kind <> 0) and (wpvw_Key in (select wpvn_WordIndex from _WPVNotes where " + StrCond2 + "))))";
                        effectiveSQL = "(" + effectiveSQL + ")";
                        break;
                    case "do_Extension":
                        if (searchterm.Operator.ToUpper() == "IN")
                        {
                            // IN lists become quoted extensions with a leading dot;
                            // proccessExtensionForIn shows the steps.
                            proccessExtensionForIn(searchterm);
                            effectiveSQL = "{0} {1} {2}";
                        }
                        else
                        {
                            searchterm.Value = EscapeSqlString(searchterm.Value);
                            // A single extension gets a leading dot when it lacks one, so 'pdf'
                            // and '.pdf' both compare with '.pdf'.
                            if (searchterm.Value.StartsWith("."))
                                effectiveSQL = "{0} {1} '{2}'";
                            else
                                effectiveSQL = "{0} {1} '.{2}'";
                        }
                        break;
                    case "do_ContentGroups":
                        // Content groups are matched against do_ContentType with the request's
                        // operator.
                        searchterm.FieldName = "do_ContentType";
                        searchterm.Value = SqlTermValue(searchterm);
                        effectiveSQL = "{0} {1} {2}";
                        break;
                    case "do_PublicTerm":
                        // publicKind -1 joins three conditions with or: the description match, the
                        // tag or note match, and the content-search keys when there are any.
                        if (publicKind == -1)
                        {
                            searchterm.Value = filterFarsiChars(searchterm.Value);
                            searchterm.Value = searchterm.Value.Replace("?", "_");
                            if (HasWildCard(searchterm.Value))
                            {
                                effectiveSQL = string.Format("{0} {1} '{2}'", "do_Description", "like", EscapeSqlString(searchterm.Value));
                            }
                            else
                            {
                                effectiveSQL = "(" + string.Format("{0} {1} '%{2}%'", "do_Description", "like", EscapeSqlString(searchterm.Value));
                                // The pair requires that the description contains the text and
                                // that no occurrence of it follows a character other than a space.
                                // For 'art', 'art gallery' matches, but 'smart art' does not,
                                // because 'art' also appears right after 'm'.
                                effectiveSQL += " and " + string.Format("{0} {1} '%[^ ]{2}%'", "do_Description", "Not like", EscapeSqlString(searchterm.Value)) + ")";
                            }

                            StrCond1 = MultipleWordSuitableQueryStr("do_Tag", searchterm.Value, false, 1);
                            StrCond2 = MultipleWordSuitableQueryStr("wpvn_Note", searchterm.Value, false, 1);
                            effectiveSQL += " or ((" + StrCond1 + ") or (do_Id in (select wpvw_DigitalObject from _WPVWordIndex where (wpvw_Kind <> 0) and (wpvw_Key in (select wpvn_WordIndex from _WPVNotes where " + StrCond2 + ")))))";
                            if (!string.IsNullOrEmpty(fullTextKeyClause))
                                effectiveSQL += " or (do_ID in (" + fullTextKeyClause + "))";
                        }
                        else
                        {
                            searchterm.Value = filterFarsiChars(searchterm.Value);
                            searchterm.Value = searchterm.Value.Replace("?", "_");
                            switch (publicKind)
                            {
                                case 0:
                                    if (HasWildCard(searchterm.Value))
                                        effectiveSQL = string.Format("{0} {1} '{2}'", "do_Description", "like", EscapeSqlString(searchterm.Value));
                                    else
                                    {
                                        effectiveSQL = "(" + string.Format("{0} {1} '%{2}%'", "do_Description", "like", EscapeSqlString(searchterm.Value));
                                        effectiveSQL += " and " + string.Format("{0} {1} '%[^ ]{2}%'", "do_Description", "Not like", EscapeSqlString(searchterm.Value)) + ")";
                                    }
                                    break;
                                case 1:
                                    StrCond1 = MultipleWordSuitableQueryStr("do_Tag", searchterm.Value, false, 1);
                                    StrCond2 = MultipleWordSuitableQueryStr("wpvn_Note", searchterm.Value, false, 1);
                                    effectiveSQL = "(" + StrCond1 + ") or (do_Id in (select wpvw_DigitalObject from _WPVWordIndex where (wpvw_Kind <> 0) and (wpvw_Key in (select wpvn_WordIndex from _WPVNotes where " + StrCond2 + "))))";
                                    break;
                                case 2:
                                    // Without keys this tier matches nothing.
                                    if (!string.IsNullOrEmpty(fullTextKeyClause))
                                        effectiveSQL = "do_ID in (" + fullTextKeyClause + ")";
                                    else
                                        effectiveSQL = "1=0";
                                    break;
                            }
                        }
                        // Blanked so the format below has nothing to substitute. The condition is
                        // bracketed so its ors stay grouped against the other terms.
                        searchterm.FieldName = "";
                        searchterm.Operator = "";
                        searchterm.Value = "";
                        if (!string.IsNullOrEmpty(effectiveSQL))
                            effectiveSQL = "(" + effectiveSQL + ")";
                        break;

                    case "Content":
                        searchterm.FieldName = "do_ID";
                        searchterm.Operator = "IN";
                        // Restricts rows to the keys found by the content search. With no keys the
                        // condition is 1=0, so a Content search that found nothing returns no
                        // rows.
                        searchterm.Value = "(" + fullTextKeyClause + ")";
                        effectiveSQL = string.IsNullOrEmpty(fullTextKeyClause) ? "(1=0)" : "({0} {1} {2})";
                        break;
                    default:
                        // Any other field name goes into the SQL as given, so it must consist of
                        // letters, digits, underscores or dots. For example, 'do_Dept' with '='
                        // and '4' becomes 'do_Dept = @pN'.
                        if (!Regex.IsMatch(searchterm.FieldName, @"^[\w.]+$"))
                            throw new RequestException(RequestErrorIds.InvalidSQLQuery, "Invalid field name");
                        searchterm.Value = SqlTermValue(searchterm);
                        effectiveSQL = "{0} {1} {2}";
                        break;
                }

                if (searchterm.FieldName == "do_LastVersion")
                {
                    // Ties the last-version join added in the switch to the current object.
                    DBUtils.CmdBldr.AddCond(ref WhereStr, "(do_ID=" + "dolv_ID)", " and ");
                }

                // Each remaining term becomes one condition. For blanked terms the format has no
                // placeholders, so effectiveSQL is used as it stands.
                if ((searchterm.FieldName != "do_LastVersion") && (searchterm.FieldName != "do_Note"))
                    DBUtils.CmdBldr.AddCond(ref WhereStr, string.Format(effectiveSQL, searchterm.FieldName, searchterm.Operator, searchterm.Value), searchterm.LogicalOperator);
            }
            return WhereStr;
        }//GetTermWhereClause

        /// <summary>
        /// Joins the keys with commas in list order, so keys 12, 7 and 30 give '12,7,30'. An empty
        /// list gives an empty string, which the Content and PublicTerm conditions treat as no
        /// keys.
        /// </summary>
        string MakeKeyClause(List<KeyResult> AKeyList)
        {
            string keyClause = "";
            foreach (KeyResult key in AKeyList)
            {
                if (keyClause != "") keyClause += ",";
                keyClause += key.Key.ToString();
            }
            return keyClause;
        }//MakeKeyClause

        /*
         * find queriterm node for lucene searchc
         * if current xml document has more than one content query then the exeption is raised
         */
        SearchQueryTerm GetContentQueryTerm()
        {
            // Content terms take precedence, and PublicTerm is used only when none exists. In
            // either case more than one node raises TooManyContentTerms, and each call returns a
            // new term object, or null when there is no such node.
            SearchQueryTerm retValue = null;
            XmlNodeList contentNodes = requestXml.SelectNodes("Request/Term[@FieldName='Content']");

            if (contentNodes.Count == 0) // for backward compatibility
                contentNodes = requestXml.SelectNodes("Request/Term[@FieldName='PublicTerm']");

            if (contentNodes.Count > 1)
                throw new RequestException(RequestErrorIds.TooManyContentTerms, "More than one 'Content' term found in request query.");

            if (contentNodes.Count > 0)
            {
                try
                {
                    retValue = new SearchQueryTerm(contentNodes[0]);
                }
                catch (Exception e)
                {
                    // If building the term fails, GenerateRequestException is called with the
                    // message, and null is returned unless that call throws.
                    RequestException.GenerateRequestException(RequestErrorIds.SerchXMLError, e.Message);
                }
            }
            return retValue;
        }//GetContentQueryTerm

        /// <summary>
        /// Maps request field names to column names by adding do_, so 'Code' becomes 'do_Code' and
        /// 'PublicTerm' becomes 'do_PublicTerm'. 'Content' stays as it is because
        /// GetTermWhereClause handles it by that name. The method is virtual, so a subclass can
        /// change the mapping.
        /// </summary>
        protected virtual string TranslateSQLFieldName(string oldName)
        {
            if (oldName == "Content")
                return oldName;
            else
                return "do_" + oldName;
        }//TranslateSQLFieldName

        /// <summary>
        /// Rewrites the names in place on the given term objects.
        /// </summary>
        void TranslateSQLFieldNames(List<SearchQueryTerm> terms)
        {
            foreach (SearchQueryTerm term in terms)
            {
                term.FieldName = TranslateSQLFieldName(term.FieldName);
            }
        }//TranslateSQLFieldNames

        /*
         * add quot to extensions and remove unwanted text
         */
        void proccessExtensionForIn(SearchQueryTerm term)
        {
            // '(pdf, doc،txt)' is quote-escaped and loses its brackets and spaces. The '،'
            // separator becomes a comma, and each comma becomes quote, comma, quote, dot, so the
            // value ends as ('.pdf','.doc','.txt'). The result is inserted into the SQL text as it
            // stands.
            term.Value = EscapeSqlString(term.Value);
            term.Value = term.Value.Replace("(", "");
            term.Value = term.Value.Replace(")", "");
            term.Value = term.Value.Replace(" ", "");
            term.Value = term.Value.Replace('،', ',');
            term.Value = term.Value.Replace(" ,", ",");
            term.Value = term.Value.Replace(", ", ",");
            try
            {
                term.Value = term.Value.Replace(",", "','.");
            }
            finally
            {
                term.Value = "('." + term.Value + "')";
            }
        }//proccessExtensionForIn

        /// <summary>
        /// Replaces each of the ten code points from 1776 to 1785 with the one 1728 lower, so 1779
        /// becomes 51. It then maps code point 1705 to 1603 and 1740 to 1610. Database-side
        /// searches use this, while the Lucene text goes through ReplaceFarsiChars.
        /// </summary>
        string filterFarsiChars(string text)
        {
            for (var i = 1776; i < 1786; i++)
                text = text.Replace(Convert.ToChar(i), Convert.ToChar(i - 1776 + 48));

            return text.Replace(Convert.ToChar(1705), Convert.ToChar(1603)).Replace(Convert.ToChar(1740), Convert.ToChar(1610));
        }

        /// <summary>
        /// Applies every pair of FarsiReplaceMap to the whole text in the dictionary's enumeration
        /// order. A later pair therefore also sees text produced by an earlier one.
        /// </summary>
        string ReplaceFarsiChars(string input)
        {
            Dictionary<string, string> replaceWith = Obbera.Lucene.FarsiMap.FarsiReplaceMap;
            System.Text.StringBuilder sbString = new System.Text.StringBuilder(input);
            foreach (var item in replaceWith)
            {
                sbString.Replace(item.Key, item.Value);
            }
            return sbString.ToString();
        }

        /// <summary>
        /// insert xmlnode for request with NodeName when NodeName is null
        /// then default NodeName will use.
        /// </summary>
        /// <param name="sqlDataReader"></param>
        /// <param name="anItemNode"></param>
        /// <param name="ANodeName"></param>
        void ExtractAndSaveSingleDO(SqlDataReader sqlDataReader, XmlNode anItemNode, string ANodeName, int AChildCount)
        {
            // Appends an element named ANodeName under anItemNode, with GUID, FileName, Extension,
            // Size, Description, Code and Level from the current row and NULLs as empty or 0. GUID
            // is filled only when resultFields.hasGUID is set, and ChildCount is added only when
            // positive.
            string extension = "";
            string description = "";
            string guid = "";
            string filename = "";
            string code = "";
            int level = 0;
            long size = 0;
            int ordIndex = -1;

            ordIndex = sqlDataReader.GetOrdinal("do_GUID");
            if ((ordIndex >= 0) && (resultFields.hasGUID) && (!sqlDataReader.IsDBNull(ordIndex)))
                guid = sqlDataReader.GetString(ordIndex);

            ordIndex = sqlDataReader.GetOrdinal("do_FileName");
            if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                filename = sqlDataReader.GetString(ordIndex);

            ordIndex = sqlDataReader.GetOrdinal("do_Extension");
            if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                extension = sqlDataReader.GetString(ordIndex);

            ordIndex = sqlDataReader.GetOrdinal("do_Size");
            if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                size = sqlDataReader.GetInt32(ordIndex);

            ordIndex = sqlDataReader.GetOrdinal("do_Description");
            if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                description = sqlDataReader.GetString(ordIndex);

            ordIndex = sqlDataReader.GetOrdinal("do_Code");
            if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                code = sqlDataReader.GetString(ordIndex);

            ordIndex = sqlDataReader.GetOrdinal("do_Level");
            if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                level = sqlDataReader.GetInt32(ordIndex);

            XmlNode doNode = anItemNode.AppendChild(anItemNode.OwnerDocument.CreateElement(ANodeName));
            doNode.Attributes.Append(anItemNode.OwnerDocument.CreateAttribute("GUID")).Value = guid;
            doNode.Attributes.Append(anItemNode.OwnerDocument.CreateAttribute("FileName")).Value = filename;
            doNode.Attributes.Append(anItemNode.OwnerDocument.CreateAttribute("Extension")).Value = extension;
            doNode.Attributes.Append(anItemNode.OwnerDocument.CreateAttribute("Size")).Value = size.ToString();
            doNode.Attributes.Append(anItemNode.OwnerDocument.CreateAttribute("Description")).Value = description;
            doNode.Attributes.Append(anItemNode.OwnerDocument.CreateAttribute("Code")).Value = code;
            doNode.Attributes.Append(anItemNode.OwnerDocument.CreateAttribute("Level")).Value = level.ToString();

            if (AChildCount > 0)
                doNode.Attributes.Append(anItemNode.OwnerDocument.CreateAttribute("ChildCount")).Value = AChildCount.ToString();

        }//ExtractAndSaveSingleDO

        /// <summary>
        /// Appends a ChildDO element for each direct child of AKey. With AGetChildDOCount, a
        /// subquery counts each child's own children, and that count becomes the child's ChildCount
        /// when above 0. The key is an int, so it is concatenated as a number.
        /// </summary>
        void QueryAndSaveChildDOList(int AKey, XmlNode anItemNode, bool AGetChildDOCount)
        {
            SqlCommand sqlCmd = m_SqlCommand;
            if (AGetChildDOCount)
                sqlCmd.CommandText = "SELECT D.do_ID, D.do_GUID, D.do_FileName, D.do_Extension, D.do_Size, D.do_Description, D.do_Code, D.do_Level, do_ChildCount=(select count(C.do_ID) from _DigitalObjects C where C.do_ParentKey=D.do_ID) FROM _DigitalObjects D WHERE do_ParentKey = " + AKey.ToString();
            else
                sqlCmd.CommandText = "SELECT do_ID, do_GUID, do_FileName, do_Extension, do_Size, do_Description, do_Code, do_Level FROM _DigitalObjects WHERE do_ParentKey = " + AKey.ToString();

            SqlDataReader sqlDataReader;
            try
            {
                sqlDataReader = sqlCmd.ExecuteReader();
            }
            catch (Exception e)
            {
                throw new RequestException(RequestErrorIds.InvalidSQLQuery, e.Message);
            }

            try
            {
                while (sqlDataReader.Read())
                {
                    int vChildCount = 0;
                    if (AGetChildDOCount)
                    {
                        int ordIndex = sqlDataReader.GetOrdinal("do_ChildCount");
                        if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                            vChildCount = sqlDataReader.GetInt32(ordIndex);
                    }
                    ExtractAndSaveSingleDO(sqlDataReader, anItemNode, "ChildDO", vChildCount);
                }
            }
            finally
            {
                sqlDataReader.Close();
                sqlDataReader.Dispose();
            }
        }//QueryAndSaveChildDOList

        /// <summary>
        /// Sets ChildCount on the item node to the number of direct children, including 0.
        /// </summary>
        void QueryAndSaveChildDOCount(int AKey, XmlNode anItemNode)
        {
            SqlCommand sqlCmd = m_SqlCommand;
            sqlCmd.CommandText = "SELECT count(do_ID) FROM _DigitalObjects WHERE do_ParentKey = " + AKey.ToString();

            SqlDataReader sqlDataReader;
            try
            {
                sqlDataReader = sqlCmd.ExecuteReader();
            }
            catch (Exception e)
            {
                throw new RequestException(RequestErrorIds.InvalidSQLQuery, e.Message);
            }

            try
            {
                if (sqlDataReader.Read())
                    anItemNode.Attributes.Append(anItemNode.OwnerDocument.CreateAttribute("ChildCount")).Value = sqlDataReader.GetInt32(0).ToString();
            }
            finally
            {
                sqlDataReader.Close();
                sqlDataReader.Dispose();
            }
        }//QueryAndSaveChildDOCount

        /// <summary>
        /// Walks up the parent chain one query at a time and appends a ParentDO for each ancestor,
        /// nearest first. An item whose parent is 40, whose parent is 7 with a NULL parent, gets
        /// the ParentDO for 40 and then the one for 7. The walk stops at a key of 0 or less, a NULL
        /// parent or a missing row.
        /// </summary>
        void QueryAndSaveParentDOList(int AParentKey, XmlNode anItemNode)
        {
            SqlCommand sqlCmd = m_SqlCommand;
            while (AParentKey > 0)
            {
                sqlCmd.CommandText = "SELECT do_ParentKey, do_GUID, do_FileName, do_Extension, do_Size, do_Description, do_Code, do_Level FROM _DigitalObjects WHERE do_ID = " + AParentKey.ToString();

                SqlDataReader sqlDataReader;
                try
                {
                    sqlDataReader = sqlCmd.ExecuteReader();
                }
                catch (Exception e)
                {
                    throw new RequestException(RequestErrorIds.InvalidSQLQuery, e.Message);
                }

                try
                {
                    // A missing row ends the walk, and the finally block still closes the reader.
                    if (!sqlDataReader.Read()) break;

                    ExtractAndSaveSingleDO(sqlDataReader, anItemNode, "ParentDO", 0);

                    int ordIndex = -1;
                    ordIndex = sqlDataReader.GetOrdinal("do_ParentKey");
                    if ((ordIndex >= 0) && (!sqlDataReader.IsDBNull(ordIndex)))
                        AParentKey = sqlDataReader.GetInt32(ordIndex);
                    else
                        AParentKey = 0;

                }
                finally
                {
                    sqlDataReader.Close();
                    sqlDataReader.Dispose();
                }
            }
        }//QueryAndSaveParentDOList

        /*
         * Create and fill xml document with the resultset
         */
        XmlDocument CreateXmlResult(List<QueryResult> searchResult)
        {
            // The GetParentList, GetChildList and GetChildCount attributes on the request root
            // each turn on extra queries per item when set to 1. Missing or other values leave
            // them off.
            bool getParentList = false;
            bool getChildList = false;
            bool getChildCount = false;

            int temp = 0;

            Int32.TryParse(requestXml.DocumentElement.GetAttribute("GetParentList"), out temp);
            if (temp == 1) getParentList = true;

            temp = 0;
            Int32.TryParse(requestXml.DocumentElement.GetAttribute("GetChildList"), out temp);
            if (temp == 1) getChildList = true;

            temp = 0;
            Int32.TryParse(requestXml.DocumentElement.GetAttribute("GetChildCount"), out temp);
            if (temp == 1) getChildCount = true;

            XmlDocument xmlDoc = new XmlDocument();
            // totalCount is created as the first attribute, which lets the last step set it
            // through Attributes[0].
            xmlDoc.LoadXml("<Response totalCount=\"0\" srchHolderKey=\"" + CurSrchHolderKey + "\" />");

            // outputOrder is written whenever the template field is not string.Empty.
            if (m_BriefFieldFromTemplate != string.Empty)
                xmlDoc.DocumentElement.Attributes.Append(xmlDoc.CreateAttribute("outputOrder")).Value = m_BriefFieldFromTemplate;

            for (int i = 0; i < searchResult.Count; i++)
            {
                QueryResult item = searchResult[i];
                // In field mode the analyzer builds name and value pairs per item. Empty values
                // are skipped, and an item without pairs writes nothing.
                if (m_includeFieldItem == 1)
                {
                    List<ResItem> tmpResult = srchAnalyzer.CreateResult(item);
                    if (tmpResult.Count > 0)
                    {
                        XmlNode itemFieldsNode = xmlDoc.DocumentElement.AppendChild(xmlDoc.CreateElement("ItemFields"));
                        itemFieldsNode.Attributes.Append(xmlDoc.CreateAttribute("Key")).Value = item.Key.ToString();
                        for (int j = 0; j < tmpResult.Count; j++)
                        {
                            if (!string.IsNullOrEmpty(tmpResult[j].ItemValue))
                            {
                                XmlNode itemFieldNode = itemFieldsNode.AppendChild(xmlDoc.CreateElement("Field"));
                                itemFieldNode.Attributes.Append(xmlDoc.CreateAttribute("FN")).Value = tmpResult[j].ItemName;
                                itemFieldNode.Attributes.Append(xmlDoc.CreateAttribute("FV")).Value = tmpResult[j].ItemValue;
                            }
                        }
                    }

                }
                else
                {
                    XmlNode itemNode = xmlDoc.DocumentElement.AppendChild(xmlDoc.CreateElement("Item"));
                    if (resultFields.hasId)
                        itemNode.Attributes.Append(xmlDoc.CreateAttribute("Id")).Value = item.Key.ToString();

                    if (resultFields.hasGUID)
                        itemNode.Attributes.Append(xmlDoc.CreateAttribute("GUID")).Value = item.Guid.ToString();

                    // Score is written for every Item, whatever the field list holds.
                    itemNode.Attributes.Append(xmlDoc.CreateAttribute("Score")).Value = item.Score.ToString();

                    if (resultFields.hasFileName)
                        itemNode.Attributes.Append(xmlDoc.CreateAttribute("FileName")).Value = item.FileName;

                    if (resultFields.hasExtension)
                        itemNode.Attributes.Append(xmlDoc.CreateAttribute("Extension")).Value = item.Extension;

                    if (resultFields.hasSize)
                        itemNode.Attributes.Append(xmlDoc.CreateAttribute("Size")).Value = item.Size.ToString();

                    if (resultFields.hasDescription)
                        itemNode.Attributes.Append(xmlDoc.CreateAttribute("Description")).Value = item.Description;
                    if (resultFields.hasContentKind)
                        itemNode.Attributes.Append(xmlDoc.CreateAttribute("ContentKind")).Value = item.ContentKind.ToString();

                    if (resultFields.hasContentType)
                        itemNode.Attributes.Append(xmlDoc.CreateAttribute("ContentType")).Value = item.ContentType.ToString();

                    if (resultFields.hasDept)
                        itemNode.Attributes.Append(xmlDoc.CreateAttribute("Dept")).Value = item.Dept.ToString();

                    if (resultFields.hasTag)
                        itemNode.Attributes.Append(xmlDoc.CreateAttribute("Tag")).Value = item.Tag;

                    if (resultFields.hasCode)
                        itemNode.Attributes.Append(xmlDoc.CreateAttribute("Code")).Value = item.Code;

                    if (resultFields.hasLevel)
                        itemNode.Attributes.Append(xmlDoc.CreateAttribute("Level")).Value = item.Level.ToString();

                    // These calls run extra queries per item on the shared command, and each
                    // closes its reader before the next query starts.
                    if (getParentList)
                        QueryAndSaveParentDOList(item.ParentKey, itemNode);

                    if (getChildList)
                        QueryAndSaveChildDOList(item.Key, itemNode, getChildCount);

                    // With both child options set, each ChildDO carries its own ChildCount and the
                    // item also gets its total child count.
                    if (getChildCount)
                        QueryAndSaveChildDOCount(item.Key, itemNode);

                    if (!IsLangFarsi)
                    {
                        if (resultFields.hasCreateDate)
                            itemNode.Attributes.Append(xmlDoc.CreateAttribute("CreateDate")).Value = item.CreateDate.ToString();

                        if (resultFields.hasModifiedDate)
                            itemNode.Attributes.Append(xmlDoc.CreateAttribute("ModifiedDate")).Value = item.ModifiedDate.ToString();
                    }
                    else
                    {
                        // Persian dates are written as year/month/day without zero padding, so
                        // month 7, day 5 ends in 7/5. The other branch uses DateTime.ToString with
                        // the current culture.
                        PersianCalendar pc = new PersianCalendar();
                        if (resultFields.hasCreateDate)
                            itemNode.Attributes.Append(xmlDoc.CreateAttribute("CreateDate")).Value = pc.GetYear(item.CreateDate) + "/" + pc.GetMonth(item.CreateDate) + "/" + pc.GetDayOfMonth(item.CreateDate);

                        if (resultFields.hasModifiedDate)
                            itemNode.Attributes.Append(xmlDoc.CreateAttribute("ModifiedDate")).Value = pc.GetYear(item.ModifiedDate) + "/" + pc.GetMonth(item.ModifiedDate) + "/" + pc.GetDayOfMonth(item.ModifiedDate);
                    }
                    if (resultFields.hasLevelName)
                        itemNode.Attributes.Append(xmlDoc.CreateAttribute("LevelName")).Value = item.LevelName;

                    if (resultFields.hasLevelEngName)
                        itemNode.Attributes.Append(xmlDoc.CreateAttribute("LevelEngName")).Value = item.LevelEngName;

                    if (resultFields.hasBrainCenterId)
                        itemNode.Attributes.Append(xmlDoc.CreateAttribute("BrainCenterId")).Value = item.BrainCenterId;

                    if (resultFields.hasVersion)
                        itemNode.Attributes.Append(xmlDoc.CreateAttribute("Version")).Value = item.Version;

                    if (resultFields.hasVersionDesc)
                        itemNode.Attributes.Append(xmlDoc.CreateAttribute("VersionDesc")).Value = item.VersionDesc;

                    // Filled by the analyzer per item key when the request's GetProcessDsec
                    // attribute was 1.
                    if (resultFields.hasProcessDesc)
                        itemNode.Attributes.Append(xmlDoc.CreateAttribute("ProcessDesc")).Value = srchAnalyzer.GetParentNodes(item.Key);

                    if (resultFields.hasUrl)
                        itemNode.Attributes.Append(xmlDoc.CreateAttribute("URL")).Value = item.Url;

                    if (resultFields.hasNote)
                    {
                        List<DO_NoteField> noteField = new List<DO_NoteField>();
                        // Notes come from the analyzer per item. Each non-empty value becomes a
                        // Note element, with its qualifier key as QID and the value as QV.
                        srchAnalyzer.GetNotesResult(ref noteField, item.Key, srchAnalyzer.MakeNoteQuery(item.Key, true), true);
                        for (int j = 0; j < noteField.Count; j++)
                        {
                            if (!string.IsNullOrEmpty(noteField[j].FValue))
                            {
                                XmlNode noteNode = itemNode.AppendChild(xmlDoc.CreateElement("Note"));
                                noteNode.Attributes.Append(xmlDoc.CreateAttribute("QID")).Value = noteField[j].QualifierKey.ToString();
                                noteNode.Attributes.Append(xmlDoc.CreateAttribute("QV")).Value = noteField[j].FValue;
                            }
                        }
                    }
                }
            }
            // totalCount is the size of the whole key list, not the number of items written. With
            // 25 keys and Count 10 it is still 25.
            xmlDoc.DocumentElement.Attributes[0].Value = DigObjKeys.Count.ToString();
            return xmlDoc;
        }//CreateXmlResult
    }
}
