/*
 * Contract for building a ZebraImageI from a file path, byte array or stream.
 */
using System.IO;

namespace Zebra.Sdk.Graphics.Shared
{
	public interface IZebraImageFactory
	{
		ZebraImageI GetImage(string fullPath);
		ZebraImageI GetImage(byte[] imageData);
		ZebraImageI GetImage(Stream imageData);
	}
}
