/*
 * Answers a request with the authentication mode stored in _obbera_SysInf, returned as XML.
 * GetResponse opens its own connection from the _ReposXP_DefaultConnectionString setting and reads
 * the first column of the first row; a value of 2 becomes
 * <Response><AuthMode>2</AuthMode></Response>. Any exception along the way is replaced by the
 * document that CreateErrorResult builds, and HandleRequest writes the resulting XML to the
 * response.
 */
using System;
using System.Xml;
using System.Web;
using System.Data.SqlClient;
using System.Configuration;


namespace RequestHandling
{
    public class AuthModeRequestHandler : RequestHandler
    {
        public AuthModeRequestHandler()
        {
        }

        private XmlDocument GetResponse(HttpRequest request)
        {
            XmlDocument retDoc;
            try
            {
                retDoc = new XmlDocument();
                retDoc.LoadXml("<Response/>");
                XmlNode rootNode = retDoc.DocumentElement.AppendChild(retDoc.CreateElement("AuthMode"));
                SqlConnection sqlCon =
                    new SqlConnection(
                        ConfigurationManager.ConnectionStrings["_ReposXP_DefaultConnectionString"].ConnectionString);
                sqlCon.Open();
                try
                {
                    SqlCommand sqlCmd = new SqlCommand();
                    sqlCmd.Connection = sqlCon;
                    sqlCmd.CommandText = "Select nsasys_AutheMode from _obbera_SysInf";
                    SqlDataReader sqlReader = sqlCmd.ExecuteReader();
                    // If the table has no rows, GetInt32 below throws, and the outer catch returns
                    // an error document instead.
                    sqlReader.Read();
                    try
                    {
                        rootNode.InnerText = sqlReader.GetInt32(0).ToString();
                    }
                    finally
                    {
                        sqlReader.Close();
                    }
                }
                finally
                {
                    sqlCon.Close();
                }
            }
            catch (Exception E)
            {
                retDoc = CreateErrorResult(E);
            }
            return retDoc;
        }

        public override void HandleRequest(HttpContext context)
        {
            context.Response.Write(GetResponse(context.Request).OuterXml);
        }
    }
}
