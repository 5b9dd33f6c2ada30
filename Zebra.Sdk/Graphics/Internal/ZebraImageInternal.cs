namespace Zebra.Sdk.Graphics.Internal
{
    /// <summary>
    /// The pixel access the dithering needs on top of <see cref="ZebraImageI"/>.
    /// </summary>
    internal interface ZebraImageInternal : ZebraImageI
    {
        /// <summary>One row of packed ARGB pixels; null past the last row.</summary>
        int[] GetRow(int rowIndex);
    }
}
