using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.IO;

namespace Fendelix.Phone.Core.Storage
{
	/*! \brief Binary serializer. Supports length prefixed sections, which are buffered
		 *  in memory while being written. */
	public class LengthPrefixedBinarySerializer
	{
		/// <summary>
		/// Top-level reads get m_AvailableBytes = int.MaxValue, so only ReadStartSection imposes a
		/// byte limit.
		/// </summary>
		private Stream m_Stream;
		private int m_AvailableBytes;//bytes initially available when reading sections. updates as we read. used so we can ensure we dont read past the section

		private byte[] m_ReadWriteBuffer = new byte[1024 * 20]; //20KB
		private Stack<MemoryStream> m_BufferStack = new Stack<MemoryStream>(); //memory streams

		private Stack<int> m_SectionStack = new Stack<int>(); //section lengths for writing
		private MemoryStream m_SectionBuffer; //if non-null we are buffering the current section

		public LengthPrefixedBinarySerializer(Stream stream)
		{
			m_Stream = stream;
			m_AvailableBytes = int.MaxValue;
		}

		public void WriteStartSection()
		{
			if (m_SectionBuffer != null) //we are already buffering, stack away for now
				m_BufferStack.Push(m_SectionBuffer);

			m_SectionBuffer = new MemoryStream(); //begin a new buffer, we will grab the next bytes placed in the steared
		}

		/// <summary>
		/// Must pair with an earlier WriteStartSection. The enclosing buffer is restored first, so
		/// this section's length prefix and body land in the parent section (or the stream). A
		/// parent's length therefore already counts every nested section.
		/// </summary>
		public void WriteEndSection()
		{
			MemoryStream section = m_SectionBuffer;
			m_SectionBuffer = null;

			//Fetch prior section buffer, if any
			if (m_BufferStack.Count > 0)
				m_SectionBuffer = m_BufferStack.Pop();

			//write length
			WriteInt((int)section.Length);

			//write section data
			if (section.Length > 0)
			{
				if (m_SectionBuffer != null)
				{
					m_SectionBuffer.Write(section.GetBuffer(), 0, (int)section.Length);
				}
				else
				{
					m_Stream.Write(section.GetBuffer(), 0, (int)section.Length);
				}
			}
		}

		/// <summary>
		/// Little-endian: 0x01020304 is written as 04 03 02 01, and ReadInt reassembles it in the
		/// same order.
		/// </summary>
		public void WriteInt(int value)
		{
			byte a = (byte)((uint)value & 0x000000ff);
			byte b = (byte)(((uint)value & 0x0000ff00) >> 8);
			byte c = (byte)(((uint)value & 0x00ff0000) >> 16);
			byte d = (byte)(((uint)value & 0xff000000) >> 24);

			if (m_SectionBuffer != null)
			{
				m_SectionBuffer.WriteByte(a);
				m_SectionBuffer.WriteByte(b);
				m_SectionBuffer.WriteByte(c);
				m_SectionBuffer.WriteByte(d);
			}
			else
			{
				m_Stream.WriteByte(a);
				m_Stream.WriteByte(b);
				m_Stream.WriteByte(c);
				m_Stream.WriteByte(d);
			}
		}

		/// <summary>
		/// Only 0xff reads back as true in ReadBool; any other byte reads as false.
		/// </summary>
		public void WriteBool(bool value)
		{
			byte bout = (byte)(value ? 0xff : 0x00);
			if (m_SectionBuffer != null)
				m_SectionBuffer.WriteByte(bout);
			else
				m_Stream.WriteByte(bout);
		}

		/// <summary>
		/// Stored as a 64-bit count of 100 ns ticks since 1601 UTC, through WriteLong.
		/// </summary>
		public void WriteDateTime(DateTime time)
		{
			WriteLong(time.ToFileTimeUtc());
		}

		public void WriteLong(long value)
		{
			byte a = (byte)(((ulong)value & 0x00000000000000ff));
			byte b = (byte)(((ulong)value & 0x000000000000ff00) >> 8);
			byte c = (byte)(((ulong)value & 0x0000000000ff0000) >> 16);
			byte d = (byte)(((ulong)value & 0x00000000FF000000) >> 24);
			byte e = (byte)(((ulong)value & 0x000000FF00000000) >> 32);
			byte f = (byte)(((ulong)value & 0x0000FF0000000000) >> 40);
			byte g = (byte)(((ulong)value & 0x00FF000000000000) >> 48);
			byte h = (byte)(((ulong)value & 0xFF00000000000000) >> 56);

			if (m_SectionBuffer != null)
			{
				m_SectionBuffer.WriteByte(a);
				m_SectionBuffer.WriteByte(b);
				m_SectionBuffer.WriteByte(c);
				m_SectionBuffer.WriteByte(d);
				m_SectionBuffer.WriteByte(e);
				m_SectionBuffer.WriteByte(f);
				m_SectionBuffer.WriteByte(g);
				m_SectionBuffer.WriteByte(h);
			}
			else
			{
				m_Stream.WriteByte(a);
				m_Stream.WriteByte(b);
				m_Stream.WriteByte(c);
				m_Stream.WriteByte(d);
				m_Stream.WriteByte(e);
				m_Stream.WriteByte(f);
				m_Stream.WriteByte(g);
				m_Stream.WriteByte(h);
			}
		}

		/// <summary>
		/// A null string is written as empty, so ReadString never returns null. The prefix counts
		/// UTF-8 bytes, not chars: "é" gives a prefix of 2. The shared buffer grows to fit and
		/// keeps that size.
		/// </summary>
		public void WriteString(string value)
		{
			if (value == null)
				value = String.Empty;

			int byteCount = Encoding.UTF8.GetByteCount(value);

			WriteInt(byteCount);

			if (byteCount > m_ReadWriteBuffer.Length)
				m_ReadWriteBuffer = new byte[byteCount];

			Encoding.UTF8.GetBytes(value, 0, value.Length, m_ReadWriteBuffer, 0);
			if (m_SectionBuffer != null)
				m_SectionBuffer.Write(m_ReadWriteBuffer, 0, byteCount);
			else
				m_Stream.Write(m_ReadWriteBuffer, 0, byteCount);
		}

		/// <summary>
		/// Saves the outer byte budget left after this section on m_SectionStack; ReadEndSection
		/// restores it, so reads must pair Start/End in the same nesting as the writes.
		/// </summary>
		public void ReadStartSection()
		{
			int length = ReadInt();

			m_SectionStack.Push(m_AvailableBytes - length);
			m_AvailableBytes = length;
		}

		public void ReadEndSection() 
		{
			//skip what the section holds past the fields read, so the parent goes on after it
			while (m_AvailableBytes > 0)
			{
				int read = m_Stream.Read(m_ReadWriteBuffer, 0, Math.Min(m_AvailableBytes, m_ReadWriteBuffer.Length));
				if (read <= 0)
					break;
				m_AvailableBytes -= read;
			}

			m_AvailableBytes = m_SectionStack.Pop();
		}

		public int ReadInt()
		{
			// Too few bytes left in the section: no bytes are consumed, 0 is returned and the
			// budget is zeroed, so every later read in this section also returns a default.
			if (m_AvailableBytes < 4)
			{
				m_AvailableBytes = 0;
				return 0;
			}

			int a = m_Stream.ReadByte();
			int b = m_Stream.ReadByte();
			int c = m_Stream.ReadByte();
			int d = m_Stream.ReadByte();

			m_AvailableBytes -= 4;

			return (a | (b << 8) | (c << 16) | (d << 24));
		}

		public bool ReadBool()
		{
			if (m_AvailableBytes < 1)
			{
				m_AvailableBytes = 0;
				return false;
			}

			int val = m_Stream.ReadByte();
			m_AvailableBytes--;

			return val == 0xff;
		}

		public DateTime ReadDateTime()
		{
			return DateTime.FromFileTime(ReadLong());
		}

		public long ReadLong()
		{
			if (m_AvailableBytes < 8)
			{
				m_AvailableBytes = 0;
				return 0;
			}

			long a = m_Stream.ReadByte();
			long b = m_Stream.ReadByte();
			long c = m_Stream.ReadByte();
			long d = m_Stream.ReadByte();
			long e = m_Stream.ReadByte();
			long f = m_Stream.ReadByte();
			long g = m_Stream.ReadByte();
			long h = m_Stream.ReadByte();

			m_AvailableBytes -= 8;

			// The bytes are already longs, so shifts up to 56 keep the high bytes.
			return (a | (b << 8) | (c << 16) | (d << 24) | (e << 32) | (f << 40) | (g << 48) | (h << 56));
		}

		public string ReadString()
		{
			if (m_AvailableBytes < 4)
			{
				m_AvailableBytes = 0;
				return String.Empty;
			}

			int length = ReadInt();

			//make sure string does not extend prior section
			length = Math.Min(length, m_AvailableBytes);

			StringBuilder builder = new StringBuilder();
			int totalRead = 0;

			int toRead = length;

			if (toRead > m_ReadWriteBuffer.Length)
				m_ReadWriteBuffer = new byte[toRead];

			while (toRead > 0)
			{
				int read = m_Stream.Read(m_ReadWriteBuffer, 0, toRead);

				if (read <= 0)
					break;

				builder.Append(Encoding.UTF8.GetString(m_ReadWriteBuffer, 0, read));

				toRead -= read;
				totalRead += read;
			}

			m_AvailableBytes -= length;

			return builder.ToString();
		}
	}
}
