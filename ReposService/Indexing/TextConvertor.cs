/*
 * Supplies the text to index for a repository file, taken directly from its FreeText value.
 */
using Microsoft.VisualBasic;
using Repository;

namespace Indexing
{
    class TextConvertor
    {
        public static string GetFileContent(TRepFile ARepFile)
        {
            return ARepFile.FreeText;
        }
    }
}
