/// <summary>
/// Two integer constants: application id 3 and application version 702.
/// </summary>
public static class ApplicationConsts
{
    public const int _RepositoryXpApplicationId = 3;
    public const int _RepositoryXpApplicationVersion = 702;
}
