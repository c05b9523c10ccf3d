using System;
using System.Collections;
using System.Xml;

/*
 * This produces an XML format message from the structured data
 * argument.
 */
namespace XMLHandler
{
    /// <summary>
    /// Wraps one XmlDocument that holds a single element, so XMLEncode can succeed only once per
    /// instance; a second call adds a second root and the document throws.
    /// </summary>
    public class XMLEncoder
    {
        ///////////////////////////////////////////////////////////////////
        // Declarations

        private XmlDocument doc;                // XML Document 
        private XmlNode MyNode = null;          // The XML node
        ///////////////////////////////////////////////////////////////////
        // Functions

        // Constructor
        public XMLEncoder() { doc = new XmlDocument(); }

        // Display the XML message
        public bool DisplayXMLMessage()
        {
            string XMLText = doc.InnerXml;
            Console.WriteLine("\nThe XML tag is {0}", XMLText);
            return true;
        }

        // Return the XML message in string format
        public string XMLToString()
        {
            return doc.InnerXml;
        }

        // Return the node in this class
        public XmlNode GetXMLNode() { return MyNode; }

        /////////////////////////////////////////////////////////////////
        // XML Encoding IO
        public bool XMLEncode(string TagName, Hashtable AttributeTable, string Payload)
        {

            // Create the node
            XmlNode node1 = doc.CreateElement(TagName);
            // Setting InnerText escapes markup characters, so the payload travels as text, never
            // as child elements.
            node1.InnerText = Payload;

            // Set the attributes of the tag                
            XmlAttribute Attrib;
            // Traverse th attribute table and add the attributes 
            foreach (DictionaryEntry entries in AttributeTable)
            {
                // Keys and values must be strings or the casts throw; a key that is not a valid
                // XML name makes CreateAttribute throw.
                Attrib = doc.CreateAttribute((string)entries.Key);
                Attrib.Value = (string)entries.Value;
                // Hashtable order is not defined, so attribute order in the output can vary
                // between runs.
                node1.Attributes.Append(Attrib);
            }
            // Create the node in the XML
            doc.AppendChild(node1);
            return true;
        }
    }
}
