namespace Zebra.Sdk.Comm.Internal
{
    /// <summary>The description a connection is built from.</summary>
    public class ConnectionInfo
    {
        private readonly string myData;

        public ConnectionInfo(string myData)
        {
            this.myData = myData;
        }

        public string GetMyData()
        {
            return myData;
        }
    }
}
