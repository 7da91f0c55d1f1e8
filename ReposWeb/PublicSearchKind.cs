/// <summary>
/// Search kind codes: -1 for all, then 0 to 2 for description, tag and full text.
/// </summary>
public static class PublicSearchKind
{
    public const int pskAll = -1;
    public const int pskDescription = 0;
    public const int pskTag = 1;
    public const int pskFullText = 2;
}
