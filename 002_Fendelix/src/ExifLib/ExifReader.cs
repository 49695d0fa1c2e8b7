using System;
using System.IO;

namespace ExifLib
{
    /// <summary>
    /// What ReadJpeg found in a JPEG. Orientation is Undefined when the file has no EXIF
    /// orientation tag.
    /// </summary>
    public class JpegInfo
    {
        public ExifOrientation Orientation;

        public JpegInfo()
        {
            Orientation = ExifOrientation.Undefined;
        }
    }

    /// <summary>
    /// Reads the EXIF block (APP1) of a JPEG: the TIFF header that follows "Exif\0\0" gives the
    /// byte order ("II" little-endian, "MM" big-endian) and the offset of IFD0, whose entries are
    /// searched for the orientation tag. Reading stops at the start of the image data.
    /// </summary>
    public static class ExifReader
    {
        private const int TIFF_HEADER_START = 6;
        private const int IFD_ENTRY_SIZE = 12;

        public static JpegInfo ReadJpeg(Stream stream)
        {
            JpegInfo info = new JpegInfo();

            if (stream.ReadByte() != JpegId.START || stream.ReadByte() != JpegId.SOI)
                return info;

            while (true)
            {
                int marker = stream.ReadByte();
                if (marker != JpegId.START)
                    return info;
                // Any number of 0xFF fill bytes may stand before the marker code.
                do
                {
                    marker = stream.ReadByte();
                }
                while (marker == JpegId.START);
                if (marker < 0 || marker == JpegId.SOS || marker == JpegId.EOI)
                    return info;

                byte[] lengthBytes = ReadBytes(stream, 2);
                if (lengthBytes == null)
                    return info;
                // The segment length is big-endian and counts its own two bytes.
                int length = ExifIO.ReadUShort(lengthBytes, 0, false) - 2;
                if (length < 0)
                    return info;
                byte[] segment = ReadBytes(stream, length);
                if (segment == null)
                    return info;

                if (marker == JpegId.EXIF && IsExifSegment(segment))
                {
                    ReadExifSegment(segment, info);
                    return info;
                }
            }
        }

        private static bool IsExifSegment(byte[] segment)
        {
            return segment.Length >= TIFF_HEADER_START + 8 &&
                   segment[0] == 'E' && segment[1] == 'x' && segment[2] == 'i' && segment[3] == 'f' &&
                   segment[4] == 0 && segment[5] == 0;
        }

        private static void ReadExifSegment(byte[] segment, JpegInfo info)
        {
            bool littleEndian;
            if (segment[TIFF_HEADER_START] == 'I' && segment[TIFF_HEADER_START + 1] == 'I')
                littleEndian = true;
            else if (segment[TIFF_HEADER_START] == 'M' && segment[TIFF_HEADER_START + 1] == 'M')
                littleEndian = false;
            else
                return;

            if (ExifIO.ReadUShort(segment, TIFF_HEADER_START + 2, littleEndian) != 42)
                return;

            // Offsets inside the TIFF data count from the byte-order mark.
            long ifdStart = TIFF_HEADER_START + (long)ExifIO.ReadUInt(segment, TIFF_HEADER_START + 4, littleEndian);
            if (ifdStart + 2 > segment.Length)
                return;
            int entryCount = ExifIO.ReadUShort(segment, (int)ifdStart, littleEndian);

            for (int i = 0; i < entryCount; i++)
            {
                long entry = ifdStart + 2 + (long)i * IFD_ENTRY_SIZE;
                if (entry + IFD_ENTRY_SIZE > segment.Length)
                    return;
                ushort tag = ExifIO.ReadUShort(segment, (int)entry, littleEndian);
                if (tag == (ushort)ExifId.Orientation)
                {
                    // A USHORT value of count 1 is stored in the first two bytes of the value
                    // field.
                    ushort format = ExifIO.ReadUShort(segment, (int)entry + 2, littleEndian);
                    if (format == (ushort)ExifTagFormat.USHORT)
                        info.Orientation = (ExifOrientation)ExifIO.ReadUShort(segment, (int)entry + 8, littleEndian);
                    return;
                }
            }
        }

        /// <summary>
        /// Returns exactly count bytes, or null when the stream ends first.
        /// </summary>
        private static byte[] ReadBytes(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                    return null;
                read += n;
            }
            return buffer;
        }
    }
}
