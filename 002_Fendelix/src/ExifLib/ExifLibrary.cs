using System;
#if !SILVERLIGHT 
using System.Drawing;
#else
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
#endif

namespace ExifLib
{
	#region Support Structures


	/// <summary>
	/// ExifTagFormat
	/// TIFF Rev. 6.0 Attribute Information http://partners.adobe.com/public/developer/en/tiff/TIFF6.pdf
	/// 
	/// These values are used to tell how many bytes are taken up by the tag value based upon its type.
	/// </summary>
	public enum ExifTagFormat {
		BYTE=1, /* 1 byte */
		STRING=2, /* nul-terminated character string */
		USHORT=3, /*short - 2 bytes*/
		ULONG=4, /* uint - 4 bytes */
		URATIONAL=5, /* numerator + denominator = ulong + ulong */
		SBYTE=6, /* 1-byte - signed byte */
		UNDEFINED=7, /*1-byte - undefined */
		SSHORT=8, /*short - 2-bytes - signed short - */
		SLONG=9, /* int - 4-bytes */
		SRATIONAL=10, /* numerator + denominator = long + long */
		SINGLE=11, /* single precision (4-byte) IEEE format */
		DOUBLE=12, /*double precision (8-byte) IEEE format */
		NUM_FORMATS=12,

	}

	/// <summary>
	/// This is an extention to the standard TIFF/Exif tag values to allow for better categorization for easier lookup after extraction. This should not be changed
	/// as only the proper list of TIFF/EXIF tags
	/// </summary>
	public enum ExifIFD{
		Exif=0x8769,
		Gps=0x8825,
	}

	/// <summary>
	/// These are many of the main TIFF and EXIF tags, though any tag is valid. After lookup convert
	/// the bytes using the right
	/// ExifTagFormat.
	/// </summary>
	public enum ExifId 
	{
		/// <summary> value stub for an unknown tag </summary>
		Unknown = -1,
		/// <summary> Image width in pixels of the image. Data Format: USHORT</summary> 
		ImageWidth = 256,  
		/// <summary> Image height in pixels of the image. Data Format: USHORT</summary>
		ImageHeight = 257,
		/// <summary> Number of orientation of image 1=TL(normal), 3=BR(180Rotation), 6=TR(90Rotation), 8=BL(270Roatation)  Data Format: USHORT.</summary>
		Orientation = 274,
		/// <summary> Number of pixels per inch of orientation 282=width 283=height. Data Format URATIONAL </summary>
		XResolution = 282,
		/// <summary> Number of pixels per inch of orientation 282=width 283=height. Data Format URATIONAL </summary>
		YResolution = 283,
		/// <summary> 1=No real unit, 2=Inch, 3=Centimeter. Data Format USHORT</summary>
		ResolutionUnit = 296,
		/// <summary> Date and time (Max 20 characters include nul) with format YYYY:MM:DD HH:MM:SS. Data Format STRING <summary>
		DateTime = 306,
		/// <summary> Description of image (Max length unknown) Data Format STRING <summary>
		Description = 270,
		/// <summary> Camera company name (Max length unknown) Data Format STRING <summary>
		Make = 271,
		/// <summary> Camera model (Max length unknown) Data Format STRING <summary>
		Model = 272,
		/// <summary> Program used to process the image (Max length unknown) Data Format STRING <summary>
		Software = 305,
		/// <summary> Artist (Max length unknown) Data Format STRING <summary>
		Artist = 315,
		/// <summary> Offset of the thumbnail from the start of the file (start of TIFF header).</summary>
		ThumbnailOffset=513, 
		/// <summary> Size of the thumbnail in byes.</summary>
		ThumbnailLength=514, 
		/// <summary> exposure time</summary>
		ExposureTime=33434, 
		/// <summary> F stop number</summary>
		FNumber=33437, 
		/// <summary> Copyright caption. Data Format STRING <summary>
		Copyright=33432, 
		/// <summary> Flash status ExifFlash</summary>
		FlashUsed=37385,
		/// <summary> user comments Data Format UNDEFINED</summary>
		UserComment=37510,
 
	}

	/// <summary> ExifOrientation is simply an extracted format of the Orientation tag </summary>
	public enum ExifOrientation {
		TopLeft = 1, 
		BottomRight=3, 
		TopRight=6, 
		BottomLeft=8, 
		Undefined=9,
	}

	/// <summary>
	/// ExifGpsLongitudeRef defines East and West longitude reference. These may be in english or another defined language (Not yet tested) and is not an issue.
	/// </summary>
	public enum ExifGpsLongitudeRef {
		Unknown= 0, 
		East=1, 
		West=2
	}

	/// <summary>
	/// ExifGpsLatitudeRef defines North and West Latitude reference. These may be in english or another defined language (Not yet tested) and is not an issue.
	/// </summary>
	public enum ExifGpsLatitudeRef {
		Unknown= 0, 
		North=1, 
		South=2
	}
	/// <summary>
	/// Defines Inch/Centimeter references for Resolutoin. These may be in english or another defined language (Not yet tested) and is not an issue.
	/// </summary>
	public enum ExifUnit {
		Undefined=1, 
		Inch = 2, 
		Centimeter = 3,
	}

	/// <summary> ExifFlash defines the stats of the camera flash and can be used to determine if the flash fired. </summary>
	[Flags]
	public enum ExifFlash
	{
		
		No=0, 
		Fired=1<<0, 
		StrobeReturnLightDetected = (1<<2) | (1<<1), 
		On = (1<<3), 
		Off = (1<<4), 
		Auto = (1<<4) | (1<<3), 
		FlashFunctionPresent = (1<<5), 
		RedEyeReduction = (1<<6)
	};

	#endregion

	#region JPEG tags

	public static class JpegId 
	{
		public const int START = 0xFF;
		public const int SOI = 0xD8;
		public const int SOS = 0xDA;
		public const int EOI = 0xD9;
		public const int COM = 0xFE;
		public const int JFIF = 0xE0;
		public const int EXIF = 0xE1;
		public const int IPTC = 0xED;
	}
	#endregion
}
