/*
 * Message texts that TFileProcessor throws for a percent over 100 and unusable thumbnail sizes.
 */
namespace FileProcessingTools.Units
{
    public class FileProcessingTools
    {
        public const string sInvalidPercent = "درصد تعيين شده نادرست مي\u200Cباشد.";
        public const string sThumbXYMustHaveValue = "پارامترهای تعيين اندازه تصوير تعيين نشده اند.";
    }
}
