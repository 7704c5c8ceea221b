/*
 * Wraps the advapi32 registry calls and converts value data between raw bytes and .NET objects.
 * GetBaseKey turns a root name into a predefined handle, OpenKey opens a subkey under it, and the
 * returned handle is what GetValueData and SetValueData work on until CloseKey releases it. Each
 * failing return code from these wrappers is traced and rethrown as a RegistryToolkitException
 * carrying the system message text. The two ConvertValueData overloads go in opposite directions:
 * object to bytes for writing, and bytes to object for reading. The change-notification section
 * declares event and wait functions but has no wrappers here.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Text;
using System.Collections;

namespace ComponentSpace.RegistryToolkit
{
	/// <summary>
	/// The Win32 class is a wrapper for the necessary Win32 APIs.
	/// </summary>
	public class Win32
	{
		/// <summary>
		/// The private constructor stops instances being created, so every member is used through
		/// the class itself.
		/// </summary>
		private Win32()
		{
		}

		#region Key access

		// predefined handles, sign-extended to the width of a pointer as an HKEY is
		internal static readonly IntPtr HKEY_CLASSES_ROOT		= new IntPtr(unchecked((int)0x80000000));
		internal static readonly IntPtr HKEY_CURRENT_USER		= new IntPtr(unchecked((int)0x80000001));
		internal static readonly IntPtr HKEY_LOCAL_MACHINE		= new IntPtr(unchecked((int)0x80000002));
		internal static readonly IntPtr HKEY_USERS				= new IntPtr(unchecked((int)0x80000003));
		internal static readonly IntPtr HKEY_PERFORMANCE_DATA	= new IntPtr(unchecked((int)0x80000004));
		internal static readonly IntPtr HKEY_CURRENT_CONFIG		= new IntPtr(unchecked((int)0x80000005));
		internal static readonly IntPtr HKEY_DYN_DATA			= new IntPtr(unchecked((int)0x80000006));

		internal const uint REG_OPTION_RESERVED		= 0x00000000;

		// access rights
		internal const uint KEY_ALL_ACCESS			= 0x000F003F;
		internal const uint KEY_CREATE_LINK			= 0x00000020;
		internal const uint KEY_CREATE_SUB_KEYS		= 0x00000004;
		internal const uint KEY_ENUM_SUB_KEYS		= 0x00000008;
		internal const uint KEY_EXECUTE				= 0x00020019;
		internal const uint KEY_NOTIFY				= 0x00000010;
		internal const uint KEY_QUERY_VALUE			= 0x00000001;
		internal const uint KEY_READ				= 0x00020019;
		internal const uint KEY_SET_VALUE			= 0x00000002;
		internal const uint KEY_WRITE				= 0x00020006;

		[DllImport("advapi32.dll", CharSet=CharSet.Auto)]
		internal static extern int RegOpenKeyEx(IntPtr hKey, string lpSubKey, uint ulOptions, uint samDesired, out IntPtr phKey);

		[DllImport("advapi32.dll", CharSet=CharSet.Auto)]
		internal static extern int RegCloseKey(IntPtr hKey);

		/// <summary>
		/// A C# string switch compares exactly and with case, so a lower-case or abbreviated root
		/// name falls through to the default and throws.
		/// </summary>
		internal static IntPtr GetBaseKey(string baseKeyName)
		{
			switch(baseKeyName)
			{
				case "HKEY_LOCAL_MACHINE":		return Win32.HKEY_LOCAL_MACHINE;
				case "HKEY_CLASSES_ROOT":		return Win32.HKEY_CLASSES_ROOT;
				case "HKEY_CURRENT_USER":		return Win32.HKEY_CURRENT_USER;
				case "HKEY_USERS":				return Win32.HKEY_USERS;
				case "HKEY_CURRENT_CONFIG":		return Win32.HKEY_CURRENT_CONFIG;
				case "HKEY_DYN_DATA":			return Win32.HKEY_DYN_DATA;
				case "HKEY_PERFORMANCE_DATA":	return Win32.HKEY_PERFORMANCE_DATA;
				default:						throw new RegistryToolkitException("The base key \"" + baseKeyName + "\" is unknown.");
			}
		}

		/// <summary>
		/// A zero result means success and any other code throws, so the caller gets either an open
		/// handle or an exception; the caller owns that handle and must pass it to CloseKey, as
		/// ExportValues and ImportKey do in finally blocks.
		/// </summary>
		internal static IntPtr OpenKey(IntPtr hBaseKey, string subKeyName, uint accessMode)
		{
			IntPtr	hKey;
			// REG_OPTION_RESERVED is passed as ulOptions, which RegOpenKeyEx requires to be zero.
			int		result = RegOpenKeyEx(hBaseKey, subKeyName, Win32.REG_OPTION_RESERVED, accessMode, out hKey);

			if(result != 0)
			{
				// Win32Exception built from the code looks up the system message text for it, so
				// the thrown message carries both the number and its description.
				Win32Exception win32Exception = new Win32Exception(result);
				string	errorMessage = "RegOpenKeyEx failed with return code " + result + " - " + win32Exception.Message;

				RegistryToolkit.Trace(errorMessage);
				throw new RegistryToolkitException(errorMessage);
			}

			return hKey;
		}

		internal static void CloseKey(IntPtr hKey)
		{
			// Callers run this inside finally blocks, so a failure here throws a new exception
			// that replaces any exception already on its way out.
			int result = RegCloseKey(hKey);

			if(result != 0)
			{
				Win32Exception win32Exception = new Win32Exception(result);
				string	errorMessage = "RegCloseKey failed with return code " + result + " - " + win32Exception.Message;

				RegistryToolkit.Trace(errorMessage);
				throw new RegistryToolkitException(errorMessage);
			}
		}
		#endregion

		#region Value access

		// registry value types
		public const int REG_NONE					= 0;
		public const int REG_SZ						= 1;
		public const int REG_EXPAND_SZ				= 2;
		public const int REG_BINARY					= 3;
		public const int REG_DWORD					= 4;
		/// <summary>
		/// REG_DWORD_LITTLE_ENDIAN shares 4 with REG_DWORD, and REG_QWORD_LITTLE_ENDIAN shares 11
		/// with REG_QWORD, so a switch can list only one name of each pair; these int constants
		/// also compare directly with uint type codes.
		/// </summary>
		public const int REG_DWORD_LITTLE_ENDIAN	= 4;
		public const int REG_DWORD_BIG_ENDIAN		= 5;
		public const int REG_LINK					= 6;
		public const int REG_MULTI_SZ				= 7;
		public const int REG_RESOURCE_LIST			= 8;
		public const int REG_FULL_RESOURCE_DESCRIPTOR= 9;
		public const int REG_RESOURCE_REQUIREMENTS_LIST= 10;
		public const int REG_QWORD					= 11;
		public const int REG_QWORD_LITTLE_ENDIAN	= 11;

		[DllImport("advapi32.dll", CharSet=CharSet.Auto)]
		internal static extern int RegSetValueEx(IntPtr hKey, string lpValueName, uint Reserved, uint dwType, byte[] lpData, uint cbData);

		internal static void SetValueData(IntPtr hKey, string valueName, uint valueType, object valueData)
		{
			// Overload resolution sends a byte[] argument straight to the other overload, so raw
			// bytes from ImportValue are written unchanged and only other objects pass through
			// ConvertValueData first.
			SetValueData(hKey, valueName, valueType, ConvertValueData(valueType, valueData));
		}

		internal static void SetValueData(IntPtr hKey, string valueName, uint valueType, byte[] valueData)
		{
			// cbData is the whole array length, so string data must already contain its
			// terminating nuls before it reaches here.
			int result = RegSetValueEx(hKey, valueName, 0, valueType, valueData, (uint)valueData.Length);

			if(result != 0)
			{
				Win32Exception win32Exception = new Win32Exception(result);
				string	errorMessage = "RegSetValueEx failed with return code " + result + " - " + win32Exception.Message;

				RegistryToolkit.Trace(errorMessage);
				throw new RegistryToolkitException(errorMessage);
			}
		}

		[DllImport("advapi32.dll", CharSet=CharSet.Auto)]
		internal static extern int RegQueryValueEx(IntPtr hKey, string lpValueName, uint lpReserved, out uint lpType, byte[] lpData, ref uint lpcbData);

		internal static byte[] GetValueData(IntPtr hKey, string valueName, out uint valueType)
		{
			// The first call passes a null buffer and a zero length so that RegQueryValueEx
			// reports the needed size; the second call fills a buffer of that size. If the value
			// grows between the two calls, the second returns a nonzero code and throws.
			uint	valueDataLength = 0;
			int		result = RegQueryValueEx(hKey, valueName, 0, out valueType, null, ref valueDataLength);

			if(result != 0)
			{
				Win32Exception win32Exception = new Win32Exception(result);
				string	errorMessage = "RegQueryValueEx failed with return code " + result + " - " + win32Exception.Message;

				RegistryToolkit.Trace(errorMessage);
				throw new RegistryToolkitException(errorMessage);
			}

			// A value with no data gives a zero-length array, which the second call then fills
			// with nothing.
			byte[] valueData = new byte[valueDataLength];

			result = RegQueryValueEx(hKey, valueName, 0, out valueType, valueData, ref valueDataLength);

			if(result != 0)
			{
				Win32Exception win32Exception = new Win32Exception(result);
				string	errorMessage = "RegQueryValueEx failed with return code " + result + " - " +win32Exception.Message;

				RegistryToolkit.Trace(errorMessage);
				throw new RegistryToolkitException(errorMessage);
			}

			return valueData;
		}

		internal static byte[] ConvertValueData(uint valueType, object valueData)
		{
			byte[] data;

			try
			{
				// For certain types, convert the value data to an array of bytes.
				switch(valueType)
				{
					// Example: "ab" as REG_SZ becomes 61 00 62 00 00 00, six bytes, while the same
					// text as REG_LINK stops after the four character bytes.
					case Win32.REG_SZ:
					case Win32.REG_EXPAND_SZ:
					case Win32.REG_LINK:
					{
						// A plain or expandable string gets the terminating nul that RegSetValueEx
						// expects; a link keeps exactly the bytes of its characters.
						data = Encoding.Unicode.GetBytes((string)valueData + (valueType == Win32.REG_LINK ? "" : "\0"));
						break;
					}

					case Win32.REG_NONE:
					case Win32.REG_BINARY:
					case Win32.REG_RESOURCE_LIST:
					case Win32.REG_FULL_RESOURCE_DESCRIPTOR:
					case Win32.REG_RESOURCE_REQUIREMENTS_LIST:
					case Win32.REG_QWORD:
					{
						// A non-byte[] object makes this cast throw InvalidCastException, which
						// the handler below turns into a RegistryToolkitException.
						data = (byte[])valueData;
						break;
					}

					case Win32.REG_DWORD:
					{
						// An int parsed by the XML importer converts here; a negative int makes
						// Convert.ToUInt32 throw OverflowException, which the InvalidCastException
						// handler does not catch.
						uint	dwordData = Convert.ToUInt32(valueData);
						byte[]	dwordBytes = new byte[4];

						// Least significant byte first: 0x12345678 is stored as 78 56 34 12.
						dwordBytes[0] = (byte)( dwordData        & 0xFF);
						dwordBytes[1] = (byte)((dwordData >>  8) & 0xFF);
						dwordBytes[2] = (byte)((dwordData >> 16) & 0xFF);
						dwordBytes[3] = (byte)((dwordData >> 24) & 0xFF);

						data = dwordBytes;
						break;
					}

					case Win32.REG_DWORD_BIG_ENDIAN:
					{
						uint	dwordData = Convert.ToUInt32(valueData);
						byte[]	dwordBytes = new byte[4];

						// Most significant byte first: 0x12345678 is stored as 12 34 56 78.
						dwordBytes[0] = (byte)((dwordData >> 24) & 0xFF);
						dwordBytes[1] = (byte)((dwordData >> 16) & 0xFF);
						dwordBytes[2] = (byte)((dwordData >>  8) & 0xFF);
						dwordBytes[3] = (byte)((dwordData      ) & 0xFF);

						data = dwordBytes;
						break;
					}

					case Win32.REG_MULTI_SZ:
					{
						string[]	strings = (string[])valueData;
						byte[][]	stringBytes = new byte[strings.Length][];

						// Each string adds its UTF-16 bytes plus two for its nul, and two more end
						// the list; {"a","bc"} needs 2+2 + 4+2 + 2 = 12 bytes, and an empty array
						// still gets 2.
						int arrayLength = 0;

						for(int stringIndex = 0; stringIndex < strings.Length; stringIndex++)
						{
							stringBytes[stringIndex] = Encoding.Unicode.GetBytes(strings[stringIndex]);
							arrayLength += stringBytes[stringIndex].Length + 2;
						}

						// extra terminating nul
						arrayLength += 2;

						byte[] bytes = new byte[arrayLength];
						int index = 0;

						// for each string
						for(int stringIndex = 0; stringIndex < stringBytes.Length; stringIndex++)
						{
							// copy the unicode bytes of the string
							Array.Copy(stringBytes[stringIndex], 0, bytes, index, stringBytes[stringIndex].Length);
							index += stringBytes[stringIndex].Length;

							// nul terminator
							bytes[index++] = 0x00;
							bytes[index++] = 0x00;
						}

						// double nul terminator
						bytes[index++] = 0x00;
						bytes[index++] = 0x00;

						data = bytes;
						break;
					}

					default:
					{
						data = (byte[])valueData;
						break;
					}
				}
			}
			catch(InvalidCastException exception)
			{
				RegistryToolkit.Trace(exception.ToString());
				// The message names both the type code and the runtime type of the data, which
				// shows which side of the mismatch is wrong.
				throw new RegistryToolkitException("Failed to convert data - value type = " + valueType +
					", value data type = " + valueData.GetType().Name, exception);
			}

			return data;
		}

		/// <summary>
		/// Reverses the overload above for reading: it returns a string, a uint, a string array or
		/// the same byte array, depending on the type code.
		/// </summary>
		internal static object ConvertValueData(uint valueType, byte[] valueData)
		{
			switch(valueType)
			{
				case Win32.REG_SZ:
				case Win32.REG_EXPAND_SZ:
				case Win32.REG_LINK:
				{
					StringBuilder	stringBuilder;

					try
					{
						stringBuilder = new StringBuilder();
						char[] characters = Encoding.Unicode.GetChars(valueData);

						// Copying stops at the first nul, so the terminator and anything after it
						// are left out of the string.
						for(int characterIndex = 0; characterIndex < characters.Length && characters[characterIndex] != '\x0'; characterIndex++)
						{
							stringBuilder.Append(characters[characterIndex]);
						}

						return stringBuilder.ToString();
					}
					catch(Exception exception)
					{
						RegistryToolkit.Trace(exception.ToString());
						throw new RegistryToolkitException("Failed to convert data to unicode string", exception);
					}
				}

				case Win32.REG_NONE:
				case Win32.REG_BINARY:
				case Win32.REG_RESOURCE_LIST:
				case Win32.REG_FULL_RESOURCE_DESCRIPTOR:
				case Win32.REG_RESOURCE_REQUIREMENTS_LIST:
				case Win32.REG_QWORD:
				{
					return valueData;
				}

				case Win32.REG_DWORD:
				{
					if(valueData.Length < 4)
					{
						throw new RegistryToolkitException(String.Format("{0} bytes is not enough bytes for an integer", valueData.Length));
					}

					// The byte operands convert to uint, so the sum is a boxed uint, matching the
					// (uint) cast in ExportValue; bytes past the fourth are ignored. Example: 78
					// 56 34 12 gives 0x12345678.
					return valueData[0] + (((uint)valueData[1]) << 8) + (((uint)valueData[2]) << 16) + (((uint)valueData[3]) << 24);
				}

				case Win32.REG_DWORD_BIG_ENDIAN:
				{
					if(valueData.Length < 4)
					{
						throw new RegistryToolkitException(String.Format("{0} bytes is not enough bytes for an integer", valueData.Length));
					}

					// Same check and byte order reversed: 12 34 56 78 gives 0x12345678.
					return (((uint)valueData[0]) << 24) + (((uint)valueData[1]) << 16) + (((uint)valueData[2]) << 8) + valueData[3];
				}

				case Win32.REG_MULTI_SZ:
				{
					ArrayList	arrayList = new ArrayList();
					char[]	characters;

					try
					{
						characters = Encoding.Unicode.GetChars(valueData);
					}
					catch(Exception exception)
					{
						RegistryToolkit.Trace(exception.ToString());
						throw new RegistryToolkitException("Failed to convert data to unicode characters", exception);
					}

					StringBuilder	stringBuilder = new StringBuilder();

					// A nul ends the current string, but only a non-empty one is kept, so empty
					// strings inside the list and the final double nul add no entries; characters
					// after the last nul are never added.
					for(int characterIndex = 0; characterIndex < characters.Length; characterIndex++)
					{
						if(characters[characterIndex] != '\x0')
						{
							stringBuilder.Append(characters[characterIndex]);
						}
						else
						{
							if(stringBuilder.Length > 0)
							{
								arrayList.Add(stringBuilder.ToString());
								stringBuilder.Length = 0;
							}
						}
					}

					// ToArray with a type returns an Array of strings, which the cast turns into
					// string[]; data with no strings gives an empty array.
					return (string[])arrayList.ToArray(typeof(string));
				}

				default:
				{
					// Unknown type codes come back as the raw bytes, so ExportValue can write them
					// in hex.
					return valueData;
				}
			}
		}
		#endregion

		#region Value change notification

		/// <summary>
		/// These filter flags combine with bitwise OR to choose which changes
		/// RegNotifyChangeKeyValue reports.
		/// </summary>
		internal const uint REG_NOTIFY_CHANGE_NAME			= 0x00000001;
		internal const uint REG_NOTIFY_CHANGE_ATTRIBUTES	= 0x00000002;
		internal const uint REG_NOTIFY_CHANGE_LAST_SET		= 0x00000004;
		internal const uint REG_NOTIFY_CHANGE_SECURITY		= 0x00000008;

		/// <summary>
		/// Passed as dwMilliseconds, this makes WaitForSingleObject wait with no timeout.
		/// </summary>
		internal const uint INFINITE						= 0xFFFFFFFF;

		[DllImport("advapi32.dll", CharSet=CharSet.Auto)]
		internal static extern int RegNotifyChangeKeyValue(IntPtr hKey, bool bWatchSubtree, uint dwNotifyFilter, IntPtr hEvent, bool fAsynchronous);

		/// <summary>
		/// The returned event handle has to be released with CloseHandle once it is no longer
		/// needed.
		/// </summary>
		[DllImport("kernel32.dll", CharSet=CharSet.Auto)]
		internal static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

		[DllImport("kernel32.dll", CharSet=CharSet.Auto)]
		internal static extern int SetEvent(IntPtr hEvent);

		[DllImport("kernel32.dll", CharSet=CharSet.Auto)]
		internal static extern int CloseHandle(IntPtr hObject);

		[DllImport("kernel32.dll", CharSet=CharSet.Auto)]
		internal static extern int WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);
		#endregion
	}
}
