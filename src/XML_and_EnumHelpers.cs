    using System;
using System.Security;
using System.Xml;

namespace DravoFen
{
    /// <summary>
    /// Static helpers shared by the SOAP client: enum-to-code lookup and parsing, merging and
    /// serializing of XmlDocument values.
    /// </summary>
    public static class XML_and_Enum_Helpers
    {
        /// <summary>
        /// Returns the first StringValue attribute on the enum member, or null when it has none. An
        /// enum value with no named member (a cast number) makes GetField return null.
        /// </summary>
        public static string StringValue_FromEnum(Enum value)
        {
            // Start with a null string as the return default.
            string output = null;
            // use reflection to fing the type of enum it is, ie: "AuthType".
            Type type = value.GetType();
            // Now, get the field info for that type.
            System.Reflection.FieldInfo fieldInfo = type.GetField(value.ToString());
            // Get attribute information about the custom StringValue attribute on the field.
            StringValue[] attribs = fieldInfo.GetCustomAttributes(typeof(StringValue), false) as StringValue[];
            // There can be other attributes attached so only proceed if there were some valid StringValue attribs.
            if (attribs.Length > 0)
            {
                // Assign the attributes Value property to the output.
                output = attribs[0].Value;
            }
            // Return the valid attribute value if succeeds or null if not.
            return output;
        }

        /// <summary>
        /// Appends copies of every child of XML2's root under XML1's root, changing and returning
        /// XML1. XML2 is left as it was. Both documents need a root element.
        /// </summary>
        public static XmlDocument mergeXML(XmlDocument XML1, XmlDocument XML2)
        {
            foreach (XmlNode oNode in XML2.DocumentElement.ChildNodes)
            {
                // A node from another document cannot be appended directly. The deep import copies
                // the whole subtree into XML1.
                XmlNode oXmlNode = XML1.ImportNode(oNode, true);
                XML1.DocumentElement.AppendChild(oXmlNode);
            }
            return XML1;
        }

        /// <summary>
        /// Never throws on bad input. A parse failure returns an &lt;error&gt; document holding the
        /// exception text and the input.
        /// </summary>
        public static XmlDocument StringToXML(string aString)
        {
            XmlDocument xmlDocument;
            try
            {
                xmlDocument = new XmlDocument();
                // A null resolver stops the parser from loading external DTDs or entities.
                xmlDocument.XmlResolver = null;
                xmlDocument.LoadXml(aString);
                return xmlDocument;
            }
            catch (Exception e)
            {
                string error = "<error>" + SecurityElement.Escape(e.ToString()) + "<errorMain>";
                // Tries the raw input first so well-formed markup stays markup, then the escaped
                // input, then a fixed message.
                return ErrorStringToXML(error + aString + "</errorMain></error>") ?? ErrorStringToXML(error + SecurityElement.Escape(aString) + "</errorMain></error>") ?? StringToXML("<error>Unknown Error.</error>");
            }
        }
        /// <summary>
        /// Same as StringToXML but returns null on failure, which lets the fallback chain above
        /// move on.
        /// </summary>
        private static XmlDocument ErrorStringToXML(string aString)
        {
            XmlDocument xmlDocument;
            try
            {
                xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.LoadXml(aString);
                return xmlDocument;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string XMLToString(XmlDocument anXMLDocument)
        {
            System.IO.StringWriter sw = new System.IO.StringWriter();
            XmlTextWriter xw = new XmlTextWriter(sw);
            anXMLDocument.WriteTo(xw);
            string aStr = sw.ToString();

            return aStr;
        }
    }
}
