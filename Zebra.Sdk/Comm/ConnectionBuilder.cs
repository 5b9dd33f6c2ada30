namespace Zebra.Sdk.Comm
{
	/// <summary>
	/// Simple class that accepts a string description of a {@link Connection}, or
	/// programatically found object describing many properties of the connection, and
	/// returns the corresponding object that implements the Connection interface.
	/// </summary>
	public class ConnectionBuilder
	{


		/// <summary>
		/// Private, since every member is static.
		/// </summary>
		private ConnectionBuilder()
		{
		}

		static ConnectionBuilder()
		{
			InitializeClasses();
		}

		/// <summary>
		/// Add the many connection classes to the builder.
		/// </summary>
		private static void InitializeClasses()
		{
			// Do multichannel classes first
			AddConnectionType(typeof(MultichannelTcpConnection));
			AddConnectionType(typeof(TcpConnection));
			AddConnectionType(typeof(TcpStatusConnection));
			// Descriptions overlap: a bare MAC address satisfies the parser of every Bluetooth
			// class below, and each insecure class accepts the same prefix as its secure
			// counterpart.
			AddConnectionType(typeof(MultichannelBluetoothConnection));
			AddConnectionType(typeof(BluetoothConnectionInsecure));
			AddConnectionType(typeof(BluetoothConnection));
			AddConnectionType(typeof(BluetoothStatusConnectionInsecure));
			AddConnectionType(typeof(BluetoothStatusConnection));
		}

		/// <summary>
		/// Adds a new Connection class to the {@link ConnectionBuilder}.
		/// </summary>
		public static void AddConnectionType(object c)
		{
			Internal.ConnectionBuilderInternal.AddConnectionType(c);
		}

		/// <summary>
		/// Builds a Connection (interface) given a description of the Connection as a String.
		/// </summary>
		/// <returns>The Connection object matching the description.</returns>
		public static Connection Build(string descriptionString)
		{
			return Internal.ConnectionBuilderInternal.Build(descriptionString);
		}
	}
}
