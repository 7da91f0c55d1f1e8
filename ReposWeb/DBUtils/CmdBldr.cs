using System;

namespace DBUtils
{
    /// <summary>
    /// Builds the literal parts of SQL command texts.
    /// </summary>
    public static class CmdBldr
    {
        /// <summary>
        /// The text as a quoted Unicode literal, its quotes doubled.
        /// </summary>
        public static string AddQouted(string AStr)
        {
            return "N'" + (AStr ?? "").Replace("'", "''") + "'";
        }

        /// <summary>
        /// NULL for an empty text, else the quoted text.
        /// </summary>
        public static string NullIfEmpty(string AStr)
        {
            return String.IsNullOrEmpty(AStr) ? "NULL" : AddQouted(AStr);
        }

        /// <summary>
        /// NULL for 0 (an unset key or value), else the number.
        /// </summary>
        public static string NullIfEmpty(int AValue)
        {
            return AValue == 0 ? "NULL" : AValue.ToString();
        }

        /// <summary>
        /// Appends a condition to a where clause, joined by the operator when the clause is not empty.
        /// </summary>
        public static void AddCond(ref string AWhere, string ACond, string AOperator)
        {
            if (String.IsNullOrEmpty(AWhere))
                AWhere = ACond;
            else
                AWhere = AWhere + " " + AOperator.Trim() + " " + ACond;
        }
    }
}
