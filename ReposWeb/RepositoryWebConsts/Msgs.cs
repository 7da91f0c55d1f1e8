/*
 * Holds the web application's fixed user-facing message texts as public string constants, mostly
 * in pairs of a Persian text and its English counterpart. It also holds a path segment, a service
 * address and several comma-separated field lists. There is no logic or state; callers choose
 * which language's constant to show.
 */
namespace RepositoryWebConsts
{
    /// <summary>
    /// Every member is const, so its value is copied into each calling assembly at compile time,
    /// and an edit only takes effect once those callers are rebuilt.
    /// </summary>
    public class Msgs
    {
        /// <summary>
        /// Two-dash separator string.
        /// </summary>
        public const string sDescriptionConnector = "--";
        /// <summary>
        /// Pairs follow a naming pattern: the plain name holds the Persian text, and the same name
        /// with E after the leading s holds the English one, as with sUnknownError and
        /// sEUnknownError. Keep both texts in step when editing either.
        /// </summary>
        public const string sUnknownError = "خطای پيش بيني نشده.";
        public const string sEUnknownError = "Unknown Error.";

        public const string sFileNotFound = "فايل مورد نظر يافت نشد.";
        public const string sEFileNotFound = "ّFile Not Found.";

        public const string sNoFileSpecified = "هيچ فايلي انتخاب نشده است.";
        public const string sENoFileSpecified = "No File has been selected.";

        public const string sInvldReposCmd = "دستور مناسبي فرستاده نشده است.";
        public const string sEInvldReposCmd = "No suitable command has been sent.";

        /// <summary>
        /// Persian text only; this thumbnail message has no English partner here, unlike the resize
        /// message that follows.
        /// </summary>
        public const string sInvldParmThumb = "پارامتر مناسبي براي ايجاد تصوير تغيير اندازه يافته پيدا نشد.";

        public const string sInvldParmResize = "پارامتر مناسبي براي تغيير اندازه فايل پيدا نشد.";
        public const string sEInvldParmResize = "No Suitable parameter was found to resize file.";

        public const string sNoExtToCnvrt = "پسوندي براي تبديل معرفي نشده است.";
        public const string sENoExtToCnvrt = "Invalid extension for convert.";

        public const string sInvRttFlpParam = "پارمتر درستي براي چرخش يا تقارن انتخاب نشده است.";
        public const string sEInvRttFlpParam = "Invalid parameter for rotate or mirroring.";

        public const string sInvldParamImg = "پارامتر درستي براي کشيدن تصوير انتخاب نشده است.";
        public const string sEInvldParamImg = "Invalid parameter to draw picture.";

        /// <summary>
        /// sEInvldEncID, sENoEncFound and sEEncapNotAssigned are separate constants, and the last
        /// two carry the same English text. The constant used, not the wording, tells these cases
        /// apart.
        /// </summary>
        public const string sInvldEncID = "مبدل يافت نشد.";
        public const string sEInvldEncID = "Convertor not found.";

        public const string sNoEncFound = "مبدل مناسبي يافت نشد.";
        public const string sENoEncFound = "Suitable convertor not found.";

        public const string sInvldEncName = "نام مبدل درست نيست.";
        public const string sEInvldEncName = "Invalid Convertor name.";

        /// <summary>
        /// Both texts state the rule strictly: the end page must be greater than the start page.
        /// </summary>
        public const string sEndPgBigrStrPg = "شماره صفحه پايان بايد از شماره صفحه آغازين بزرگتر باشد.";
        public const string sEEndPgBigrStrPg = "End page number must be greater than start page number.";

        public const string sInvldUntPrm = "پارامتر 'واحد' به درستي تعيين نگرديده است.";
        public const string sEInvldUntPrm = "Unit parameter is not correct.";

        public const string sInvldCntPrm = "پارامتر 'تعداد' به درستي تعيين نگرديده است.";
        public const string sEInvldCntPrm = "Count parameter is not correct.";

        public const string sUnblToUpdtEnc = "امکان به روز آوري مبدل نِست.";
        public const string sEUnblToUpdtEnc = "Convertor update is not possible.";

        public const string sAccDenied = "شما اختيار کافي براي دسترسي به اين فايل را نداريد. لطفا براي تهيه کلمه عبور لازم به مسئول سيستم مراجعه کنيد.";
        public const string sEAccDenied = "You are not authorized to access this file. For valid username, Please contact your system administrator.";

        public const string sUserDoesNotExist = "کد کاربري وارد شده وجود ندارد";
        public const string sEUserDoesNotExist = "Username is not valid.";

        /// <summary>
        /// From here, some pairs mark the English text with an En suffix instead of the E prefix,
        /// as in sBasicAuthenticationFailureEn, sLoginFirstEn and sSessionExpiredEn.
        /// </summary>
        public const string sBasicAuthenticationFailure = "کد کاربری يا کلمه عبور نادرست است";
        public const string sBasicAuthenticationFailureEn = "Invalid Username or Password.";

        public const string sLoginFirst = "قبل از استفاده از سيستم بايد ابتدا کد کاربري و کلمه عبور خود را وارد نماييد.";
        public const string sLoginFirstEn = "You need to login before you continue.";

        public const string sEncapNotAssigned = "مبدل لازم براي مشاهده اين سند يافت نشد.";
        public const string sEEncapNotAssigned = "Suitable convertor not found.";

        public const string sUserIsNotSysUser = "اين کاربر به عنوان کاربر ويندوز تعريف نشده است.";
        public const string sEUserIsNotSysUser = "This user is not defined as windows user.";

        public const string sMsWordIsNotInstalled = "برای استفاده از امکان برش صفحات فايلهای Doc نياز به نصب MSWord 2003 مي باشد.";
        public const string sEMsWordIsNotInstalled = "To cut document pages, you need to install MSWORD 2003.";

        public const string sInvalidGuid = "فايل يافت نشد. عبارت شناسايي درج شده درست نيست.";
        public const string sEInvalidGuid = "File was not found (Invalid GUID).";

        /// <summary>
        /// Both texts begin with a space and contain one {0} placeholder for the user name. They
        /// must go through string.Format with at least one argument, since formatting without one
        /// throws FormatException.
        /// </summary>
        public const string sGuestAccessLimited = " کاربر شما({0}) بعنوان يک کاربر مهمان تعريف شده و کاربر مهمان تنها قابليت دسترسی به تصاوير کوچک را دارد.";
        public const string sEGuestAccessLimited = " Your username ({0}) is defined as a guest and the guest user just has access to thumbnails.";

        /// <summary>
        /// Both languages have one {0} placeholder, wrapped in single quotes.
        /// </summary>
        public const string sErrorOpenningpDOCFile = "خطا حين باز کردن فايل Microsoft Word. '{0}'";
        public const string sEErrorOpenningpDOCFile = "Error while opening Microsoft Word. '{0}'";

        public const string sUserPassTryLimitPassed = "تعداد دفعاتی که کدکاربری يا کلمه عبور نادرست وارد شده، از دفعات مجاز بيشتر می باشد.";
        public const string sUserPassTryLimitPassedEn = "You have exceeded the maximum limit of entering wrong Password.";

        /// <summary>
        /// Each ends with a colon and a space, so a number appended directly is separated from the
        /// label.
        /// </summary>
        public const string sXMLRequestError = "خطای شماره: ";
        public const string sEXMLRequestError = "Error Num: ";

        public const string sIPAddressIsRestricted = "شما اجازه دسترسی به سيستم را از مکان (IP) فعلی نداريد.";
        public const string sIPAddressIsRestrictedEn = "Your access to system from this location (IP) is restricted.";

        public const string sInvalidDate = "فرمت تاريخ صحيح نمی باشد";
        public const string sEInvalidDate = "Date format is not valid";

        public const string sDisplayErr = "منبع ديجيتال مورد نظر قابل نمايش نمی باشد.";
        public const string sDisplayErrEn = "ِDigital Resource can not be displayed.";

        public const string sSessionExpired = "اتصال کاربر به سرور به مرور زمان قطع شده است. لطفا از پنجره خارج شده و دوباره متصل شويد.";
        public const string sSessionExpiredEn = "User session has expired. Please exit window and try to login again.";

        public const string sDisconnectLabel = "اگر مايل به تغيير کاربر هستيد با استفاده از تکمه زير اتصال فعلی خود را از سرور قطع کنيد.";
        public const string sDisconnectLabelEn = "If you want to change your user, please use following button to disconnect from server.";

        public const string sUnknown = "";

        /// <summary>
        /// Relative path segment ending in a slash, so a further segment can be appended without
        /// adding one.
        /// </summary>
        public const string sSimorghBrokerdll = "WEBACCESS/SIMWEBPORTAL.DLL/";
        public const string sBCServiceURL = "http://www.bcservice.example/BCSERVICE/Main.asp";

        /// <summary>
        /// sBriefSrchFields holds a comma-separated list of do_ column names. The three lists below
        /// repeat the same names with do_Notes added at the end, and their texts are identical to
        /// one another.
        /// </summary>
        public const string sBriefSrchFields = "do_ID, do_ParentKey, do_GUID, do_FileName, do_Extension, do_Size, do_ContentType, do_ContentKind, do_Dept, do_Description, do_Tag, do_Code, do_Level, do_CreateDate, do_ModifiedDate, do_GUID, do_BrainCenterId, do_version, do_versiondesc, do_url, do_wpvPageCount, do_wpvDuration";
        public const string sFullFields = "do_ID, do_ParentKey, do_GUID, do_FileName, do_Extension, do_Size, do_ContentType, do_ContentKind, do_Dept, do_Description, do_Tag, do_Code, do_Level, do_CreateDate, do_ModifiedDate, do_GUID, do_BrainCenterId, do_version, do_versiondesc, do_url, do_wpvPageCount, do_wpvDuration, do_Notes";
        public const string sTreeHeaderFields = "do_ID, do_ParentKey, do_GUID, do_FileName, do_Extension, do_Size, do_ContentType, do_ContentKind, do_Dept, do_Description, do_Tag, do_Code, do_Level, do_CreateDate, do_ModifiedDate, do_GUID, do_BrainCenterId, do_version, do_versiondesc, do_url, do_wpvPageCount, do_wpvDuration, do_Notes";
        public const string sTreeMainFields = "do_ID, do_ParentKey, do_GUID, do_FileName, do_Extension, do_Size, do_ContentType, do_ContentKind, do_Dept, do_Description, do_Tag, do_Code, do_Level, do_CreateDate, do_ModifiedDate, do_GUID, do_BrainCenterId, do_version, do_versiondesc, do_url, do_wpvPageCount, do_wpvDuration, do_Notes";
        /// <summary>
        /// Persian text with no English partner and, unlike the other members, no s prefix.
        /// </summary>
        public const string EmptyDesc = "بدون شرح";
    }
}
