/*
 * Presents a ByteBuffer as a forward-only System.IO.Stream. Writes go to the buffer through
 * WriteFully. Reads first take whatever the buffer already holds, then call BlockingReadFrom for
 * the rest of the requested count. Seeking and length are not supported: Length and Position
 * report 0 and their setters do nothing. Once Close has run, Read returns 0.
 */
using System;
using System.IO;
using Fendelix.Phone.Core.Datatypes;

namespace Fendelix.Phone.Core.Net
{
    public class ByteBufferStream : System.IO.Stream
    {
        private ByteBuffer m_Buffer;
        private bool m_Closed;

        /// <summary>
        /// Creates and owns a new ByteBuffer of the given size, reachable afterwards through
        /// Buffer.
        /// </summary>
        public ByteBufferStream(int size) : this(new ByteBuffer(size))
        {
        }

        public ByteBufferStream(ByteBuffer buffer)
        {
            m_Buffer = buffer;
        }

        public ByteBuffer Buffer
        {
            get
            {
                return m_Buffer;
            }
        }

        public override bool CanRead
        {
            get
            {
                return true;
            }
        }

        public override bool CanSeek
        {
            get
            {
                return false;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return true;
            }
        }

        public override long Length
        {
            get
            {
                return 0;
            }
        }

        public override long Position
        {
            get
            {
                return 0;
            }
            set
            {
                
            }
        }

        public override long Seek(long offset, System.IO.SeekOrigin origin)
        {
            return 0;
        }

        public override void SetLength(long value)
        {
            
        }

        /// <summary>
        /// The flag is set before the buffer is closed, so a Read arriving afterwards returns 0
        /// without touching the closed buffer.
        /// </summary>
        public override void Close()
        {
            m_Closed = true;
            this.m_Buffer.Close();
            base.Close();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (m_Closed)
            {
                return 0;
            }

            int result = 0;
            // The non-blocking read is tried only when bytes are waiting. If it fills count, the
            // call returns without blocking.
            if (m_Buffer.BytesAvailable > 0)
            {
                result = m_Buffer.ReadFrom(buffer, offset, count);
            }

            if (result == count)
            {
                return result;
            }

            // The shortfall goes to BlockingReadFrom, placed right after the bytes already copied.
            // With count 10 and 4 available, it asks for 6 at offset + 4.
            result += m_Buffer.BlockingReadFrom(buffer, offset + result, count - result);

            return result;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            m_Buffer.WriteFully(buffer, offset, count);
        }

        public override void Flush()
        {

        }
    }
}
