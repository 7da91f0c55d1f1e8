/// <summary>
/// String constants used as field names, grouped by region. All but two have a value equal to their
/// own name: contentTypeGroup and FullTextContent are the exceptions.
/// </summary>
public static class DBConsts
{

    #region xRepoDocument
    public const string do_ID = "do_ID";

    public const string do_FileName = "do_FileName";
    public const string do_Size = "do_Size";
    public const string do_Extension = "do_Extension";
    public const string do_Description = "do_Description";
    public const string do_Bin = "do_Bin";

    public const string do_ModifiedDate = "do_ModifiedDate";
    public const string do_CreateDate = "do_CreateDate";

    public const string do_ContentType = "do_ContentType";
    public const string do_ContentKind = "do_ContentKind";
    public const string do_Dept = "do_Dept";

    public const string do_Version = "do_Version";
    public const string do_VersionDesc = "do_VersionDesc";
    public const string do_VersionCollection = "do_VersionCollection";

    public const string do_GUID = "do_GUID";

    public const string do_Tag = "do_Tag";
    public const string do_Code = "do_Code";
    public const string do_Level = "do_Level";

    public const string do_ParentKey = "do_ParentKey";

    public const string do_Note = "do_Note";

    public const string do_NoFile = "do_NoFile";
    public const string do_NoFileInDB = "do_NoFileInDB";
    public const string do_FileInDB = "do_FileInDB";

    public const string do_FreeText = "do_FreeText";

    public const string do_Thumbnail = "do_Thumbnail";

    /// <summary>
    /// LastVersion has no prefix and do_LastVersion on the next line has one. They are two separate
    /// strings, so a lookup by one never matches the other.
    /// </summary>
    public const string LastVersion = "LastVersion";
    public const string do_LastVersion = "do_LastVersion";
    #endregion xRepoDocument

    #region xRepoDocLogicName
    /// <summary>
    /// Constants in this region use the doln_ prefix instead of do_.
    /// </summary>
    public const string doln_ID = "doln_ID";
    public const string doln_name = "doln_name";
    public const string doln_engName = "doln_engName";
    #endregion xRepoDocLogicName

    #region xRepoDocLogicNameReference
    /// <summary>
    /// The value differs from the constant's name: it is "do_ContentGroups", and code must match on
    /// that string.
    /// </summary>
    public const string contentTypeGroup = "do_ContentGroups";
    public const string do_BrainCenterId = "do_BrainCenterId";
    public const string do_url = "do_url";

    #endregion xRepoDocLogicNameReference

    #region
    /// <summary>
    /// This region has no name. Its constants share the do_wpv prefix, except wpvn_Note.
    /// </summary>
    public const string do_wpvPageWidth = "do_wpvPageWidth";
    public const string do_wpvPageHeight = "do_wpvPageHeight";
    public const string do_wpvPageCount = "do_wpvPageCount";

    public const string do_wpvColorDepth = "do_wpvColorDepth";

    public const string do_wpvDetailKind = "do_wpvDetailKind";
    public const string do_wpvDuration = "do_wpvDuration";

    public const string wpvn_Note = "wpvn_Note";
    #endregion

    #region xRepoAccessAndInfo
    public const string do_PublicTerm = "do_PublicTerm";
    #endregion xRepoAccessAndInfo

    #region others
    /// <summary>
    /// The value is the bare "Content", with no do_ prefix, and does not repeat the constant's
    /// name.
    /// </summary>
    public const string FullTextContent = "Content";
    #endregion others
}
