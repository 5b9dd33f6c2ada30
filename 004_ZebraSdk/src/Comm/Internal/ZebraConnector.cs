namespace Zebra.Sdk.Comm.Internal
{
	using System.IO;

	/// <summary>Makes the platform link of a connection; Open returns it connected.</summary>
	public interface ZebraConnector
	{
		ZebraSocket Open();
	}

	/// <summary>A platform link to a printer and its two byte streams.</summary>
	public interface ZebraSocket
	{
		void Connect();
		void Close();
		BinaryReader GetInputStream();
		BinaryWriter GetOutputStream();
	}
}
