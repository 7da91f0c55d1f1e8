/*
 * Builds one search condition from the FieldName, Op, LOp and Value attributes of an XML node.
 */
using System.Xml;

namespace RequestProcessor
{
    public class SearchQueryTerm
    {
        private string m_FieldName;
        private string m_Operator;
        private string m_LogicalOperator;
        private string m_Value;
        public string FieldName
        {
            get { return m_FieldName; }
            set { m_FieldName = value; }
        }
        public string Operator
        {
            get { return m_Operator; }
            set { m_Operator = value; }
        }
        public string LogicalOperator
        {
            get { return m_LogicalOperator; }
            set { m_LogicalOperator = value; }
        }
        public string Value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }

        /// <summary>
        /// A missing or empty Op becomes "=" and a missing or empty LOp becomes "AND", while
        /// FieldName and Value stay null when absent. For example, a node with FieldName="Title"
        /// and Value="x" gives the term Title = x joined with AND. Operator values are not checked.
        /// xmlNode must be an element, because XmlNode.Attributes is null for other node kinds and
        /// the first lookup then throws.
        /// </summary>
        public SearchQueryTerm(XmlNode xmlNode)
        {
            XmlAttribute xmlAttr = xmlNode.Attributes["FieldName"];
            if (xmlAttr != null)
            {
                m_FieldName = xmlAttr.Value;
            }
            xmlAttr = xmlNode.Attributes["Op"];
            if (xmlAttr != null)
            {
                m_Operator = xmlAttr.Value;
            }
            if (string.IsNullOrEmpty(m_Operator))
            {
                m_Operator = "=";
            }
            xmlAttr = xmlNode.Attributes["LOp"];
            if (xmlAttr != null)
            {
                m_LogicalOperator = xmlAttr.Value;
            }
            if(string.IsNullOrEmpty(m_LogicalOperator))
            {
                m_LogicalOperator = "AND";
            }
            xmlAttr = xmlNode.Attributes["Value"];
            if (xmlAttr != null)
            {
                m_Value = xmlAttr.Value;
            }
        }
    }
}
