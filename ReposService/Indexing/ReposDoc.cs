/*
 * Holds one object's key and text and turns them into the Lucene document that IndexEng writes.
 */
using System;

using Lucene.Net.Documents;
using Lucene.Net.Index;

namespace Indexing
{
    class ReposDoc
    {
        public int Key;
        public string Content;

        public ReposDoc(int AKey, string AContent)
        {
            Key = AKey;
            Content = AContent;
        }

        public static Document getLuceneDoc(ReposDoc AReposDoc)
        {
            Document doc = new Document();
            // Stored and not analyzed, so the whole key string is one term that DeleteDocByKey can
            // match exactly.
            doc.Add(new Field("Key", AReposDoc.Key.ToString(),
                Field.Store.YES, Field.Index.NOT_ANALYZED));
            // Stored and analyzed for searching; the field name matches the one IndexEng.Search
            // queries.
            doc.Add(new Field("Content", AReposDoc.Content,
                Field.Store.YES, Field.Index.ANALYZED));
            return doc;
        }

        public static ReposDoc GetReposDocFromRepFile(Repository.TRepFile ARepFile)
        {
            return new ReposDoc(ARepFile.FileID, TextConvertor.GetFileContent(ARepFile));
        }

        public Document getLuceneDoc()
        {
            return getLuceneDoc(this);
        }
    }
}
