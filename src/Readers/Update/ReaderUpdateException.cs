using System;
using System.Runtime.Serialization;


namespace QuaroFen.Tortenix.Workbench.Core.Readers.Update
{
	/// <summary>
	/// Exception thrown if firmware update of a reader failed.
	/// </summary>
	[Serializable()]
	public class ReaderUpdateException
		: Exception
	{
		public ReaderUpdateException()
			: base()
		{ }

		public ReaderUpdateException(string message)
			: base(message)
		{ }

		public ReaderUpdateException(string message, Exception inner)
			: base(message, inner)
		{ }

		/// <summary>
		/// Used when deserializing this [Serializable] exception; without it, restoring the
		/// exception from serialized data fails.
		/// </summary>
		protected ReaderUpdateException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{ }
	}
}
