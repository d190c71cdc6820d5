using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Explorer.Remote.Client.Services
{
    public sealed class TunnelStream : System.IO.Stream
    {
        private readonly BlockingCollection<byte[]> _inQueue = new(new ConcurrentQueue<byte[]>());
        private readonly Func<byte[], Task> _sender;
        private byte[]? _currentChunk;
        private int _currentChunkOffset;
        private bool _disposed;

        public long BytesIn { get; private set; }
        public long BytesOut { get; private set; }

        public TunnelStream(Func<byte[], Task> sender)
        {
            _sender = sender ?? throw new ArgumentNullException(nameof(sender));
        }

        public void PushIncoming(byte[] data)
        {
            if (_disposed || data == null || data.Length == 0) return;
            try
            {
                _inQueue.Add(data);
                BytesIn += data.Length;
            }
            catch (InvalidOperationException)
            {
                // CompleteAdding already called
            }
        }

        public override bool CanRead => !_disposed;
        public override bool CanSeek => false;
        public override bool CanWrite => !_disposed;

        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_disposed) return 0;
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            if (offset < 0 || count < 0 || offset + count > buffer.Length) throw new ArgumentOutOfRangeException();
            if (count == 0) return 0;

            while (_currentChunk == null || _currentChunkOffset >= _currentChunk.Length)
            {
                try
                {
                    if (!_inQueue.TryTake(out _currentChunk, -1))
                        return 0;
                    _currentChunkOffset = 0;
                }
                catch (Exception)
                {
                    return 0;
                }
            }

            int toCopy = Math.Min(_currentChunk.Length - _currentChunkOffset, count);
            System.Buffer.BlockCopy(_currentChunk, _currentChunkOffset, buffer, offset, toCopy);
            _currentChunkOffset += toCopy;

            if (_currentChunkOffset >= _currentChunk.Length)
            {
                _currentChunk = null;
                _currentChunkOffset = 0;
            }

            return toCopy;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_disposed) return;
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            if (offset < 0 || count < 0 || offset + count > buffer.Length) throw new ArgumentOutOfRangeException();
            if (count == 0) return;

            var payload = new byte[count];
            System.Buffer.BlockCopy(buffer, offset, payload, 0, count);

            try
            {
                _sender(payload).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // A falha de envio chega a quem escreve: os bytes não saíram
                throw new System.IO.IOException("Falha ao enviar dados pelo túnel.", ex);
            }
            BytesOut += count;
        }

        public override void Flush() { }
        public override long Seek(long offset, System.IO.SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
                try { _inQueue.CompleteAdding(); } catch { }
                try { _inQueue.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }
    }
}
