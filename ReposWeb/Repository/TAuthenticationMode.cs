/*
 * Two authentication modes, basic and Windows; authBasic, as value 0, is the default.
 */
namespace Repository
{
    public enum TAuthenticationMode
    {
        authBasic,
        authWindows
    }
}
