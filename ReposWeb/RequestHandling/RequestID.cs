/*
 * Request kinds as enum values numbered from 0, with UnknownRequest as the default value.
 */
namespace RequestHandling
{
    public enum RequestID
    {
        UnknownRequest,
        AuthModeRequest,
        LoginRequest,
        LogoutRequest,
        BaseParamsRequest,
        SearchRequest,
        GetFileRequest,
        FullRecordRequest,
        ExpandNodeRequest,
        GetSearchHistory
    }
}
