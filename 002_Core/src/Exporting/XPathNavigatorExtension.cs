/*
 * Null-handling helpers for XPath navigators: one turns a missing node into an empty string, the
 * other throws ArgumentNullException naming the given parameter.
 */
using System;
using System.Xml.XPath;

namespace Core.Exporting
{
    public static class XPathNavigatorExtension
    {
        internal static string ValueOrEmpty(this XPathNavigator navi)
        {
            if (navi != null)
            {
                return navi.Value;
            }
            
            return string.Empty;
        }

        /// <summary>
        /// Returns the navigator itself, so calls can be chained.
        /// </summary>
        internal static XPathNavigator RequireNotNull(this XPathNavigator navi, string parameterName)
        {
            if (navi == null)
            {
                throw new ArgumentNullException(parameterName, Strings.XPathNavigatorIsNullError);
            }

            return navi;
        }
    }
}
