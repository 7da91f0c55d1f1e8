/// <summary>
/// Five distinct integer log-kind codes, numbered 0 through 4.
/// </summary>
public static class LogKindConsts
{
    public const int DownloadFile = 0;
    public const int DownloadThumbnail = 1;
    public const int PlayWithRealPlayer = 2;
    public const int WebPageView = 3;
    public const int WebStreamView = 4;
}
