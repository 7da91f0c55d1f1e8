/*
 * Runs Word through COM to cut a repository file down to a page range or a number of units, or to
 * read out its text. Each public static method first takes an optional named mutex and creates a
 * fresh instance. It then opens the document on a helper thread under a time limit and does its
 * work. In finally blocks it releases the document, Word and the temp copy, puts back the file
 * name and drops the lock. The split methods replace the file's data and size with the cut-down
 * document read from a temp file.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Threading;
using System.Reflection;
using System.Runtime.InteropServices;
using Word;
using FileProcessingTools;
using Repository;

namespace OfficeProcessors
{
    public class TWordProcessor
    {
        /// <summary>
        /// Name of the mutex that serialises Word work among all callers opening the same name,
        /// used only while Synchronized is true.
        /// </summary>
        public const String WordMutexName = "Repository_WordSync";
        /// <summary>
        /// Milliseconds PrepareDoc waits for CreateDoc to signal: 60000 is one minute.
        /// </summary>
        private const Int32 WordInitTimeout = 60000;

        /// <summary>
        /// Created on the first locked call and then shared by every instance in the process.
        /// </summary>
        private static Mutex mutex;
        /// <summary>
        /// False until set; while false, AcquireLock and ReleaseLock do nothing.
        /// </summary>
        private static Boolean m_Synchronized;

        /// <summary>
        /// Set by CreateDoc on success and on failure; PrepareDoc waits on it.
        /// </summary>
        private ManualResetEvent SyncEvent;
        private TRepFile RepFile;
        private String ReposTempFolder;

        /// <summary>
        /// Doc and WordApp are assigned on the CreateDoc thread and used on the caller's thread
        /// after SyncEvent is set.
        /// </summary>
        private Document Doc;
        private ApplicationClass WordApp;
        /// <summary>
        /// Path of the copy that Word opens. DeleteDoc removes it.
        /// </summary>
        private String TempFile;
        private Exception CreateDocError;
        // Taken on the request's thread: CreateDoc runs where the session cannot be reached.
        private ReposSession.TReposSession UserSession = ReposSession.TReposSession.ReposSession();

        public static Boolean Synchronized
        {
            get { return m_Synchronized; }
            set { m_Synchronized = value; }
        }

        /// <summary>
        /// Only the static entry points create instances, one per call, so each Word session
        /// belongs to a single operation.
        /// </summary>
        private TWordProcessor(TRepFile ARepFile, String AReposTempFolder)
        {
            SyncEvent = new ManualResetEvent(false);
            RepFile = ARepFile;
            ReposTempFolder = AReposTempFolder;
        }

        public static void SplitWordDocByPage(TRepFile ARepFile, Int32 AnStartPage, Int32 AnEndPage, String AReposTempFolder)
        {
            AcquireLock();
            try
            {
                TWordProcessor wordProcessor = new TWordProcessor(ARepFile, AReposTempFolder);
                // The name is saved here and put back in finally. CreateDoc hands RepFile to
                // TFileProcessor and then builds the temp path from RepFile.FileName.
                String oldFileName = ARepFile.FileName;
                try
                {
                    wordProcessor.PrepareDoc();
                    wordProcessor.SplitByPage(AnStartPage, AnEndPage);
                }
                finally
                {
                    // Runs even when PrepareDoc times out or throws, so Word, the open document
                    // and the temp copy are let go.
                    wordProcessor.ReleaseDoc();
                    ARepFile.FileName = oldFileName;
                }
            }
            finally
            {
                ReleaseLock();
            }
        }

        /// <summary>
        /// Same lock, prepare and release order as SplitWordDocByPage, but keeps a count of units
        /// from the document start.
        /// </summary>
        public static void SplitWordDocByUnits(TRepFile ARepFile, WdUnits AUnit, Int32 ACountFromStart, String AReposTempFolder)
        {
            AcquireLock();
            try
            {
                TWordProcessor wordProcessor = new TWordProcessor(ARepFile, AReposTempFolder);
                String oldFileName = ARepFile.FileName;
                try
                {
                    wordProcessor.PrepareDoc();
                    wordProcessor.SplitByUnit(AUnit, ACountFromStart);
                }
                finally
                {
                    wordProcessor.ReleaseDoc();
                    ARepFile.FileName = oldFileName;
                }
            }
            finally
            {
                ReleaseLock();
            }
        }

        /// <summary>
        /// Returns the plain text of the document's main content. On any failure the exception
        /// passes out after cleanup, so no text is returned.
        /// </summary>
        public static String WordToText(TRepFile ARepFile, String AReposTempFolder)
        {
            String text = "";
            AcquireLock();
            try
            {
                TWordProcessor wordProcessor = new TWordProcessor(ARepFile, AReposTempFolder);
                String oldFileName = ARepFile.FileName;
                try
                {
                    wordProcessor.PrepareDoc();
                    text = wordProcessor.GetText();
                }
                finally
                {
                    wordProcessor.ReleaseDoc();
                    ARepFile.FileName = oldFileName;
                }
            }
            finally
            {
                ReleaseLock();
            }
            return text;
        }

        private static void AcquireLock()
        {
            if (!Synchronized) return;

            Boolean createdNew;

            // Granting Everyone Modify, ReadPermissions and Synchronize lets processes under other
            // accounts open and wait on the same named mutex.
            MutexRights mutexRights = MutexRights.Modify | MutexRights.ReadPermissions | MutexRights.Synchronize;
            MutexAccessRule mutexAccessRight = new MutexAccessRule("Everyone", mutexRights, AccessControlType.Allow);
            MutexSecurity mutexSecurity = new MutexSecurity();
            mutexSecurity.AddAccessRule(mutexAccessRight);

            // createdNew is not read: if a mutex of that name already exists, the constructor
            // opens it instead.
            if (mutex == null)
                mutex = new Mutex(false, WordMutexName, out createdNew, mutexSecurity);
            try
            {
                // An abandoned mutex still passes ownership to this thread, so the exception is
                // swallowed and the work goes on.
                mutex.WaitOne();
            }
            catch (AbandonedMutexException) { }
        }

        /// <summary>
        /// Must run on the thread that called AcquireLock, since a mutex is owned by the thread
        /// that acquired it.
        /// </summary>
        private static void ReleaseLock()
        {
            if (!Synchronized) return;

            mutex.ReleaseMutex();
        }

        /// <summary>
        /// Word is started on a separate thread so that a hung start can be timed out. A failure in
        /// CreateDoc signals SyncEvent too and is thrown here again.
        /// </summary>
        private void PrepareDoc()
        {
            Thread createDocThread = new Thread(new ThreadStart(CreateDoc));
            createDocThread.Start();
            // WaitOne returns false if 60 seconds pass with no signal. The worker is then aborted
            // and a plain "Timed Out" exception thrown, and the caller's finally still runs
            // ReleaseDoc.
            if (!SyncEvent.WaitOne(WordInitTimeout, false))
            {
                createDocThread.Abort();
                throw new Exception("Timed Out");
            }
            if (CreateDocError != null)
                throw CreateDocError;
        }

        /// <summary>
        /// Any exception is kept in CreateDocError for PrepareDoc, and SyncEvent is set either way.
        /// </summary>
        private void CreateDoc()
        {
            try
            {
                Object missing = Missing.Value;
                Object t = true;
                try
                {
                    // Any failure to create the COM object is replaced by a message in Farsi or
                    // English, chosen by UserSession.langIsFarsi.
                    WordApp = new ApplicationClass();
                }
                catch
                {
                    if (UserSession.langIsFarsi)
                        throw new Exception("برای استفاده از امکان برش صفحات فايلهای Doc نياز به نصب MSWord 2003 مي باشد.");
                    else
                        throw new Exception("To cut document pages, you need to install MSWORD 2003.");
                }

                // ایجاد فایل موقت
                TFileProcessor.GetUnExistanceFileName(RepFile, ReposTempFolder, false);

                // Folder, name and extension are joined with nothing between them, so
                // ReposTempFolder must end with a path separator. For example, folder C:\Temp\,
                // name a and extension .doc give C:\Temp\a.doc.
                Object TheFile = ReposTempFolder + RepFile.FileName + RepFile.Extension;
                TempFile = TheFile as String;
                // TempFile is set before saving and opening, so DeleteDoc knows the path even if
                // either of them fails.
                TFileProcessor.SaveToFile(RepFile, ReposTempFolder);
                try
                {
                    Object NoEncodingDialog = true;
                    // Opened read-only, with ConfirmConversions on and the encoding dialog
                    // suppressed. The other arguments take Word's defaults through Missing.Value.
                    Doc = WordApp.Documents.Open(
                                ref TheFile,          // FileName
                                ref t,                // ConfirmConversions
                                ref t,                // ReadOnly
                                ref missing,          // AddToRecentFiles
                                ref missing,          // PasswordDocument
                                ref missing,          // PasswordTemplate
                                ref missing,          // Revert
                                ref missing,          // WritePasswordDocument
                                ref missing,          // WritePasswordTemplate
                                ref missing,          // Format
                                ref missing,          // Encoding
                                ref missing,          // Visible
                                ref missing,          // OpenAndRepair
                                ref missing,          // DocumentDirection
                                ref NoEncodingDialog, // NoEncodingDialog
                                ref missing);         // XMLTransform
                }
                catch (Exception e)
                {
                    if (UserSession.langIsFarsi)
                        throw new Exception(String.Format("خطا حين باز کردن فايل Microsoft Word. '{0}'", e.Message), e);
                    else
                        throw new Exception(String.Format("Error while opening Microsoft Word. '{0}'", e.Message), e);
                }
                // Signals only after Doc is assigned, so PrepareDoc resumes with the document
                // open.
                SyncEvent.Set();
            }
            catch (Exception e)
            {
                // Stored before Set, so PrepareDoc sees the error as soon as it wakes.
                CreateDocError = e;
                SyncEvent.Set();
            }
        }

        private void ReleaseDoc()
        {
            // False goes to every Close and Quit argument, so nothing is saved.
            Object t = false;
            if (Doc != null)
            {
                Doc.Close(ref t, ref t, ref t);
                if (Marshal.IsComObject(Doc)) Marshal.ReleaseComObject(Doc);
            }
            // The temp copy is deleted only after the document is closed, since Word may keep the
            // file locked while it is open.
            DeleteDoc();
            if (WordApp != null)
            {
                // Each step checks for null, because a timeout or failure can leave Doc or WordApp
                // unset.
                WordApp.Quit(ref t, ref t, ref t);
                if (Marshal.IsComObject(WordApp)) Marshal.ReleaseComObject(WordApp);
            }
        }

        private void DeleteDoc()
        {
            // File.Exists is false for a null path, so nothing is deleted when TempFile was never
            // set.
            if (File.Exists(TempFile))
                File.Delete(TempFile);
        }

        private void LoadRepFileFromFile(String AFileName)
        {
            byte[] tmpFileData;
            // FileMode.Open needs the file to exist already. Its whole content replaces
            // RepFile.FileData and RepFile.Size.
            FileStream fStream = new FileStream(AFileName, FileMode.Open);
            try
            {
                // Size is the stream length as Int32; Convert.ToInt32 throws for lengths over
                // Int32.MaxValue.
                RepFile.Size = Convert.ToInt32(fStream.Length);
                tmpFileData = new byte[RepFile.Size];
                fStream.Read(tmpFileData, 0, (int)fStream.Length);
                RepFile.FileData = tmpFileData;
            }
            finally
            {
                fStream.Close();
                fStream.Dispose();
            }
        }

        /// <summary>
        /// Takes the range from the start of AStartPage to the start of page AnEndPage+1, or to the
        /// end of the document when AnEndPage is its last page. For example, pages 2 to 3 run from
        /// the start of page 2 up to the start of page 4.
        /// </summary>
        private void SplitByPage(Int32 AStartPage, Int32 AnEndPage)
        {
            Object missing = Missing.Value;
            Object name = Missing.Value;
            Document newDoc;
            Range newDocRange;
            Object t;
            newDoc = null;
            try
            {
                // Starts as the whole content; Start and End are then moved to page boundaries
                // found through the selection.
                newDocRange = Doc.Content;

                // missing and t are reused as GoTo arguments: the item is a page, the direction is
                // absolute and t is the page number.
                missing = WdGoToItem.wdGoToPage;
                t = AStartPage;
                Object pageDirection = WdGoToDirection.wdGoToAbsolute;
                // GoTo moves WordApp.Selection and returns its range, of which only Start is kept.
                newDocRange.Start = WordApp.Selection.GoTo(ref missing, ref pageDirection, ref t, ref name).Start;
                t = AnEndPage + 1;
                newDocRange.End = WordApp.Selection.GoTo(ref missing, ref pageDirection, ref t, ref name).Start;
                // Past the last page GoTo stops at the start of the last page, so an end page that
                // is the last page runs to the end of the document.
                t = AnEndPage;
                // Example: in a 5-page document, pages 4 to 5 need GoTo 6, which lands at the
                // start of page 5. That is not past GoTo 5, so End becomes the document end. For
                // pages 2 to 3, GoTo 4 lies past GoTo 3, so it is kept.
                if (newDocRange.End <= WordApp.Selection.GoTo(ref missing, ref pageDirection, ref t, ref name).Start)
                    newDocRange.End = Doc.Content.End;

                // The blank document is added only after the pages are found, since it becomes the
                // active document that the selection moves in.
                missing = Missing.Value;
                // The fourth argument, false, is Visible, so the new document is not shown.
                newDoc = WordApp.Documents.Add(ref missing, ref missing, ref missing, false);
                // Assigning FormattedText copies the range's text together with its formatting.
                newDoc.Content.FormattedText = newDocRange;
                // The output goes to the temp folder with ~SPLT~ before the extension; name a and
                // extension .doc give a~SPLT~.doc.
                t = ReposTempFolder + RepFile.FileName + "~SPLT~" + RepFile.Extension;
                missing = Missing.Value;
                newDoc.SaveAs(
                        ref t,       //FileName
                        ref missing, //FileFormat
                        ref missing, //LockComments
                        ref missing, //Password
                        ref missing, //AddToRecentFiles
                        ref missing, //WritePassword
                        ref missing, //ReadOnlyRecommended
                        ref missing, //EmbedTrueTypeFonts
                        ref missing, //SaveNativePictureFormat
                        ref missing, //SaveFormsData
                        ref missing, //SaveAsAOCELetter
                        ref missing, //Encoding
                        ref missing, //InsertLineBreaks
                        ref missing, //AllowSubstitutions
                        ref missing, //LineEnding
                        ref missing  //AddBiDiMarks
                        );
                try
                {
                    // Closed without saving again, since SaveAs already wrote it and Word must let
                    // go of the file before it is read.
                    missing = false;
                    newDoc.Close(ref missing, ref missing, ref missing);
                    LoadRepFileFromFile(t.ToString());
                }
                finally
                {
                    // The split file is deleted whether or not reading it back succeeded.
                    File.Delete(t.ToString());
                }
            }
            finally
            {
                // newDoc is still null when a failure comes before Add, hence the check.
                if ((newDoc != null) && Marshal.IsComObject(newDoc)) Marshal.ReleaseComObject(newDoc);
            }
        }

        private void SplitByUnit(WdUnits AUnit, Int32 ACountFromStart)
        {
            Object missing = Missing.Value;
            // The blank document is added before the try, so it exists for the whole split.
            Document newDoc = WordApp.Documents.Add(ref missing, ref missing, ref missing, false);
            try
            {
                Range newDocRange = Doc.Content;
                // For units that ContentUnitCount does not handle, the count is -1. The range is
                // then collapsed to its start and its end moved forward by ACountFromStart.
                Int32 vUnitCount = ContentUnitCount(newDocRange, AUnit);
                // Example: with 10 paragraphs and ACountFromStart 3, t is -7. The end of the whole
                // content moves back 7 paragraphs, leaving the first 3.
                Object t = ACountFromStart - vUnitCount;
                if (vUnitCount < 0)
                {
                    newDocRange.End = newDocRange.Start;
                    t = ACountFromStart;
                }
                // missing holds the unit for MoveEnd and is set back to Missing.Value before
                // SaveAs.
                missing = AUnit;
                newDocRange.MoveEnd(ref missing, ref t);

                newDoc.Content.FormattedText = newDocRange;
                missing = Missing.Value;
                t = ReposTempFolder + RepFile.FileName + "~SPLT~" + RepFile.Extension;
                newDoc.SaveAs(
                        ref t,       //FileName
                        ref missing, //FileFormat
                        ref missing, //LockComments
                        ref missing, //Password
                        ref missing, //AddToRecentFiles
                        ref missing, //WritePassword
                        ref missing, //ReadOnlyRecommended
                        ref missing, //EmbedTrueTypeFonts
                        ref missing, //SaveNativePictureFormat
                        ref missing, //SaveFormsData
                        ref missing, //SaveAsAOCELetter
                        ref missing, //Encoding
                        ref missing, //InsertLineBreaks
                        ref missing, //AllowSubstitutions
                        ref missing, //LineEnding
                        ref missing  //AddBiDiMarks
                        );
                try
                {
                    missing = false;
                    newDoc.Close(ref missing, ref missing, ref missing);
                    LoadRepFileFromFile(t.ToString());
                }
                finally
                {
                    File.Delete(t.ToString());
                }
            }
            finally
            {
                // newDoc is not null here, since Add ran before the try.
                if (Marshal.IsComObject(newDoc)) Marshal.ReleaseComObject(newDoc);
            }
        }

        /// <summary>
        /// Word's text of the whole main content, without formatting.
        /// </summary>
        private String GetText()
        {
            return Doc.Content.Text;
        }

        /// <summary>
        /// Counts only characters, words, sentences and paragraphs. Any other unit gives -1, which
        /// SplitByUnit treats as counting forward from the start.
        /// </summary>
        private static Int32 ContentUnitCount(Range AContent, WdUnits AUnitKind)
        {
            Int32 count;
            switch (AUnitKind)
            {
                case WdUnits.wdCharacter: count = AContent.Characters.Count;
                    break;
                case WdUnits.wdWord: count = AContent.Words.Count;
                    break;
                case WdUnits.wdSentence: count = AContent.Sentences.Count;
                    break;
                case WdUnits.wdParagraph: count = AContent.Paragraphs.Count;
                    break;
                default: count = -1;
                    break;
            }
            return count;
        }

        /// <summary>
        /// Maps 1 to 6 onto character, word, sentence, paragraph, line and story. Any other number,
        /// including 0 or a negative one, falls back to character; line and story get -1 from
        /// ContentUnitCount.
        /// </summary>
        public static WdUnits IntToWDUnits(Int32 AnInt)
        {
            WdUnits wdUnit;
            switch (AnInt)
            {
                case 1: wdUnit = WdUnits.wdCharacter;
                    break;
                case 2: wdUnit = WdUnits.wdWord;
                    break;
                case 3: wdUnit = WdUnits.wdSentence;
                    break;
                case 4: wdUnit = WdUnits.wdParagraph;
                    break;
                case 5: wdUnit = WdUnits.wdLine;
                    break;
                case 6: wdUnit = WdUnits.wdStory;
                    break;
                default: wdUnit = WdUnits.wdCharacter;
                    break;
            }
            return wdUnit;
        }
    }
}
