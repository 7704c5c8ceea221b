using System;
using Microsoft.Win32;

namespace ComponentSpace.RegistryToolkit
{
	/// <summary>
	/// The RegistryHelper class splits full key names and creates keys through
	/// Microsoft.Win32.Registry.
	/// </summary>
	internal class RegistryHelper
	{
		/// <summary>
		/// Returns the root of a full key name, for example HKEY_CURRENT_USER from
		/// HKEY_CURRENT_USER\Software\Demo.
		/// </summary>
		internal static string GetBaseKeyName(string keyName)
		{
			int	index = keyName.IndexOf('\\');

			if(index < 0)
			{
				return keyName;
			}

			return keyName.Substring(0, index);
		}

		/// <summary>
		/// Returns the rest of a full key name, for example Software\Demo, which is empty for a
		/// root.
		/// </summary>
		internal static string GetSubKeyName(string keyName)
		{
			int	index = keyName.IndexOf('\\');

			if(index < 0)
			{
				return "";
			}

			return keyName.Substring(index + 1);
		}

		/// <summary>
		/// Creates the named key, or opens it if it already exists, for writing. The predefined
		/// handles of Win32 are the values of RegistryHive, so an unknown root throws in
		/// Win32.GetBaseKey.
		/// </summary>
		internal static RegistryKey CreateKey(string keyName)
		{
			RegistryHive	hive = (RegistryHive)(int)Win32.GetBaseKey(GetBaseKeyName(keyName));

			using(RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
			{
				return baseKey.CreateSubKey(GetSubKeyName(keyName));
			}
		}
	}
}
