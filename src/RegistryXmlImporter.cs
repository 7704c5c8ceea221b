using System;
using System.Xml;
using System.IO;
using System.Text;
using System.Reflection;
using System.Globalization;
using Microsoft.Win32;

namespace ComponentSpace.RegistryToolkit
{
	/// <summary>
	/// The RegistryXmlImporter class is used to import registry keys, subkeys and values from an XML file.
	/// </summary>
	public class RegistryXmlImporter
	{
		/// <summary>
		/// Static constructor to prompt for purchase, if necessary.
		/// </summary>
		static RegistryXmlImporter()
		{
			RegistryToolkit.ShowNagDialog();
		}

		private static object GetStringValue(XmlElement xmlElement)
		{
			// Throws NullReferenceException when the string child is missing, because
			// SelectSingleNode returns null.
			XmlElement		stringElement = (XmlElement)xmlElement.SelectSingleNode("string");

			return stringElement.InnerText;
		}

		private static object GetDwordValue(XmlElement xmlElement)
		{
			XmlElement dwordElement = (XmlElement)xmlElement.SelectSingleNode("dword");

			// The text is read as hex, so "ff" gives 255, and a value above 7fffffff overflows
			// Int32 and throws.
			return Int32.Parse(dwordElement.InnerText, NumberStyles.HexNumber);
		}

		private static object GetMultiStringValue(XmlElement xmlElement)
		{
			XmlNodeList	stringNodeList = xmlElement.SelectNodes("multi-string/string");
			string[]	strings = new string[stringNodeList.Count];

			for(int stringIndex = 0; stringIndex < stringNodeList.Count; stringIndex++)
			{
				XmlElement	stringElement = (XmlElement)stringNodeList[stringIndex];

				strings[stringIndex] = stringElement.InnerText;
			}

			return strings;
		}

		private static object GetBinaryValue(XmlElement xmlElement)
		{
			XmlElement		binaryElement = (XmlElement)xmlElement.SelectSingleNode("binary");
			XmlTextReader	textReader = new XmlTextReader(new StringReader(binaryElement.OuterXml));
			// Two hex digits make one byte, so the buffer holds half the text length, and
			// whitespace in the text makes it too large until it is cut to the bytes read.
			byte[]			bytes = new byte[binaryElement.InnerText.Length / 2];

			textReader.Read();
			Array.Resize(ref bytes, textReader.ReadBinHex(bytes, 0, bytes.Length));

			return bytes;
		}

		/// <summary>
		/// Each value element needs name, type and data children, and only the first of each is
		/// used.
		/// </summary>
		private static void ImportValue(IntPtr hKey, string keyName, XmlElement xmlElement)
		{
			// The value name is mandatory.
			XmlNodeList	nameNodeList = xmlElement.SelectNodes("name");

			if(nameNodeList.Count == 0)
			{
				throw new RegistryToolkitException("Missing name for value");
			}

			XmlElement	nameElement = (XmlElement)nameNodeList[0];
			string		valueName = nameElement.InnerText;

			if(RegistryToolkit.TraceEnabled)
			{
				RegistryToolkit.Trace("Importing key " + keyName + ", value " + valueName);
			}

			// The value type is mandatory.
			XmlNodeList	typeNodeList = xmlElement.SelectNodes("type");

			if(typeNodeList.Count == 0)
			{
				throw new RegistryToolkitException("Missing type for value");
			}

			XmlElement	typeElement = (XmlElement)typeNodeList[0];

			// The value data is mandatory.
			XmlNodeList	dataNodeList = xmlElement.SelectNodes("data");

			if(dataNodeList.Count == 0)
			{
				throw new RegistryToolkitException("Missing data for value");
			}

			XmlElement	dataElement = (XmlElement)dataNodeList[0];

			// Since the value data is stored as a hex string, read the hex string as bytes.
			XmlTextReader	textReader = new XmlTextReader(new StringReader(dataElement.OuterXml));
			// The data is hex text, so "0a0b" becomes 2 bytes and an odd final digit is ignored.
			byte[]			rawValueData = new byte[dataElement.InnerText.Length / 2];

			textReader.Read();
			// Whitespace in the text makes the buffer too large, so it is cut to the bytes read.
			Array.Resize(ref rawValueData, textReader.ReadBinHex(rawValueData, 0, rawValueData.Length));

			// Save the value.
			Win32.SetValueData(hKey, valueName, UInt32.Parse(typeElement.InnerText, NumberStyles.HexNumber), rawValueData);
		}

		private static void ImportKey(XmlElement xmlElement)
		{
			// The key name is mandatory.
			XmlNodeList	nameNodeList = xmlElement.SelectNodes("name");

			if(nameNodeList.Count == 0)
			{
				throw new RegistryToolkitException("Missing name for key");
			}

			XmlElement	nameElement = (XmlElement)nameNodeList[0];
			string		keyName = nameElement.InnerText;

			if(RegistryToolkit.TraceEnabled)
			{
				RegistryToolkit.Trace("Importing key " + keyName);
			}

			// Create the key.
			RegistryKey	registryKey = RegistryHelper.CreateKey(keyName);

			XmlNodeList	valueNodeList = xmlElement.SelectNodes("value");

			// There are values to save.
			if(valueNodeList.Count > 0)
			{
				// Open the key for writing.
				IntPtr hKey = Win32.OpenKey(Win32.GetBaseKey(RegistryHelper.GetBaseKeyName(registryKey.Name)),
						RegistryHelper.GetSubKeyName(registryKey.Name), Win32.KEY_SET_VALUE);

				try
				{
					foreach(XmlElement valueElement in valueNodeList)
					{
						ImportValue(hKey, keyName, valueElement);
					}
				}
				finally
				{
					// Close the key.
					Win32.CloseKey(hKey);
				}
			}

			// Close the key.
			registryKey.Close();
		}

		private static void Import(XmlDocument xmlDocument)
		{
			// Get all the keys.
			XmlNodeList	keyNodeList = xmlDocument.SelectNodes("//key");

			// Import them.
			foreach(XmlElement keyElement in keyNodeList)
			{
				ImportKey(keyElement);
			}
		}

		/// <summary>
		/// Import the registry contents from the text reader.
		/// </summary>
		/// <param name="textReader">The text reader containing the registry contents.</param> 
		public static void Import(TextReader textReader)
		{
			if(RegistryToolkit.TraceEnabled)
			{
				RegistryToolkit.Trace("Importing text reader");
			}

			try
			{
				XmlDocument	xmlDocument = new XmlDocument();

				// With no resolver, external entities and DTDs in the document are not fetched.
				xmlDocument.XmlResolver = null;
				xmlDocument.Load(textReader);
				Import(xmlDocument);
			}
			catch(RegistryToolkitException)
			{
				throw;
			}
			catch(Exception exception)
			{
				RegistryToolkit.Trace(exception.ToString());
				throw new RegistryToolkitException(exception.Message, exception);
			}
		}

		/// <summary>
		/// Import the registry contents from the XML string.
		/// </summary>
		/// <param name="text">The XML string.</param>
		public static void Import(string text)
		{
			if(RegistryToolkit.TraceEnabled)
			{
				RegistryToolkit.Trace("Importing string " + text);
			}

			Import(new StringReader(text));
		}

		/// <summary>
		/// Import the registry contents from the named file.
		/// </summary>
		/// <param name="fileName">The name of the file containing the XML data.</param>
		public static void ImportFile(string fileName)
		{
			if(RegistryToolkit.TraceEnabled)
			{
				RegistryToolkit.Trace("Importing file " + fileName);
			}

			// Unicode is the default encoding, and the true flag lets a byte order mark in the
			// file choose another.
			using(StreamReader streamReader = new StreamReader(fileName, new UnicodeEncoding(), true))
			{
				Import(streamReader);
			}
		}
	}
}
