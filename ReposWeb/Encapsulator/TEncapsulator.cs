/*
 * Provides create, read, update and delete access to the _Encapsulations table, and turns a stored
 * command string into query-string style pairs. Each data method borrows one of the four commands
 * of the DataAdapter property, overwrites its CommandText and parameters, and runs it on that
 * command's own connection, so the adapter and its commands must be assigned before any call.
 * GetQuery looks up an entry by name through GetQueryReplacment and passes the result to
 * StrToNameValue, which appends the parsed pairs to the collection it was given. Not-found and
 * no-row cases raise exceptions whose message is Farsi or English, chosen by the session language
 * flag.
 */
using System;
using System.Data.SqlClient;
using System.Collections.Specialized;
using ReposSession;

namespace Encapsulator
{
    public class TEncapsulator
    {
        #region Properties

        /// <summary>
        /// Supplies the Insert, Delete, Select and Update commands that the data methods reuse; the
        /// same command object is rewritten on each call, so a call replaces whatever text and
        /// parameters the previous one left.
        /// </summary>
        System.Data.SqlClient.SqlDataAdapter FDataAdapter;
        public System.Data.SqlClient.SqlDataAdapter DataAdapter
        {
            get { return FDataAdapter; }
            set { FDataAdapter = value; }
        }

        System.Data.DataSet FEncDataSet;
        public System.Data.DataSet EncDataSet
        {
            get { return FEncDataSet; }
            set { FEncDataSet = value; }
        }

        SqlConnection FConnection;
        public SqlConnection Connection
        {
            get { return FConnection; }
            set { FConnection = value; }
        }

        #endregion

        #region Methods

        #region Basic Transactions

        /// <summary>
        /// Null or empty text is stored as SQL NULL rather than an empty string, so reading it back
        /// through GetEncapsulator leaves the record field as it was.
        /// </summary>
        private static void AddTextParameter(SqlCommand cmd, string name, string value)
        {
            cmd.Parameters.AddWithValue(name, string.IsNullOrEmpty(value) ? (object)DBNull.Value : value);
        }

        /// <summary>
        /// Builds an INSERT where name, description and command are parameters and the kind is
        /// spliced into the text from DBUtils.CmdBldr.NullIfEmpty; returns true when at least one
        /// row was inserted.
        /// </summary>
        public bool AddEncapsulator(TEncapsulatorRecord AnEncRec)
        {
            SqlCommand cmd = DataAdapter.InsertCommand;
            cmd.CommandText = "Insert InTo _Encapsulations (enc_Name, enc_Kind, enc_Desc, enc_Command) Values(" +
                "@encName" + ", " +
                DBUtils.CmdBldr.NullIfEmpty(AnEncRec.Fecr_Kind) + ", " +
                "@encDesc" + ", " +
                "@encCommand" + ")";
            // The command object is shared, so parameters from an earlier call would otherwise
            // still be attached when this one runs.
            cmd.Parameters.Clear();
            AddTextParameter(cmd, "@encName", AnEncRec.Fecr_Name);
            AddTextParameter(cmd, "@encDesc", AnEncRec.Fecr_Desc);
            AddTextParameter(cmd, "@encCommand", AnEncRec.Fecr_Command);
            // The connection is opened only if it is closed and is left open afterwards, so later
            // calls on the same connection find it already open.
            if (cmd.Connection.State == System.Data.ConnectionState.Closed)
            {
                cmd.Connection.Open();
            }
            return cmd.ExecuteNonQuery() > 0;
        }

        /// <summary>
        /// Deletes by key; AKey is formatted and passed through DBUtils.CmdBldr.AddQouted before
        /// being appended to the WHERE clause.
        /// </summary>
        public void DelEncapsulator(int AKey)
        {
            SqlCommand cmd = DataAdapter.DeleteCommand;
            cmd.CommandText = "Delete from _Encapsulations where enc_ID = "  + DBUtils.CmdBldr.AddQouted(
                AKey.ToString());
            if (cmd.Connection.State == System.Data.ConnectionState.Closed)
            {
                cmd.Connection.Open();
            }
            // When no row matched the key, this reports it as not found instead of returning
            // silently.
            if (cmd.ExecuteNonQuery() < 1)
            {
                if (TReposSession.ReposSession().langIsFarsi)
                {
                    throw new Exception("مبدل يافت نشد.");
                }
                else
                {
                    throw new Exception("Convertor not found.");
                }
            }

        }

        /// <summary>
        /// Uses AnEncRec.Fecr_ID as the lookup key and fills name, description, command and kind
        /// from the matching row; a NULL column leaves the corresponding record field unchanged.
        /// Throws when no row matches.
        /// </summary>
        public bool GetEncapsulator(ref TEncapsulatorRecord AnEncRec)
        {
            SqlCommand cmd = DataAdapter.SelectCommand;
            cmd.CommandText = "Select * from _Encapsulations where enc_ID = " + AnEncRec.Fecr_ID.ToString();
            if (cmd.Connection.State == System.Data.ConnectionState.Closed)
            {
                cmd.Connection.Open();
            }
            SqlDataReader aReader = cmd.ExecuteReader();
            try
            {
                // Checked before Read so that a missing ID raises a not-found exception; the
                // finally block still disposes the reader in that case.
                if (!aReader.HasRows)
                {
                    if (TReposSession.ReposSession().langIsFarsi)
                    {
                        throw new Exception("مبدل يافت نشد.");
                    }
                    else
                    {
                        throw new Exception("Convertor not found.");
                    }
                }

                // The result of Read becomes the return value; after the HasRows check it is true,
                // and only the first row is used if several share the ID.
                bool retVal = aReader.Read();

                // Columns are looked up by name, so their order in SELECT * does not matter;
                // enc_Kind must be an int column for GetInt32 to succeed.
                int ordinal = aReader.GetOrdinal("enc_Name");
                if (!aReader.IsDBNull(ordinal))
                {
                    AnEncRec.Fecr_Name = aReader.GetString(ordinal);
                }
                ordinal = aReader.GetOrdinal("enc_Desc");
                if (!aReader.IsDBNull(ordinal))
                {
                    AnEncRec.Fecr_Desc = aReader.GetString(ordinal);
                }
                ordinal = aReader.GetOrdinal("enc_Command");
                if (!aReader.IsDBNull(ordinal))
                {
                    AnEncRec.Fecr_Command = aReader.GetString(ordinal);
                }
                ordinal = aReader.GetOrdinal("enc_Kind");
                if (!aReader.IsDBNull(ordinal))
                {
                    AnEncRec.Fecr_Kind = aReader.GetInt32(ordinal);
                }

                return retVal;
            }
            finally
            {
                aReader.Dispose();
            }
        }

        /// <summary>
        /// Looks up the encapsulation named by the Enc key and merges its stored pairs into the
        /// same collection. Example: for Enc=X, where X has enc_Command "p=1,q=2", the collection
        /// gains p=1 and q=2 next to the existing Enc entry.
        /// </summary>
        public void GetQuery(NameValueCollection AQueryString)
        {
            string queryStr = AQueryString.Get("Enc");
            if (string.IsNullOrEmpty(queryStr))
            {
                if (TReposSession.ReposSession().langIsFarsi)
                {
                    throw new Exception("مبدل مناسبي يافت نشد.");
                }
                else
                {
                    throw new Exception("Suitable convertor not found.");
                }
            }
            // A key that is already present gains the new value as an extra entry, because
            // NameValueCollection.Add appends rather than replaces.
            StrToNameValue(GetQueryReplacment(queryStr), AQueryString, '=', ',');
        }

        /// <summary>
        /// Returns enc_Command from the first row whose enc_Name equals the given name, which is
        /// passed as a parameter; throws if no row matches, and GetString throws if that column is
        /// NULL.
        /// </summary>
        protected string GetQueryReplacment(string AnEncName)
        {
            string retVal = string.Empty;
            SqlCommand cmd = DataAdapter.SelectCommand;
            
            cmd.CommandText = "Select enc_Command from _Encapsulations where enc_Name = @encName";
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@encName", AnEncName);
            if (cmd.Connection.State == System.Data.ConnectionState.Closed)
            {
                cmd.Connection.Open();
            }
            SqlDataReader aReader = cmd.ExecuteReader();
            try
            {
                if (!aReader.HasRows)
                {
                    if (TReposSession.ReposSession().langIsFarsi)
                    {
                        throw new Exception("نام مبدل درست نيست.");
                    }
                    else
                    {
                        throw new Exception("Invalid Convertor name.");
                    }
                }
                aReader.Read();
                retVal = aReader.GetString(aReader.GetOrdinal("enc_Command"));
            }
            finally
            {
                aReader.Dispose();
                // Parameters are cleared even on failure so that @encName does not stay on the
                // shared SelectCommand, which GetEncapsulator runs without clearing.
                cmd.Parameters.Clear();
            }
            return retVal;
        } 

        /// <summary>
        /// Parses pairs such as "a=1,b=2" or "a=1,b=2," into the collection. Text after the last
        /// separator with no '=' is dropped, and a second '=' inside a value is kept as part of the value.
        /// </summary>
        public static void StrToNameValue(string AStr, NameValueCollection ANameValueCol, char ALit, char ASep)
        {
            // A null string adds nothing; an empty string also adds nothing, because the loop
            // never runs.
            if (AStr == null)
            {
                return;
            }
            int i;
            string FName = "";
            string FValue = "";
            // Parser state: false while a name is being collected, and true from the first ALit
            // until the next ASep.
            bool toValue = false;

            for (i = 0; i <= AStr.Length - 1; i++)
            {
                if (toValue)
                {
                    // Only a separator ends a value, so an ALit seen here stays in the value; for
                    // example, "a=b=c" yields a -> "b=c".
                    if (AStr[i] == ASep)
                    {
                        toValue = false;
                        ANameValueCol.Add(FName, FValue);
                        FName = "";
                        FValue = "";
                    }
                    else
                    {
                        FValue = FValue + AStr[i];
                    }
                }
                else
                {
                    // In name state a separator is not special, so "x,a=1" produces the single
                    // pair "x,a" -> "1".
                    if (AStr[i] == ALit)
                    {
                        toValue = true;
                    }
                    else
                    {
                        FName = FName + AStr[i];
                    }
                }
            }
            // Flushes the last pair when the string does not end with a separator. Trace for
            // "a=1,b=2": the comma adds (a,1) inside the loop and this adds (b,2); with a trailing
            // comma, toValue is already false and nothing more is added.
            if (toValue)
            {
                ANameValueCol.Add(FName, FValue);
            }
        }

        /// <summary>
        /// Updates the row with AnEncRec.Fecr_ID and sets all four columns; text fields go through
        /// AddTextParameter and the kind is spliced from DBUtils.CmdBldr.NullIfEmpty. No open check
        /// is made here, so the UpdateCommand connection must already be open or ExecuteNonQuery
        /// throws. Throws when no row was updated.
        /// </summary>
        public void UpdateEncapsulator(TEncapsulatorRecord AnEncRec)
        {
            SqlCommand cmd = DataAdapter.UpdateCommand;
            cmd.CommandText = 
                "Update _Encapsulations " +
                " set enc_Name = " + "@encName" +
                ", enc_Desc = " + "@encDesc" +
                ", enc_Command = " + "@encCommand" +
                ", enc_Kind = " + DBUtils.CmdBldr.NullIfEmpty(AnEncRec.Fecr_Kind) +
                " where enc_ID = "  + AnEncRec.Fecr_ID.ToString();
            cmd.Parameters.Clear();
            AddTextParameter(cmd, "@encName", AnEncRec.Fecr_Name);
            AddTextParameter(cmd, "@encDesc", AnEncRec.Fecr_Desc);
            AddTextParameter(cmd, "@encCommand", AnEncRec.Fecr_Command);
            if (cmd.ExecuteNonQuery() < 1)
            {
                if (TReposSession.ReposSession().langIsFarsi)
                {
                    throw new Exception("امکان به روز آوري مبدل نِست.");
                }
                else
                {
                    throw new Exception("Convertor update is not possible.");
                }
            }
        }

        #endregion

        #endregion

    }
}
