/*
 * Tests the importer and the exporter end to end through the registry. Each test imports XML
 * describing keys and values under KeyName, then checks the keys through RegistryKey and checks
 * the exported text. xUnit disposes each test instance, so Dispose removes the whole test tree
 * after every test. The fixture closes the modal purchase prompt, so the first import does not
 * block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ComponentSpace.RegistryToolkit.Tests
{
	/// <summary>
	/// Closes the purchase prompt when it appears, as a user pressing OK would, and keeps its
	/// caption.
	/// </summary>
	public class PromptFixture
	{
		public static string	PromptCaption;

		public PromptFixture()
		{
			// MessageBox.Show runs a modal message loop, which raises Application.Idle. Closing
			// the first open form there ends the dialog.
			Application.Idle += delegate
			{
				if(Application.OpenForms.Count > 0)
				{
					PromptCaption = Application.OpenForms[0].Text;
					Application.OpenForms[0].Close();
				}
			};
		}
	}

	/// <summary>
	/// The importer and the exporter as a caller uses them, on keys under KeyName.
	/// </summary>
	public class RegistryToolkitTests : IClassFixture<PromptFixture>, IDisposable
	{
		// Mono's registry gives key names in lower case.
		private const string	KeyName = @"HKEY_CURRENT_USER\software\registrytoolkittests";
		private const string	Header = "Windows Registry Editor Version 5.00\n\n";

		public void Dispose()
		{
			// Passing false lets this succeed when a test never created the key.
			Registry.CurrentUser.DeleteSubKeyTree(@"software\registrytoolkittests", false);
		}

		private static RegistryKey OpenKey()
		{
			return Registry.CurrentUser.OpenSubKey(@"software\registrytoolkittests");
		}

		private static string Export(RegistryKey registryKey)
		{
			// Line ends are normalised to \n so expected texts can be written the same way on any
			// platform.
			return RegistryExporter.Export(registryKey).Replace(Environment.NewLine, "\n");
		}

		[Fact]
		public void PurchasePromptAppearsOnFirstUse()
		{
			RegistryXmlImporter.Import("<registry/>");

			// The prompt appears once per process, so whichever test imports first sets the
			// caption. This test only needs some import to have run.
			Assert.Equal("Purchase required", PromptFixture.PromptCaption);
		}

		[Fact]
		public void ImportedKeysWithoutValuesExportAsSections()
		{
			// Keys with no values still export as bracketed sections, each followed by a blank
			// line.
			RegistryXmlImporter.Import("<registry><key><name>" + KeyName + "</name></key>" +
				"<key><name>" + KeyName + @"\sub</name></key></registry>");

			using(RegistryKey registryKey = OpenKey())
			{
				Assert.Equal(new string[] { "sub" }, registryKey.GetSubKeyNames());
				Assert.Equal(Header + "[" + KeyName + "]\n\n[" + KeyName + "\\sub]\n\n", Export(registryKey));
			}
		}

		[Fact]
		public void ValuesOfEachTypeImportAndExport()
		{
			// Each data element is the stored bytes in hex, least significant first. For example,
			// ff000000 is the DWORD 255, and the type b is QWORD (11). The name a"b\c tests
			// escaping, the empty name is the default value, and indented shows whitespace inside
			// data being ignored.
			RegistryXmlImporter.Import("<registry><key><name>" + KeyName + "</name>" +
				"<value><name>a\"b\\c</name><type>1</type><data>7800000000</data></value>" +
				"<value><name>expand</name><type>2</type><data>25004100250000000000</data></value>" +
				"<value><name>dword</name><type>4</type><data>ff000000</data></value>" +
				"<value><name>qword</name><type>b</type><data>0100000000000000</data></value>" +
				"<value><name>multi</name><type>7</type><data>61000000620000000000</data></value>" +
				"<value><name>binary</name><type>3</type><data>000102030405060708090a0b0c0d0e0f101112131415161718191a1b1c1d</data></value>" +
				"<value><name>indented</name><type>3</type><data>\n\t\t0a0b\n\t</data></value>" +
				"</key><key><name>" + KeyName + @"\sub</name>" +
				"<value><name></name><type>1</type><data>640065006600000000</data></value></key></registry>");

			using(RegistryKey registryKey = OpenKey())
			{
				// The trailing nulls of the stored string are dropped when it is read back.
				Assert.Equal("x", registryKey.GetValue("a\"b\\c"));
				// Without DoNotExpandEnvironmentNames, %A% could come back expanded.
				Assert.Equal("%A%", registryKey.GetValue("expand", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
				Assert.Equal(RegistryValueKind.ExpandString, registryKey.GetValueKind("expand"));
				Assert.Equal(255, registryKey.GetValue("dword"));
				Assert.Equal(1L, registryKey.GetValue("qword"));
				Assert.Equal(new string[] { "a", "b" }, registryKey.GetValue("multi"));
				// There are 30 bytes, enough to force the exported hex onto a second line.
				Assert.Equal(30, ((byte[])registryKey.GetValue("binary")).Length);
				Assert.Equal(new byte[] { 10, 11 }, registryKey.GetValue("indented"));

				string	text = Export(registryKey);

				Assert.StartsWith(Header + "[" + KeyName + "]\n", text);
				// Quotes and backslashes in value names are escaped with a backslash.
				Assert.Contains("\n\"a\\\"b\\\\c\"=\"x\"\n", text);
				// ExpandString, QWORD and MultiString values are exported as hex(n), where n is
				// the type code, followed by their raw bytes.
				Assert.Contains("\n\"expand\"=hex(2):25,00,41,00,25,00,00,00\n", text);
				// A DWORD is written as eight lowercase hex digits, most significant first.
				Assert.Contains("\n\"dword\"=dword:000000ff\n", text);
				Assert.Contains("\n\"qword\"=hex(b):01,00,00,00,00,00,00,00\n", text);
				Assert.Contains("\n\"multi\"=hex(7):61,00,00,00,62,00,00,00,00,00\n", text);
				// The first line holds 22 bytes and ends with a backslash, and the continuation is
				// indented by two spaces.
				Assert.Contains("\n\"binary\"=hex:00,01,02,03,04,05,06,07,08,09,0a,0b,0c,0d,0e,0f,10,11,12,13,14,15,\\\n" +
					"  16,17,18,19,1a,1b,1c,1d\n", text);
				// The default value is written as @, and the last section still ends with a blank
				// line.
				Assert.EndsWith("\n\n[" + KeyName + "\\sub]\n@=\"def\"\n\n", text);
			}
		}

		[Fact]
		public void ExportFileAndImportFileUseUnicode()
		{
			string	xmlFileName = Path.GetTempFileName();
			string	regFileName = Path.GetTempFileName();

			try
			{
				// The XML is written as UTF-16 with a byte-order mark, which ImportFile must read.
				File.WriteAllText(xmlFileName, "<registry><key><name>" + KeyName + "</name>" +
					"<value><name>dword</name><type>4</type><data>ff000000</data></value></key></registry>", Encoding.Unicode);
				RegistryXmlImporter.ImportFile(xmlFileName);

				using(RegistryKey registryKey = OpenKey())
				{
					RegistryExporter.ExportFile(registryKey, regFileName);
				}

				byte[]		bytes = File.ReadAllBytes(regFileName);
				string[]	lines = File.ReadAllLines(regFileName, Encoding.Unicode);

				// FF FE is the UTF-16 little-endian byte-order mark, so the .reg file is written
				// as Unicode.
				Assert.Equal(new byte[] { 0xFF, 0xFE }, new byte[] { bytes[0], bytes[1] });
				Assert.Equal("Windows Registry Editor Version 5.00", lines[0]);
				Assert.Contains("\"dword\"=dword:000000ff", lines);
			}
			finally
			{
				File.Delete(xmlFileName);
				File.Delete(regFileName);
			}
		}

		/// <summary>
		/// Only the start of each message is compared. Type 0 reaches the default case of
		/// RegSetValueEx, which returns 87.
		/// </summary>
		[Theory]
		[InlineData("<registry><key><value/></key></registry>", "Missing name for key")]
		[InlineData(@"<registry><key><name>HKEY_NOWHERE\x</name></key></registry>", "The base key \"HKEY_NOWHERE\" is unknown.")]
		[InlineData("<registry><key><name>" + KeyName + "</name><value><name>v</name><data>00</data></value></key></registry>", "Missing type for value")]
		[InlineData("<registry><key><name>" + KeyName + "</name><value><name>v</name><type>0</type><data>00</data></value></key></registry>", "RegSetValueEx failed with return code 87")]
		public void InvalidXmlThrowsRegistryToolkitException(string xml, string message)
		{
			RegistryToolkitException	exception = Assert.Throws<RegistryToolkitException>(() => RegistryXmlImporter.Import(xml));

			Assert.StartsWith(message, exception.Message);
		}

		[Fact]
		public void TracingReachesListenersOnlyWhenEnabled()
		{
			StringWriter			writer = new StringWriter();
			TextWriterTraceListener	listener = new TextWriterTraceListener(writer);

			// The import runs before the listener is attached, so the writer sees only export
			// tracing.
			RegistryXmlImporter.Import("<registry><key><name>" + KeyName + "</name></key></registry>");
			Trace.Listeners.Add(listener);

			try
			{
				using(RegistryKey registryKey = OpenKey())
				{
					RegistryExporter.Export(registryKey);
					Assert.Equal("", writer.ToString());

					RegistryToolkit.TraceEnabled = true;
					RegistryExporter.Export(registryKey);
					Assert.Contains("Exporting key " + KeyName, writer.ToString());
				}
			}
			finally
			{
				// TraceEnabled is static, so it is reset to keep the other tests quiet.
				RegistryToolkit.TraceEnabled = false;
				Trace.Listeners.Remove(listener);
			}
		}
	}
}
