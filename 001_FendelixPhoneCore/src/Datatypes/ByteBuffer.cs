/*
 * Fixed-capacity circular byte queue passed between a writing thread and a reading thread.
 * WriteInto and ReadFrom copy under one lock and never block. Each copy splits in two where it
 * crosses the array end. Two manual-reset events track not-empty and not-full, so WriteFully,
 * ReadFully and the Blocking variants can wait for the other side. Close marks the buffer finished
 * and sets both events so waiters wake, while ReadFrom and ReadFully can still drain leftover
 * bytes. Dispose does the same and also drops the array.
 */
using System;
using System.Text;
using System.Threading;

namespace Fendelix.Phone.Core.Datatypes
{
    public class ByteBuffer : IDisposable
    {
        /// <summary>
        /// Storage is one byte larger than the requested size, and writes always leave one slot
        /// free, so head == tail means empty rather than full.
        /// </summary>
        private byte[] m_Buffer;
        private int m_BufferHead;
        private int m_BufferTail;
        private object m_BufferLock;
        
        public int BytesAvailable
        {
            // Distance from head to tail modulo the array length. Example: size 4 gives a 5-byte
            // array; head 3 and tail 1 give (1 - 3 + 5) % 5 = 3 bytes, at indices 3, 4, 0.
            get { return (m_BufferTail - m_BufferHead + m_Buffer.Length) % m_Buffer.Length; }
        }

        public int SpaceAvailable
        {
            // Subtracts 1 for the reserved slot; in the same example 5 - 3 - 1 = 1 byte can still
            // be written.
            get { return m_Buffer.Length - BytesAvailable - 1; }
        }

        private static int sid = 0;
        /// <summary>
        /// Each instance takes the next value of the static counter, so the first buffer created
        /// gets 1.
        /// </summary>
        private int id = ++ByteBuffer.sid;
        private bool m_Destroyed;
        /// <summary>
        /// Starts unset because a new buffer is empty; the not-full event starts set.
        /// </summary>
        private ManualResetEvent m_NotEmptyEvent;
        private ManualResetEvent m_NotFullEvent;

        public ByteBuffer(int size)
        {
            this.m_Buffer = new byte[size + 1];
            this.m_BufferHead = 0;
            this.m_BufferTail = 0;
            this.m_BufferLock = new object();
            this.m_NotEmptyEvent = new ManualResetEvent(false);
            this.m_NotFullEvent = new ManualResetEvent(true);
            
        }

        public int ReadFrom(byte[] databuffer, int offset, int count)
        {
            // After Close the bytes left stay readable (ReadFully drains them); only Dispose,
            // which releases the array, ends reading.
            if (m_Buffer == null)
            {
                return 0;
            }
    		
            lock (m_BufferLock)
            {
                    // Copies at most what is stored, first from head to the array end, then any
                    // rest from index 0. With head 3, tail 1, a 5-byte array and count 10: length
                    // 3, first portion 2, second portion 1, and head ends at 1.
                    int length = Math.Min(BytesAvailable, count);
                    int firstPortion = Math.Min(length, m_Buffer.Length - m_BufferHead);
                    
                    Array.Copy(m_Buffer, m_BufferHead, databuffer, offset, firstPortion);
                    
                    m_BufferHead += firstPortion;
                    
                    if (firstPortion < length)
                    {
                	// wrap around the end of the buffer
                	int secondPortion = length - firstPortion;
                	Array.Copy(m_Buffer, 0, databuffer, offset + firstPortion, secondPortion);
                	m_BufferHead = secondPortion;
                    }
                    
                    // Once empty, both indices return to 0 and readers waiting on the not-empty
                    // event block again.
                    if (BytesAvailable == 0)
                    {
                	m_BufferHead = 0;
                	m_BufferTail = 0;
                	m_NotEmptyEvent.Reset();
                    }
                    // Any read frees space, so writers waiting on not-full may proceed.
                    m_NotFullEvent.Set();
                    return length;
            }
        }

        public void ReadFully(byte[] databuffer, int offset, int count)
        {
            // Keeps reading after Close until leftover bytes are drained, and after Dispose the
            // null array ends the loop; if the buffer closes first, it returns with only part of
            // the range filled and no count.
            while (count > 0 && (!m_Destroyed || (m_Buffer != null && BytesAvailable > 0)))
            {
                m_NotEmptyEvent.WaitOne();
                int read = this.ReadFrom(databuffer, offset, count);
                count -= read;
                offset += read;
            }
        }

        public int BlockingReadFrom(byte[] databuffer, int offset, int count)
        {
        	m_NotEmptyEvent.WaitOne();
                // Unlike ReadFully, this returns 0 after Close even when bytes remain.
                if (m_Destroyed)
                {
                    return 0;
                }
                return this.ReadFrom(databuffer, offset, count);
        }

        public string PrintToString()
        {
            string contents;
            // End of the first contiguous run: the tail when the data does not wrap, otherwise the
            // array end.
            int firstCopyLength = (m_BufferTail >= m_BufferHead ? m_BufferTail : m_Buffer.Length);

            if (BytesAvailable == 0)
            {
                return string.Empty;
            }

            // Decodes without consuming; head and tail are left unchanged.
            contents = Encoding.UTF8.GetString(m_Buffer, m_BufferHead, (firstCopyLength - m_BufferHead));
            if (m_BufferTail < m_BufferHead) // test for wrap
            {
                contents += Encoding.UTF8.GetString(m_Buffer, 0, m_BufferTail);
            }

            return contents;
        }

        public int WriteInto(byte[] databuffer, int offset, int count)
        {
            if (m_Destroyed)
            {
                return 0;
            }
            
            lock (m_BufferLock)
            {
                    // Accepts only what fits; a short return means the buffer filled up.
                    int length = Math.Min(SpaceAvailable, count);
                    int firstPortion = Math.Min(length, m_Buffer.Length - m_BufferTail);

                    Array.Copy(databuffer, offset, m_Buffer, m_BufferTail, firstPortion);
                    
                    m_BufferTail += firstPortion;
                    
                    if (firstPortion < length)
                    {
                	// wrap around the end of the buffer
                	int secondPortion = length - firstPortion;
                	Array.Copy(databuffer, offset + firstPortion, m_Buffer, 0, secondPortion);
                	m_BufferTail = secondPortion;
                    }
                    
                    // Writers waiting in WriteFully or BlockingWriteInto block until a read frees
                    // space.
                    if (SpaceAvailable == 0)
                    {
                	m_NotFullEvent.Reset();
                    }
                    
                    if (BytesAvailable != 0)
                    {
                	m_NotEmptyEvent.Set();
                    }
                    return length;
           }
        }

        public void WriteFully(byte[] databuffer, int offset, int count)
        {
            // Stops once the buffer is closed, leaving the rest of the range unwritten.
            while (count > 0 && !m_Destroyed)
            {
                m_NotFullEvent.WaitOne();
                int written = this.WriteInto(databuffer, offset, count);
                count -= written;
                offset += written;
            }
        }

        public int BlockingWriteInto(byte[] databuffer, int offset, int count)
        {
        	m_NotFullEvent.WaitOne();
                if (m_Destroyed)
                {
                    return 0;
                }
                return this.WriteInto(databuffer, offset, count);
        }

        public void Close()
        {
            // Setting both events releases every thread blocked in a wait, which then sees the
            // destroyed flag.
            m_Destroyed = true;
            m_NotEmptyEvent.Set();
            m_NotFullEvent.Set();
        }

        public void Dispose()
        {
            m_Destroyed = true;
            // Without the array, ReadFrom returns 0 and the ReadFully loop ends; the events stay
            // set, so later waits return at once.
            m_Buffer = null;
            m_NotEmptyEvent.Set();
            m_NotFullEvent.Set();
        }
    }
}
