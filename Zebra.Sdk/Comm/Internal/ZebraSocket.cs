namespace Zebra.Sdk.Comm.Internal
{
    using System.IO;

    /// <summary>A platform link to a printer and its two byte streams.</summary>
    public interface ZebraSocket
    {
        void Close();
        BinaryReader GetInputStream();
        BinaryWriter GetOutputStream();
    }
}
