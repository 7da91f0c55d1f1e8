using System;
using System.IO;

using Lucene.Net;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Analysis.Fa;
using Lucene.Net.Store;
using Lucene.Net.Search;
using Lucene.Net.QueryParsers;

namespace Indexing
{
    class IndexEng
    {
        private IndexWriter indexWriter;
        private const string _ContentFieldName = "Content";
        private Lucene.Net.Analysis.Standard.StandardAnalyzer Anlzr = 
            new Obbera.Lucene.FarsiAnalyzer();
        private FSDirectory Dir;
        
        public enum IndexStates { Inserted, Updated, Deleted };

        public IndexEng(string IndexFolder)
        {
            if (string.IsNullOrEmpty(IndexFolder))
            {
                FileInfo fi = new FileInfo(this.GetType().Assembly.Location);
                IndexFolder = fi.DirectoryName + "\\Index\\";
            }
            DirectoryInfo di = new DirectoryInfo(IndexFolder);
            Dir = FSDirectory.GetDirectory(IndexFolder, !di.Exists);
            indexWriter = new IndexWriter(Dir, Anlzr, di.GetFiles().Length == 0);
            indexWriter.SetMaxFieldLength(10000000);
        }

        public void AddDoc(ReposDoc AReposDoc)
        {
            if (string.IsNullOrEmpty(AReposDoc.Content))
            {
                return;
            }
            Document doc = ReposDoc.getLuceneDoc(AReposDoc);
            indexWriter.AddDocument(doc);
        }

        public void Close()
        {
            indexWriter.Close();
        }

        public Document FindDocByKey(int AKey)
        {
            IndexSearcher searcher = new IndexSearcher(Dir);
            try
            {
                Query query = QueryParser.Parse(AKey.ToString(), "Key", Anlzr);
                Hits hits = searcher.Search(query);
                if (hits.Length() > 0)
                {
                    return hits.Doc(0);
                }
                else
                {
                    return null;
                }
            }
            finally
            {
                searcher.Close();
            }
        }

        public void DeleteDocByKey(int AKey)
        {
            IndexModifier im = new IndexModifier(Dir, Anlzr, false);
            im.DeleteDocuments(new Term("Key", AKey.ToString()));
            im.Close();
        }

        public Hits Search(string ASearchStr)
        {
            IndexSearcher searcher = new IndexSearcher(Dir);
            try
            {
                Query query = QueryParser.Parse(ASearchStr, _ContentFieldName, Anlzr);
                return searcher.Search(query);
            }
            finally
            {
                searcher.Close();
            }
        }
    }
}
