using System.IO;

namespace NetworkLayer.Utilitaires
{
    /// <summary>Passe tout au flux enveloppé, sauf la fermeture : le flux enveloppé reste ouvert.</summary>
    public class NonClosingStream : Stream
    {
        private readonly Stream _Inner;

        public NonClosingStream(Stream inner)
        {
            _Inner = inner;
        }

        public override bool CanRead { get { return _Inner.CanRead; } }
        public override bool CanSeek { get { return _Inner.CanSeek; } }
        public override bool CanWrite { get { return _Inner.CanWrite; } }
        public override long Length { get { return _Inner.Length; } }
        public override long Position { get { return _Inner.Position; } set { _Inner.Position = value; } }
        public override void Flush() { _Inner.Flush(); }
        public override int Read(byte[] buffer, int offset, int count) { return _Inner.Read(buffer, offset, count); }
        public override long Seek(long offset, SeekOrigin origin) { return _Inner.Seek(offset, origin); }
        public override void SetLength(long value) { _Inner.SetLength(value); }
        public override void Write(byte[] buffer, int offset, int count) { _Inner.Write(buffer, offset, count); }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _Inner.Flush();
            base.Dispose(disposing);
        }
    }
}
