/*
 * Serves several lookup tables as one XML document. GetResponse starts an empty <Response/> and
 * calls six readers in a fixed order, each appending one container element (ContentTypes,
 * ContentKinds, LevelNames, NoteTypes, ContentTypeGroups, Depts) with one child per row, in that
 * table's sort order. All readers share the session's SqlCmd, overwrite its CommandText and close
 * their reader before returning, so they must run one after another. NULL name columns are
 * replaced by fixed placeholders, and HandleRequest writes the document only after every query has
 * succeeded.
 */
using System.Data.SqlClient;
using System.Xml;
using RequestProcessor;
using System.Web;
using ReposSession;

namespace RequestHandling
{

    public class BaseParamsRequestHandler : RequestHandler
    {
        public BaseParamsRequestHandler()
            : base()
        {
        }

        /// <summary>
        /// Emits a &lt;ContentType&gt; for each _ContentTypes row, ordered by cnt_Code. Reads use
        /// ordinals 0 to 4 in SELECT order, so reordering the column list means changing every
        /// index below. Example: the row (5, N, NULL, NULL, 2) becomes ID="5" Name="N" EngName="N"
        /// group="2", with no MimeType attribute.
        /// </summary>
        private void GetContentTypes(XmlDocument xmlDocument)
        {
            // The session command is shared, so this replaces whatever text the previous reader
            // method left; that method's reader was closed in its finally block before this
            // ExecuteReader runs.
            SqlCommand dataCommand = TReposSession.ReposSession().SqlCmd;
            dataCommand.CommandText = "SELECT cnt_ID, cnt_Name, cnt_MimeType, cnt_EngName, cnt_group " +
                                      "FROM _ContentTypes Order by cnt_Code";

            // The container is appended before the query runs, so an empty table still yields an
            // empty ContentTypes element.
            XmlNode rootNode = xmlDocument.DocumentElement.AppendChild(xmlDocument.CreateElement("ContentTypes"));

            SqlDataReader dataReader = dataCommand.ExecuteReader();
            try
            {
                while (dataReader.Read())
                {
                    XmlNode node = xmlDocument.CreateElement("ContentType");
                    // A NULL ID drops the ID attribute rather than writing an empty one; GetInt32
                    // requires cnt_ID to be an int column or it throws.
                    if (!dataReader.IsDBNull(0))
                    {
                        // Attributes.Append returns the attribute it appended, which lets its
                        // Value be set in the same statement.
                        node.Attributes.Append(xmlDocument.CreateAttribute("ID")).Value =
                            dataReader.GetInt32(0).ToString();
                    }
                    if (!dataReader.IsDBNull(1))
                    {
                        node.Attributes.Append(xmlDocument.CreateAttribute("Name")).Value = dataReader.GetString(1);
                    }
                    else
                    {
                        // A NULL name gets a fixed Farsi placeholder, so every ContentType carries
                        // a Name attribute.
                        node.Attributes.Append(xmlDocument.CreateAttribute("Name")).Value = "تعيين نشده";
                    }

                    if (!dataReader.IsDBNull(2))
                    {
                        node.Attributes.Append(xmlDocument.CreateAttribute("MimeType")).Value = dataReader.GetString(2);
                    }

                    // EngName falls back first to the Farsi name and then to "Not Defined", so
                    // this attribute is present on every element.
                    if (!dataReader.IsDBNull(3))
                    {
                        node.Attributes.Append(xmlDocument.CreateAttribute("EngName")).Value = dataReader.GetString(3);
                    }
                    else
                    {
                        if (!dataReader.IsDBNull(1))
                        {
                            node.Attributes.Append(xmlDocument.CreateAttribute("EngName")).Value =
                                dataReader.GetString(1);
                        }
                        else
                        {
                            node.Attributes.Append(xmlDocument.CreateAttribute("EngName")).Value = "Not Defined";
                        }
                    }

                    // group is read as an int and is omitted when cnt_group is NULL.
                    if (!dataReader.IsDBNull(4))
                    {
                        node.Attributes.Append(xmlDocument.CreateAttribute("group")).Value =
                            dataReader.GetInt32(4).ToString();
                    }

                    // A row is never skipped: even with every column NULL, it still yields an
                    // element with the placeholder Name and EngName "Not Defined".
                    rootNode.AppendChild(node);
                }
            }
            finally
            {
                // Close and Dispose run even when a value fails to convert, so the shared command
                // is left without an open reader for the next method.
                dataReader.Close();
                dataReader.Dispose();
            }

        }

        /// <summary>
        /// Follows the same pattern for _ContentTypeGroups ordered by ctg_Code: ID, Name with the
        /// Farsi placeholder, and EngName falling back to the name and then to "Not Defined".
        /// </summary>
        private void GetContentTypeGroups(XmlDocument xmlDocument)
        {
            SqlCommand dataCommand = TReposSession.ReposSession().SqlCmd;
            dataCommand.CommandText = "SELECT ctg_ID, ctg_Name, ctg_EngName " +
                                      "FROM _ContentTypeGroups Order by ctg_Code";

            // Appended before reading, so the ContentTypeGroups element exists even when the table
            // is empty.
            XmlNode rootNode = xmlDocument.DocumentElement.AppendChild(xmlDocument.CreateElement("ContentTypeGroups"));

            SqlDataReader dataReader = dataCommand.ExecuteReader();
            try
            {
                while (dataReader.Read())
                {
                    XmlNode node = xmlDocument.CreateElement("ContentTypeGroup");
                    if (!dataReader.IsDBNull(0))
                    {
                        node.Attributes.Append(xmlDocument.CreateAttribute("ID")).Value =
                            dataReader.GetInt32(0).ToString();
                    }
                    if (!dataReader.IsDBNull(1))
                    {
                        node.Attributes.Append(xmlDocument.CreateAttribute("Name")).Value = dataReader.GetString(1);
                    }
                    else
                    {
                        node.Attributes.Append(xmlDocument.CreateAttribute("Name")).Value = "تعيين نشده";
                    }

                    if (!dataReader.IsDBNull(2))
                    {
                        node.Attributes.Append(xmlDocument.CreateAttribute("EngName")).Value = dataReader.GetString(2);
                    }
                    else
                    {
                        if (!dataReader.IsDBNull(1))
                        {
                            node.Attributes.Append(xmlDocument.CreateAttribute("EngName")).Value =
                                dataReader.GetString(1);
                        }
                        else
                        {
                            node.Attributes.Append(xmlDocument.CreateAttribute("EngName")).Value = "Not Defined";
                        }
                    }
                    rootNode.AppendChild(node);
                }
            }
            finally
            {
                dataReader.Close();
                dataReader.Dispose();
            }

        }

        /// <summary>
        /// Emits a &lt;NoteType&gt; for each _Qualifiers row, ordered by q_Code. The ordinals shift
        /// here: the name is column 2 and the English name is column 4, so the EngName fallback
        /// reads ordinal 2, not 1 as in the other readers.
        /// </summary>
        private void GetNoteTypes(XmlDocument xmlDocument)
        {
            SqlCommand dataCommand = TReposSession.ReposSession().SqlCmd;
            dataCommand.CommandText = "SELECT q_ID, q_Code, q_Name, q_Desc, q_EngName " +
                                      "FROM _Qualifiers Order by q_Code";

            XmlNode rootNode = xmlDocument.DocumentElement.AppendChild(xmlDocument.CreateElement("NoteTypes"));

            SqlDataReader dataReader = dataCommand.ExecuteReader();
            try
            {
                while (dataReader.Read())
                {
                    XmlNode node = xmlDocument.CreateElement("NoteType");
                    if (!dataReader.IsDBNull(0))
                    {
                        node.Attributes.Append(xmlDocument.CreateAttribute("ID")).Value =
                            dataReader.GetInt32(0).ToString();
                    }
                    // Code is read as an int and omitted when NULL.
                    if (!dataReader.IsDBNull(1))
                    {
                        node.Attributes.Append(xmlDocument.CreateAttribute("Code")).Value =
                            dataReader.GetInt32(1).ToString();
                    }
                    if (!dataReader.IsDBNull(2))
                    {
                        node.Attributes.Append(xmlDocument.CreateAttribute("Name")).Value = dataReader.GetString(2);
                    }
                    else
                    {
                        node.Attributes.Append(xmlDocument.CreateAttribute("Name")).Value = "تعيين نشده";
                    }

                    if (!dataReader.IsDBNull(3))
                    {
                        node.Attributes.Append(xmlDocument.CreateAttribute("Desc")).Value = dataReader.GetString(3);
                    }
                    else
                    {
                        // Unlike MimeType or group in the other readers, a NULL Desc is not
                        // omitted; it gets the Farsi placeholder.
                        node.Attributes.Append(xmlDocument.CreateAttribute("Desc")).Value = "تعيين نشده";
                    }
                    if (!dataReader.IsDBNull(4))
                    {
                        node.Attributes.Append(xmlDocument.CreateAttribute("EngName")).Value = dataReader.GetString(4);
                    }
                    else
                    {
                        // The fallback reads q_Name at ordinal 2 because q_Code occupies ordinal 1
                        // in this SELECT.
                        if (!dataReader.IsDBNull(2))
                        {
                            node.Attributes.Append(xmlDocument.CreateAttribute("EngName")).Value =
                                dataReader.GetString(2);
                        }
                        else
                        {
                            node.Attributes.Append(xmlDocument.CreateAttribute("EngName")).Value = "Not Defined";
                        }
                    }
                    rootNode.AppendChild(node);
                }
            }
            finally
            {
                dataReader.Close();
                dataReader.Dispose();
            }

        }

        /// <summary>
        /// Emits a &lt;LevelName&gt; for each _LevelNames row, ordered by ln_ID. The English name
        /// is written as EName, not EngName, and a NULL one gets the Farsi placeholder instead of
        /// falling back to the Farsi name.
        /// </summary>
        private void GetLevelNames(XmlDocument xmlDocument)
        {
            SqlCommand dataCommand = TReposSession.ReposSession().SqlCmd;
            dataCommand.CommandText = "SELECT ln_ID, ln_Name, ln_EngName, ln_Start, ln_End " +
                                      "FROM _LevelNames Order by ln_ID";

            XmlNode rootNode = xmlDocument.DocumentElement.AppendChild(xmlDocument.CreateElement("LevelNames"));

            SqlDataReader dataReader = dataCommand.ExecuteReader();
            try
            {
                while (dataReader.Read())
                {
                    XmlNode node = xmlDocument.CreateElement("LevelName");
                    if (!dataReader.IsDBNull(0))
                    {
                        node.Attributes.Append(xmlDocument.CreateAttribute("ID")).Value =
                            dataReader.GetInt32(0).ToString();
                    }
                    if (!dataReader.IsDBNull(1))
                    {
                        node.Attributes.Append(xmlDocument.CreateAttribute("Name")).Value = dataReader.GetString(1);
                    }
                    else
                    {
                        node.Attributes.Append(xmlDocument.CreateAttribute("Name")).Value = "تعيين نشده";
                    }

                    if (!dataReader.IsDBNull(2))
                    {
                        node.Attributes.Append(xmlDocument.CreateAttribute("EName")).Value = dataReader.GetString(2);
                    }
                    else
                    {
                        node.Attributes.Append(xmlDocument.CreateAttribute("EName")).Value = "تعيين نشده";
                    }
                    // Start and End are read as ints and each is omitted independently when NULL,
                    // so an element may carry only one of them.
                    if (!dataReader.IsDBNull(3))
                    {
                        node.Attributes.Append(xmlDocument.CreateAttribute("Start")).Value = dataReader.GetInt32(3).ToString();
                    }
                    if (!dataReader.IsDBNull(4))
                    {
                        node.Attributes.Append(xmlDocument.CreateAttribute("End")).Value = dataReader.GetInt32(4).ToString();
                    }
                    rootNode.AppendChild(node);
                }
            }
            finally
            {
                dataReader.Close();
                dataReader.Dispose();
            }

        }

        /// <summary>
        /// Emits a &lt;ContentKind&gt; for each _ContentKinds row, ordered by cnk_Code, including
        /// its MatchKey.
        /// </summary>
        private void GetContentKinds(XmlDocument xmlDocument)
        {
            SqlCommand dataCommand = TReposSession.ReposSession().SqlCmd;
            dataCommand.CommandText = "SELECT cnk_ID, cnk_Name, cnk_MatchKey, cnk_EngName " +
                                      "FROM _ContentKinds Order By cnk_Code";

            XmlNode rootNode = xmlDocument.DocumentElement.AppendChild(xmlDocument.CreateElement("ContentKinds"));

            SqlDataReader dataReader = dataCommand.ExecuteReader();
            try
            {
                while (dataReader.Read())
                {
                    XmlNode node = xmlDocument.CreateElement("ContentKind");
                    if (!dataReader.IsDBNull(0))
                    {
                        node.Attributes.Append(xmlDocument.CreateAttribute("ID")).Value =
                            dataReader.GetInt32(0).ToString();
                    }
                    if (!dataReader.IsDBNull(1))
                    {
                        node.Attributes.Append(xmlDocument.CreateAttribute("Name")).Value = dataReader.GetString(1);
                    }
                    else
                    {
                        node.Attributes.Append(xmlDocument.CreateAttribute("Name")).Value = "تعيين نشده";
                    }

                    if (!dataReader.IsDBNull(2))
                    {
                        node.Attributes.Append(xmlDocument.CreateAttribute("MatchKey")).Value =
                            dataReader.GetString(2);
                    }
                    else
                    {
                        // A NULL match key is written as the literal NoMatchKey, so the MatchKey
                        // attribute is present on every element.
                        node.Attributes.Append(xmlDocument.CreateAttribute("MatchKey")).Value = "NoMatchKey";
                    }

                    // EngName uses the same fallback chain as the other readers: cnk_EngName, then
                    // cnk_Name, then "Not Defined".
                    if (!dataReader.IsDBNull(3))
                    {
                        node.Attributes.Append(xmlDocument.CreateAttribute("EngName")).Value = dataReader.GetString(3);
                    }
                    else
                    {
                        if (!dataReader.IsDBNull(1))
                        {
                            node.Attributes.Append(xmlDocument.CreateAttribute("EngName")).Value =
                                dataReader.GetString(1);
                        }
                        else
                        {
                            node.Attributes.Append(xmlDocument.CreateAttribute("EngName")).Value = "Not Defined";
                        }
                    }
                    rootNode.AppendChild(node);
                }
            }
            finally
            {
                dataReader.Close();
                dataReader.Dispose();
            }

        }

        /// <summary>
        /// Emits a &lt;Dept&gt; for each _Depts row, ordered by dpt_Code. dpt_Num becomes the ID
        /// attribute, and dpt_OtherName is exposed as EngName, with the same fallback to the name
        /// and then to "Not Defined".
        /// </summary>
        private void GetDepts(XmlDocument xmlDocument)
        {
            SqlCommand dataCommand = TReposSession.ReposSession().SqlCmd;
            dataCommand.CommandText = "SELECT dpt_Num, dpt_Name, dpt_OtherName " +
                                      "FROM _Depts Order By dpt_Code";

            XmlNode rootNode = xmlDocument.DocumentElement.AppendChild(xmlDocument.CreateElement("Depts"));

            SqlDataReader dataReader = dataCommand.ExecuteReader();
            try
            {
                while (dataReader.Read())
                {
                    XmlNode node = xmlDocument.CreateElement("Dept");
                    // dpt_Num must be an int column for GetInt32; a NULL value leaves the Dept
                    // without an ID attribute.
                    if (!dataReader.IsDBNull(0))
                    {
                        node.Attributes.Append(xmlDocument.CreateAttribute("ID")).Value =
                            dataReader.GetInt32(0).ToString();
                    }
                    if (!dataReader.IsDBNull(1))
                    {
                        node.Attributes.Append(xmlDocument.CreateAttribute("Name")).Value = dataReader.GetString(1);
                    }
                    else
                    {
                        node.Attributes.Append(xmlDocument.CreateAttribute("Name")).Value = "تعيين نشده";
                    }

                    if (!dataReader.IsDBNull(2))
                    {
                        node.Attributes.Append(xmlDocument.CreateAttribute("EngName")).Value = dataReader.GetString(2);
                    }
                    else
                    {
                        if (!dataReader.IsDBNull(1))
                        {
                            node.Attributes.Append(xmlDocument.CreateAttribute("EngName")).Value =
                                dataReader.GetString(1);
                        }
                        else
                        {
                            node.Attributes.Append(xmlDocument.CreateAttribute("EngName")).Value = "Not Defined";
                        }
                    }
                    rootNode.AppendChild(node);
                }
            }
            finally
            {
                // Closing here releases the shared command, although Depts is the last table
                // GetResponse reads.
                dataReader.Close();
                dataReader.Dispose();
            }

        }

        /// <summary>
        /// The order of calls fixes the order of the container elements under Response; an
        /// exception in any reader stops the remaining ones, and the partly built document is
        /// discarded.
        /// </summary>
        private XmlDocument GetResponse()
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml("<Response/>");
            GetContentTypes(xmlDoc);
            GetContentKinds(xmlDoc);
            GetLevelNames(xmlDoc);
            GetNoteTypes(xmlDoc);
            GetContentTypeGroups(xmlDoc);
            GetDepts(xmlDoc);

            return xmlDoc;
        }

        /// <summary>
        /// The content type and charset are set only after the whole document has been built. On
        /// failure nothing is written here; instead the message goes to
        /// RequestException.GenerateRequestException with the BaseParamsCouldNotBeRetrieved ID.
        /// </summary>
        public override void HandleRequest(HttpContext context)
        {
            try
            {
                XmlDocument retDoc = GetResponse();
                context.Response.ContentType = "text/xml";
                context.Response.Charset = "utf-8";
                context.Response.Write(retDoc.OuterXml);
            }
            catch (System.Exception E)
            {
                RequestException.GenerateRequestException(RequestErrorIds.BaseParamsCouldNotBeRetrieved, E.Message);
            }
        }
    }
}
