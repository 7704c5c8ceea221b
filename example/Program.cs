/*
 * Runs the toolkit from the command line. The import command reads an XML file into the registry,
 * and the export command writes a key under HKEY_CURRENT_USER to a .reg file. It returns 0 on
 * success, 1 when the key is missing or the toolkit throws, and 2 for any other arguments.
 */
using System;
using Microsoft.Win32;
using ComponentSpace.RegistryToolkit;

namespace Example
{
	/// <summary>
	/// Imports an XML file into the registry, or exports a key under HKEY_CURRENT_USER to a
	/// registry file.
	/// </summary>
	public class Program
	{
		public static int Main(string[] args)
		{
			try
			{
				if(args.Length == 2 && args[0] == "import")
				{
					RegistryXmlImporter.ImportFile(args[1]);
					return 0;
				}

				if(args.Length == 3 && args[0] == "export")
				{
					// OpenSubKey gives null for a missing key instead of throwing.
					using(RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(args[1]))
					{
						if(registryKey == null)
						{
							Console.Error.WriteLine(@"The key HKEY_CURRENT_USER\" + args[1] + " doesn't exist.");
							return 1;
						}

						RegistryExporter.ExportFile(registryKey, args[2]);
						return 0;
					}
				}

				Console.Error.WriteLine("Usage: Example.exe import FILE.xml | export KEY FILE.reg");
				return 2;
			}
			catch(RegistryToolkitException exception)
			{
				// Only toolkit exceptions are turned into exit code 1, and any other exception
				// leaves Main.
				Console.Error.WriteLine(exception.Message);
				return 1;
			}
		}
	}
}
