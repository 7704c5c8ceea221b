using System;

namespace ComponentSpace.RegistryToolkit
{
	/// <summary>
	/// The RegistryToolkitException represents errors that occur during import and export operations.
	/// </summary>
	[Serializable]
	public class RegistryToolkitException : ApplicationException
	{
		/// <summary>
		/// The constructors are internal, so only this library can raise the exception.
		/// </summary>
		internal RegistryToolkitException(string message) : base(message)
		{
		}

		internal RegistryToolkitException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
