/*
 * Writes and reads a self-describing byte stream in which each value is a one-byte ASCII marker
 * followed by its payload. Bools are '1' or '0'; ints, longs and date ticks are decimal text ended
 * by '/'; strings are a presence byte, a four-byte little-endian length and UTF-8 bytes; and '['
 * ... '\n' surround nested sections. The reader keeps a one-marker lookahead in m_LastMarker,
 * filled by the constructor and refreshed by Advance after each value, so each Read call first
 * checks that the lookahead matches the type asked for. Reads must follow the order of the writes,
 * and a value read that meets a section end or the end of the stream returns its default without
 * consuming anything.
 */
using System;
using System.Text;
using System.IO;

namespace Fendelix.Phone.Core.Storage
{
    public class BinarySerializer 
    {
        /// <summary>
        /// The marker of the next value, read ahead; EndComposite also stands for the end of the
        /// stream.
        /// </summary>
        Marker m_LastMarker;
        Stream m_Stream;

        public BinarySerializer(Stream stream) {
            m_Stream = stream;
           
            // Only a readable stream gets the lookahead primed; a stream that cannot be read is
            // used only through the Write methods.
            if(m_Stream.CanRead) {
                Advance();
            }
        }

        public bool ReadBool() {
            return ReadBool(false);
        }

        public bool ReadBool(bool orDefault) {
            // At a section end, a field absent from the data yields orDefault and leaves the
            // position unchanged, so the next read sees the same end marker.
            if(m_LastMarker == Marker.EndComposite) return orDefault;
            
            if(m_LastMarker != Marker.Bool)
                throw new InvalidOperationException(String.Format("{0} requested at marker {1}", Marker.Bool, m_LastMarker.ToString()));

            // Reads the single payload byte; any byte other than '1' reads as false.
            byte value = (byte)m_Stream.ReadByte();
            Advance();

            return (value  == '1');
        }

        public void WriteBool(bool value) {
            m_Stream.WriteByte((byte)Marker.Bool);
            m_Stream.WriteByte((byte)(value ? '1' : '0'));
        }
        
        public DateTime ReadDateTime() {
            return ReadDateTime(DateTime.MinValue);   
        }
        
        public DateTime ReadDateTime(DateTime orDefault) {
            if(m_LastMarker == Marker.EndComposite) return orDefault;
            
            if(m_LastMarker != Marker.Date) 
                throw new InvalidOperationException(String.Format("{0} requested at marker {1}", Marker.Date, m_LastMarker.ToString()));
       
            int readOffset = 0,
                readbyte;

            // Collects bytes up to the '/' terminator or the end of the stream; the '/' is
            // consumed and not kept.
            while(((readbyte = m_Stream.ReadByte()) >= 0) && (readbyte != (byte)'/')) {
                m_ReadBuffer[readOffset] = (byte)readbyte;
                readOffset++;
            }

            string sdate = Encoding.UTF8.GetString(m_ReadBuffer, 0, readOffset);
            Advance();

            // Only Ticks was written, so the result has DateTimeKind.Unspecified; for example, a
            // payload of "0" gives DateTime.MinValue.
            return  new DateTime(Int64.Parse(sdate));
        }

        public void WriteDateTime(DateTime time)
        {
            string srep = time.Ticks.ToString();
            byte[] writeBuffer = Encoding.UTF8.GetBytes(srep);

            m_Stream.WriteByte((byte)Marker.Date);
            m_Stream.Write(writeBuffer, 0, writeBuffer.Length);
            m_Stream.WriteByte((byte)'/');
        }

        public int ReadInt() {
            return ReadInt(0);   
        }

        public int ReadInt(int orDefault)
        {
            if(m_LastMarker == Marker.EndComposite) return orDefault;

            if(m_LastMarker != Marker.Int) 
                throw new InvalidOperationException(String.Format("{0} requested at marker {1}", Marker.Int, m_LastMarker.ToString()));

            int readOffset = 0,
                readbyte;
            while(((readbyte = m_Stream.ReadByte()) >= 0) && (readbyte != (byte)'/')) {
                m_ReadBuffer[readOffset] = (byte)readbyte;
                readOffset++;
            }

            string sint = Encoding.UTF8.GetString(m_ReadBuffer, 0, readOffset);
            Advance();

            return int.Parse(sint);
        }

        public void WriteInt(int value) {
            // Example: 42 is written as 'I','4','2','/' and -7 as 'I','-','7','/'.
            string srep = value.ToString();
            byte[] writeBuffer = Encoding.UTF8.GetBytes(srep);
            m_Stream.WriteByte((byte)Marker.Int);
            m_Stream.Write(writeBuffer, 0, writeBuffer.Length);
            m_Stream.WriteByte((byte)'/');
        }

        public long ReadLong() {
            return ReadLong(0);   
        }

        public long ReadLong(long orDefault)
        {
            if(m_LastMarker == Marker.EndComposite) return orDefault;
            
            if(m_LastMarker != Marker.Long) 
                throw new InvalidOperationException(String.Format("{0} requested at marker {1}", Marker.Long, m_LastMarker.ToString()));
            
            int readOffset = 0,
                readbyte;
            
            while(((readbyte = m_Stream.ReadByte()) >= 0) && (readbyte != (byte)'/')) 
            {
                m_ReadBuffer[readOffset] = (byte)readbyte;
                readOffset++;
            }

            string slong = Encoding.UTF8.GetString(m_ReadBuffer, 0, readOffset);
            Advance();

            return long.Parse(slong);
        }

        public void WriteLong(long value)
        {
            string srep = value.ToString();
            byte[] writeBuffer = Encoding.UTF8.GetBytes(srep);

            m_Stream.WriteByte((byte)Marker.Long);
            m_Stream.Write(writeBuffer, 0, writeBuffer.Length);
            m_Stream.WriteByte((byte)'/');
        }

        public string ReadString()
        {
            return ReadString(string.Empty);
        }

        public string ReadString(string orDefault)
        {
            if(m_LastMarker == Marker.EndComposite) return orDefault;
            
            if(m_LastMarker != Marker.String) 
                throw new InvalidOperationException(String.Format("{0} requested at marker {1}", Marker.String, m_LastMarker.ToString()));
            
            int stringStatus = m_Stream.ReadByte();
            // A zero status byte marks a null string. An empty string is different: it has status
            // 1 and length 0, and reads back as "".
            if(stringStatus == (byte)0) {
                Advance();
                return null;
            }

            // We need to read the length of this string
            // Length is encoded as (8bits) LSB
            
            byte byte1 = (byte)m_Stream.ReadByte(); // LSB
            byte byte2 = (byte)m_Stream.ReadByte();
            byte byte3 = (byte)m_Stream.ReadByte();
            byte byte4 = (byte)m_Stream.ReadByte(); // MSB

            // Example: bytes 0x2C, 0x01, 0x00, 0x00 give 0x2C | 0x01 << 8 = 300.
            uint result = (uint) (byte1 | (byte2 << 8) | (byte3 << 16) | (byte4 << 24));

            // The shared buffer grows to fit a longer payload and keeps that size.
            if(result > m_ReadBuffer.Length)
                m_ReadBuffer = new byte[result];
            // Only as many bytes as this Read call returned are decoded.
            int read = m_Stream.Read(m_ReadBuffer, 0, (int)result);
            Advance();
            return Encoding.UTF8.GetString(m_ReadBuffer, 0, read);
        }

        public void WriteString(string value)
        {
            if(value == null) {
                m_Stream.WriteByte((byte)Marker.String);
                m_Stream.WriteByte((byte)0);
                return;
            }

            byte[] writeBuffer = Encoding.UTF8.GetBytes(value);
            uint stringLength = (uint)writeBuffer.Length;

            // We pack the string length in before the string.  This is so we know how much to read. 
            // Using LSB because it's easy, we could revert this if we optimized for little endian systems
            // Our deserialization doesn't need to know what type it is, as it is.
            byte byte1 = (byte)(stringLength       & 0x000000FF);       
            byte byte2 = (byte)((stringLength & 0x0000FF00) >> 8);  
            byte byte3 = (byte)((stringLength & 0x00FF0000) >> 16);  
            // Example: a 300-byte string gives 0x2C, 0x01, 0x00, 0x00, the order ReadString
            // reassembles.
            byte byte4 = (byte)((stringLength & 0xFF000000) >> 24);  

            m_Stream.WriteByte((byte)Marker.String);
            m_Stream.WriteByte((byte)1);
            m_Stream.WriteByte(byte1);
            m_Stream.WriteByte(byte2);
            m_Stream.WriteByte(byte3);
            m_Stream.WriteByte(byte4);

            m_Stream.Write(writeBuffer, 0, writeBuffer.Length);
        }

        public void ReadStartSection() {
            // At a section end it returns without consuming anything.
            if(m_LastMarker == Marker.EndComposite) return;

            if(m_LastMarker != Marker.Composite) 
                throw new InvalidOperationException(String.Format("{0} requested at marker {1}", Marker.Composite, m_LastMarker.ToString()));
          
            // Steps past '[' so the lookahead holds the section's first field.
            Advance();
        }
        
        public void WriteStartSection()
        {
            m_Stream.WriteByte((byte)Marker.Composite);
        }

        public void ReadEndSection()
        {
            // Skips any fields the caller did not read, value by value (a nested section as a
            // whole), up to the section's '\n', so a '\n' byte inside a value doesn't end it. An
            // unknown byte is passed over on its own. At the end of the stream the reads below
            // stop, as it reads as EndComposite.
            while(m_LastMarker != Marker.EndComposite) {
                switch(m_LastMarker) {
                    case Marker.Bool: ReadBool(); break;
                    case Marker.Int: ReadInt(); break;
                    case Marker.Long: ReadLong(); break;
                    case Marker.Date: ReadDateTime(); break;
                    case Marker.String: ReadString(); break;
                    case Marker.Composite: ReadStartSection(); ReadEndSection(); break;
                    default: Advance(); break;
                }
            }
            // Consumes the '\n' so the lookahead moves to the value after the section.
            Advance();
        }

        public void WriteEndSection()
        {
            m_Stream.WriteByte((byte)Marker.EndComposite);
        }
        
        /// <summary>
        /// A -1 from ReadByte becomes EndComposite, so the end of the stream reads like the close
        /// of any open section.
        /// </summary>
        protected void Advance() {
            int read = m_Stream.ReadByte();
            if(read < 0) {
                m_LastMarker = Marker.EndComposite;
            }
            else {
                m_LastMarker = (Marker)((byte)(read));
            }
        }
        
        /// <summary>
        /// Shared by all instances; its 20480 bytes cap any single number or date payload, and
        /// ReadString grows it for a longer string.
        /// </summary>
        static byte[] m_ReadBuffer = new byte[20*1024];
        
        enum Marker : byte
        {
            /// <summary>
            /// These byte values are stored in the stream, so changing one breaks reading data
            /// already written.
            /// </summary>
            Composite = (byte)'[',
            EndComposite = (byte)'\n',
            Bool = (byte)'B',
            Int = (byte)'I',
            Long = (byte)'L',
            String = (byte)'S',
            Date = (byte)'D'
        }
    }
}
