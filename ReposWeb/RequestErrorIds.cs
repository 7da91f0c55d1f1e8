/*
 * Error ids grouped by hundreds: 1xx system, 2xx general and file retrieval, 3xx login and
 * session, 4xx database, 5xx Lucene search. Callers compare these numbers, so the values must stay
 * fixed.
 */
using System;

public static class RequestErrorIds
{
    public const Int32 SystemError = 100;
    public const Int32 LuceneAndDbDoNotMatch = 101;
    public const Int32 BaseParamsCouldNotBeRetrieved = 102;

    public const Int32 GeneralError = 200;
    public const Int32 ErrorInRetrievingFile = 201;

    public const Int32 LoginError = 300;
    public const Int32 InvalidSession = 301;
    public const Int32 UserNotValidForSearch = 302;
    public const Int32 InvalidUserNameOrPassword = 303;
    public const Int32 IPAddressIsRestricted = 304;

    /// <summary>
    /// Declared out of numeric order: 402 comes before 401.
    /// </summary>
    public const Int32 DataBaseError = 402;
    public const Int32 InvalidSQLQuery = 401;

    public const Int32 LuceneError = 500;
    public const Int32 TooManyContentTerms = 501;
    public const Int32 SerchXMLError = 502;
    
}
