// Stand-in for the Windows registry API in advapi32.dll: the managed half of libadvapi32.so, which
// calls these methods by name through Mono's embedding API. They answer as the Windows functions
// do, on Mono's own Microsoft.Win32.Registry, so the library and RegistryKey see one registry.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Stubs
{
	/// <summary>
	/// The registry functions of advapi32.dll that the library calls. Pointers arrive as IntPtr and
	/// strings as UTF-8.
	/// </summary>
	public static class Advapi32
	{
		private const int	ERROR_SUCCESS = 0;
		private const int	ERROR_FILE_NOT_FOUND = 2;
		private const int	ERROR_INVALID_HANDLE = 6;
		private const int	ERROR_INVALID_PARAMETER = 87;
		private const int	ERROR_MORE_DATA = 234;
		private const uint	KEY_SET_VALUE = 0x00000002;

		// The keys opened by RegOpenKeyEx, by handle.
		private static readonly Dictionary<IntPtr, RegistryKey>	keys = new Dictionary<IntPtr, RegistryKey>();
		private static long	lastHandle = 0;

		/// <summary>
		/// A predefined handle, such as HKEY_CURRENT_USER, is the value of its RegistryHive,
		/// sign-extended to the width of a pointer as Windows does.
		/// </summary>
		private static RegistryKey GetKey(IntPtr hKey)
		{
			RegistryKey	key;

			if(hKey.ToInt64() < 0)
			{
				return RegistryKey.OpenBaseKey((RegistryHive)hKey.ToInt64(), RegistryView.Default);
			}

			lock(keys)
			{
				keys.TryGetValue(hKey, out key);
			}

			return key;
		}

		public static int RegOpenKeyEx(IntPtr hKey, IntPtr lpSubKey, uint ulOptions, uint samDesired, IntPtr phKey)
		{
			RegistryKey	parentKey = GetKey(hKey);

			if(parentKey == null)
			{
				return ERROR_INVALID_HANDLE;
			}

			// An empty name opens the key itself.
			RegistryKey	key = parentKey.OpenSubKey(Marshal.PtrToStringAnsi(lpSubKey), (samDesired & KEY_SET_VALUE) != 0);

			if(key == null)
			{
				return ERROR_FILE_NOT_FOUND;
			}

			lock(keys)
			{
				keys.Add(new IntPtr(++lastHandle), key);
				Marshal.WriteIntPtr(phKey, new IntPtr(lastHandle));
			}

			return ERROR_SUCCESS;
		}

		/// <summary>
		/// Mono's keys of one name share their state, so closing this one would close the caller's
		/// key too: the handle is only released.
		/// </summary>
		public static int RegCloseKey(IntPtr hKey)
		{
			lock(keys)
			{
				if(!keys.Remove(hKey))
				{
					return ERROR_INVALID_HANDLE;
				}
			}

			return ERROR_SUCCESS;
		}

		/// <summary>
		/// Gives the type and the bytes as Windows stores them. With no buffer it gives the size
		/// alone.
		/// </summary>
		public static int RegQueryValueEx(IntPtr hKey, IntPtr lpValueName, uint lpReserved, IntPtr lpType, IntPtr lpData, IntPtr lpcbData)
		{
			RegistryKey	key = GetKey(hKey);

			if(key == null)
			{
				return ERROR_INVALID_HANDLE;
			}

			string	valueName = Marshal.PtrToStringAnsi(lpValueName);
			object	value = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);

			if(value == null)
			{
				return ERROR_FILE_NOT_FOUND;
			}

			RegistryValueKind	valueKind = key.GetValueKind(valueName);
			byte[]	data;

			switch(valueKind)
			{
				case RegistryValueKind.String:
				case RegistryValueKind.ExpandString:
				{
					data = Encoding.Unicode.GetBytes((string)value + "\0");
					break;
				}

				case RegistryValueKind.DWord:
				{
					data = BitConverter.GetBytes((int)value);
					break;
				}

				case RegistryValueKind.QWord:
				{
					data = BitConverter.GetBytes((long)value);
					break;
				}

				case RegistryValueKind.MultiString:
				{
					data = Encoding.Unicode.GetBytes(String.Join("\0", (string[])value) + "\0\0");
					break;
				}

				default:
				{
					data = (byte[])value;
					break;
				}
			}

			int	bufferLength = Marshal.ReadInt32(lpcbData);

			// The type codes of RegistryValueKind are those of Windows.
			Marshal.WriteInt32(lpType, (int)valueKind);
			Marshal.WriteInt32(lpcbData, data.Length);

			if(lpData == IntPtr.Zero)
			{
				return ERROR_SUCCESS;
			}

			if(bufferLength < data.Length)
			{
				return ERROR_MORE_DATA;
			}

			Marshal.Copy(data, 0, lpData, data.Length);
			return ERROR_SUCCESS;
		}

		/// <summary>
		/// Turns the bytes back into a value of the matching RegistryValueKind, and refuses the
		/// types that Mono's registry cannot hold.
		/// </summary>
		public static int RegSetValueEx(IntPtr hKey, IntPtr lpValueName, uint Reserved, uint dwType, IntPtr lpData, uint cbData)
		{
			RegistryKey	key = GetKey(hKey);

			if(key == null)
			{
				return ERROR_INVALID_HANDLE;
			}

			byte[]	data = new byte[cbData];

			Marshal.Copy(lpData, data, 0, data.Length);

			string	text = Encoding.Unicode.GetString(data).TrimEnd('\0');
			object	value;

			switch((RegistryValueKind)dwType)
			{
				case RegistryValueKind.String:
				case RegistryValueKind.ExpandString:
				{
					value = text;
					break;
				}

				case RegistryValueKind.DWord:
				{
					value = BitConverter.ToInt32(data, 0);
					break;
				}

				case RegistryValueKind.QWord:
				{
					value = BitConverter.ToInt64(data, 0);
					break;
				}

				case RegistryValueKind.MultiString:
				{
					value = text.Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
					break;
				}

				case RegistryValueKind.Binary:
				{
					value = data;
					break;
				}

				default:
				{
					return ERROR_INVALID_PARAMETER;
				}
			}

			key.SetValue(Marshal.PtrToStringAnsi(lpValueName), value, (RegistryValueKind)dwType);
			return ERROR_SUCCESS;
		}
	}
}
