/*
 * Reads a tagged binary format in which each field is a 32-bit ID, a 32-bit payload length and the
 * payload, and a length of -1 marks a nested field whose payload is more fields closed by an end
 * marker with ID -1. Every getter goes through getFieldInternal and SkipTo, which pass over fields
 * not asked for and return a default value when the ID is absent, so IDs must be requested in
 * ascending order. Nested readers save, zero and restore m_CurrentField around each delegate call.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Fendelix.Phone.Core.Storage {
    public class BinaryFormatReader
    {
        public delegate void ReaderDelegate(BinaryFormatReader reader);
        public delegate T TypeReaderDelegate<T>(BinaryFormatReader reader);

        private BinaryReader m_Reader;
        
        /// <summary>
        /// ID of the field header last read at this nesting level: 0 before any header has been
        /// read, -1 once the level's end marker has been read.
        /// </summary>
        private int m_CurrentField;

        // Payload length of a field whose header SkipTo read past the one asked for; not read yet.
        private int m_FieldLength;
        
        public BinaryFormatReader(Stream stream)
        {
            m_Reader = new BinaryReader(stream);
        }

        private bool getFieldInternal(int field)
        {
            if (field < 0)
            {
                throw new ArgumentException("Field IDs must be non-negative");
            }

            if (field < m_CurrentField)
            {
                throw new ArgumentException("Field IDs must be in monotonically increasing");
            }

            // The end marker has been read, so no later field exists at this level.
            if (m_CurrentField < 0)
            {
                return false;
            }

            if (!SkipTo(field))
            {
                return false;
            }
            return true;
        }

        public List<T> GetListField<T>(int field, TypeReaderDelegate<T> readDelegate)
        {
            return GetListField<T>(field, 0, Int32.MaxValue, readDelegate);
        }

        /// <summary>
        /// Reads a count, then calls readDelegate once per item with no header per item, and keeps
        /// only positions offset to offset + length - 1; with 5 items, offset 1 and length 2, items
        /// 1 and 2 are returned.
        /// </summary>
        public List<T> GetListField<T>(int field, int offset, int length, TypeReaderDelegate<T> readDelegate)
        {
            if (!getFieldInternal(field))
            {
                return null;
            }

            List<T> ret = new List<T>();
            int fieldCount = m_Reader.ReadInt32();

            for (int i = 0; i < fieldCount; ++i)
            {
                // Items outside the range are read too, so the stream stays on the next one.
                T item = readDelegate(this);
                if (i < offset || i - offset >= length)
                {
                    continue;
                }

                ret.Add(item);
            }
            return ret;
        }

        public void ReadField(int field, ReaderDelegate readDelegate)
        {
            if (!getFieldInternal(field))
            {
                return;
            }

            // If this field has nested fields
            int oldField = m_CurrentField;
            m_CurrentField = 0;

            // The delegate reads nested fields with IDs from 1 upward; restoring the outer ID
            // afterwards lets the next sibling lookup continue from this field.
            readDelegate(this);
            // On to this field's end marker, past any nested field not read
            SkipTo(Int32.MaxValue);

            m_CurrentField = oldField;
        }

        public T GetField<T>(int field, TypeReaderDelegate<T> readDelegate)
        {
            if (!getFieldInternal(field))
            {
                return default(T);
            }

            // If this field has nested fields
            int oldField = m_CurrentField ;
            m_CurrentField = 0;

            T ret = readDelegate(this);
            // On to this field's end marker, past any nested field not read
            SkipTo(Int32.MaxValue);

            m_CurrentField = oldField;
            
            return ret;
        }

        /// <summary>
        /// Matches the layout WriteFieldList produces: a count, then each item as a nested field
        /// with IDs 1 to count, then an end marker.
        /// </summary>
        public List<T> GetFieldList<T>(int field, TypeReaderDelegate<T> readDelegate)
        {
            if (!getFieldInternal(field))
            {
                return null;
            }

            int oldField = m_CurrentField;
            m_CurrentField = 0;
			
            List<T> ret = new List<T>();
            int listLength = m_Reader.ReadInt32();
            for (int i = 0; i < listLength; ++i)
            {
                T val = GetField(i + 1, readDelegate);
                // An absent item gives default(T); for reference types that is null, which ends
                // the list early, and SkipTo below passes over the rest.
                if (val == null)
                {
                    break;
                }
                ret.Add(val);
            }
            // On to this field's end marker, past any item not read
            SkipTo(Int32.MaxValue);

            m_CurrentField = oldField;

            return ret;
        }

        public string GetFieldString(int field)
        {
            if (!getFieldInternal(field))
            {
                return null;
            }

            int stringLength = m_Reader.ReadInt32();
            // A negative length is how a null string is written, so null comes back.
            if (stringLength < 0)
            {
                return null;
            }

            byte[] bytes = m_Reader.ReadBytes(stringLength);
            return System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
        }

        public int GetFieldInt(int field)
        {
            if (!getFieldInternal(field))
            {
                return 0;
            }

            return m_Reader.ReadInt32();
        }

        public bool GetFieldBool(int field)
        {
            if (!getFieldInternal(field))
            {
                return false;
            }

            return m_Reader.ReadBoolean();

        }

        public long GetFieldLong(int field)
        {
            if (!getFieldInternal(field))
            {
                return 0;
            }

            return m_Reader.ReadInt64();
        }

        public DateTime GetFieldDateTime(int field)
        {
            if (!getFieldInternal(field))
            {
                return new DateTime(0);
            }

            long ticks = m_Reader.ReadInt64();
            DateTimeKind kind = (DateTimeKind)m_Reader.ReadInt32();
            return new DateTime(ticks, kind);
        }

        /// <summary>
        /// Skips a nested field's payload of unknown length by reading header after header,
        /// skipping each payload and recursing into nested ones, until it reads the end marker; for
        /// a nested field holding one int it reads header 1 with length 4, seeks 4, reads the
        /// marker and stops.
        /// </summary>
        private void SkipOver()
        {
            int fieldLength = 0;

            int fieldId = 0;
            while(fieldId >= 0)
            {
                if (fieldLength < 0)
                {
                    SkipOver();
                }
                else
                {
                    m_Reader.BaseStream.Seek(fieldLength, SeekOrigin.Current);
                }

                fieldId = m_Reader.ReadInt32();
                fieldLength = m_Reader.ReadInt32();
            }
        }

        private bool SkipTo(int field)
        {
            // Payload still owed by a header read on an earlier call; it is 0 when the last
            // field's payload was consumed, so the first seek then moves nowhere.
            int fieldLength = m_FieldLength;
            m_FieldLength = 0;

            // Stops at the end marker (-1) of the nested field being read
            while (m_CurrentField >= 0 && m_CurrentField < field)
            {
                if (fieldLength < 0)
                {
                    // Must Skip-Over
                    SkipOver();
                }
                else
                {
                    m_Reader.BaseStream.Seek(fieldLength, SeekOrigin.Current);
                }
                // Reading the next header moves m_CurrentField on, and a later ID than the one
                // asked for, or the -1 marker, ends the loop.
                m_CurrentField = m_Reader.ReadInt32();
                fieldLength = m_Reader.ReadInt32();
            }

            if (m_CurrentField != field)
            {
                // The header read last (a later field's, or the end marker) leaves its payload
                // for the next call to skip
                m_FieldLength = fieldLength;
                return false;
            }

            return true;
        }
    }
}
