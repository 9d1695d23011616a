// Stand-in for the maker's cloud relay (see CloudRelay.cs): one proxy as the panel session's
// stream. Read takes the data the client sent (SEND), Write relays the panel's data to it (D).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace PanelStandIn
{
    internal class RelayStream : Stream
    {
        private readonly BlockingCollection<byte[]> incoming = new BlockingCollection<byte[]>();
        private readonly Action<byte[]> send;
        private byte[] current = new byte[0];
        private int position;
        private volatile bool closed;

        /// <param name="send">Relays the panel's data to the client.</param>
        public RelayStream(Action<byte[]> send)
        {
            this.send = send;
        }

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Data the client sent to the panel; false once the stream is closed.
        /// </summary>
        public bool Feed(byte[] data)
        {
            try
            {
                incoming.Add(data);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            while (position == current.Length)
            {
                if (!incoming.TryTake(out var next, Timeout.Infinite)) return 0;
                current = next;
                position = 0;
            }

            var taken = Math.Min(count, current.Length - position);
            Array.Copy(current, position, buffer, offset, taken);
            position += taken;
            return taken;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (closed) throw new ObjectDisposedException(nameof(RelayStream));

            var data = new byte[count];
            Array.Copy(buffer, offset, data, 0, count);
            send(data);
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (!closed)
            {
                closed = true;
                incoming.CompleteAdding();
            }
            base.Dispose(disposing);
        }
    }
}
