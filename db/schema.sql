-- The repository's database: the tables and columns the web application and the indexing service
-- read and write, in a form SQLite accepts, with SQL Server type names.

-- System settings, one row (TRepository.GetSysInf, AuthModeRequestHandler)
create table _obbera_SysInf (
  nsasys_TempFolder nvarchar(255),
  nsasys_LogIsEnabled bit not null,
  nsasys_RealServerAddr nvarchar(255),
  nsasys_RealServerUrl nvarchar(255),
  nsasys_AutheMode int,
  nsasys_IndexPath nvarchar(255),
  nsasys_IndexTopCount int,
  nsasys_RealFileValidity int,
  nsasys_IndexSleepTime int,
  nsasys_LogGuestIsEnabled bit,
  nsasys_ReposSrvrURL nvarchar(255),
  nsasys_SimorghBrokerURL nvarchar(255),
  nsasys_SimorghServerName nvarchar(100),
  nsasys_SimorghUserName nvarchar(100),
  nsasys_SimorghPassword nvarchar(100),
  nsasys_DOSecurityInheritable bit,
  nsasys_Name nvarchar(255),
  nsasys_OtherName nvarchar(255),
  nsasys_WPVIsEmbed bit,
  nsasys_WPVPath nvarchar(255)
);

-- Web page layout and the field lists of brief, full and tree results, one row
create table _WebTemplate (
  wtp_HeaderKind int,
  wtp_CenterIcon image,
  wtp_CenterBanner image,
  wtp_BriefDescKind int,
  wtp_BriefFields nvarchar(1000),
  wtp_FullDescKind int,
  wtp_FullFields nvarchar(1000),
  wtp_TreeHeaderDescKind int,
  wtp_TreeHeaderFields nvarchar(1000),
  wtp_TreeListDescKind int,
  wtp_TreeMainDescKind int,
  wtp_TreeMainFields nvarchar(1000)
);

create table _MountPoints (
  mp_Name nvarchar(100),
  mp_URL nvarchar(255)
);

-- Users, groups and their access rows
create table _UserProfiles (
  upr_ID integer primary key autoincrement,
  upr_Name nvarchar(100),
  upr_Password nvarchar(100),
  upr_Access int not null,
  upr_IsSystemUser bit not null,
  upr_IsGroup bit not null,
  upr_Group int,
  upr_CanSearchOnWeb bit not null,
  upr_IsGuest bit not null,
  upr_IPLimitIsEnabled bit not null,
  upr_StartIP int,
  upr_EndIP int
);

create table _UserProfileDetails (
  upd_ID integer primary key autoincrement,
  upd_Profile int,
  upd_Dept int,
  upd_ContentKind int,
  upd_ContentType int,
  upd_ContentTypeGroup int,
  upd_AccType int,
  upd_WPVQuality int,
  upd_WPVDepth int,
  upd_WPVSecurityKind int,
  upd_WPVSecurityParam int,
  upd_WPVAllowAnnotation bit,
  upd_Duration int,
  upd_VSSecurityKind int,
  upd_VSSecurityParam int
);

-- Reference lists (BaseParamsRequestHandler and the joins of full records)
create table _ContentTypeGroups (
  ctg_ID integer primary key autoincrement,
  ctg_Code int,
  ctg_Name nvarchar(100),
  ctg_EngName nvarchar(100)
);

create table _ContentTypes (
  cnt_ID integer primary key autoincrement,
  cnt_Code int,
  cnt_Name nvarchar(100),
  cnt_EngName nvarchar(100),
  cnt_MimeType nvarchar(100),
  cnt_Group int,
  cnt_Disposition int
);

create table _ContentKinds (
  cnk_ID integer primary key autoincrement,
  cnk_Code int,
  cnk_Name nvarchar(100),
  cnk_EngName nvarchar(100),
  cnk_MatchKey nvarchar(50)
);

create table _Depts (
  dpt_Num int,
  dpt_Code int,
  dpt_Name nvarchar(100),
  dpt_OtherName nvarchar(100)
);

create table _LevelNames (
  ln_ID integer primary key autoincrement,
  ln_Name nvarchar(100),
  ln_EngName nvarchar(100),
  ln_Start int,
  ln_End int
);

create table _Qualifiers (
  q_ID integer primary key autoincrement,
  q_Code int,
  q_Name nvarchar(100),
  q_Desc nvarchar(255),
  q_EngName nvarchar(100)
);

-- Digital objects: the tree, the files and their page-view data
create table _DigitalObjects (
  do_ID integer primary key autoincrement,
  do_ParentKey int,
  do_GUID nvarchar(50),
  do_FileName nvarchar(255),
  do_Extension nvarchar(20),
  do_Size int,
  do_Description nvarchar(1000),
  do_Bin image,
  do_Thumbnail image,
  do_ModifiedDate datetime,
  do_CreateDate datetime,
  do_Version int,
  do_VersionDesc nvarchar(255),
  do_VersionCollection int,
  do_ContentType int,
  do_ContentKind int,
  do_Dept int,
  do_Tag nvarchar(1000),
  do_Code nvarchar(100),
  do_Level int,
  do_FreeText ntext,
  do_BrainCenterId nvarchar(50),
  do_URL nvarchar(255),
  do_wpvPageWidth int,
  do_wpvPageHeight int,
  do_wpvPageCount int,
  do_wpvColorDepth int,
  do_wpvDetailKind int,
  do_wpvDuration int,
  do_wpvFileName nvarchar(255),
  do_wpvBin image
);

create table _DigitalObjectNotes (
  don_DigitalObject int,
  don_Qualifier int,
  don_Text nvarchar(1000),
  don_Order int
);

create table _DigitalObjectsLevelName (
  doln_ID int,
  doln_NameId int,
  doln_name nvarchar(100),
  doln_EngName nvarchar(100)
);

create table _DigitalObjectLastVersionView (
  dolv_ID int,
  dolv_VersionCollection int
);

-- Objects waiting for the indexing service
create table _DigitalObjectsIndex (
  doi_DigitalObject int,
  doi_IndexState int,
  doi_ErrorDesc ntext
);

-- Page viewer words, labels and bookmarks, and the notes of labels
create table _WPVWordIndex (
  wpvw_Key integer primary key autoincrement,
  wpvw_DigitalObject int,
  wpvw_PageNumber int,
  wpvw_X0 int,
  wpvw_Y0 int,
  wpvw_X1 int,
  wpvw_Y1 int,
  wpvw_Kind int,
  wpvw_DisplayKind int,
  wpvw_Word nvarchar(255)
);

create table _WPVNotes (
  wpvn_WordIndex int,
  wpvn_Note nvarchar(1000)
);

create table _AccessLogs (
  alg_User int,
  alg_DigitalObject int,
  alg_Date datetime,
  alg_IPAddress nvarchar(50),
  alg_TransferSize bigint,
  alg_WasGuest bit,
  alg_Kind int
);

create table _Encapsulations (
  enc_ID integer primary key autoincrement,
  enc_Kind int,
  enc_Name nvarchar(100),
  enc_Desc nvarchar(255),
  enc_Command nvarchar(1000)
);

-- The descriptions of the object with the given code and of its ancestors (the objects whose codes
-- begin its code), root first
CREATE FUNCTION dbo.nsf_ExtendDODescription(@DOCode nvarchar(100)) RETURNS nvarchar(4000) AS BEGIN RETURN (select group_concat(do_Description, ' / ') from (select do_Description from _DigitalObjects where do_Code <> '' and substr(@DOCode, 1, length(do_Code)) = do_Code order by length(do_Code))) END;
