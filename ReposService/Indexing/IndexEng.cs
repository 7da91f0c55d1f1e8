/*
 * Wraps a Lucene.NET 4.8 index on disk. One IndexWriter, opened in the constructor, receives
 * additions and key-based deletions, and Close disposes it, which commits them. FindDocByKey and
 * Search each open their own reader on the same directory, so they see only committed changes, and
 * release that reader before returning. Documents carry a Key field and a Content field built by
 * ReposDoc.
 */
using System;
using System.IO;

using Lucene.Net;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Analysis.Fa;
using Lucene.Net.Store;
using Lucene.Net.Search;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Util;

namespace Indexing
{
    class IndexEng
    {
        private IndexWriter indexWriter;
        private const string _ContentFieldName = "Content";
        /// <summary>
        /// The same analyzer is used for writing and for parsing queries, so query terms are
        /// tokenized like the indexed text.
        /// </summary>
        private Lucene.Net.Analysis.Analyzer Anlzr = 
            new Obbera.Lucene.FarsiAnalyzer();
        private FSDirectory Dir;
        
        /// <summary>
        /// The ordinals are the integers stored in doi_IndexState.
        /// </summary>
        public enum IndexStates { Inserted, Updated, Deleted };

        public IndexEng(string IndexFolder)
        {
            // With no folder given, the index goes into an Index subfolder beside the running
            // assembly.
            if (string.IsNullOrEmpty(IndexFolder))
            {
                FileInfo fi = new FileInfo(this.GetType().Assembly.Location);
                IndexFolder = fi.DirectoryName + "\\Index\\";
            }
            DirectoryInfo di = new DirectoryInfo(IndexFolder);
            Dir = FSDirectory.Open(di);
            // CREATE_OR_APPEND reuses an existing index, or creates one if the folder has none.
            indexWriter = new IndexWriter(Dir, new IndexWriterConfig(LuceneVersion.LUCENE_48, Anlzr) { OpenMode = OpenMode.CREATE_OR_APPEND });
        }

        public void AddDoc(ReposDoc AReposDoc)
        {
            // Objects with null or empty text are not indexed at all; for an Updated entry this
            // leaves only the deletion.
            if (string.IsNullOrEmpty(AReposDoc.Content))
            {
                return;
            }
            Document doc = ReposDoc.getLuceneDoc(AReposDoc);
            indexWriter.AddDocument(doc);
        }

        public void Close()
        {
            indexWriter.Dispose();
        }

        public Document FindDocByKey(int AKey)
        {
            IndexSearcher searcher = new IndexSearcher(DirectoryReader.Open(Dir));
            try
            {
                // The key text is parsed as a query on the Key field, and only the top hit is
                // read.
                Query query = new QueryParser(LuceneVersion.LUCENE_48, "Key", Anlzr).Parse(AKey.ToString());
                TopDocs hits = searcher.Search(query, 1);
                if (hits.TotalHits > 0)
                {
                    return searcher.Doc(hits.ScoreDocs[0].Doc);
                }
                else
                {
                    return null;
                }
            }
            finally
            {
                searcher.IndexReader.Dispose();
            }
        }

        public void DeleteDocByKey(int AKey)
        {
            // Matches the un-analyzed Key field exactly and removes every document with that key.
            indexWriter.DeleteDocuments(new Term("Key", AKey.ToString()));
        }

        public TopDocs Search(string ASearchStr)
        {
            IndexSearcher searcher = new IndexSearcher(DirectoryReader.Open(Dir));
            try
            {
                Query query = new QueryParser(LuceneVersion.LUCENE_48, _ContentFieldName, Anlzr) { AutoGeneratePhraseQueries = true }.Parse(ASearchStr);
                // Asks for as many hits as the index holds documents so no match is cut off;
                // Math.Max keeps the count at 1 or more when the index is empty.
                return searcher.Search(query, Math.Max(1, searcher.IndexReader.MaxDoc));
            }
            finally
            {
                searcher.IndexReader.Dispose();
            }
        }
    }
}
