namespace XPBroker
{
  /// <summary>
  /// RequestNos contains consts to be used instead of numbers as Request Number parameters
  /// </summary>
  public class RequestNos
  {
    #region consts
    /// <summary>
    /// Pass these instead of literals; changing a value changes the request made.
    /// </summary>
    public const int rxcCheckAuthentication = 103;
    public const int rxcCheckWebUserAccess  = 111;
    #endregion
  }
}
