// Stand-in for the Microsoft Word automation interop (namespace Word) that OfficeProcessors.TWordProcessor calls: a plain-text document model.
using System;
using System.IO;
using System.Text;

namespace Word
{
    public enum WdUnits
    {
        wdCharacter = 1,
        wdWord = 2,
        wdSentence = 3,
        wdParagraph = 4,
        wdLine = 5,
        wdStory = 6
    }

    public enum WdGoToItem
    {
        wdGoToPage = 1
    }

    public enum WdGoToDirection
    {
        wdGoToAbsolute = 1
    }

    public class ApplicationClass
    {
        private readonly Documents m_Documents;
        private readonly Selection m_Selection;

        // The document the selection works in: the last one opened with Documents.Open.
        internal Document ActiveDocument;

        public ApplicationClass()
        {
            m_Documents = new Documents(this);
            m_Selection = new Selection(this);
        }

        public Documents Documents { get { return m_Documents; } }
        public Selection Selection { get { return m_Selection; } }

        public void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
            ActiveDocument = null;
        }
    }

    public class Documents
    {
        private readonly ApplicationClass App;

        internal Documents(ApplicationClass AApp)
        {
            App = AApp;
        }

        /// <summary>
        /// Reads the file as plain UTF-8 text. Only FileName is used.
        /// </summary>
        public Document Open(ref object FileName, ref object ConfirmConversions, ref object ReadOnly,
            ref object AddToRecentFiles, ref object PasswordDocument, ref object PasswordTemplate,
            ref object Revert, ref object WritePasswordDocument, ref object WritePasswordTemplate,
            ref object Format, ref object Encoding, ref object Visible, ref object OpenAndRepair,
            ref object DocumentDirection, ref object NoEncodingDialog, ref object XMLTransform)
        {
            Document doc = new Document(App, File.ReadAllText(FileName.ToString(), System.Text.Encoding.UTF8));
            App.ActiveDocument = doc;
            return doc;
        }

        /// <summary>
        /// A new empty document; it does not take the selection.
        /// </summary>
        public Document Add(ref object Template, ref object NewTemplate, ref object DocumentType, object Visible)
        {
            return new Document(App, "");
        }
    }

    public class Document
    {
        private readonly ApplicationClass App;
        internal string Text;

        internal Document(ApplicationClass AApp, string AText)
        {
            App = AApp;
            Text = AText;
        }

        public Range Content
        {
            get { return new Range(this, 0, Text.Length); }
        }

        /// <summary>
        /// Writes the document's text to FileName as UTF-8. Only FileName is used.
        /// </summary>
        public void SaveAs(ref object FileName, ref object FileFormat, ref object LockComments,
            ref object Password, ref object AddToRecentFiles, ref object WritePassword,
            ref object ReadOnlyRecommended, ref object EmbedTrueTypeFonts, ref object SaveNativePictureFormat,
            ref object SaveFormsData, ref object SaveAsAOCELetter, ref object Encoding,
            ref object InsertLineBreaks, ref object AllowSubstitutions, ref object LineEnding,
            ref object AddBiDiMarks)
        {
            File.WriteAllText(FileName.ToString(), Text, new UTF8Encoding(false));
        }

        /// <summary>
        /// Changes are never written back here; saving is done with SaveAs.
        /// </summary>
        public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
            if (App.ActiveDocument == this)
                App.ActiveDocument = null;
        }
    }

    public class Selection
    {
        // A text without form feeds is cut into pages of this many lines.
        private const int LinesPerPage = 50;

        private readonly ApplicationClass App;

        internal Selection(ApplicationClass AApp)
        {
            App = AApp;
        }

        /// <summary>
        /// Goes to the start of page Count (What is a page, Which is absolute). Pages are split on
        /// form feeds ('\f'); a text without any is cut every LinesPerPage lines. Page 1 or less is
        /// the start of the text, a page past the last one is its end.
        /// </summary>
        public Range GoTo(ref object What, ref object Which, ref object Count, ref object Name)
        {
            Document doc = App.ActiveDocument;
            string text = doc.Text;
            bool formFeeds = text.IndexOf('\f') >= 0;
            int page = Convert.ToInt32(Count);
            int pageNo = 1;
            int lineNo = 0;
            int pos = 0;
            while (pageNo < page && pos < text.Length)
            {
                pos++;
                if (pos == text.Length)
                    break;
                if (formFeeds)
                {
                    if (text[pos - 1] == '\f')
                        pageNo++;
                }
                else if (Range.IsUnitStart(text, pos, WdUnits.wdLine) && ++lineNo % LinesPerPage == 0)
                    pageNo++;
            }
            return new Range(doc, pos, pos);
        }
    }

    /// <summary>
    /// Counts of one unit in a range.
    /// </summary>
    public class Units
    {
        private readonly int m_Count;

        internal Units(int ACount)
        {
            m_Count = ACount;
        }

        public int Count { get { return m_Count; } }
    }

    /// <summary>
    /// A span [Start, End) of a document's text. Units of the plain text: a character is one char;
    /// a word starts at a non-space after a space; a paragraph and a line both start after a line
    /// break; a sentence starts at a paragraph start or at a non-space after spaces that follow
    /// '.', '!', '?' or '؟'; the story is the whole text.
    /// </summary>
    public class Range
    {
        private readonly Document Doc;

        internal Range(Document ADoc, int AStart, int AEnd)
        {
            Doc = ADoc;
            Start = AStart;
            End = AEnd;
        }

        public int Start { get; set; }
        public int End { get; set; }

        public string Text
        {
            get { return Doc.Text.Substring(Start, End - Start); }
        }

        /// <summary>
        /// Setting it replaces this range's text with the given range's text.
        /// </summary>
        public Range FormattedText
        {
            get { return this; }
            set
            {
                string text = value.Text;
                Doc.Text = Doc.Text.Substring(0, Start) + text + Doc.Text.Substring(End);
                End = Start + text.Length;
            }
        }

        public Units Characters { get { return new Units(CountUnits(WdUnits.wdCharacter)); } }
        public Units Words { get { return new Units(CountUnits(WdUnits.wdWord)); } }
        public Units Sentences { get { return new Units(CountUnits(WdUnits.wdSentence)); } }
        public Units Paragraphs { get { return new Units(CountUnits(WdUnits.wdParagraph)); } }

        /// <summary>
        /// Moves End by Count units (back when negative), never before Start nor past the end of
        /// the text. Returns the number of units moved, negative when moved back.
        /// </summary>
        public int MoveEnd(ref object Unit, ref object Count)
        {
            WdUnits unit = (WdUnits)Unit;
            int count = Convert.ToInt32(Count);
            string text = Doc.Text;
            int moved = 0;
            int pos = End;
            while (moved > count && pos > Start)
            {
                pos--;
                while (pos > Start && !IsUnitStart(text, pos, unit))
                    pos--;
                moved--;
            }
            while (moved < count && pos < text.Length)
            {
                pos++;
                while (pos < text.Length && !IsUnitStart(text, pos, unit))
                    pos++;
                moved++;
            }
            End = pos;
            return moved;
        }

        private int CountUnits(WdUnits AUnit)
        {
            if (End <= Start)
                return 0;
            string text = Doc.Text;
            int count = 1;
            for (int i = Start + 1; i < End; i++)
                if (IsUnitStart(text, i, AUnit))
                    count++;
            return count;
        }

        internal static bool IsUnitStart(string AText, int AIndex, WdUnits AUnit)
        {
            if (AIndex == 0)
                return true;
            char prev = AText[AIndex - 1];
            bool lineStart = prev == '\n' || (prev == '\r' && AText[AIndex] != '\n');
            switch (AUnit)
            {
                case WdUnits.wdCharacter:
                    return true;
                case WdUnits.wdWord:
                    return !Char.IsWhiteSpace(AText[AIndex]) && Char.IsWhiteSpace(prev);
                case WdUnits.wdSentence:
                    if (lineStart)
                        return true;
                    if (Char.IsWhiteSpace(AText[AIndex]) || !Char.IsWhiteSpace(prev))
                        return false;
                    int i = AIndex - 1;
                    while (i > 0 && Char.IsWhiteSpace(AText[i]))
                        i--;
                    return ".!?؟".IndexOf(AText[i]) >= 0;
                case WdUnits.wdParagraph:
                case WdUnits.wdLine:
                    return lineStart;
                default:
                    return false;
            }
        }
    }
}
