// Stand-in for MSXML2 (the COM XML DOM): the members XPBroker.XMLBroker calls, over System.Xml.
using System;
using System.Globalization;
using System.Xml;

namespace MSXML2
{
    public interface IXMLDOMNode
    {
        IXMLDOMNode appendChild(IXMLDOMNode newChild);
        IXMLDOMNode selectSingleNode(string queryString);
    }

    public interface IXMLDOMElement : IXMLDOMNode
    {
        void setAttribute(string name, object value);
        object getAttribute(string name);
    }

    public interface IXMLDOMParseError
    {
        int errorCode { get; }
        string reason { get; }
    }

    public interface IXMLDOMDocument2
    {
        bool resolveExternals { get; set; }
        string xml { get; }
        IXMLDOMElement documentElement { get; }
        IXMLDOMParseError parseError { get; }
        bool loadXML(string bstrXML);
        IXMLDOMElement createElement(string tagName);
    }

    public interface DOMDocument : IXMLDOMDocument2
    {
    }

    public class DOMDocumentClass : DOMDocument
    {
        private XmlDocument Doc = new XmlDocument();
        private ParseError Error = new ParseError(0, "");
        private bool m_ResolveExternals;

        public bool resolveExternals
        {
            get { return m_ResolveExternals; }
            set { m_ResolveExternals = value; }
        }

        public string xml
        {
            get { return Doc.OuterXml; }
        }

        public IXMLDOMElement documentElement
        {
            get { return Doc.DocumentElement == null ? null : new DOMElement(Doc.DocumentElement); }
        }

        public IXMLDOMParseError parseError
        {
            get { return Error; }
        }

        /// <summary>
        /// Replaces the document with the parsed text. On failure the document is left empty and
        /// parseError holds the reason, as MSXML does; nothing is thrown.
        /// </summary>
        public bool loadXML(string bstrXML)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = m_ResolveExternals ? new XmlUrlResolver() : null;
            try
            {
                doc.LoadXml(bstrXML);
            }
            catch (Exception e)
            {
                Doc = new XmlDocument();
                // errorCode holds the .NET exception's HResult and reason its message, unlike
                // MSXML, which reports its own parse error codes and texts.
                Error = new ParseError(e.HResult, e.Message);
                return false;
            }
            Doc = doc;
            Error = new ParseError(0, "");
            return true;
        }

        public IXMLDOMElement createElement(string tagName)
        {
            return new DOMElement(Doc.CreateElement(tagName));
        }
    }

    internal class ParseError : IXMLDOMParseError
    {
        private readonly int m_ErrorCode;
        private readonly string m_Reason;

        internal ParseError(int AErrorCode, string AReason)
        {
            m_ErrorCode = AErrorCode;
            m_Reason = AReason;
        }

        public int errorCode { get { return m_ErrorCode; } }
        public string reason { get { return m_Reason; } }
    }

    internal class DOMNode : IXMLDOMNode
    {
        internal readonly XmlNode Node;

        internal DOMNode(XmlNode ANode)
        {
            Node = ANode;
        }

        public IXMLDOMNode appendChild(IXMLDOMNode newChild)
        {
            Node.AppendChild(((DOMNode)newChild).Node);
            return newChild;
        }

        public IXMLDOMNode selectSingleNode(string queryString)
        {
            XmlNode node = Node.SelectSingleNode(queryString);
            if (node == null)
                return null;
            if (node is XmlElement)
                return new DOMElement((XmlElement)node);
            return new DOMNode(node);
        }
    }

    internal class DOMElement : DOMNode, IXMLDOMElement
    {
        internal DOMElement(XmlElement AElement) : base(AElement)
        {
        }

        public void setAttribute(string name, object value)
        {
            ((XmlElement)Node).SetAttribute(name, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// A missing attribute gives DBNull, the null variant MSXML returns.
        /// </summary>
        public object getAttribute(string name)
        {
            XmlAttribute attr = ((XmlElement)Node).GetAttributeNode(name);
            return attr == null ? (object)DBNull.Value : attr.Value;
        }
    }
}
