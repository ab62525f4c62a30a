/*
 * Converts objects to and from XML text with XmlSerializer and extracts single elements from a
 * larger document. Serialization always omits the XML declaration and indents with four spaces and
 * CRLF line breaks. It also maps the empty prefix to the empty namespace, so the root carries no
 * xmlns:xsi or xmlns:xsd attributes. The reading helpers never throw: any failure, from empty
 * input to a missing node or malformed XML, comes back as default(T), so callers must test for
 * null.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace AutoUpdater.Core
{
    public static class XmlUtil
    {
        /// <summary>
        /// Builds the serializer from the compile-time type T. A null argument throws
        /// NullReferenceException before anything is created.
        /// </summary>
        public static string Serializer<T>(this T obj)
        {
            if (obj == null) throw new NullReferenceException();

            var sb = new StringBuilder();
            var ns = new XmlSerializerNamespaces();
            ns.Add(string.Empty, string.Empty);
            var xs = new XmlSerializer(typeof(T));
            using (var xw = XmlWriter.Create(sb, new XmlWriterSettings()
            {
                OmitXmlDeclaration = true
                               ,
                Encoding = Encoding.UTF8
                               ,
                Indent = true
                               ,
                IndentChars = "    "
                               ,
                NewLineChars = "\r\n"
            }))
            {
                xs.Serialize(xw, obj, ns);
                return sb.ToString();
            }
        }


        /// <summary>
        /// The result is kept only when it is a T. Parse errors and type mismatches both yield
        /// default(T), which is null for reference types.
        /// </summary>
        public static T Deserialize<T>(this string xmlDocument)
        {
            using (var reader = new StringReader(xmlDocument))
            {
                try
                {
                    var serializer = new XmlSerializer(typeof(T));
                    var result = serializer.Deserialize(reader);
                    if (result is T) return (T)result;
                }
                catch (Exception)
                {
                }
                return default(T);
            }

        }

        public static string Serializer(this object obj)
        {
            // An argument typed as object binds to this overload rather than the generic one, so
            // the runtime type drives serialization and UTF-8 is passed explicitly.
            return Serializer(obj, Encoding.UTF8);
        }

        /// <summary>
        /// The writer is not wrapped in using, so the explicit Flush is what pushes buffered output
        /// into the StringBuilder before it is read. Serialization failures are rethrown unchanged.
        /// </summary>
        public static string Serializer(this object obj, Encoding encoding = null)
        {
            var stringBuilder = new StringBuilder();
            var xw = XmlWriter.Create(stringBuilder, new XmlWriterSettings()
            {
                OmitXmlDeclaration = true
                               ,
                Encoding = encoding ?? Encoding.UTF8
                               ,
                Indent = true
                               ,
                IndentChars = "    "
                               ,
                NewLineChars = "\r\n"
            });

            var ns = new XmlSerializerNamespaces();
            ns.Add(string.Empty, string.Empty);
            var xs = new XmlSerializer(obj.GetType());
            try
            {
                xs.Serialize(xw, obj, ns);
                xw.Flush();
            }
            catch (InvalidOperationException)
            {
                throw;
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Serializes through the object overload, encodes the text with the given encoding (UTF-8
        /// by default) and parses the bytes back into an XElement.
        /// </summary>
        public static XElement ToXElement(this object obj, Encoding encoding = null)
        {
            encoding = encoding ?? Encoding.UTF8;
            return XElement.Load(new MemoryStream(encoding.GetBytes(obj.Serializer())));
        }

        /// <summary>
        /// 将xml的一部分转化到对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="xmlDocument"></param>
        /// <param name="nodeName">为空则转化整个</param>
        /// <returns></returns>
        public static T NodeToObj<T>(this string xmlDocument, string nodeName)
        {
            // An empty or null xmlDocument throws into the local catch and returns default(T). A
            // non-empty nodeName deserializes only the first descendant element with that name; if
            // there is none, First throws and the result is again default(T).
            try
            {
                if (String.IsNullOrEmpty(xmlDocument))
                {
                    throw new ArgumentNullException("xmlDocument || nodeName", "is null ");
                }
                if (!String.IsNullOrEmpty(nodeName))
                {
                    return Deserialize<T>(XElement.Parse(xmlDocument).Descendants(nodeName).First().ToString());
                }
                else
                {
                    return Deserialize<T>(xmlDocument);
                }
            }
            catch (Exception)
            {
            }
            return default(T);

        }

        /// <summary>
        /// A null, empty or missing path returns default(T), as does any read error. Otherwise the
        /// file text goes through NodeToObj.
        /// </summary>
        public static T NodeToObjFromFile<T>(this string fileName, string nodeName)
        {
            try
            {
                if (String.IsNullOrEmpty(fileName))
                {
                    throw new ArgumentNullException("xmlDocument ", "is null ");
                }
                if (!File.Exists(fileName))
                {
                    throw new FileNotFoundException("", fileName);
                }
                return File.ReadAllText(fileName).NodeToObj<T>(nodeName);

            }
            catch (Exception)
            {
            }
            return default(T);

        }
    }
}
