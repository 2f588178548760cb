/*
 * Keeps a list of recently used connections in an XML file, one item element per URL with title,
 * connection date, user name, authentication and connection type attributes. One XmlDocument field
 * is shared by all four methods, so GetRecents must run first: it loads the file or builds an
 * empty document. IsExists and AddRecentItem then read and extend that document in memory, and
 * SaveRecents writes it back to the same location. Every method catches its own exceptions and
 * logs them instead of throwing.
 */
namespace Metadata_Manager.Utilities
{
    using System;
    using Pelvera.Windows.Logging;

    public class Common
    {
        /// <summary>
        /// Lives as long as this instance, so changes made by AddRecentItem stay in memory until
        /// SaveRecents writes them.
        /// </summary>
        System.Xml.XmlDocument document = new System.Xml.XmlDocument();
        public System.Xml.XmlDocument GetRecents()
        {
            try
            {
                // If the file holds malformed XML, the load failure is logged and the same
                // document object is still returned to the caller.
                if (System.IO.File.Exists(global::Common.Product.RecentsLocation))
                {
                    document.Load(global::Common.Product.RecentsLocation);
                }
                else
                {
                    // A new document gets a UTF-8 declaration and an empty root element, so later
                    // XPath queries match nothing and appends have a parent.
                    System.Xml.XmlNode declaration = document.CreateXmlDeclaration("1.0", "UTF-8", null);
                    document.AppendChild(declaration);
                    System.Xml.XmlNode rootNode = document.CreateElement("root");
                    document.AppendChild(rootNode);
                }
            }
            catch (Exception exception)
            {
                LogService.ActiveLogWriter.WriteLine(System.Guid.Empty, "DMM", "Exception while getting recents: {0}", exception.Message);
            }
            return document;
        }

        public bool IsExists(string URL)
        {
            bool isExists = false;
            try
            {
                // Matching is an exact, case-sensitive comparison on the URL attribute, and items
                // without that attribute are skipped.
                foreach (System.Xml.XmlNode item in document.SelectNodes("//root/item"))
                {
                    System.Xml.XmlAttribute urlAttribute = item.Attributes["URL"];
                    if (urlAttribute != null && urlAttribute.Value == URL)
                    {
                        isExists = true;
                        break;
                    }
                }
            }
            catch (Exception exception)
            {
                LogService.ActiveLogWriter.WriteLine(System.Guid.Empty, "DMM", "Exception while getting recent items index: {0}", exception.Message);
            }
            return isExists;
        }

        public bool AddRecentItem(string URL, string title, string dateConnected, string userName, string authentication, string connectionType)
        {
            bool isAdded = true;
            try
            {
                // Duplicates are detected by URL alone, and the stored fields of an existing entry
                // are left unchanged.
                if (!IsExists(URL))
                {
                    // DocumentElement is null until GetRecents has run, so calling this first
                    // throws, logs the error and returns false.
                    System.Xml.XmlElement root = document.DocumentElement;
                    System.Xml.XmlNode itemNode = document.CreateElement("item");
                    System.Xml.XmlAttribute urlAttribute = document.CreateAttribute("URL");
                    urlAttribute.Value = URL;
                    itemNode.Attributes.Append(urlAttribute);

                    System.Xml.XmlAttribute titleAttribute = document.CreateAttribute("Title");
                    titleAttribute.Value = title;
                    itemNode.Attributes.Append(titleAttribute);

                    System.Xml.XmlAttribute dateConnectedAttribute = document.CreateAttribute("DateConnected");
                    dateConnectedAttribute.Value = dateConnected;
                    itemNode.Attributes.Append(dateConnectedAttribute);

                    System.Xml.XmlAttribute userNameAttribute = document.CreateAttribute("UserName");
                    userNameAttribute.Value = userName;
                    itemNode.Attributes.Append(userNameAttribute);

                    System.Xml.XmlAttribute authenticationAttribute = document.CreateAttribute("Authentication");
                    authenticationAttribute.Value = authentication;
                    itemNode.Attributes.Append(authenticationAttribute);

                    System.Xml.XmlAttribute connectionTypeAttribute = document.CreateAttribute("ConnectionType");
                    connectionTypeAttribute.Value = connectionType;
                    itemNode.Attributes.Append(connectionTypeAttribute);

                    // The change is made only in memory, and SaveRecents must be called to persist
                    // it.
                    root.AppendChild(itemNode);
                }
            }
            catch (Exception exception)
            {
                LogService.ActiveLogWriter.WriteLine(System.Guid.Empty, "DMM", "Exception while adding recent item: {0}", exception.Message);
                isAdded = false;
            }
            // True is returned also when the URL was already listed.
            return isAdded;
        }

        public void SaveRecents()
        {
            try
            {
                // The whole document overwrites the recents file, and failures such as a missing
                // folder are only logged.
                document.Save(global::Common.Product.RecentsLocation);
            }
            catch (Exception exception)
            {
                LogService.ActiveLogWriter.WriteLine(System.Guid.Empty, "DMM", "Exception while saving recents: {0}", exception.Message);
            }
        }
    }
}
