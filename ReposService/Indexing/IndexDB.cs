/*
 * Drives one indexing pass over the _DigitalObjectsIndex queue table. MakeIndexList loads pending
 * rows into ToBeIndexedList, and the caller then hands each entry to ProcessIndexItem.
 * ProcessIndexItem applies the change to the full-text engine according to its state and then
 * deletes the queue row; on failure it writes the exception text into doi_ErrorDesc and rethrows.
 * Every step reuses the single SqlCmd built on the repository's connection, so calls must not
 * overlap.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;

using Lucene.Net.Index;
using Repository;

namespace Indexing
{
    class IndexDB
    {
        int FIndexCount;
        SqlCommand SqlCmd;
        TRepository Repos;
        IndexEng Eng;
        /// <summary>
        /// Maps a digital object key to the change to apply; each MakeIndexList call clears and
        /// refills it.
        /// </summary>
        public Dictionary<int, IndexEng.IndexStates> ToBeIndexedList;

        public int IndexedCount
        {
            get { return FIndexCount; }
        }

        public IndexDB(TRepository ARepos, IndexEng AnEng)
        {
            Repos = ARepos;
            Eng = AnEng;
            // Shared by every query in this class; each method overwrites CommandText, and
            // SetError also sets Parameters.
            SqlCmd = new SqlCommand("", Repos.Connection);
            ToBeIndexedList = new Dictionary<int, IndexEng.IndexStates>();
            FIndexCount = 0;
        }

        /// <summary>
        /// Deletes the queue row once its change is in the index, so the next list no longer picks
        /// up the object.
        /// </summary>
        protected void RemoveIndexFlag(int AKey)
        {
            SqlCmd.CommandText = string.Format(
                "delete _DigitalObjectsIndex where doi_DigitalObject = {0}", AKey);
            SqlCmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Marks the queue row as failed. MakeIndexList selects only rows whose doi_ErrorDesc is
        /// null, so later passes skip a failed object until that column is cleared. An inner
        /// exception's message is appended after a blank line, e.g. "A" and "B" give "A\r\n\r\n B".
        /// </summary>
        private void SetError(int AKey, Exception e)
        {
            string message = e.Message;
            if (e.InnerException != null)
            {
                message = string.Format("{0}\r\n\r\n {1}", message, e.InnerException.Message);
            }
            SqlCmd.CommandText =
                "update _DigitalObjectsIndex set doi_ErrorDesc = @ErrorDesc where doi_DigitalObject = @DigitalObject";
            SqlCmd.Parameters.Clear();
            SqlCmd.Parameters.AddWithValue("@ErrorDesc", (object)message ?? DBNull.Value);
            SqlCmd.Parameters.AddWithValue("@DigitalObject", AKey);
            try
            {
                SqlCmd.ExecuteNonQuery();
            }
            finally
            {
                // Cleared again so a later command on the shared SqlCmd does not carry these
                // parameters.
                SqlCmd.Parameters.Clear();
            }
        }

        private void IndexDbDoc(KeyValuePair<int, IndexEng.IndexStates> AKeyValue)
        {
            // An update is a delete by Key followed by a fresh add. A state value outside the
            // three cases changes nothing in the index but still removes the row.
            switch (AKeyValue.Value)
            {
                case IndexEng.IndexStates.Inserted:
                    Eng.AddDoc(ReposDoc.GetReposDocFromRepFile(Repos.GetFileInfo(AKeyValue.Key, false, false, false)));
                    break;
                case IndexEng.IndexStates.Updated:
                    Eng.DeleteDocByKey(AKeyValue.Key);
                    Eng.AddDoc(ReposDoc.GetReposDocFromRepFile(Repos.GetFileInfo(AKeyValue.Key, false, false, false)));
                    break;
                case IndexEng.IndexStates.Deleted:
                    Eng.DeleteDocByKey(AKeyValue.Key);
                    break;
            }
            // Reached only if the engine calls above did not throw, so a failing row stays queued
            // for SetError to mark.
            RemoveIndexFlag(AKeyValue.Key);
        }
        /// <summary>
        /// A positive ATopCount limits the batch, e.g. 50 gives "Select top 50 ..."; zero or a
        /// negative value selects every pending row.
        /// </summary>
        public void MakeIndexList(int ATopCount)
        {
            string sTop = "";
            if (ATopCount > 0)
            {
                sTop = "top " + ATopCount.ToString();
            }
            SqlCmd.CommandText = string.Format(
                "Select {0} doi_DigitalObject, doi_IndexState from _DigitalObjectsIndex where doi_ErrorDesc is null", sTop);
            // The shared connection may still be closed on the first call, so it is opened here
            // before reading.
            if (SqlCmd.Connection.State != ConnectionState.Open)
            {
                SqlCmd.Connection.Open();
            }
            ToBeIndexedList.Clear();
            SqlDataReader reader = SqlCmd.ExecuteReader();
            try
            {
                while (reader.Read())
                {
                    // doi_IndexState is cast by ordinal: 0 Inserted, 1 Updated, 2 Deleted.
                    // Dictionary.Add throws if a doi_DigitalObject value repeats.
                    ToBeIndexedList.Add(reader.GetInt32(0), (IndexEng.IndexStates)reader.GetInt32(1));
                }
            }
            finally
            {
                reader.Close();
            }
        }

        public void ProcessIndexItem(KeyValuePair<int, IndexEng.IndexStates> ARow)
        {
            try
            {
                IndexDbDoc(ARow);
            }
            catch (Exception e)
            {
                // The error is stored before rethrowing, so the row is excluded from later lists
                // and the caller can still log the exception.
                SetError(ARow.Key, e);
                throw;
            }
        }
    }
}
