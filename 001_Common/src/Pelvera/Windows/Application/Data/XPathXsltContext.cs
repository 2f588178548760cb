using System;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace Pelvera.Windows.Application.Data
{
    /// <summary>
    /// Context for compiled XPath expressions (XPathExpression.SetContext): carries the namespace
    /// prefixes added with AddNamespace, so an expression can name elements of a namespaced
    /// document by prefix. It resolves no extension functions or variables; an expression that
    /// uses one fails when it is evaluated.
    /// </summary>
    public class XPathXsltContext : XsltContext
    {
        public XPathXsltContext()
        {
        }

        /// <summary>
        /// Whitespace-only text nodes are kept.
        /// </summary>
        public override bool Whitespace
        {
            get { return true; }
        }

        public override bool PreserveWhitespace(XPathNavigator node)
        {
            return true;
        }

        /// <summary>
        /// Documents are ordered by their base URIs.
        /// </summary>
        public override int CompareDocument(string baseUri, string nextbaseUri)
        {
            return string.CompareOrdinal(baseUri, nextbaseUri);
        }

        public override IXsltContextFunction ResolveFunction(string prefix, string name, XPathResultType[] argTypes)
        {
            return null;
        }

        public override IXsltContextVariable ResolveVariable(string prefix, string name)
        {
            return null;
        }
    }
}
