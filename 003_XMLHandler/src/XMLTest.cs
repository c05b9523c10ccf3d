using System;
using System.Collections;
using System.IO;

namespace XMLHandler
{
    /// <summary>
    /// Round trip: encodes a Message element with two attributes, then decodes its string form.
    /// </summary>
    public class XMLTest
    {

        // Main function of the program
        [STAThread]
        static void Main(string[] args)
        {
            Console.WriteLine("\nTesting the XML handler\n");

            // Create the attribute table 
            Hashtable Attributes = new Hashtable();
            Attributes["Type"] = "File Request";
            Attributes["Number"] = "1";

            // Create an XML message to send
            XMLEncoder MyMessageEncoder = new XMLEncoder();
            // Gives a string like <Message Type="File Request" Number="1">This is the Element
            // String</Message>, with attribute order possibly swapped.
            MyMessageEncoder.XMLEncode("Message", Attributes, "This is the Element String");

            // Display the message
            MyMessageEncoder.DisplayXMLMessage();

            // Get the message in string format
            string MessageString = MyMessageEncoder.XMLToString();

            // Create a new decoder to receive a message
            XMLDecoder MyMessageDecoder = new XMLDecoder();

            // Decode the message at the receiving end
            MyMessageDecoder.XMLDecode(MessageString);
        }
    }
}
