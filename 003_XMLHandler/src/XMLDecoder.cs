using System.Collections;
using System.Xml;
using System;
using System.IO;

/*
 * This produces an data variables structure from the input XML 
 * message string. 
 */
namespace XMLHandler
{

    /// <summary>
    /// Keeps state from the last decode; the getters need XMLDecode to have run first, or root is
    /// null and they throw.
    /// </summary>
    public class XMLDecoder
    {

        ///////////////////////////////////////////////////////////////////
        // Declarations

        private XmlDocument doc;                // The XML document 
        private XmlNode root;                   // The root node of the XML document
        /// <summary>
        /// Shared across calls, so attributes from earlier messages stay in the table unless a
        /// later message overwrites the same name.
        /// </summary>
        private Hashtable AttributesTable = new Hashtable(); // The attribute table


        ///////////////////////////////////////////////////////////////////
        // Functions

        // Constructor
        public XMLDecoder() { doc = new XmlDocument(); doc.XmlResolver = null; }

        // XML Message Decoding 
        public bool XMLDecode(string XMLmsg)
        {
            Console.WriteLine("\nDecoding the XMl message {0}", XMLmsg);
            // Load throws XmlException on malformed or empty input rather than returning false.
            StringReader sr = new StringReader(XMLmsg);
            // Load the string into the XML document                    
            doc.Load(sr);

            // Get the XML root 
            root = doc.DocumentElement;

            // Display root info
            Console.WriteLine("\n========================================================\n");
            Console.WriteLine("\nNode Name: {0}", root.Name);
            Console.WriteLine("\nNode Payload: {0}", root.InnerText);

            // Get the attribute list
            XmlAttributeCollection Atts = root.Attributes;

            // Process all the attributes
            Console.WriteLine("\nAttribute List");

            // Process each attribute
            foreach (XmlAttribute i in Atts)
            {
                // Debugging purposes
                Console.Write("Attribute Name: {0}", i.Name);
                Console.WriteLine("\tAttribute Value: {0}", i.Value);

                // Add the attribute to the attribute table 
                AttributesTable[i.Name] = i.Value;

            }
            Console.WriteLine("\n========================================================\n");
            return true;
        }


        ///////////////////////////////////////////////////////////////////
        // Properties

        // Return the node name
        public string GetNodeName()
        {
            return root.Name;
        }

        // Return the node value                
        public string GetNodeValue()
        {
            // An element's Value is always null; use GetNodePayload for the text.
            return root.Value;
        }

        // Return the node payload
        public string GetNodePayload()
        {
            // InnerText joins the text of all descendants, so nested elements come back flattened.
            return root.InnerText;
        }

        // Return the attribute table
        public Hashtable GetAttributeTable() { return AttributesTable; }
    }
}
