/*
 * Holds one positioned word of a paged document: its text, its page number, two coordinate pairs
 * and two integer classifications, all fixed at construction. The kind and display-kind constants
 * come in two forms: plain codes, and single-bit masks that can be combined with OR.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace WebPageView
{
    public class WPVLabel
    {
        public const int WPVLabelKind_FreeText      = 0;
        public const int WPVLabelKind_ManualLabel   = 1;
        public const int WPVLabelKind_BookMark      = 2;

        /// <summary>
        /// Each mask is 1 shifted left by the matching code: FreeText 0 gives 1, ManualLabel 1
        /// gives 2 and BookMark 2 gives 4, so FreeText|BookMark is 5. The display-kind masks follow
        /// the same rule, and both AllMask constants are zero.
        /// </summary>
        public const int WPVLabelKind_AllMask           = 0x00000000;
        public const int WPVLabelKind_FreeTextMask      = 0x00000001;
        public const int WPVLabelKind_ManualLabelMask   = 0x00000002;
        public const int WPVLabelKind_BookMarkMask      = 0x00000004;

        public const int WPVLabelDisplayKind_NonDisplayable = 0;
        public const int WPVLabelDisplayKind_HardPrint      = 1;
        public const int WPVLabelDisplayKind_HintDisplay    = 2;

        public const int WPVLabelDisplayKind_AllMask                = 0x00000000;
        public const int WPVLabelDisplayKind_NonDisplayableMask     = 0x00000001;
        public const int WPVLabelDisplayKind_HardPrintMask          = 0x00000002;
        public const int WPVLabelDisplayKind_HintDisplayMask        = 0x00000004;
        
        private string  FWord;
        private int     FPageNumber;
        private int     FX0;
        private int     FY0;
        private int     FX1;
        private int     FY1;
        private int     FKind;
        private int     FDisplayKind;
        public string   Word            { get { return FWord; } }
        public int      PageNumber      { get { return FPageNumber; } }
        public int      X0              { get { return FX0; } }
        public int      Y0              { get { return FY0; } }
        public int      X1              { get { return FX1; } }
        public int      Y1              { get { return FY1; } }

        /// <summary>
        /// Values are stored as given. Nothing checks the order of the coordinates, or that the
        /// kind and display kind are among the constants above.
        /// </summary>
        public WPVLabel(string AWord, int APageNumber, int AX0, int AY0, int AX1, int AY1, int AKind, int ADisplayKind)
        {
            FWord = AWord;
            FPageNumber = APageNumber;
            FX0 = AX0;
            FY0 = AY0;
            FX1 = AX1;
            FY1 = AY1;
            FKind = AKind;
            FDisplayKind = ADisplayKind;
        }
    }
}
