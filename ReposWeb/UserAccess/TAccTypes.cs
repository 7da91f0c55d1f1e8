/*
 * Three access types; atAllow, as value 0, is the default.
 */
namespace UserAccess
{
    public enum TAccTypes
    {
        atAllow,
        atDeny,
        atLimited
    }
}
