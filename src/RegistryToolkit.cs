using System;
using System.Windows.Forms;

namespace ComponentSpace.RegistryToolkit
{
	/// <summary>
	/// The RegistryToolkit class holds the settings and services shared by the importer and the
	/// exporter: tracing and the purchase prompt.
	/// </summary>
	public class RegistryToolkit
	{
		/// <summary>
		/// Set to true to write trace messages through System.Diagnostics.Trace.
		/// </summary>
		public static bool TraceEnabled = false;

		private static readonly object nagLock = new object();

		// The purchase prompt is shown once per process, whichever class asks first.
		private static bool nagShown = false;

		/// <summary>
		/// Prompt the user to purchase a licence, the first time it is asked in this process.
		/// </summary>
		internal static void ShowNagDialog()
		{
			lock(nagLock)
			{
				if(!nagShown)
				{
					MessageBox.Show("This copy of the registry toolkit is not licensed. Please purchase a licence.",
						"Purchase required", MessageBoxButtons.OK, MessageBoxIcon.Information);
					nagShown = true;
				}
			}
		}

		/// <summary>
		/// Write the message to the trace listeners, if tracing is enabled.
		/// </summary>
		/// <param name="message">The trace message.</param>
		internal static void Trace(string message)
		{
			if(TraceEnabled)
			{
				System.Diagnostics.Trace.WriteLine(message);
			}
		}
	}
}
