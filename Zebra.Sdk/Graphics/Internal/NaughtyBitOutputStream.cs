using System;
using System.IO;

namespace Zebra.Sdk.Graphics.Internal
{
    /// <summary>
    /// A write-only stream that inverts every bit on its way to the target: the dithered raster (a set bit
    /// white) becomes GRF (a set bit black).
    /// </summary>
    internal class NaughtyBitOutputStream : Stream
    {
        private readonly Stream target;

        public NaughtyBitOutputStream(Stream target)
        {
            this.target = target;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            var inverted = new byte[count];
            for (int i = 0; i < count; i++)
                inverted[i] = (byte)~buffer[offset + i];
            target.Write(inverted, 0, count);
        }

        public override void Flush() => target.Flush();

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
