/*
 * Turns an object into XML, encrypts the text with AES, and writes it to a file; the reverse
 * method reads, decrypts and deserializes it. Both directions use the same fixed key, IV,
 * iteration count, password and key size, so a file can be read back only if those values match
 * when it was written. Errors are logged and swallowed in both directions: a failed write leaves
 * no signal for the caller, and a failed read returns the type's default value.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Pelvera.Windows.Application.Text;
using Pelvera.Windows.Logging;

namespace Common
{
    /// <summary>Manager to serialize and deserialize an object as encrypted XML</summary>
    public sealed class XmlSerializationManager<T>
    {
        /// <summary>Serialize</summary>
        /// <param name="serializableObject">Serializable object</param>
        /// <param name="absoluteFilePath">Physical file path in which the object to be stored</param>
        public static void SerializeSecured(T serializableObject, string absoluteFilePath)
        {
            try
            {
                string serializedText;
                using (MemoryStream stream = new MemoryStream())
                {
                    XmlWriterSettings writerSettings = new XmlWriterSettings
                    {
                        Indent = true,
                        OmitXmlDeclaration = false,
                        Encoding = Encoding.UTF8,
                        NamespaceHandling = NamespaceHandling.OmitDuplicates,
                        CheckCharacters = false,
                    };
                    using (XmlWriter writer = XmlWriter.Create(stream, writerSettings))
                    {
                        AttributeCollection attributes = TypeDescriptor.GetAttributes(typeof(T));
                        XmlSerializerNamespaces ns = new XmlSerializerNamespaces();

                        // Only the first XmlType namespace is used, and it becomes the default
                        // namespace, so elements are written without a prefix.
                        foreach (var xta in attributes.OfType<XmlTypeAttribute>())
                        {
                            ns.Add("", xta.Namespace);
                            break;
                        }

                        XmlSerializer x = new XmlSerializer(typeof(T));
                        x.Serialize(writer, serializableObject, ns);
                        writer.Flush();
                        writer.Close();
                    }
                    var rawText = Encoding.UTF8.GetString(stream.ToArray());
                    // These values must stay the same as those in DeserializeSecured; changing
                    // them here makes existing files unreadable.
                    var key = "<encryption-key>";
                    var iv = "<encryption-iv>";
                    var iteration = 2;
                    var password = @"<encryption-password>";
                    int keysize = 256; 
                    serializedText = Cryptographer.AesEncrypt(rawText, key, iv, iteration, password, keysize);
                }

                if (serializedText != null)
                {
                    // An existing file is truncated and overwritten, and a new file is created
                    // otherwise. If encryption returns null, the file is left untouched.
                    using (FileStream fs = new FileStream(absoluteFilePath, File.Exists(absoluteFilePath) ? FileMode.Truncate : FileMode.CreateNew))
                    {
                        using (StreamWriter writer = new StreamWriter(fs))
                        {
                            {
                                writer.Write(serializedText);
                                writer.Flush();
                                writer.Close();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Logs the file path and message and does not rethrow.
                LogService.ActiveLogWriter.WriteError(Guid.Empty, nameof(XmlSerializationManager<T>), nameof(SerializeSecured), absoluteFilePath, e.Message);
            }
        }

        /// <summary>
        /// Returns default(T), which is null for classes, when the file is missing, decryption
        /// gives null, or any step throws.
        /// </summary>
        public static T DeserializeSecured(string absoluteFilePath)
        {
            var result = default(T);

            try
            {
                if (File.Exists(absoluteFilePath))
                {
                    string serializedText = null;
                    using (FileStream stream = new FileStream(absoluteFilePath, FileMode.Open, FileAccess.Read))
                    {
                        using (var reader = new StreamReader(stream))
                        {
                            var rawtext = reader.ReadToEnd();
                            var key = "<encryption-key>";
                            var iv = "<encryption-iv>";
                            var iteration = 2;
                            var password = @"<encryption-password>";
                            int keysize = 256;
                            serializedText = Cryptographer.AesDecrypt(rawtext, key, iv, iteration, password, keysize);
                            reader.Close();
                        }
                    }

                    // Decrypted text is re-encoded as UTF-8 before XmlSerializer reads it,
                    // matching the encoding used when the file was written.
                    if (serializedText != null)
                    {
                        using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(serializedText)))
                        {
                            XmlSerializer x = new XmlSerializer(typeof(T));
                            result = (T)x.Deserialize(stream);
                            stream.Close();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, nameof(XmlSerializationManager<T>), nameof(DeserializeSecured), absoluteFilePath, e.Message);
            }

            return result;
        }
    }
}
