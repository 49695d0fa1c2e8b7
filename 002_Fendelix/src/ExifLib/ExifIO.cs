/*
 * Reads fixed-size integers and IEEE floating-point values from a byte array at a given offset, in
 * whichever byte order the caller names. Each method compares that order with the host's
 * BitConverter.IsLittleEndian. When they match, it decodes the bytes where they lie. Otherwise it
 * copies them into a small buffer in reverse order and decodes the buffer. The class holds no
 * state, so calls are independent and may come in any order.
 */
using System;
using ExifLib;

namespace ExifLib
{
    public static class ExifIO
    {
        /// <summary>
        /// The condition is true when the data's byte order equals the host's, and then
        /// BitConverter reads Data[offset] and Data[offset + 1] directly. An offset without two
        /// bytes after it makes either BitConverter or the array index throw.
        /// </summary>
        public static short ReadShort(byte[] Data, int offset, bool littleEndian)
        {
            if((littleEndian && BitConverter.IsLittleEndian) ||
              (!littleEndian && !BitConverter.IsLittleEndian))
                return BitConverter.ToInt16(Data, offset);
            else
            {
                byte[] newData = new byte[2];

                // Example: big-endian bytes 0x01 0x02 on a little-endian host are copied as {0x02,
                // 0x01}, which decodes to 0x0102 = 258.
                newData[0] = Data[offset + 1];
                newData[1] = Data[offset];

                return BitConverter.ToInt16(newData, 0);
            }
        }

        /// <summary>
        /// Same swap as ReadShort, but the result is unsigned, so bytes 0xFF 0xFF give 65535 rather
        /// than -1.
        /// </summary>
        public static ushort ReadUShort(byte[] Data, int offset, bool littleEndian)
        {
            if ((littleEndian && BitConverter.IsLittleEndian) ||
               (!littleEndian && !BitConverter.IsLittleEndian))
                return BitConverter.ToUInt16(Data, offset);
            else
            {
                byte[] newData = new byte[2];

                newData[0] = Data[offset + 1];
                newData[1] = Data[offset];

                return BitConverter.ToUInt16(newData, 0);
            }
        }

        public static int ReadInt(byte[] Data, int offset, bool littleEndian)
        {
            if ((littleEndian && BitConverter.IsLittleEndian) ||
               (!littleEndian && !BitConverter.IsLittleEndian))
                return BitConverter.ToInt32(Data, offset);
            else
            {
                byte[] newData = new byte[4];

                // All four bytes are reversed. Example: big-endian 00 00 01 00 becomes 00 01 00 00
                // in the buffer, which a little-endian host reads as 256.
                newData[0] = Data[offset + 3];
                newData[1] = Data[offset + 2];
                newData[2] = Data[offset + 1];
                newData[3] = Data[offset];

                return BitConverter.ToInt32(newData, 0);
            }
        }

        public static uint ReadUInt(byte[] Data, int offset, bool littleEndian)
        {
            if ((littleEndian && BitConverter.IsLittleEndian) ||
               (!littleEndian && !BitConverter.IsLittleEndian))
                return BitConverter.ToUInt32(Data, offset);
            else
            {
                byte[] newData = new byte[4];

                newData[0] = Data[offset + 3];
                newData[1] = Data[offset + 2];
                newData[2] = Data[offset + 1];
                newData[3] = Data[offset];

                return BitConverter.ToUInt32(newData, 0);
            }
        }

        /// <summary>
        /// The raw bytes are reversed before decoding, so the float's bit pattern is restored
        /// before it is interpreted as a number.
        /// </summary>
        public static float ReadSingle(byte[] Data, int offset, bool littleEndian)
        {
            if ((littleEndian && BitConverter.IsLittleEndian) ||
               (!littleEndian && !BitConverter.IsLittleEndian))
                return BitConverter.ToSingle(Data, offset);
            else
            {
                byte[] newData = new byte[4];

                newData[0] = Data[offset + 3];
                newData[1] = Data[offset + 2];
                newData[2] = Data[offset + 1];
                newData[3] = Data[offset];

                return BitConverter.ToSingle(newData, 0);
            }
        }

        public static double ReadDouble(byte[] Data, int offset, bool littleEndian)
        {
            if ((littleEndian && BitConverter.IsLittleEndian) ||
               (!littleEndian && !BitConverter.IsLittleEndian))
                return BitConverter.ToDouble(Data, offset);
            else
            {
                byte[] newData = new byte[8];

                // The same full reversal over eight bytes, so Data must hold at least offset + 8
                // bytes.
                newData[0] = Data[offset + 7];
                newData[1] = Data[offset + 6];
                newData[2] = Data[offset + 5];
                newData[3] = Data[offset + 4];
                newData[4] = Data[offset + 3];
                newData[5] = Data[offset + 2];
                newData[6] = Data[offset + 1];
                newData[7] = Data[offset];

                return BitConverter.ToDouble(newData, 0);
            }
        }
    }
}
