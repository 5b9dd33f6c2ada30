namespace Zebra.Sdk.Comm
{
	using System.IO;

	/// <summary>A connection that also copies everything it writes to the added log streams.</summary>
	public interface ConnectionWithWriteLogging : Connection
	{
		void AddWriteLogStream(BinaryWriter logStream);
	}
}
