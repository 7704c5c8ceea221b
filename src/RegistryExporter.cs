using System;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace ComponentSpace.RegistryToolkit
{
	/// <summary>
	/// The RegistryExporter class is used to export a registry key, its subkeys
	/// and values to a registry file. Registry files can then be imported using
	/// Microsoft's RegEdit tool.
	/// </summary>
	public class RegistryExporter
	{
		private const int INITIAL_INDENT = 2;

		/// <summary>
		/// Static constructor to prompt for purchase, if necessary.
		/// </summary>
		static RegistryExporter()
		{
			RegistryToolkit.ShowNagDialog();
		}

		private static void AppendBytes(int charIndex, byte[] bytes, StringBuilder stringBuilder)
		{
			for(int byteIndex = 0; byteIndex < bytes.Length; byteIndex++)
			{
				// Avoid writing gigantic lines.
				if(charIndex + 3 >= 80 && byteIndex > 0)
				{
					stringBuilder.Append("\\");
					stringBuilder.Append(Environment.NewLine);
					stringBuilder.Append(new String(' ', INITIAL_INDENT));
					// Continuation lines start with two spaces, so the column count starts again
					// from the indent.
					charIndex = INITIAL_INDENT;
				}

				stringBuilder.AppendFormat("{0:x2}", bytes[byteIndex]);
				charIndex += 2;

				if(byteIndex + 1 < bytes.Length)
				{
					stringBuilder.Append(",");
					charIndex++;
				}
			}
		}

		private static string AddEscapeCharacters(string text)
		{
			// Backslashes are doubled before quotes are escaped, so the backslash added for a
			// quote is not doubled again.
			return text.Replace(@"\", @"\\").Replace("\"", "\\\"");
		}

		private static void ExportValueName(string valueName, StringBuilder stringBuilder)
		{
			if(valueName.Length > 0)
			{
				stringBuilder.AppendFormat(@"""{0}""=", AddEscapeCharacters(valueName));
			}
			else
			{
				// An empty name is the key's default value, which RegEdit writes as @.
				stringBuilder.Append("@=");
			}
		}

		private static void ExportIntegerValue(string valueName, uint valueData, StringBuilder stringBuilder)
		{
			ExportValueName(valueName, stringBuilder);
			// Always eight hex digits, so 255 is written as dword:000000ff.
			stringBuilder.AppendFormat("dword:{0:x8}", valueData);
		}

		private static void ExportStringValue(string valueName, string valueData, StringBuilder stringBuilder)
		{
			ExportValueName(valueName, stringBuilder);
			stringBuilder.AppendFormat(@"""{0}""", AddEscapeCharacters(valueData));
		}

		private static void ExportBinaryValue(string valueName, uint valueType, byte[] valueData, StringBuilder stringBuilder)
		{
			// Remember where the value starts so that long values wrap onto further lines.
			int charIndex = stringBuilder.Length;

			ExportValueName(valueName, stringBuilder);

			if(valueType == Win32.REG_BINARY)
			{
				stringBuilder.Append("hex:");
			}
			else
			{
				// The type is written in hex, so REG_MULTI_SZ shows as hex(7) and REG_QWORD as
				// hex(b).
				stringBuilder.AppendFormat("hex({0:x1}):", valueType);
			}

			// Write the value bytes in hex format.
			AppendBytes(stringBuilder.Length - charIndex, valueData, stringBuilder);
		}

		private static void ExportMultiStringValue(string valueName, uint valueType, string[] valueData, StringBuilder stringBuilder)
		{
			// The strings are packed back into the same double-nul layout as the registry, because
			// RegEdit writes multi-strings as hex.
			MemoryStream	stream = new MemoryStream();

			for(int stringIndex = 0; stringIndex < valueData.Length; stringIndex++)
			{
				byte[]	stringBytes = Encoding.Unicode.GetBytes(valueData[stringIndex]);
				stream.Write(stringBytes, 0, stringBytes.Length);
				stream.WriteByte(0);
				stream.WriteByte(0);
			}

			// Extra terminating nul.
			stream.WriteByte(0);
			stream.WriteByte(0);

			ExportBinaryValue(valueName, valueType, stream.ToArray(), stringBuilder);
		}

		private static void ExportValue(RegistryKey registryKey, string valueName,
			uint valueType, byte[] rawValueData, StringBuilder stringBuilder)
		{
			try
			{
				object	valueData;

				switch(valueType)
				{
					// Conversion is skipped for these types, so they are written as hex of their
					// raw bytes and not as text or numbers.
					case Win32.REG_EXPAND_SZ:
					case Win32.REG_DWORD_BIG_ENDIAN:
					case Win32.REG_LINK:
					{
						// These types aren't publically exposed, so leave them as raw data.
						valueData = rawValueData;
						break;
					}

					default:
					{
						valueData = Win32.ConvertValueData(valueType, rawValueData);
						break;
					}
				}

				switch(valueType)
				{
					case Win32.REG_SZ:
					{
						ExportStringValue(valueName, (string)valueData, stringBuilder);
						break;
					}

					case Win32.REG_NONE:
					case Win32.REG_BINARY:
					case Win32.REG_EXPAND_SZ:
					case Win32.REG_DWORD_BIG_ENDIAN:
					case Win32.REG_LINK:
					case Win32.REG_RESOURCE_LIST:
					case Win32.REG_FULL_RESOURCE_DESCRIPTOR:
					case Win32.REG_RESOURCE_REQUIREMENTS_LIST:
					case Win32.REG_QWORD:
					{
						ExportBinaryValue(valueName, valueType, (byte[])valueData, stringBuilder);
						break;
					}

					case Win32.REG_DWORD:
					{
						ExportIntegerValue(valueName, (uint)valueData, stringBuilder);
						break;
					}

					case Win32.REG_MULTI_SZ:
					{
						ExportMultiStringValue(valueName, valueType, (string[])valueData, stringBuilder);
						break;
					}

					default:
					{
						ExportBinaryValue(valueName, valueType, (byte[])valueData, stringBuilder);
						break;
					}
				}

				stringBuilder.Append(Environment.NewLine);
			}
			catch(Exception exception)
			{
				RegistryToolkit.Trace(exception.ToString());
				// Any failure is rethrown as a plain Exception, which the public Export methods
				// then wrap in a RegistryToolkitException.
				throw new Exception(String.Format ("Failed to export registry key {0}, value {1}, type {2} - {3}",
					registryKey.Name, valueName, valueType, exception.Message), exception);
			}
		}

		private static void ExportValues(RegistryKey registryKey, StringBuilder stringBuilder)
		{
			if(registryKey.ValueCount == 0)
			{
				return;
			}

			// A handle of zero means the key was never opened, so the finally block does not close
			// it.
			IntPtr	hKey = IntPtr.Zero;

			try
			{
				string	name = registryKey.Name;
				IntPtr	hBaseKey = Win32.GetBaseKey(RegistryHelper.GetBaseKeyName(name));
				string	subKeyName = RegistryHelper.GetSubKeyName(name);

				try
				{
					// Open the registry key.
					hKey = Win32.OpenKey(hBaseKey, subKeyName, Win32.KEY_QUERY_VALUE);
				}
				catch(System.Security.SecurityException exception)
				{
					RegistryToolkit.Trace(exception.ToString());
					return;
				}

				// Get the value names.
				string[] valueNames = registryKey.GetValueNames();

				// For each value.
				for(int valueNameIndex = 0; valueNameIndex < valueNames.Length; valueNameIndex++)
				{
					if(RegistryToolkit.TraceEnabled)
					{
						RegistryToolkit.Trace("Exporting value " + valueNames[valueNameIndex]);
					}

					try
					{
						uint	valueType;

						// Read the value data.
						byte[]	rawValueData = Win32.GetValueData(hKey, valueNames[valueNameIndex], out valueType);

						ExportValue(registryKey, valueNames[valueNameIndex], valueType, rawValueData, stringBuilder);
					}
					catch(System.Security.SecurityException exception)
					{
						RegistryToolkit.Trace(exception.ToString());
					}
				}
			}
			finally
			{
				if(hKey != IntPtr.Zero)
				{
					// Close the key.
					Win32.CloseKey(hKey);
				}
			}
		}

		private static void Export(RegistryKey registryKey, StringBuilder stringBuilder)
		{
			// Trim an ending \.
			string	name;

			// A trailing backslash in the name would give a wrong section header, so it is
			// removed.
			if(registryKey.Name.EndsWith(@"\"))
			{
				name = registryKey.Name.Substring(0, registryKey.Name.Length - 1);
			}
			else
			{
				name = registryKey.Name;
			}

			// Handle a double slash by subbing it with single slash.
			name = name.Replace(@"\\", @"\");

			if(RegistryToolkit.TraceEnabled)
			{
				RegistryToolkit.Trace("Exporting key " + name);
			}

			// Create the key entry.
			stringBuilder.AppendFormat("[{0}]", name);
			stringBuilder.Append(Environment.NewLine);

			// Loop through the values.
			ExportValues(registryKey, stringBuilder);
			// A blank line ends each key section, even when the key has no values.
			stringBuilder.Append(Environment.NewLine);

			// Loop through the subkeys.
			string[] subKeyNames = registryKey.GetSubKeyNames();

			for(int subKeyIndex = 0; subKeyIndex < subKeyNames.Length; subKeyIndex++)
			{
				try
				{
					// OpenSubKey returns null when the subkey has been deleted, and the recursive
					// call then fails on subKey.Name.
					using(RegistryKey subKey = registryKey.OpenSubKey(subKeyNames[subKeyIndex]))
					{
						Export(subKey, stringBuilder);
					}
				}
				catch(System.Security.SecurityException exception)
				{
					RegistryToolkit.Trace(exception.ToString());
				}
			}
		}

		/// <summary>
		/// Export the registry key and its contents to a string. TextWriter.Write can then be used
		/// to save the string to a stream, textwriter or named file.
		/// </summary>
		/// <param name="registryKey">The registry key.</param>
		/// <returns>The registry key and its contents as a string.</returns>
		public static string Export(RegistryKey registryKey)
		{
			if(RegistryToolkit.TraceEnabled)
			{
				RegistryToolkit.Trace("Exporting key " + registryKey.Name + " to string");
			}

			try
			{
				// output doc header
				StringBuilder stringBuilder = new StringBuilder();

				// This header line is what RegEdit expects at the top of a version 5 file.
				stringBuilder.Append("Windows Registry Editor Version 5.00");
				stringBuilder.Append(Environment.NewLine);
				stringBuilder.Append(Environment.NewLine);

				Export(registryKey, stringBuilder);

				// The whole tree is built in memory, so a large key is held completely in one
				// string.
				return stringBuilder.ToString();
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
		/// Export the registry key and its contents to the text writer.
		/// </summary>
		/// <param name="registryKey">The registry key.</param>
		/// <param name="textWriter">The text writer.</param>
		public static void Export(RegistryKey registryKey, TextWriter textWriter)
		{
			if(RegistryToolkit.TraceEnabled)
			{
				RegistryToolkit.Trace("Exporting key " + registryKey.Name + " to text writer");
			}

			try
			{
				textWriter.Write(Export(registryKey));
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
		/// Export the registry key and its contents to the named file.
		/// </summary>
		/// <param name="registryKey">The registry key.</param>
		/// <param name="fileName">The name of the file to save the registry key to.</param>
		public static void ExportFile(RegistryKey registryKey, string fileName)
		{
			if(RegistryToolkit.TraceEnabled)
			{
				RegistryToolkit.Trace("Exporting key " + registryKey.Name + " to file " + fileName);
			}

            // Specify writing in Unicode.
			try
			{
				// RegEdit version 5 files are Unicode, and the false argument overwrites any
				// existing file.
				using(StreamWriter streamWriter = new StreamWriter(fileName, false, new UnicodeEncoding()))
				{
					streamWriter.Write(Export(registryKey));
				}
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
	}
}
