using System;
using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Repository;

namespace FileProcessingTools
{
    /// <summary>
    /// Splits stored PDF files, as TWordProcessor splits Word documents.
    /// </summary>
    public static class PDFProcessors
    {
        /// <summary>
        /// Keeps pages AStartPage to AnEndPage (1-based, both included) of the file; the file's data
        /// and size are replaced. The split is done in memory, so the temporary folder is not used.
        /// </summary>
        public static void Split(TRepFile ARepFile, Int32 AStartPage, Int32 AnEndPage, String AReposTempFolder)
        {
            using (MemoryStream input = new MemoryStream(ARepFile.FileData))
            using (PdfDocument source = PdfReader.Open(input, PdfDocumentOpenMode.Import))
            using (PdfDocument result = new PdfDocument())
            using (MemoryStream output = new MemoryStream())
            {
                for (Int32 page = AStartPage; page <= AnEndPage; page++)
                    result.AddPage(source.Pages[page - 1]);
                result.Save(output, false);
                ARepFile.FileData = output.ToArray();
                ARepFile.Size = ARepFile.FileData.Length;
            }
        }
    }
}
