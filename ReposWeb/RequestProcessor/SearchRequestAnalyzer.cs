/*
 * Turns a comma-separated field template into a SELECT over _DigitalObjects and runs it on a
 * caller-supplied SqlCommand. It reads each row into a QueryResult, then builds for each row a
 * list of named values sorted by template position and writes them as Field elements into an XML
 * document. Notes and ancestor descriptions come from extra queries on the same command, run only
 * after the main reader is closed. GetSQLResultFieldNamesFromWebTemplate must run before rows are
 * read, because it sets the resultFields flags that both executeSqlCommand and CreateResult
 * consult. The template, request kind, language and description kind are shared instance state.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Data.SqlClient;
using System.Xml;
using System.Globalization;


namespace RequestProcessor
{
    /// <summary>
    /// One instance holds a single request's settings together with the column flags in
    /// resultFields. That object is created once in the constructor, and each field-list build
    /// updates its flags.
    /// </summary>
    public class SearchRequestAnalyzer
    {
        public SearchRequestAnalyzer()
        {
            resultFields = new ResultFields();
        }
        /// <summary>
        /// Template entries are split on commas only. Surrounding spaces are trimmed wherever
        /// entries are compared.
        /// </summary>
        private char[] split_char = { ',' };
        private ResultFields resultFields;

        /// <summary>
        /// Holds column names and note tokens such as DO_NOTES or DO_NOTE_&lt;n&gt;_. An entry's
        /// zero-based position in this list also becomes the display order key of the matching
        /// result item.
        /// </summary>
        public string FieldTemplateStr
        {
            get { return m_FieldTemplateStr; }
            set { m_FieldTemplateStr = value; }
        }
        private string m_FieldTemplateStr = String.Empty;

        /// <summary>
        /// When 1, CreateResult adds a do_processdesc item holding the descriptions of the object
        /// and its code-prefix ancestors, at the cost of one extra query per row.
        /// </summary>
        public int DescKind
        {
            get { return m_DescKind; }
            set { m_DescKind = value; }
        }

        /// <summary>
        /// True gives Persian-calendar dates and qualifier names from q_Name. False gives
        /// DateTime.ToString dates and prefers q_EngName when it is non-empty.
        /// </summary>
        public bool IsLangFarsi
        {
            get { return m_isLangFarsi; }
            set { m_isLangFarsi =value; }
        }

        private int m_DescKind = 0;
        private Boolean m_isLangFarsi = true;
        private SqlCommand m_SqlCommand;

        /// <summary>
        /// Every query in this class overwrites this command's CommandText. Each reader is closed
        /// in a finally block before the next query runs, and rows are fully read into QueryResult
        /// objects before any note query is issued.
        /// </summary>
        public SqlCommand SqlCommand
        {
            get { return m_SqlCommand; }
            set { m_SqlCommand = value; }
        }



        /// <summary>
        /// Compared against RequestIdentifier values. BriefSearch skips the lookup joins and
        /// qualifier names; TreeHeaderSearch renames the XML record element.
        /// </summary>
        public int RequestKind
        {
            get { return m_RequestKind; }
            set { m_RequestKind = value; }
        }

        private int m_RequestKind = 0;

        public enum RequestIdentifier
        {
            BriefSearch = 1,
            FullSearch = 2,
            TreeMainSearch = 3,
            TreeHeaderSearch = 4
        }

        /// <summary>
        /// Fetches the single object whose do_ID equals AnObjKey and appends its fields to xmlDoc.
        /// xmlDoc must already have a DocumentElement, because records are appended under it.
        /// </summary>
        public void HandleFullRecordRequest(XmlDocument xmlDoc, int AnObjKey)
        {
            String joinClause = String.Empty;
            String strSQL;
            String whereClause;

            // For example, template "do_Size" with FullSearch gives "SELECT do_Size, do_ID,
            // do_ParentKey,do_GUID, do_BrainCenterId, do_description, do_url, do_FileName FROM
            // _DigitalObjects" with no joins. Building this list also sets the resultFields flags.
            strSQL = String.Format("SELECT {0} FROM _DigitalObjects ", GetSQLResultFieldNamesFromWebTemplate(ref joinClause));

            // whereClause is never empty here, so the WHERE part is always appended.
            whereClause = " do_ID =" + AnObjKey;

            // Joins must follow FROM and precede WHERE. AJoinStr starts empty and only collects
            // LEFT OUTER JOIN clauses.
            strSQL = strSQL + joinClause;

            if (whereClause != "")
            {
                strSQL = strSQL + " WHERE " + whereClause;
            }

            List<QueryResult> searchResult = new List<QueryResult>();

            // A failure to execute surfaces as RequestException with InvalidSQLQuery.
            executeSqlCommand(ref searchResult, ref strSQL);

            CreateXmlResult(xmlDoc, searchResult);
        }

        /// <summary>
        /// Appends one record element per query row under result.DocumentElement, with the row's
        /// object key as the Key attribute, and returns the same document.
        /// </summary>
        private XmlDocument CreateXmlResult(XmlDocument result, List<QueryResult> searchResult)
        {
            for (int i = 0; i < searchResult.Count; i++)
            {
                QueryResult itm = searchResult[i];

                List<ResItem> res = CreateResult(itm);

                if (res.Count > 0)
                {
                    XmlNode xmlRecord;

                    // Tree header requests use HeaderFields; every other request kind uses
                    // ItemFields.
                    if (m_RequestKind == (int) RequestIdentifier.TreeHeaderSearch)
                    {
                        xmlRecord = result.DocumentElement.AppendChild(result.CreateElement("HeaderFields"));
                    }
                    else
                    {
                        xmlRecord = result.DocumentElement.AppendChild(result.CreateElement("ItemFields"));
                    }
                    xmlRecord.Attributes.Append(result.CreateAttribute("Key")).Value = itm.Key.ToString();

                    for (int j = 0; j < res.Count; j++)
                    {
                        // Null or empty values are left out, so a record may have fewer Field
                        // children than items. The remaining items keep the sorted order from
                        // CreateResult.
                        if (!String.IsNullOrEmpty(res[j].ItemValue))
                        {
                            XmlNode xmlItem = xmlRecord.AppendChild(result.CreateElement("Field"));
                            xmlItem.Attributes.Append(result.CreateAttribute("FN")).Value = res[j].ItemName;
                            xmlItem.Attributes.Append(result.CreateAttribute("FV")).Value = res[j].ItemValue;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Builds one row's items. Each flagged column gets its lower-case column name and, as
        /// order key, its position in the template, or -1 when not listed; unlisted fields
        /// therefore sort first. For example, template "do_Size, do_Tag" gives do_description and
        /// do_parentkey -1, do_size 0 and do_tag 1. All column items pass qualifier -1, so only the
        /// name comparison in GetFieldsOrderFromTemplate can match them.
        /// </summary>
        public List<ResItem> CreateResult(QueryResult itm)
        {
            List<ResItem> result = new List<ResItem>();

            if (this.resultFields.hasFileName)
            {
                result.Add(new ResItem("do_filename", itm.FileName, GetFieldsOrderFromTemplate("do_filename", -1, false)));
            }

            if (this.resultFields.hasSize)
            {
                result.Add(new ResItem("do_size", itm.Size.ToString(), GetFieldsOrderFromTemplate("do_size", -1, false)));
            }

            if (this.resultFields.hasVersion)
            {
                result.Add(new ResItem("do_version", itm.Version, GetFieldsOrderFromTemplate("do_version", -1, false)));
            }

            if (this.resultFields.hasVersionDesc)
            {
                result.Add(new ResItem("do_versiondesc", itm.VersionDesc, GetFieldsOrderFromTemplate("do_versiondesc", -1, false)));
            }

            if (this.resultFields.hasGUID)
            {
                result.Add(new ResItem("do_guid", itm.Guid, GetFieldsOrderFromTemplate("do_guid", -1, false)));
            }

            if (this.resultFields.hasExtension)
            {
                result.Add(new ResItem("do_extension", itm.Extension, GetFieldsOrderFromTemplate("do_extension", -1, false)));
            }

            // Added without a flag check. When its value is empty, CreateXmlResult drops it later.
            result.Add(new ResItem("do_description", itm.Description, GetFieldsOrderFromTemplate("do_description", -1, false)));


            // Persian dates are written as year/month/day without zero padding. For example, day 5
            // of month 3 of year 1390 becomes "1390/3/5".
            if (m_isLangFarsi)
            {
                PersianCalendar p = new PersianCalendar();
                if (this.resultFields.hasModifiedDate)
                {
                    result.Add(new ResItem("do_modifieddate", p.GetYear(itm.ModifiedDate).ToString() + "/" + p.GetMonth(itm.ModifiedDate).ToString() + "/" + p.GetDayOfMonth(itm.ModifiedDate).ToString(), GetFieldsOrderFromTemplate("do_modifieddate", -1, false)));
                }
                if (this.resultFields.hasCreateDate)
                {
                    result.Add(new ResItem("do_createdate", p.GetYear(itm.CreateDate).ToString() + "/" + p.GetMonth(itm.CreateDate).ToString() + "/" + p.GetDayOfMonth(itm.CreateDate).ToString(), GetFieldsOrderFromTemplate("do_createdate", -1, false)));
                }
            }
            else
            {
                // Without the Persian branch, DateTime.ToString formats with the current thread
                // culture.
                if (this.resultFields.hasModifiedDate)
                {
                    result.Add(new ResItem("do_modifieddate", itm.ModifiedDate.ToString(), GetFieldsOrderFromTemplate("do_modifieddate", -1, false)));
                }
                if (this.resultFields.hasCreateDate)
                {
                    result.Add(new ResItem("do_createdate", itm.CreateDate.ToString(), GetFieldsOrderFromTemplate("do_createdate", -1, false)));
                }
            }

            if (this.resultFields.hasContentType)
            {
                result.Add(new ResItem("do_contenttype", itm.ContentType.ToString(), GetFieldsOrderFromTemplate("do_contenttype", -1, false)));
            }

            if (this.resultFields.hasContentKind)
            {
                result.Add(new ResItem("do_contentkind", itm.ContentKind.ToString(), GetFieldsOrderFromTemplate("do_contentkind", -1, false)));
            }

            if (this.resultFields.hasDept)
            {
                result.Add(new ResItem("do_dept", itm.Dept.ToString(), GetFieldsOrderFromTemplate("do_dept", -1, false)));
            }

            if (this.resultFields.hasTag)
            {
                result.Add(new ResItem("do_tag", itm.Tag, GetFieldsOrderFromTemplate("do_tag", -1, false)));
            }

            // Always added. The value is -1 when do_ParentKey is NULL.
            result.Add(new ResItem("do_parentkey", itm.ParentKey.ToString(), GetFieldsOrderFromTemplate("do_parentkey", -1, false)));

            if (this.resultFields.hasCode)
            {
                result.Add(new ResItem("do_code", itm.Code, GetFieldsOrderFromTemplate("do_code", -1, false)));
            }

            if (this.resultFields.hasLevel)
            {
                // Both level items look up the order of "do_level", so they share one order key
                // whatever the template says about the level name columns.
                result.Add(new ResItem("do_levelname", itm.LevelName, GetFieldsOrderFromTemplate("do_level", -1, false)));
            }

            if (this.resultFields.hasLevel)
            {
                result.Add(new ResItem("do_levelengname", itm.LevelEngName, GetFieldsOrderFromTemplate("do_level", -1, false)));
            }


            if (this.resultFields.hasBrainCenterId)
            {
                result.Add(new ResItem("do_braincenterid", itm.BrainCenterId, GetFieldsOrderFromTemplate("do_braincenterid", -1, false)));
            }
            if (this.resultFields.hasUrl)
            {
                result.Add(new ResItem("do_url", itm.Url, GetFieldsOrderFromTemplate("do_url", -1, false)));
            }
            // Uses the template position of do_description, so the ancestor chain sorts next to
            // the description.
            if (m_DescKind == 1)
            {
                result.Add(new ResItem("do_processdesc", GetParentNodes(itm.Key), GetFieldsOrderFromTemplate("do_description", -1, false)));
            }
            if (this.resultFields.hasWPVPageWidth)
            {
                result.Add(new ResItem("do_wpvpagewidth", itm.WPVPageWidth.ToString(), GetFieldsOrderFromTemplate("do_wpvpagewidth", -1, false)));
            }
            if (this.resultFields.hasWPVPageHeight)
            {
                result.Add(new ResItem("do_wpvpageheight", itm.WPVPageHeight.ToString(), GetFieldsOrderFromTemplate("do_wpvpageheight", -1, false)));
            }
            if (this.resultFields.hasWPVPageCount)
            {
                result.Add(new ResItem("do_wpvpagecount", itm.WPVPageCount.ToString(), GetFieldsOrderFromTemplate("do_wpvpagecount", -1, false)));
            }
            if (this.resultFields.hasWPVColorDepth)
            {
                result.Add(new ResItem("do_wpvcolordepth", itm.WPVColorDepth.ToString(), GetFieldsOrderFromTemplate("do_wpvcolordepth", -1, false)));
            }
            if (this.resultFields.hasWPVDetailKind)
            {
                result.Add(new ResItem("do_wpvdetailkind", itm.WPVDetailKind.ToString(), GetFieldsOrderFromTemplate("do_wpvdetailkind", -1, false)));
            }
            if (this.resultFields.hasWPVDuration)
            {
                result.Add(new ResItem("do_wpvduration", itm.WPVDuration.ToString(), GetFieldsOrderFromTemplate("do_wpvduration", -1, false)));
            }

            // Notes are fetched only for a non-empty template. DO_NOTES loads every note of the
            // object, and DO_NOTE_<n>_ tokens load only the listed qualifiers. When both appear,
            // both queries run and a listed qualifier's notes are added twice.
            if (m_FieldTemplateStr != String.Empty)
            {
                List<DO_NoteField> notes = new List<DO_NoteField>();
                if (m_FieldTemplateStr.ToUpper().IndexOf("DO_NOTES") >= 0)
                {
                    GetNotesResult(ref notes, itm.Key, MakeNoteQuery(itm.Key, true), true);
                }

                if (m_FieldTemplateStr.ToUpper().IndexOf("DO_NOTE_") >= 0)
                {
                    GetNotesResult(ref notes, itm.Key, MakeNoteQuery(itm.Key, false), false);
                }

                for (int i = 0; i < notes.Count; i++)
                {
                    // Brief queries select no qualifier names, so the qualifier key as text
                    // becomes the item name. The note's don_Order becomes its sub-order.
                    if (m_RequestKind == (int)RequestIdentifier.BriefSearch)
                    {
                        result.Add(new ResItem(notes[i].QualifierKey.ToString(), notes[i].FValue, GetFieldsOrderFromTemplate(String.Empty, notes[i].QualifierKey, notes[i].IsAllNote), notes[i].FOrder));
                    }
                    else
                    {
                        // The order lookup always uses the Persian name FName, even when the
                        // displayed name is the English one.
                        String fld = notes[i].FName;
                        if (!m_isLangFarsi && !String.IsNullOrEmpty(notes[i].FEName))
                        {
                            fld = notes[i].FEName;
                        }
                        result.Add(new ResItem(fld, notes[i].FValue, GetFieldsOrderFromTemplate(notes[i].FName, notes[i].QualifierKey, notes[i].IsAllNote), notes[i].FOrder));
                    }
                }
            }
            // Sorts by template order key, then by sub-order. For example, items (0,2), (-1,0) and
            // (0,1) end up as (-1,0), (0,1), (0,2). List.Sort is not stable, so items equal on
            // both keys may come out in either order.
            result.Sort(delegate(ResItem item1, ResItem item2)
            {
                if (item1.ItemOrderKey < item2.ItemOrderKey)
                {
                    return -1;
                }
                else
                {
                    if (item1.ItemOrderKey > item2.ItemOrderKey)
                    {
                        return 1;
                    }
                    else
                    {
                        if (item1.ItemSubOrder < item2.ItemSubOrder)
                        {
                            return -1;
                        }
                        else
                        {
                            if (item1.ItemSubOrder > item2.ItemSubOrder)
                            {
                                return 1;
                            }
                            else
                            {
                                return 0;
                            }
                        }
                    }
                }
            });
            return result;
        }

        /// <summary>
        /// Reads the note rows into ANoteFields. Columns 3 and 4 are read only when the query
        /// selected them, that is for requests other than BriefSearch. A NULL column leaves the
        /// field empty (zero).
        /// </summary>
        public void GetNotesResult(ref List<DO_NoteField> ANoteFields, int ADOKey, String ANoteQuery, Boolean IsAllNote)
        {
            // ANoteQuery must return note text, qualifier and order in columns 0 to 2, plus the
            // two name columns when RequestKind is not BriefSearch, as GetNotesQueryByQualifier
            // produces.
            SqlCommand cmd = m_SqlCommand;
            cmd.CommandText = ANoteQuery;

            // Unlike executeSqlCommand, execution errors here propagate unwrapped.
            SqlDataReader dr = cmd.ExecuteReader();
            try
            {
                while (dr.Read())
                {
                    String fName = String.Empty;
                    String feName = String.Empty;
                    String fValue = String.Empty;
                    int fOrder = 0;
                    int qKey = 0;
                    if (!dr.IsDBNull(0))
                    {
                        fValue = dr.GetString(0);
                    }
                    if (!dr.IsDBNull(1))
                    {
                        qKey = dr.GetInt32(1);
                    }
                    if (!dr.IsDBNull(2))
                    {
                        fOrder = dr.GetInt32(2);
                    }
                    if (m_RequestKind != (int)RequestIdentifier.BriefSearch)
                    {
                        if (!dr.IsDBNull(3))
                        {
                            fName = dr.GetString(3);
                        }
                        if (!dr.IsDBNull(4))
                        {
                            feName = dr.GetString(4);
                        }
                    }
                    // Each note records which query produced it. IsAllNote lets a DO_NOTES
                    // template entry supply the order of a qualified note.
                    DO_NoteField note = new DO_NoteField(ADOKey);
                    note.FName = fName;
                    note.FEName = feName;
                    note.FValue = fValue;
                    note.QualifierKey = qKey;
                    note.IsAllNote = IsAllNote;
                    note.FOrder = fOrder;
                    ANoteFields.Add(note);
                }
            }
            finally
            {
                dr.Close();
                dr.Dispose();
            }
        }

        /// <summary>
        /// Aqualifier is either empty, meaning all notes ordered by don_order, or a parenthesized
        /// list. For example, "(5,7)" with key "12" outside BriefSearch ends in "Where
        /// don_DigitalObject = 12 and don_Qualifier in (5,7) Order by don_Qualifier, don_order ".
        /// </summary>
        public String GetNotesQueryByQualifier(String Aqualifier, String ADigObjKey)
        {
            String resultQuery = String.Empty;
            if (m_RequestKind == (int)RequestIdentifier.BriefSearch)
            {
                resultQuery = " SELECT don_Text, don_Qualifier, don_Order " +
                                " FROM _DigitalObjectNotes " +
                                " Where don_DigitalObject = " + ADigObjKey;
            }
            else
            {
                resultQuery = " SELECT don_Text, don_Qualifier, don_Order, q_Name, q_EngName " +
                               " FROM _DigitalObjectNotes " +
                               " inner join _Qualifiers on don_Qualifier = q_Id " +
                               " Where don_DigitalObject = " + ADigObjKey;
            }
            if (Aqualifier != String.Empty)
            {
                resultQuery += " and don_Qualifier in " + Aqualifier + " Order by don_Qualifier, don_order "; 

            }
            else
            {
                resultQuery += " Order by don_order ";
            }
            return resultQuery;
        }

        /// <summary>
        /// With forAllNotes it queries every note. Otherwise it collects the qualifier numbers from
        /// DO_NOTE_&lt;n&gt;_ template entries and returns an empty string when none parse.
        /// </summary>
        public String MakeNoteQuery(int ADOKey,Boolean forAllNotes)
        {
            if (forAllNotes)
            {
                return GetNotesQueryByQualifier(String.Empty, ADOKey.ToString());
            }
            else
            {
                String[] str_arr = m_FieldTemplateStr.Split(split_char);
                String noteQuery = String.Empty;

                for (int i = 0; i < str_arr.Length; i++)
                {
                    str_arr[i] = str_arr[i].Trim();
                    // A position above 0 requires a prefix before NOTE_, as in DO_NOTE_. DO_NOTES
                    // has no "NOTE_" and is skipped.
                    if (str_arr[i].ToUpper().IndexOf("NOTE_") > 0)
                    {
                        int qualifier;
                        // Takes the text between the eighth character and the last underscore. For
                        // example, "DO_NOTE_12_" has its last underscore at index 10, so
                        // Substring(8, 2) gives "12". Entries whose middle is not an integer are
                        // ignored.
                        if (int.TryParse(str_arr[i].Substring(8, str_arr[i].LastIndexOf("_") - 8), NumberStyles.Integer, CultureInfo.InvariantCulture, out qualifier))
                        {
                            if (noteQuery != String.Empty)
                            {
                                noteQuery = noteQuery + ",";
                            }
                            noteQuery = noteQuery + qualifier.ToString(CultureInfo.InvariantCulture);
                        }
                    }
                }
                if (noteQuery != String.Empty)
                {
                    return GetNotesQueryByQualifier("(" + noteQuery + ")", ADOKey.ToString());
                }
                else
                {
                    return String.Empty;
                }
            }
        }

        /// <summary>
        /// Returns the zero-based index of the first matching template entry, or -1. Qualifier 0
        /// matches DO_NOTES. A positive qualifier matches DO_NOTE_&lt;n&gt;_, or matches DO_NOTES
        /// when the note came from the all-notes query. Otherwise the name must equal an entry,
        /// ignoring case and spaces. For example, with template "do_Size, DO_NOTE_7_, DO_NOTES",
        /// qualifier 7 gives 1 even for an all-notes item because the first match wins, and
        /// qualifier 3 from all notes gives 2.
        /// </summary>
        public int GetFieldsOrderFromTemplate(String AFieldName,int ANoteQualifier,Boolean IsAllNote)
        {
            int result = -1;
            String[] str_arr = m_FieldTemplateStr.Split(split_char);
            for (int i = 0; i < str_arr.Length; i++)
            {
                // && binds tighter than ||, so each line is its own alternative. An empty
                // AFieldName, as passed for brief notes, also matches an empty entry such as one
                // left by a trailing comma.
                if (((ANoteQualifier == 0) && (str_arr[i].Trim().ToUpper() == "DO_NOTES")) 
                    || (ANoteQualifier > 0) && (str_arr[i].Trim().ToUpper() == "DO_NOTE_" + ANoteQualifier + "_") 
                    || ((ANoteQualifier > 0) && ((str_arr[i].Trim().ToUpper() == "DO_NOTES") && IsAllNote)) 
                    || (AFieldName.Trim().ToUpper() == str_arr[i].Trim().ToUpper())
                    )
                {
                    result = i;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Reads every row of Sqlcomm into searchResult. Only ExecuteReader failures become
        /// RequestException; errors while reading rows propagate as they are.
        /// </summary>
        private void executeSqlCommand(ref List<QueryResult> searchResult, ref String Sqlcomm)
        {
            SqlCommand cmd = this.m_SqlCommand;
            cmd.CommandText = Sqlcomm;

            SqlDataReader dr;
            try
            {
                dr = cmd.ExecuteReader();

            }
            catch (Exception e)
            {
                throw new RequestException(RequestErrorIds.InvalidSQLQuery, e.Message);
            }

            QueryResult itm;
            try
            {
                while (dr.Read())
                {
                    // Resulting fields
                    String do_Extension = "";
                    String do_Description = "";
                    Int32 do_ParentKey = -1;
                    Int32 do_Key = -1;
                    String do_Guid = "";
                    String do_FileName = "";
                    int do_ContentType = 0;
                    int do_ContentKind = 0;
                    int do_Dept = 0;
                    String do_Tag = "";
                    String do_Code = "";
                    int do_Level = 0;
                    Int64 do_Size = 0;
                    // Dates left unread or NULL default to the current time, so they still display
                    // as a date.
                    DateTime do_CreateDate = DateTime.Now;
                    DateTime do_ModifiedDate = DateTime.Now;
                    String do_LevelName = "";
                    String do_LevelEngName = "";
                    String do_BrainCenterId = "";
                    String do_Version = "";
                    String do_VersionDesc = "";
                    String do_URL = "";
                    int do_WPVPageWidth = 0;
                    int do_WPVPageHeight = 0;
                    int do_WPVPageCount = 0;
                    int do_WPVColorDepth = 0;
                    int do_WPVDetailKind = 0;
                    int do_WPVDuration = 0;

                    // GetOrdinal throws IndexOutOfRangeException for an absent column instead of
                    // returning a negative value. Each column read here must therefore really be
                    // in the SELECT list; do_ID and do_ParentKey always are.
                    int ord = dr.GetOrdinal("do_ID");
                    if (ord >= 0)
                        do_Key = dr.GetInt32(ord);

                    ord = dr.GetOrdinal("do_ParentKey");
                    if ((ord >= 0) && (!dr.IsDBNull(ord)))
                        do_ParentKey = dr.GetInt32(ord);

                    // Flags gate each read, so a selected column whose flag is off keeps its
                    // default.
                    if (this.resultFields.hasCreateDate)
                    {
                        ord = dr.GetOrdinal("do_CreateDate");
                        if ((ord >= 0) && (!dr.IsDBNull(ord)))
                            do_CreateDate = dr.GetDateTime(ord);
                    }

                    if (this.resultFields.hasModifiedDate)
                    {
                        ord = dr.GetOrdinal("do_ModifiedDate");
                        if ((ord >= 0) && (!dr.IsDBNull(ord)))
                            do_ModifiedDate = dr.GetDateTime(ord);
                    }

                    if (this.resultFields.hasGUID)
                    {
                        ord = dr.GetOrdinal("do_GUID");
                        if ((ord >= 0) && (!dr.IsDBNull(ord)))
                            do_Guid = dr.GetString(ord);
                    }

                    if (this.resultFields.hasBrainCenterId)
                    {
                        ord = dr.GetOrdinal("do_BrainCenterId");
                        if ((ord >= 0) && (!dr.IsDBNull(ord)))
                            do_BrainCenterId = dr.GetString(ord);
                    }
                    if (this.resultFields.hasUrl)
                    {
                        ord = dr.GetOrdinal("do_url");
                        if ((ord >= 0) && (!dr.IsDBNull(ord)))
                            do_URL = dr.GetString(ord);
                    }
                    if (this.resultFields.hasVersion)
                    {
                        // do_Version is read as an integer and stored as text.
                        ord = dr.GetOrdinal("do_Version");
                        if ((ord >= 0) && (!dr.IsDBNull(ord)))
                            do_Version = dr.GetInt32(ord).ToString();
                    }
                    if (this.resultFields.hasVersionDesc)
                    {
                        ord = dr.GetOrdinal("do_VersionDesc");
                        if ((ord >= 0) && (!dr.IsDBNull(ord)))
                            do_VersionDesc = dr.GetString(ord);
                    }
                    if (this.resultFields.hasFileName)
                    {
                        ord = dr.GetOrdinal("do_FileName");
                        if ((ord >= 0) && (!dr.IsDBNull(ord)))
                            do_FileName = dr.GetString(ord);
                    }
                    if (this.resultFields.hasExtension)
                    {
                        ord = dr.GetOrdinal("do_Extension");
                        if ((ord >= 0) && (!dr.IsDBNull(ord)))
                            do_Extension = dr.GetString(ord);
                    }
                    if (this.resultFields.hasSize)
                    {
                        // GetInt32 requires an int column, although the value is stored as Int64.
                        ord = dr.GetOrdinal("do_Size");
                        if ((ord >= 0) && (!dr.IsDBNull(ord)))
                            do_Size = dr.GetInt32(ord);
                    }
                    if (this.resultFields.hasDescription)
                    {
                        ord = dr.GetOrdinal("do_Description");
                        if ((ord >= 0) && (!dr.IsDBNull(ord)))
                            do_Description = dr.GetString(ord);
                    }
                    if (this.resultFields.hasContentType)
                    {
                        ord = dr.GetOrdinal("do_ContentType");
                        if ((ord >= 0) && (!dr.IsDBNull(ord)))
                            do_ContentType = dr.GetInt32(ord);
                    }
                    if (this.resultFields.hasContentKind)
                    {
                        ord = dr.GetOrdinal("do_ContentKind");
                        if ((ord >= 0) && (!dr.IsDBNull(ord)))
                            do_ContentKind = dr.GetInt32(ord);
                    }
                    if (this.resultFields.hasDept)
                    {
                        ord = dr.GetOrdinal("do_Dept");
                        if ((ord >= 0) && (!dr.IsDBNull(ord)))
                            do_Dept = dr.GetInt32(ord);
                    }
                    if (this.resultFields.hasTag)
                    {
                        ord = dr.GetOrdinal("do_Tag");
                        if ((ord >= 0) && (!dr.IsDBNull(ord)))
                            do_Tag = dr.GetString(ord);
                    }
                    if (this.resultFields.hasCode)
                    {
                        ord = dr.GetOrdinal("do_Code");
                        if ((ord >= 0) && (!dr.IsDBNull(ord)))
                            do_Code = dr.GetString(ord);
                    }
                    if (this.resultFields.hasLevel)
                    {
                        ord = dr.GetOrdinal("do_Level");
                        if ((ord >= 0) && (!dr.IsDBNull(ord)))
                            do_Level = dr.GetInt32(ord);
                    }
                    if (this.resultFields.hasLevelName)
                    {
                        // doln_name and doln_engName come from the level join added when "LEVEL"
                        // appears in the field list.
                        ord = dr.GetOrdinal("doln_name");
                        if ((ord >= 0) && (!dr.IsDBNull(ord)))
                            do_LevelName = dr.GetString(ord);
                    }
                    if (this.resultFields.hasLevelEngName)
                    {
                        ord = dr.GetOrdinal("doln_engName");
                        if ((ord >= 0) && (!dr.IsDBNull(ord)))
                            do_LevelEngName = dr.GetString(ord);
                    }

                    if (this.resultFields.hasWPVPageWidth)
                    {
                        ord = dr.GetOrdinal("do_wpvPageWidth");
                        if ((ord >= 0) && (!dr.IsDBNull(ord)))
                            do_WPVPageWidth = dr.GetInt32(ord);
                    }

                    if (this.resultFields.hasWPVPageHeight)
                    {
                        ord = dr.GetOrdinal("do_wpvPageHeight");
                        if ((ord >= 0) && (!dr.IsDBNull(ord)))
                            do_WPVPageHeight = dr.GetInt32(ord);
                    }

                    if (this.resultFields.hasWPVPageCount)
                    {
                        ord = dr.GetOrdinal("do_wpvPageCount");
                        if ((ord >= 0) && (!dr.IsDBNull(ord)))
                            do_WPVPageCount = dr.GetInt32(ord);
                    }

                    if (this.resultFields.hasWPVColorDepth)
                    {
                        ord = dr.GetOrdinal("do_wpvColorDepth");
                        if ((ord >= 0) && (!dr.IsDBNull(ord)))
                            do_WPVColorDepth = dr.GetInt32(ord);
                    }

                    if (this.resultFields.hasWPVDetailKind)
                    {
                        ord = dr.GetOrdinal("do_wpvDetailKind");
                        if ((ord >= 0) && (!dr.IsDBNull(ord)))
                            do_WPVDetailKind = dr.GetInt32(ord);
                    }
                    if (this.resultFields.hasWPVDuration)
                    {
                        ord = dr.GetOrdinal("do_wpvDuration");
                        if ((ord >= 0) && (!dr.IsDBNull(ord)))
                            do_WPVDuration = dr.GetInt32(ord);
                    }

                    // Add a new result row
                    itm = new QueryResult(do_Key, 1.0f);
                    searchResult.Add(itm);
                    itm.Key = do_Key;
                    itm.ParentKey = do_ParentKey;
                    itm.FileName = do_FileName;
                    itm.Extension = do_Extension;
                    itm.Description = do_Description;
                    itm.Guid = do_Guid;
                    itm.Size = do_Size;
                    itm.ContentType = do_ContentType;
                    itm.ContentKind = do_ContentKind;
                    itm.Dept = do_Dept;
                    itm.Tag = do_Tag;
                    itm.Code = do_Code;
                    itm.Level = do_Level;
                    itm.CreateDate = do_CreateDate;
                    itm.ModifiedDate = do_ModifiedDate;
                    itm.LevelName = do_LevelName;
                    itm.LevelEngName = do_LevelEngName;
                    itm.BrainCenterId = do_BrainCenterId;
                    itm.Version = do_Version;
                    itm.VersionDesc = do_VersionDesc;
                    itm.Url = do_URL;
                    itm.WPVPageWidth = do_WPVPageWidth;
                    itm.WPVPageHeight = do_WPVPageHeight;
                    itm.WPVPageCount = do_WPVPageCount;
                    itm.WPVColorDepth = do_WPVColorDepth;
                    itm.WPVDetailKind = do_WPVDetailKind;
                    itm.WPVDuration = do_WPVDuration;

                }

            }
            finally
            {
                dr.Close();
                dr.Dispose();
            }

        }

        /// <summary>
        /// True when every character is a letter, digit, underscore or dot, with letters in any
        /// script counting. An empty string passes, so an empty template or a trailing comma is
        /// accepted. "do_Size desc" fails on the space.
        /// </summary>
        private static bool IsColumnName(String AName)
        {
            foreach (char c in AName)
            {
                if (!Char.IsLetterOrDigit(c) && c != '_' && c != '.')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Validates each template entry, then builds the SELECT list. It appends the fixed key
        /// columns and, outside BriefSearch, lookup columns whose LEFT OUTER JOIN clauses go into
        /// AJoinStr. Note tokens are stripped, do_FileName is ensured, and the resultFields flags
        /// are set from the final list. Any invalid entry raises RequestException before anything
        /// is built.
        /// </summary>
        public String GetSQLResultFieldNamesFromWebTemplate(ref String AJoinStr)
        {
            foreach (String fld in m_FieldTemplateStr.Split(split_char))
            {
                if (!IsColumnName(fld.Trim()))
                {
                    throw new RequestException(RequestErrorIds.InvalidSQLQuery, "Invalid field template");
                }
            }

            String result = m_FieldTemplateStr.Trim();
            // An empty template makes the list start at " do_ID".
            if (result != String.Empty)
                result += ",";
            result += " do_ID, do_ParentKey,do_GUID, do_BrainCenterId, do_description, do_url";
            if (m_RequestKind != (int)RequestIdentifier.BriefSearch)
            {
                if (result.ToUpper().IndexOf("DO_CONTENTTYPE") >= 0)
                {
                    result += ", cnt_Name, cnt_EngName";
                    AJoinStr = AJoinStr + " LEFT OUTER JOIN _ContentTypes on cnt_ID = do_ContentType";
                }
                if (result.ToUpper().IndexOf("DO_CONTENTKIND") >= 0)
                {
                    result += ", cnk_Name, cnk_EngName";
                    AJoinStr = AJoinStr + " LEFT OUTER JOIN _ContentKinds on cnk_ID = do_ContentKind";
                }
                if (result.ToUpper().IndexOf("DO_DEPT") >= 0)
                {
                    result += ", dpt_Name, dpt_OtherName";
                    AJoinStr = AJoinStr + " LEFT OUTER JOIN _Depts on dpt_Num = do_Dept";
                }
            }
            // Any column containing LEVEL triggers the level-name join, for every request kind.
            if (result.ToUpper().IndexOf("LEVEL") >= 0)
            {
                result += ", doln_name, doln_EngName";
                AJoinStr = AJoinStr + " left outer join _DigitalObjectsLevelName on do_Id=doln_Id ";
            }

            if (result.ToUpper().IndexOf("DO_NOTES") >= 0)
            {
                // Removes "DO_NOTES" up to and including the comma after it (the key columns always
                // follow). Only the first match is removed, and notes are read by separate
                // queries, not by this SELECT.
                int notesIndex = result.ToUpper().IndexOf("DO_NOTES");
                // For example, "do_Size, DO_NOTES, do_Tag, do_ID, ..." becomes "do_Size,  do_Tag,
                // do_ID, ...".
                result = result.Remove(notesIndex, result.IndexOf(',', notesIndex) - notesIndex + 1);
            }

            if (result.ToUpper().IndexOf("DO_NOTE_") >= 0)
            {
                // Rebuilds the list without any entry containing NOTE_, ignoring case. For
                // example, "do_Size, DO_NOTE_7_, do_ID" becomes "do_Size, do_ID"; kept entries
                // keep their leading spaces.
                String[] str_arr = result.Split(split_char);
                result = String.Empty;
                for (int i = 0; i < str_arr.Length; i++)
                {
                    if (str_arr[i].ToUpper().IndexOf("NOTE_") >= 0)
                    {
                        str_arr[i] = String.Empty;
                    }
                }
                for (int i = 0; i < str_arr.Length; i++)
                {
                    if (str_arr[i] != String.Empty)
                    {
                        if (result != String.Empty)
                        {
                            result = result + ",";
                        }
                        result = result + str_arr[i];
                    }
                }
            }
            // do_FileName is appended unless some entry already contains it.
            if (result.ToUpper().IndexOf("DO_FILENAME") < 0)
            {
                result += ", do_FileName";
            }

            // These flags are substring tests on the final SELECT list, not exact column matches.
            // For example "_ID" matches do_ID, cnt_ID and similar (hasVersion skips "VERSIONDESC").
            // A test needs a position above 0, so a match at the very start of the list is missed.
            resultFields.hasId = (result.ToUpper().IndexOf("_ID") > 0);
            // fieldsCount is only increased here and never reset, so repeated calls on one
            // instance keep adding to it.
            if (resultFields.hasId)
                resultFields.fieldsCount += 1;
            resultFields.hasGUID = (result.ToUpper().IndexOf("GUID") > 0);
            if (resultFields.hasGUID)
                resultFields.fieldsCount += 1;
            resultFields.hasFileName = (result.ToUpper().IndexOf("FILENAME") > 0);
            if (resultFields.hasFileName)
                resultFields.fieldsCount += 1;
            resultFields.hasExtension = (result.ToUpper().IndexOf("EXTENSION") > 0);
            if (resultFields.hasExtension)
                resultFields.fieldsCount += 1;
            resultFields.hasSize = (result.ToUpper().IndexOf("SIZE") > 0);
            if (resultFields.hasSize)
                resultFields.fieldsCount += 1;
            resultFields.hasDescription = (result.ToUpper().IndexOf("DESCRIPTION") > 0);
            if (resultFields.hasDescription)
                resultFields.fieldsCount += 1;
            resultFields.hasContentKind = (result.ToUpper().IndexOf("CONTENTKIND") > 0);
            if (resultFields.hasContentKind)
                resultFields.fieldsCount += 1;
            resultFields.hasContentType = (result.ToUpper().IndexOf("CONTENTTYPE") > 0);
            if (resultFields.hasContentType)
                resultFields.fieldsCount += 1;
            resultFields.hasDept = (result.ToUpper().IndexOf("DEPT") > 0);
            if (resultFields.hasDept)
                resultFields.fieldsCount += 1;
            resultFields.hasTag = (result.ToUpper().IndexOf("TAG") > 0);
            if (resultFields.hasTag)
                resultFields.fieldsCount += 1;
            resultFields.hasCode = (result.ToUpper().IndexOf("CODE") > 0);
            if (resultFields.hasCode)
                resultFields.fieldsCount += 1;
            resultFields.hasLevel = (result.ToUpper().IndexOf("LEVEL") > 0);
            if (resultFields.hasLevel)
                resultFields.fieldsCount += 1;
            resultFields.hasCreateDate = (result.ToUpper().IndexOf("CREATEDATE") > 0);
            if (resultFields.hasCreateDate)
                resultFields.fieldsCount += 1;
            resultFields.hasModifiedDate = (result.ToUpper().IndexOf("MODIFIEDDATE") > 0);
            if (resultFields.hasModifiedDate)
                resultFields.fieldsCount += 1;
            // DOLN_NAME and DOLN_ENGNAME appear only through the level join, so these two flags
            // follow the LEVEL test.
            resultFields.hasLevelName = (result.ToUpper().IndexOf("DOLN_NAME") > 0);
            if (resultFields.hasLevelName)
                resultFields.fieldsCount += 1;
            resultFields.hasLevelEngName = (result.ToUpper().IndexOf("DOLN_ENGNAME") > 0);
            if (resultFields.hasLevelEngName)
                resultFields.fieldsCount += 1;
            resultFields.hasBrainCenterId = (result.ToUpper().IndexOf("BRAINCENTERID") > 0);
            if (resultFields.hasBrainCenterId)
                resultFields.fieldsCount += 1;
            resultFields.hasUrl = (result.ToUpper().IndexOf("DO_URL") > 0);
            if (resultFields.hasUrl)
                resultFields.fieldsCount += 1;
            // VERSIONDESC is removed first so that it alone does not set hasVersion.
            // "do_VersionDesc" gives false, while "do_Version, do_VersionDesc" gives true.
            resultFields.hasVersion = (result.ToUpper().Replace("VERSIONDESC", "").IndexOf("VERSION") > 0);
            if (resultFields.hasVersion)
                resultFields.fieldsCount += 1;
            resultFields.hasVersionDesc = (result.ToUpper().IndexOf("VERSIONDESC") > 0);
            if (resultFields.hasVersionDesc)
                resultFields.fieldsCount += 1;
            resultFields.hasWPVPageWidth = (result.ToUpper().IndexOf("WPVPAGEWIDTH") > 0);
            if (resultFields.hasWPVPageWidth)
                resultFields.fieldsCount += 1;
            resultFields.hasWPVPageHeight = (result.ToUpper().IndexOf("WPVPAGEHEIGHT") > 0);
            if (resultFields.hasWPVPageHeight)
                resultFields.fieldsCount += 1;
            resultFields.hasWPVPageCount = (result.ToUpper().IndexOf("WPVPAGECOUNT") > 0);
            if (resultFields.hasWPVPageCount)
                resultFields.fieldsCount += 1;
            resultFields.hasWPVColorDepth = (result.ToUpper().IndexOf("WPVCOLORDEPTH") > 0);
            if (resultFields.hasWPVColorDepth)
                resultFields.fieldsCount += 1;
            resultFields.hasWPVDetailKind = (result.ToUpper().IndexOf("WPVDETAILKIND") > 0);
            if (resultFields.hasWPVDetailKind)
                resultFields.fieldsCount += 1;
            resultFields.hasWPVDuration = (result.ToUpper().IndexOf("WPVDURATION") > 0);
            if (resultFields.hasWPVDuration)
                resultFields.fieldsCount += 1;
            return result;
        }
        /// <summary>
        /// Returns the descriptions of every object whose do_Code is a prefix of the given object's
        /// code, itself included, shortest code first, joined by "--". For example, codes "01",
        /// "0105" and "010503" give "A--B--C".
        /// </summary>
        public String GetParentNodes(int AnID)
        {
            String result = String.Empty;

            SqlCommand cmd = this.SqlCommand;
            cmd.CommandText = " select ADesc = do_Description " +
                              " from _DigitalObjects " +
                              " where  (( select do_Code from _digitalobjects where do_id=" + AnID + ") like do_code + '%') " +
                              " order by Len(do_Code) ";


            SqlDataReader dr = cmd.ExecuteReader();
            try
            {
                while (dr.Read())
                {
                    // The separator depends only on result being non-empty. Leading NULL
                    // descriptions therefore vanish, while a NULL after the first value leaves a
                    // doubled separator, as in "A----C".
                    if (result != String.Empty)
                    {
                        result += "--";
                    }
                    if (!dr.IsDBNull(0))
                    {
                        result += dr.GetString(0);
                    }
                }

            }
            finally
            {
                dr.Close();
                dr.Dispose();
            }

            return result;
        }
    }
}
