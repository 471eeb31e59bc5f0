/*
 * Static helpers that move data between managed and unmanaged memory and between images and byte
 * arrays. Structures are marshaled through a temporary unmanaged buffer, and images are encoded or
 * decoded through a memory stream. A raw 24-bit pixel buffer can be wrapped as a bitmap, encoded
 * as JPEG at a chosen quality, or shrunk to fit a box. The methods share no state, and each
 * int-pointer overload casts to IntPtr and calls its IntPtr counterpart.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Masslets.ImageProcess
{
	public class Converters
	{
		/// <summary>
		/// get structure from given memory pointer
		/// </summary>
		public static object GetStructure(IntPtr ptr, ValueType structure)
		{
			// Only the runtime type of structure is used; its value is ignored, and a new boxed
			// structure is read from ptr.
			return Marshal.PtrToStructure(ptr, structure.GetType());
		}

		/// <summary>
		/// get structure from given memory pointer
		/// </summary>
		public static object GetStructure(int ptr, ValueType structure)
		{
			return GetStructure((IntPtr)ptr, structure);
		}

		/// <summary>
		/// Copy data from memory given memory pointer
		/// </summary>
		public static void Copy(IntPtr ptr, byte[] data)
		{
			// Exactly data.Length bytes are read from ptr, so the caller sizes the array to the
			// number of bytes wanted.
			Marshal.Copy(ptr, data, 0, data.Length);
		}

		/// <summary>
		/// Copy data from memory given memory pointer
		/// </summary>
		public static void Copy(int ptr, byte[] data)
		{
			Copy((IntPtr)ptr, data);
		}

		/// <summary>
		/// returns size of structure
		/// </summary>
		public static int SizeOf(object structure)
		{
			return Marshal.SizeOf(structure);
		}

		/// <summary>
		/// A Simple routine to serialize structure to byte array
		/// </summary>
		public static byte[] StructureToByteArray(ValueType obj)
		{
			// Marshal.SizeOf gives the unmanaged layout size, so an IMAGEMSG with four ints yields
			// a 16-byte array.
			int length=Marshal.SizeOf(obj); 
			byte[] array = new byte[length]; 
			//Pointer to an allocated memory.        
			IntPtr pObj = Marshal.AllocHGlobal(length);         
			//This function copies data from a managed object into an unmanaged memory block.        
			Marshal.StructureToPtr(obj, pObj, false); 
			Marshal.Copy(pObj, array, 0, length);        
			// The array already holds its own copy of the bytes, so the unmanaged buffer can be
			// released before returning.
			Marshal.FreeHGlobal(pObj); 
			return array; 
		}

		/// <summary>
		/// Returns structure from given bytearray
		/// </summary>
		public static object ByteArrayToStructure(byte[] bytearray,ValueType obj)
		{ 
			// Only the first SizeOf(obj) bytes are read, so bytearray must be at least that long
			// and any extra bytes are ignored.
			int length=Marshal.SizeOf(obj); 
			IntPtr pObj=Marshal.AllocHGlobal(length);        
			Marshal.Copy(bytearray,0,pObj,length); 
			object tmp= Marshal.PtrToStructure(pObj, obj.GetType());        
			Marshal.FreeHGlobal(pObj); 
			return tmp; 
		}

		public static byte[] imageToByteArray(System.Drawing.Image imageIn, System.Drawing.Imaging.ImageFormat format)
		{
			MemoryStream ms = new MemoryStream();
			imageIn.Save(ms, format);
			return ms.ToArray();
		}

		public static System.Drawing.Image byteArrayToImage(byte[] byteArrayIn)
		{
			MemoryStream ms = new MemoryStream(byteArrayIn);
			// The stream is left open because Image.FromStream needs it for as long as the
			// returned image is in use.
			return System.Drawing.Image.FromStream(ms);
		}

		public static System.Drawing.Image dataToImage(int width, int height, int lpdata)
		{
			// Each row takes 3 bytes per pixel, padded up to a multiple of 4; for example, width 5
			// gives 15 + 3 = 18, and 18 & ~3 = 16. The bitmap uses the memory at lpdata in place,
			// so that buffer must outlive the image.
			return new Bitmap(width, height, (width * 3 + 3) & ~3,PixelFormat.Format24bppRgb, (IntPtr) lpdata );
		}

		public static byte[] imageToJpegByteArray(System.Drawing.Image imageIn, long qulity)
		{
			System.Drawing.Imaging.ImageCodecInfo myImageCodecInfo = null;
			System.Drawing.Imaging.ImageCodecInfo[] info = ImageCodecInfo.GetImageEncoders();
			// If more than one encoder has the JPEG MIME type, the last match is kept.
			foreach (ImageCodecInfo ici in info)
			{
				if (ici.MimeType == "image/jpeg")
					myImageCodecInfo = ici;
			}
			EncoderParameters myEncoderParameters = new EncoderParameters(1);
			myEncoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, qulity);

			MemoryStream ms = new MemoryStream();
			imageIn.Save(ms, myImageCodecInfo, myEncoderParameters);
			return ms.ToArray();

		}

		public static System.Drawing.Image StretchImage(System.Drawing.Image imageIn, int width, int height, bool bratio)
		{
            // An image that already fits the box is returned as the same instance, not as a copy.
            if (imageIn.Width <= width && imageIn.Height <= height)
                return imageIn;
			System.Drawing.Image cutImage = null;
			if (bratio)
			{
				// The larger ratio decides the scale. For example, 800x600 into 400x400 gives 2
				// against 1.5, so the result is 400 by 600 / 2 = 300, with the cast truncating any
				// fraction.
				double resizeHor = (double)imageIn.Width / width;
				double resizeV = (double)imageIn.Height / height;
				if (resizeHor > resizeV)
					cutImage = imageIn.GetThumbnailImage(width, (int)(imageIn.Height / resizeHor), null, IntPtr.Zero);
				else
					cutImage = imageIn.GetThumbnailImage((int)(imageIn.Width / resizeV), height, null, IntPtr.Zero);
			}
			else
			{
				// Without ratio, each oversized side is clamped to its limit, and the other side
				// keeps its size; for example, 800x300 into 400x400 gives 400x300.
				if (imageIn.Width > width && imageIn.Height > height)
				{
					cutImage = imageIn.GetThumbnailImage(width, height, null, IntPtr.Zero);
				}
				else
				{
					if (imageIn.Width > width)
					{
						cutImage = imageIn.GetThumbnailImage(width, imageIn.Height, null, IntPtr.Zero);
					}
					else
					{
						if (imageIn.Height > height)
						{
							cutImage = imageIn.GetThumbnailImage(imageIn.Width, height, null, IntPtr.Zero);
						}
					}
				}
			}
			// The early return covers the case where no side is too large, so one branch above has
			// set cutImage.
			return cutImage;
		}

	}
}
