using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Pelvera.SharePoint.Core
{
    /// <summary>
    /// Field names and values in the text forms of SharePoint's remote procedure calls (owssvr.dll),
    /// where several values are joined by ";#" and a ";" inside a value is written ";;".
    /// </summary>
    public static class RpcText
    {
        private const string RpcFieldPrefix = "urn:schemas-microsoft-com:office:office#";

        /// <summary>
        /// The name a field goes by in a call: "Title" gives "urn:schemas-microsoft-com:office:office#Title".
        /// </summary>
        public static string GetRpcInternalName(string internalName)
        {
            return RpcFieldPrefix + internalName;
        }

        /// <summary>
        /// The values of a multi-value text: ";#Red;#Blue;#" and "Red;#Blue" both give Red, Blue, and
        /// "7;#Alice Adams" gives 7, Alice Adams. ";;" stands for ";" inside a value; empty values are
        /// dropped, so a null or empty text gives none.
        /// </summary>
        public static string[] SplitRpcMultiValueString(string value)
        {
            List<string> values = new List<string>();
            StringBuilder current = new StringBuilder();
            string text = value ?? string.Empty;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == ';' && i + 1 < text.Length && text[i + 1] == ';')
                {
                    current.Append(';');
                    i++;
                }
                else if (text[i] == ';' && i + 1 < text.Length && text[i + 1] == '#')
                {
                    values.Add(current.ToString());
                    current.Clear();
                    i++;
                }
                else
                {
                    current.Append(text[i]);
                }
            }
            values.Add(current.ToString());
            return values.Where(v => v.Length > 0).ToArray();
        }
    }
}
