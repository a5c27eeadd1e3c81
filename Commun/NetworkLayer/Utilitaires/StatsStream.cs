using System.IO;

namespace NetworkLayer.Utilitaires
{
    /// <summary>Compte les octets écrits ; Written reste lisible après la fermeture.</summary>
    public class StatsStream : Stream
    {
        private Stream _Inner;

        public long Written { get; private set; }

        public StatsStream(Stream inner)
        {
            _Inner = inner;
        }

        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return _Inner != null; } }
        public override long Length { get { return Written; } }
        public override long Position { get { return Written; } set { throw new System.NotSupportedException(); } }
        public override void Flush() { _Inner.Flush(); }
        public override int Read(byte[] buffer, int offset, int count) { throw new System.NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) { throw new System.NotSupportedException(); }
        public override void SetLength(long value) { throw new System.NotSupportedException(); }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _Inner.Write(buffer, offset, count);
            Written += count;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _Inner != null)
            {
                _Inner.Dispose();
                _Inner = null;
            }
            base.Dispose(disposing);
        }
    }
}
