using System;
using System.Collections.Generic;
using System.Xml;
using Pelvera.Windows.Logging;

namespace Metadata_Manager.Windows
{
    /// <summary>
    /// The addresses connected to before, as the connect window suggests them.
    /// </summary>
    public static class IEHistory
    {
        /// <summary>
        /// The URL of every recorded recent connection (Utilities.Common's recents), oldest
        /// first; empty when none is recorded.
        /// </summary>
        public static List<string> GetHistory()
        {
            List<string> history = new List<string>();
            try
            {
                XmlDocument recents = new Utilities.Common().GetRecents();
                foreach (XmlNode item in recents.SelectNodes("//root/item"))
                {
                    XmlAttribute url = item.Attributes["URL"];
                    if (url != null)
                    {
                        history.Add(url.Value);
                    }
                }
            }
            catch (Exception exception)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "Metadata Manager Windows Client", "GetHistory", exception.Message);
            }
            return history;
        }
    }
}
