-- A small sample repository for schema.sql. Folders under /tmp/repos must exist: temp/, real/,
-- index/ and wpv/. File contents are SQLite blob literals.

-- System settings: basic sign-in (0, any other value is windows sign-in), plain header (0),
-- access logging on for users and guests, the index and temporary folders under /tmp/repos.
-- The last folder of nsasys_ReposSrvrURL (REPOS) is the application's virtual folder: requests
-- whose path does not hold /REPOS/ are signed in as the windows user.
insert into _obbera_SysInf (nsasys_TempFolder, nsasys_LogIsEnabled, nsasys_RealServerAddr, nsasys_RealServerUrl,
  nsasys_AutheMode, nsasys_IndexPath, nsasys_IndexTopCount, nsasys_RealFileValidity, nsasys_IndexSleepTime,
  nsasys_LogGuestIsEnabled, nsasys_ReposSrvrURL, nsasys_SimorghBrokerURL, nsasys_SimorghServerName,
  nsasys_SimorghUserName, nsasys_SimorghPassword, nsasys_DOSecurityInheritable, nsasys_Name, nsasys_OtherName,
  nsasys_WPVIsEmbed, nsasys_WPVPath)
values ('/tmp/repos/temp/', 1, '/tmp/repos/real/', 'rtsp://localhost/real/',
  0, '/tmp/repos/index/', 100, 60, 1,
  1, 'http://localhost:8080/REPOS/', null, null,
  null, null, 0, 'مخزن اسناد نمونه', 'Sample Document Repository',
  0, '/tmp/repos/wpv/');

-- Web template: plain header, a 2x2 PNG as the centre icon and banner, the fields of brief
-- results (with the notes of qualifier 1), full records (with all notes) and tree views.
insert into _WebTemplate (wtp_HeaderKind, wtp_CenterIcon, wtp_CenterBanner, wtp_BriefDescKind, wtp_BriefFields,
  wtp_FullDescKind, wtp_FullFields, wtp_TreeHeaderDescKind, wtp_TreeHeaderFields, wtp_TreeListDescKind,
  wtp_TreeMainDescKind, wtp_TreeMainFields)
values (0, X'89504E470D0A1A0A0000000D4948445200000002000000020802000000FDD49A73000000134944415478DA63F8CFC0C0B0008819FE0301001C97059CFB71D65E0000000049454E44AE426082', X'89504E470D0A1A0A0000000D4948445200000002000000020802000000FDD49A73000000134944415478DA63F8CFC0C0B0008819FE0301001C97059CFB71D65E0000000049454E44AE426082', 0,
  'do_Description, do_FileName, do_Extension, do_Size, do_ContentType, do_ModifiedDate, do_wpvPageCount, do_wpvDuration, DO_NOTE_1_',
  0, 'do_Description, do_FileName, do_Extension, do_Size, do_ContentType, do_ContentKind, do_Dept, do_Code, do_Level, do_Tag, do_CreateDate, do_ModifiedDate, do_Version, do_VersionDesc, do_wpvPageCount, do_wpvDuration, do_Notes',
  0, 'do_Description, do_Code, do_Level', 0,
  0, 'do_Description, do_FileName, do_Extension, do_Size, do_Code');

-- Mount point of the object stored by address (object 8)
insert into _MountPoints (mp_Name, mp_URL) values ('SAMPLES', 'http://localhost/samples/');

-- Users. Passwords are compared as plain text. IP ranges are the four bytes of an address as a
-- signed int: 127.0.0.0-127.255.255.255 = 2130706432-2147483647, 10.0.0.0-10.255.255.255 =
-- 167772160-184549375. upr_IsSystemUser marks windows users and groups.
-- 1 readers: group of basic users, 2 reader/reader123: basic user in group 1,
-- 3 guest: guest by IP range (no password), 4 root: windows user,
-- 5 branch/branch123: basic user allowed only from 10.x.x.x, 6 viewer/viewer123: may not search.
insert into _UserProfiles (upr_ID, upr_Name, upr_Password, upr_Access, upr_IsSystemUser, upr_IsGroup, upr_Group,
  upr_CanSearchOnWeb, upr_IsGuest, upr_IPLimitIsEnabled, upr_StartIP, upr_EndIP) values
  (1, 'readers', null, 1, 0, 1, null, 1, 0, 0, null, null),
  (2, 'reader', 'reader123', 1, 0, 0, 1, 1, 0, 0, null, null),
  (3, 'guest', null, 1, 0, 0, null, 1, 1, 1, 2130706432, 2147483647),
  (4, 'root', null, 1, 1, 0, null, 1, 0, 0, null, null),
  (5, 'branch', 'branch123', 1, 0, 0, null, 1, 0, 1, 167772160, 184549375),
  (6, 'viewer', 'viewer123', 1, 0, 0, null, 0, 0, 0, null, null);

-- Access rows (upd_AccType 0 allow, 1 deny, 2 limited): the readers group sees the Archive
-- department and views PDFs limited to their first page (page-viewer limits: PNG, 8 bits, page
-- count limit 1), the guest is denied audio and video, root sees everything. Objects without a
-- department are open to every user.
insert into _UserProfileDetails (upd_ID, upd_Profile, upd_Dept, upd_ContentKind, upd_ContentType, upd_ContentTypeGroup,
  upd_AccType, upd_WPVQuality, upd_WPVDepth, upd_WPVSecurityKind, upd_WPVSecurityParam, upd_WPVAllowAnnotation,
  upd_Duration, upd_VSSecurityKind, upd_VSSecurityParam) values
  (1, 1, 1, null, null, null, 0, null, null, null, null, null, null, null, null),
  (2, 1, null, null, 6, null, 2, 1, 8, 2, 1, 0, 0, 0, 0),
  (3, 3, null, null, null, 3, 1, null, null, null, null, null, null, null, null),
  (4, 4, null, null, null, null, 0, null, null, null, null, null, null, null, null);

-- Content type groups, and content types (extension and MIME type, disposition 0 attachment,
-- 1 inline), type 1 is the folder
insert into _ContentTypeGroups (ctg_ID, ctg_Code, ctg_Name, ctg_EngName) values
  (1, 1, 'اسناد', 'Documents'),
  (2, 2, 'تصاوير', 'Images'),
  (3, 3, 'صوت و تصوير', 'Audio and video');
insert into _ContentTypes (cnt_ID, cnt_Code, cnt_Name, cnt_EngName, cnt_MimeType, cnt_Group, cnt_Disposition) values
  (1, 1, 'پوشه', 'Folder', null, null, 1),
  (2, 2, 'متن (txt)', 'Text (.txt)', 'text/plain', 1, 1),
  (3, 3, 'تصوير (jpg)', 'JPEG image (.jpg)', 'image/jpeg', 2, 1),
  (4, 4, 'تصوير (png)', 'PNG image (.png)', 'image/png', 2, 1),
  (5, 5, 'سند ورد (doc)', 'Word document (.doc)', 'application/msword', 1, 0),
  (6, 6, 'سند پي دي اف (pdf)', 'PDF document (.pdf)', 'application/pdf', 1, 1),
  (7, 7, 'فيلم (mp4)', 'MP4 video (.mp4)', 'video/mp4', 3, 1);

-- Content kinds, departments, level names and note qualifiers
insert into _ContentKinds (cnk_ID, cnk_Code, cnk_Name, cnk_EngName, cnk_MatchKey) values
  (1, 1, 'سند', 'Document', 'DOC'),
  (2, 2, 'تصوير', 'Picture', 'PIC'),
  (3, 3, 'صوت و تصوير', 'Audio-visual', null);
insert into _Depts (dpt_Num, dpt_Code, dpt_Name, dpt_OtherName) values
  (1, 1, 'بايگاني', 'Archive'),
  (2, 2, 'مالي', 'Finance');
insert into _LevelNames (ln_ID, ln_Name, ln_EngName, ln_Start, ln_End) values
  (1, 'مجموعه', 'Collection', 1, 1),
  (2, 'رده', 'Series', 2, 2),
  (3, 'سند', 'Item', 3, 3);
insert into _Qualifiers (q_ID, q_Code, q_Name, q_Desc, q_EngName) values
  (1, 1, 'پديدآور', 'پديدآور سند', 'Author'),
  (2, 2, 'موضوع', 'موضوع سند', 'Subject'),
  (3, 3, 'يادداشت', null, 'Note');

-- The tree: 1 root, 2 and 3 folders (codes prefix their children's codes)
insert into _DigitalObjects (do_ID, do_ParentKey, do_GUID, do_Description, do_ModifiedDate, do_CreateDate,
  do_ContentType, do_Tag, do_Code, do_Level) values
  (1, null, 'B6E3A1C0-0000-4000-8000-000000000001', 'Sample collection - مجموعه نمونه', '2024/03/20 10:00:00', '2024/03/20 10:00:00', 1, 'sample', '01', 1),
  (2, 1, 'B6E3A1C0-0000-4000-8000-000000000002', 'Documents - اسناد', '2024/03/20 10:00:00', '2024/03/20 10:00:00', 1, 'sample, documents', '0101', 2),
  (3, 1, 'B6E3A1C0-0000-4000-8000-000000000003', 'Pictures and media - تصاوير و رسانه', '2024/03/20 10:00:00', '2024/03/20 10:00:00', 1, 'sample, media', '0102', 2);

-- Leaves: 4 text file, 5 plain-text Word document (Archive department, a form feed breaks its
-- pages), 7 text file of the Finance department, 9 PNG picture with itself as thumbnail
insert into _DigitalObjects (do_ID, do_ParentKey, do_GUID, do_FileName, do_Extension, do_Size, do_Description,
  do_Bin, do_Thumbnail, do_ModifiedDate, do_CreateDate, do_Version, do_VersionDesc, do_VersionCollection,
  do_ContentType, do_ContentKind, do_Dept, do_Tag, do_Code, do_Level, do_FreeText) values
  (4, 2, 'B6E3A1C0-0000-4000-8000-000000000004', 'readme', '.txt', 124, 'Read-me text file', X'53616D706C65207265706F7369746F727920746578742066696C652E0A49742062656C6F6E677320746F207468652073616D706C6520636F6C6C656374696F6E206F662074686520646F63756D656E74207265706F7369746F72792E0AD985D8AED8B2D98620D8A7D8B3D986D8A7D8AF20D986D985D988D986D9870A', null,
   '2024/03/21 09:30:00', '2024/03/20 11:00:00', 1, 'First version', 4, 2, 1, null, 'sample, text', '010101', 3,
   'Sample repository text file. It belongs to the sample collection of the document repository. مخزن اسناد نمونه'),
  (5, 2, 'B6E3A1C0-0000-4000-8000-000000000005', 'sample', '.doc', 92, 'Sample Word document', X'53616D706C6520576F726420646F63756D656E742E0D0A50616765206F6E65206F66207468652073616D706C6520646F63756D656E742E0D0A0C506167652074776F206F66207468652073616D706C6520646F63756D656E742E0D0A', null,
   '2024/03/21 09:30:00', '2024/03/20 11:00:00', 1, 'First version', 5, 5, 1, 1, 'sample, word', '010102', 3,
   'Sample Word document. Page one of the sample document. Page two of the sample document.'),
  (7, 2, 'B6E3A1C0-0000-4000-8000-000000000007', 'finance', '.txt', 54, 'Finance report', X'46696E616E6365207265706F72742C207265737472696374656420746F207468652066696E616E6365206465706172746D656E742E0A', null,
   '2024/03/21 09:30:00', '2024/03/20 11:00:00', 1, 'First version', 7, 2, 1, 2, 'finance', '010104', 3,
   'Finance report, restricted to the finance department.'),
  (9, 3, 'B6E3A1C0-0000-4000-8000-000000000009', 'picture', '.png', 76, 'Sample picture', X'89504E470D0A1A0A0000000D4948445200000002000000020802000000FDD49A73000000134944415478DA63F8CFC0C0B0008819FE0301001C97059CFB71D65E0000000049454E44AE426082', X'89504E470D0A1A0A0000000D4948445200000002000000020802000000FDD49A73000000134944415478DA63F8CFC0C0B0008819FE0301001C97059CFB71D65E0000000049454E44AE426082',
   '2024/03/21 09:30:00', '2024/03/20 11:00:00', 1, 'First version', 9, 4, 2, null, 'sample, picture', '010201', 3,
   'Sample picture, a two by two pixel test image.');

-- 6 two-page PDF with page-viewer data (a two-page 2x2 TIFF, detail kind 1 image), 10 MP4 media
-- item (ftyp, moov with a one-second mvhd, empty mdat, detail kind 2 movie, duration in seconds),
-- 8 PDF stored by address: mount point SAMPLES + 'docs/' + file name
insert into _DigitalObjects (do_ID, do_ParentKey, do_GUID, do_FileName, do_Extension, do_Size, do_Description,
  do_Bin, do_ModifiedDate, do_CreateDate, do_Version, do_VersionDesc, do_VersionCollection, do_ContentType,
  do_ContentKind, do_Tag, do_Code, do_Level, do_FreeText, do_URL, do_wpvPageWidth, do_wpvPageHeight,
  do_wpvPageCount, do_wpvColorDepth, do_wpvDetailKind, do_wpvDuration, do_wpvBin) values
  (6, 2, 'B6E3A1C0-0000-4000-8000-000000000006', 'sample', '.pdf', 810, 'Sample PDF document', X'255044462D312E340A312030206F626A0A3C3C2F547970652F436174616C6F672F50616765732032203020523E3E0A656E646F626A0A322030206F626A0A3C3C2F547970652F50616765732F4B6964735B33203020522034203020525D2F436F756E7420323E3E0A656E646F626A0A332030206F626A0A3C3C2F547970652F506167652F506172656E742032203020522F4D65646961426F785B30203020333030203430305D2F5265736F75726365733C3C2F466F6E743C3C2F46312037203020523E3E3E3E2F436F6E74656E74732035203020523E3E0A656E646F626A0A342030206F626A0A3C3C2F547970652F506167652F506172656E742032203020522F4D65646961426F785B30203020333030203430305D2F5265736F75726365733C3C2F466F6E743C3C2F46312037203020523E3E3E3E2F436F6E74656E74732036203020523E3E0A656E646F626A0A352030206F626A0A3C3C2F4C656E6774682034383E3E0A73747265616D0A4254202F463120313820546620343020333430205464202853616D706C6520504446207061676520312920546A2045540A656E6473747265616D0A656E646F626A0A362030206F626A0A3C3C2F4C656E6774682034383E3E0A73747265616D0A4254202F463120313820546620343020333430205464202853616D706C6520504446207061676520322920546A2045540A656E6473747265616D0A656E646F626A0A372030206F626A0A3C3C2F547970652F466F6E742F537562747970652F54797065312F42617365466F6E742F48656C7665746963613E3E0A656E646F626A0A787265660A3020380A303030303030303030302036353533352066200A30303030303030303039203030303030206E200A30303030303030303534203030303030206E200A30303030303030313131203030303030206E200A30303030303030323233203030303030206E200A30303030303030333335203030303030206E200A30303030303030343331203030303030206E200A30303030303030353237203030303030206E200A747261696C65720A3C3C2F53697A6520382F526F6F742031203020523E3E0A7374617274787265660A3539300A2525454F460A',
   '2024/03/21 09:30:00', '2024/03/20 11:00:00', 1, 'First version', 6, 6, 1, 'sample, pdf', '010103', 3,
   'Sample PDF page 1. Sample PDF page 2.', null, 600, 800, 2, 24, 1, 0, X'49492A00080000000C0000010300010000000200000001010300010000000200000002010300030000003401000003010300010000000100000006010300010000000200000011010400010000004201000015010300010000000300000016010300010000000200000017010400010000000C0000001A010500010000003A0100001B010500010000003A0100002801030001000000020000009E0000000C0000010300010000000200000001010300010000000200000002010300030000003401000003010300010000000100000006010300010000000200000011010400010000004E01000015010300010000000300000016010300010000000200000017010400010000000C0000001A010500010000003A0100001B010500010000003A010000280103000100000002000000000000000800080008004800000001000000FFFFFFFFFFFFFFFFFFFFFFFFC8C8C8C8C8C8C8C8C8C8C8C8'),
  (8, 2, 'B6E3A1C0-0000-4000-8000-000000000008', 'manual', '.pdf', null, 'Repository manual (external link)', null,
   '2024/03/21 09:30:00', '2024/03/20 11:00:00', 1, 'First version', 8, 6, 1, 'manual, link', '010105', 3,
   null, 'SAMPLES/docs', null, null, null, null, null, null, null),
  (10, 3, 'B6E3A1C0-0000-4000-8000-000000000010', 'video', '.mp4', 152, 'Sample video', X'0000001C6674797069736F6D0000020069736F6D69736F326D703431000000746D6F6F760000006C6D766864000000000000000000000000000003E8000003E80001000001000000000000000000000000010000000000000000000000000000000100000000000000000000000000004000000000000000000000000000000000000000000000000000000000000001000000086D646174',
   '2024/03/21 09:30:00', '2024/03/20 11:00:00', 1, 'First version', 10, 7, 3, 'sample, video', '010202', 3,
   'Sample video clip.', null, 320, 240, null, 24, 2, 1, X'0000001C6674797069736F6D0000020069736F6D69736F326D703431000000746D6F6F760000006C6D766864000000000000000000000000000003E8000003E80001000001000000000000000000000000010000000000000000000000000000000100000000000000000000000000004000000000000000000000000000000000000000000000000000000000000001000000086D646174');

-- The level name of each object, and the last version of each version collection
insert into _DigitalObjectsLevelName (doln_ID, doln_NameId, doln_name, doln_EngName) values
  (1, 1, 'مجموعه', 'Collection'), (2, 2, 'رده', 'Series'), (3, 2, 'رده', 'Series'),
  (4, 3, 'سند', 'Item'), (5, 3, 'سند', 'Item'), (6, 3, 'سند', 'Item'), (7, 3, 'سند', 'Item'),
  (8, 3, 'سند', 'Item'), (9, 3, 'سند', 'Item'), (10, 3, 'سند', 'Item');
insert into _DigitalObjectLastVersionView (dolv_ID, dolv_VersionCollection) values
  (4, 4), (5, 5), (6, 6), (7, 7), (8, 8), (9, 9), (10, 10);

-- Notes of objects (qualifier 1 author, 2 subject, 3 note)
insert into _DigitalObjectNotes (don_DigitalObject, don_Qualifier, don_Text, don_Order) values
  (4, 1, 'Repository team', 1),
  (4, 2, 'Sample data', 2),
  (6, 1, 'Repository team', 1),
  (9, 3, 'A two by two test picture', 1);

-- Objects with text waiting for the indexing service (state 0 inserted, 1 updated, 2 deleted)
insert into _DigitalObjectsIndex (doi_DigitalObject, doi_IndexState, doi_ErrorDesc) values
  (4, 0, null), (5, 0, null), (6, 0, null), (7, 0, null), (9, 0, null), (10, 0, null);

-- Page-viewer index of the PDF (object 6), coordinates in 4096ths of the page width, pages from 0:
-- words (kind 0), a keyword label shown as a hint (kind 1, display 2) with its note, and a
-- bookmark printed on the page (kind 2, display 1) with its note
insert into _WPVWordIndex (wpvw_Key, wpvw_DigitalObject, wpvw_PageNumber, wpvw_X0, wpvw_Y0, wpvw_X1, wpvw_Y1,
  wpvw_Kind, wpvw_DisplayKind, wpvw_Word) values
  (1, 6, 0, 270, 700, 1100, 860, 0, 0, 'Sample'),
  (2, 6, 0, 1150, 700, 1600, 860, 0, 0, 'PDF'),
  (3, 6, 0, 1650, 700, 2150, 860, 0, 0, 'page'),
  (4, 6, 1, 270, 700, 1100, 860, 0, 0, 'Sample'),
  (5, 6, 0, 270, 1200, 1400, 1360, 0, 0, 'مخزن'),
  (6, 6, 0, 3000, 300, 3800, 460, 1, 2, 'Important'),
  (7, 6, 1, 270, 300, 1600, 460, 2, 1, 'Chapter 2');
insert into _WPVNotes (wpvn_WordIndex, wpvn_Note) values
  (6, 'Important page of the sample'),
  (7, 'Second chapter');

-- A converter: the GetFile parameters it stands for (name=value pairs, each ended by a comma)
insert into _Encapsulations (enc_ID, enc_Kind, enc_Name, enc_Desc, enc_Command) values
  (1, 0, 'THUMB64', 'Thumbnail up to 64 pixels', 'cmd=THUMB,thmMode=UPTO,thmMaxSize=64,');
