/*
 * Writes the tagged binary format that BinaryFormatReader reads: each field is an ID, a payload
 * length and the payload. Fixed-size values get their exact length, while nested fields, lists and
 * values written through a delegate get length -1 and are closed by an end marker of ID -1 and
 * length 0. m_CurrentField is saved, zeroed and restored around each nested write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Fendelix.Phone.Core.Storage
{
    public class BinaryFormatWriter
    {
        private const int FIELD_LENGTH_UNKNOWN = -1;
        /// <summary>
        /// Both are -1 but never clash, because one fills the length slot of a header and the other
        /// fills an ID slot.
        /// </summary>
        private const int FIELD_FINISHED = -1;

        public delegate void TypeWriterDelegate<T> (T value, BinaryFormatWriter writer);
        public delegate void WriterDelegate (BinaryFormatWriter writer);

        private BinaryWriter m_Writer;
        
        /// <summary>
        /// Counts the fields written at the current nesting level, raised once per header.
        /// </summary>
        private int m_CurrentField;

        public BinaryFormatWriter(Stream stream)
        {
            m_Writer = new BinaryWriter(stream);
        }

        private void writeFieldInternal(int field, int length)
        {
            if (field < 0)
            {
                throw new ArgumentException("Field IDs must be non-negative");
            }

            if (field < m_CurrentField)
            {
                throw new ArgumentException("Field IDs must be in monotonically increasing");
            }

            ++m_CurrentField;

            /* Write our field ID */
            m_Writer.Write(field);

            /* Write our field length */
            m_Writer.Write(length);
        }

        /// <summary>
        /// The delegate writes child fields at a fresh level whose count starts at zero; the end
        /// marker then closes them, so a reader can find the end without a length.
        /// </summary>
        public void WriteField(int field, WriterDelegate writeDelegate)
        {
            writeFieldInternal(field, FIELD_LENGTH_UNKNOWN);
            int oldField = m_CurrentField;
            m_CurrentField = 0;

            writeDelegate(this);

            /* We're finished writing the field */
            m_Writer.Write(FIELD_FINISHED);
            m_Writer.Write(0);

            m_CurrentField = oldField;
        }

        /// <summary>
        /// Writes a count and then each item as a nested field numbered from 1, so three items get
        /// IDs 1, 2 and 3, matching GetFieldList on the reading side.
        /// </summary>
        public void WriteFieldList<T>(int field, ICollection<T> list, TypeWriterDelegate<T> writeDelegate)
        {
            writeFieldInternal(field, FIELD_LENGTH_UNKNOWN);
            int oldField = m_CurrentField;

            int currentChild = 0;
            m_CurrentField = 0;

            m_Writer.Write(list.Count);

            foreach (T item in list)
            {
                WriteField(++currentChild, item, writeDelegate);
            }

            /* We're finished writing the field */
            m_Writer.Write(FIELD_FINISHED);
            m_Writer.Write(0);

            m_CurrentField = oldField;
        }

        public void WriteField<T>(int field, T value, TypeWriterDelegate<T> writeDelegate)
        {
            writeFieldInternal(field, FIELD_LENGTH_UNKNOWN);
            int oldField = m_CurrentField;

            m_CurrentField = 0;
            writeDelegate(value, this);

            /* We're finished writing the field */
            m_Writer.Write(FIELD_FINISHED);
            m_Writer.Write(0);

            m_CurrentField = oldField;
        }

        public void WriteField(int field, string value)
        {
            // A null string is written as a 4-byte payload holding length -1, which the reader
            // turns back into null.
            if (value == null)
            {
                /* Field length is our 32-bit integer length */
                writeFieldInternal(field, sizeof(Int32));
                m_Writer.Write(-1);
                
                return;
            }
            // The UTF-8 byte count is stored, not the character count, so é gives a length prefix
            // of 2 and a field length of 6.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value);
            // Its the length of our value + our header length
            int fieldLength =  bytes.Length + sizeof(Int32);

            writeFieldInternal(field, fieldLength);
            m_Writer.Write(bytes.Length);
            m_Writer.Write(bytes);
        }

        public void WriteField(int field, int value)
        {
            /* Field length is our 32-bit integer length */
            writeFieldInternal(field, sizeof(Int32));

            m_Writer.Write(value);
        }

        public void WriteField(int field, long value)
        {
            /* Field length is our 64-bit integer length */
            writeFieldInternal(field, sizeof(Int64));

            m_Writer.Write(value);

        }

        public void WriteField(int field, bool value)
        {
            // BinaryWriter writes a bool as a single byte.
            writeFieldInternal(field, sizeof(byte));

            m_Writer.Write(value);
        }


        public void WriteField(int field, DateTime value)
        {
            // Ticks and then the kind as an int, 8 + 4 = 12 bytes; keeping the kind lets the
            // reader rebuild local, UTC or unspecified times alike.
            writeFieldInternal(field, sizeof(Int64) + sizeof(Int32));
            m_Writer.Write(value.Ticks);
            m_Writer.Write((int)value.Kind);
        }
    }
}
