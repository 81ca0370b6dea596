/*
 * Reading and writing helpers for XML. The Child*, Attribute* and reader Get* methods pull typed
 * values from elements, attributes and an XmlReader, returning a fixed default when the node is
 * missing. The element and attribute casts follow XmlConvert rules and throw on malformed text,
 * while ToBoolean and the TryParse-based methods fall back to a default instead. The serialization
 * methods wrap XmlSerializer to turn objects into an XElement or a string and back, and AsString
 * writes an element as compact text.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace BraneTro.Utils
{
    public static class XmlHelper
    {
        /// <summary>
        /// DesializeObject's serializers by type: XmlSerializer caches none built with a root
        /// override, and each one generates an assembly that is never unloaded.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, XmlSerializer> s_rootSerializers = new ConcurrentDictionary<Type, XmlSerializer>();

        public static bool ToBoolean(string value)
        {
            bool result;
            try
            {
                // Null or empty input gives false. XmlConvert accepts "true", "false", "1" and
                // "0"; anything else throws and is caught below.
                result = string.IsNullOrEmpty(value) ? false : XmlConvert.ToBoolean(value);
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        public static bool ChildBoolValue(this XElement root, string name)
        {
            var element = root.Element(name);
            // A missing child gives false, while a present child whose text is not a valid XML
            // boolean makes the cast throw.
            return (element != null) && ((bool)element);
        }

        public static bool ChildBoolValue(this XElement root, string name, bool defaultValue)
        {
            var element = root.Element(name);
            return (element != null) ? (bool)element : defaultValue;
        }

        public static string ChildStringValue(this XElement root, string name)
        {
            var element = root.Element(name);
            // A missing child gives an empty string rather than null.
            return (element != null) ? (string)element : string.Empty;
        }

        public static double ChildDoubleValue(this XElement root, string name)
        {
            var element = root.Element(name);
            // The cast parses with XmlConvert, so the text must use the invariant format
            // regardless of the current culture.
            return (element != null) ? (double)element : 0.0;
        }

        public static double ChildDoubleValue(this XElement root, string name, double defaultValue)
        {
            var element = root.Element(name);
            return (element != null) ? (double)element : defaultValue;
        }

        public static double? ChildNullableDoubleValue(this XElement root, string name)
        {
            var element = root.Element(name);
            // Empty or whitespace-only text is treated like a missing element and returns null,
            // instead of letting the cast throw.
            return ((element == null) || string.IsNullOrWhiteSpace(element.Value)) ? default(double?) : (double)element;
        }

        public static bool AttributeBoolValue(this XElement root, string name)
        {
            // A missing attribute yields false.
            return root.AttributeBoolValue(name, false);
        }

        public static bool AttributeBoolValue(this XElement root, string name, bool defaultValue)
        {
            var attribute = root.Attribute(name);
            return (attribute != null) ? (bool)attribute : defaultValue;
        }

        public static int AttributeIntValue(this XElement root, string name)
        {
            return root.AttributeIntValue(name, 0);
        }

        public static int AttributeIntValue(this XElement root, string name, int defaultValue)
        {
            var attribute = root.Attribute(name);
            // A missing attribute gives defaultValue, while a present attribute with non-integer
            // text makes the cast throw.
            return (attribute != null) ? (int)attribute : defaultValue;
        }

        public static double AttributeDoubleValue(this XElement root, string name)
        {
            var attribute = root.Attribute(name);
            return (attribute != null) ? (double)attribute : 0.0;
        }

        public static Version AttributeVersionValue(this XElement root, string name)
        {
            var attribute = root.Attribute(name);
            if (attribute == null) return null;

            Version result;
            // A missing attribute and an unparseable value such as "abc" both give null, while
            // "1.2.3" parses into a Version.
            return Version.TryParse(attribute.Value, out result) ? result : null;
        }

        public static T AttributeEnumValue<T>(this XElement root, string name)
            where T : struct
        {
            T result;
            // Casting a missing attribute to string yields null, which TryParse rejects, so the
            // result is default(T). This overload is case-sensitive and also accepts numeric
            // strings.
            return Enum.TryParse((string)root.Attribute(name), out result) ? result : default(T);
        }

        public static bool GetBoolAttribute(this XmlReader reader, string name)
        {
            var attribute = reader.GetAttribute(name);
            bool value;
            // bool.TryParse accepts "true" or "false" in any letter case, but unlike the
            // XmlConvert-based helpers it rejects "1" and "0". A missing attribute gives null and
            // therefore false.
            return bool.TryParse(attribute, out value) ? value : false;
        }

        public static int GetIntAttribute(this XmlReader reader, string name)
        {
            var attribute = reader.GetAttribute(name);
            int value;
            // int.TryParse here uses the current culture; missing or non-numeric values give 0.
            return int.TryParse(attribute, out value) ? value : 0;
        }
        #region Serialization XML char table!

        public static XElement SerializeAsXElement(this object obj)
        {
            // Null input returns null.
            if (obj != null)
            {
                var xDocument = new XDocument();
                // The writer is disposed before Root is read, which flushes the serialized content
                // into xDocument.
                using (var xmlWriter = xDocument.CreateWriter())
                {
                    var type = obj.GetType();
                    var xmlSerializer = new XmlSerializer(type);
                    xmlSerializer.Serialize(xmlWriter, obj);
                }
                var root = xDocument.Root;
                if (root != null)
                {
                    // Detaching the root from the temporary document means the returned element
                    // has no parent.
                    root.Remove();
                    return root;
                }
            }
            return null;
        }

        public static string SerializeAsString(this object obj)
        {
            // obj must not be null, since GetType is called on it. A StringWriter reports UTF-16
            // encoding, so the XML declaration written at the top says utf-16.
            var sw = new StringWriter();
            var type = obj.GetType();
            var xmlSerializer = new XmlSerializer(type);
            xmlSerializer.Serialize(sw, obj);
            return sw.ToString();
        }

        public static T LoadObject<T>(XElement root)
            where T : class
        {
            var type = typeof(T);
            var xmlSerializer = new XmlSerializer(type);
            // Reads straight from the element tree without turning it into text first.
            var xmlReader = root.CreateReader();
            return xmlSerializer.Deserialize(xmlReader) as T;
        }

        public static object LoadObject(XElement root, Type type)
        {
            var xmlSerializer = new XmlSerializer(type);
            var xmlReader = root.CreateReader();
            return xmlSerializer.Deserialize(xmlReader);
        }

        public static T FromXElement<T>(this XElement xElement)
        {
            // Unlike LoadObject, this round-trips the element through its string form, encoded as
            // UTF-8 bytes, before deserializing.
            using (var xmlStream = new MemoryStream(Encoding.UTF8.GetBytes(xElement.ToString())))
            {
                var xs = new XmlSerializer(typeof(T));
                return (T)xs.Deserialize(xmlStream);
            }
        }

        public static T DesializeObject<T>(string str)
            where T : class
        {
            var type = typeof(T);
            // The root element name is forced to the type's Name, overriding any XmlRoot attribute
            // on T, and IsNullable lets an xsi:nil root deserialize to null.
            var xRoot = new XmlRootAttribute { ElementName = type.Name, IsNullable = true };
            var serializer = s_rootSerializers.GetOrAdd(type, t => new XmlSerializer(t, xRoot));
            var sr = new StringReader(str);
            return serializer.Deserialize(sr) as T;
        }
        #endregion

        /// <summary>
        /// Сохранение элемента как string
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public static string AsString(this XElement element)
        {
            var sb = new StringBuilder();
            // No indentation and no XML declaration, so the output is the element alone on one
            // line.
            var xmlWriterSettings = new XmlWriterSettings
            {
                Indent = false,
                OmitXmlDeclaration = true
            };
            using (var xmlWriter = XmlWriter.Create(sb, xmlWriterSettings))
            {
                element.Save(xmlWriter);
            }
            return sb.ToString();
        }
    }
}
