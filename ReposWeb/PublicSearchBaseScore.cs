/// <summary>
/// Float base scores: description 2.0, tag 1.0 and full text 0.0.
/// </summary>
public static class PublicSearchBaseScore
{
    public const float psbsDescription = 2.0f;
    public const float psbsTag = 1.0f;
    public const float psbsFullText = 0.0f;
}
