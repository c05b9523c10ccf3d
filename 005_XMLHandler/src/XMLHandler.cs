///////////////////////////////////////////////////////////////////////
// XMLHandler.cs - Demonstrate XML document construction and parsing //
//                                                                   //
// Packages:                                                         //
// - XMLEncoder takes note objects and builds XML                    //
// - XMLDecoder receives XML and extracts note objects               //
//                                                                   //
///////////////////////////////////////////////////////////////////////

using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;

namespace XMLHandler
{
  /////////////////////////////////////////////////////////////////////
  // XMLEncoder class
  //
  public class XMLEncoder
  {
    XmlDocument doc;

    /// <summary>
    /// Never assigned here, so GetXMLNode always returns null.
    /// </summary>
    XmlNode MyNode = null;

    public XMLEncoder()
    {
      doc = new XmlDocument();
    }
    //----< display last encoded XML >--------------------------------

    public bool DisplayXMLMessage()
    {
      // InnerXml has no XML declaration, so the output starts directly with the root element.
      string XMLText = doc.InnerXml;
      Console.WriteLine("\nThe XML tag is {0}", XMLText);
      return true;
    }
    //----< return last encoded XML >---------------------------------

    public String XMLToString()
    {
      return doc.InnerXml;
    }

    public XmlNode GetXMLNode()
    {
      return MyNode;
    }

    //----< encode a Node as XML >------------------------------------
    /*
     * - XmlNodes can have only one name
     * - a ChildNode has both a payload and an AttributeTable.
     * - AttributeTable is a Hashtable of key/value pairs
     */
    public bool XMLEncode(string TagName, Hashtable AttributeTable, string Payload)
    {
      XmlNode ChildNode = doc.CreateElement(TagName);
      ChildNode.InnerText = Payload;

      // Keys and values must be strings or the casts throw; a null Payload is treated by InnerText
      // as empty text.
      foreach (DictionaryEntry entry in AttributeTable)
      {
        XmlAttribute Attrib = doc.CreateAttribute((string)entry.Key);
        Attrib.Value = (string)entry.Value;
        ChildNode.Attributes.Append(Attrib);
      }

      // A document holds only one root element, so a second XMLEncode call on the same encoder
      // throws; create a new encoder for each message.
      doc.AppendChild(ChildNode);

      return true;
    }
  }

  /////////////////////////////////////////////////////////////////////
  // XMLDecoder class

  public class XMLDecoder
  {
    XmlDocument doc;

    XmlNode root;

    Hashtable AttributesTable = new Hashtable();

    public XMLDecoder()
    {
      doc = new XmlDocument();
      // With no resolver, external DTDs and entities referenced by the message are not fetched
      // while loading.
      doc.XmlResolver = null;
    }
    //----< decode XML root node and Name/Value pair >----------------
    /*
     * - An XmlNode has only one name so the Attributes encode the extra
     *   Name/Value pair information necessary to construct Notes.
     */
    public bool XMLDecode(string XMLmsg)
    {
      Console.WriteLine("\nDecoding the XMl message {0}", XMLmsg);

      StringReader strrdr = new StringReader(XMLmsg);
      // Load throws XmlException on malformed or empty input, and root then keeps its value from
      // the previous message.
      doc.Load(strrdr);
      root = doc.DocumentElement;

      // display details of root node

      Console.WriteLine("\n========================================================\n");
      Console.WriteLine("\nNode Name: {0}", root.Name);
      Console.WriteLine("\nNode Payload: {0}", root.InnerText);

      // display details of attributes

      XmlAttributeCollection attrcoll = root.Attributes;

      Console.WriteLine("\nAttribute List");
      foreach (XmlAttribute attribute in attrcoll)
      {
        Console.Write("Attribute Name: {0}", attribute.Name);
        Console.WriteLine("\tAttribute Value: {0}", attribute.Value);
        // The table is kept across calls, so attributes from an earlier message remain unless the
        // same name overwrites them.
        AttributesTable[attribute.Name] = attribute.Value;
      }

      Console.WriteLine("\n========================================================\n");

      return true;
    }
    //----< return Node Name >-----------------------------------------

    public string GetNodeName()
    {
      // Throws NullReferenceException if XMLDecode has not been called successfully yet.
      return root.Name;
    }
    //----< return Node Value >----------------------------------------

    public string GetNodeValue()
    {
      // Value is always null for an element node; the element's text comes from GetNodePayload.
      return root.Value;
    }

    //----< return the Node Payload >----------------------------------

    public string GetNodePayload()
    {
      return root.InnerText;
    }

    public Hashtable GetAttributeTable()
    {
      return AttributesTable;
    }
  }

  //////////////////////////////////////////////////////////
  // Remaining code is for testing and demonstration.
  // It shows how to use the XMLEncoder and XMLDecoder
  // classes in this file.

  public class XMLTest
  {
    [STAThread]
    static void Main(string[] args)
    {
      // demonstrate Encoder

      Console.WriteLine("\nTesting the XML handler\n");

      Hashtable AttributeTable = new Hashtable();
      AttributeTable["Type"] = "File Request";
      AttributeTable["Number"] = "1";
      XMLEncoder encoder = new XMLEncoder();
      encoder.XMLEncode("Message", AttributeTable, "This is the Element String");
      encoder.DisplayXMLMessage();
      String MyXmlMessage = encoder.XMLToString();

      // demonstrate decoder

      XMLDecoder decoder = new XMLDecoder();
      // Attributes are printed in document order, which follows the Hashtable enumeration used
      // while encoding, so "Type" and "Number" may appear in either order.
      decoder.XMLDecode(MyXmlMessage);
    }
  }
}
