namespace Zebra.Sdk.Comm.Internal
{
    /// <summary>Makes the platform link of a connection; Open returns it connected.</summary>
    public interface ZebraConnector
    {
        ZebraSocket Open();
    }
}
