/*
 * Checks the masslets' plumbing and converters. The JPEGDecompress tests show its input handler
 * passing each payload by reference to DataReadyEvent and to handlers added through DataOutput,
 * and a false flag removing a handler. The converter tests round-trip structures and images
 * through bytes, read raw pixels and structures from a fixed low address mapped with libc mmap,
 * and pin down StretchImage's sizing rules. The last test round-trips UDPMSG, including null
 * fields and a truncated buffer.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using Masslets.ImageProcess;
using Xunit;

namespace Masslets.Tests
{
    public class MassletsTests
    {
        #region JPEGDecompress

        [Fact]
        public void JPEGDecompressRelaysToItsSubscribers()
        {
            JPEGDecompress m = new JPEGDecompress();
            byte[] data = { 1, 2, 3 };
            byte[] byAdd = null, byEvent = null;
            MassletDataReadyEventHandler added = delegate(object s, MassletEventArgs e) { byAdd = e.mData; };
            ((DataOutput)m).AddSubscriber(added, true);
            m.DataReadyEvent += delegate(object s, MassletEventArgs e) { byEvent = e.mData; };
            // The input handler must be one instance across calls.
            Assert.Same(((DataInput)m).GetSubscriber(), ((DataInput)m).GetSubscriber());

            Assert.True(m.Start());
            ((DataInput)m).GetSubscriber()(null, new MassletEventArgs(data));
            // Assert.Same: the payload reaches both subscribers as the same array, not a copy.
            Assert.Same(data, byAdd);
            Assert.Same(data, byEvent);

            ((DataOutput)m).AddSubscriber(added, false);
            ((DataInput)m).GetSubscriber()(null, new MassletEventArgs(new byte[] { 4 }));
            // byAdd still holds the first payload, so the false flag took that handler off while
            // the event still fires.
            Assert.Same(data, byAdd);
            Assert.Equal(new byte[] { 4 }, byEvent);
            Assert.True(m.Stop());
        }

        [Fact]
        public void JPEGDecompressWithoutSubscribersRaisesNothing()
        {
            JPEGDecompress m = new JPEGDecompress();
            // With no subscriber at all, calling the input throws nothing.
            Assert.Null(Record.Exception(() => ((DataInput)m).GetSubscriber()(null, new MassletEventArgs(new byte[] { 1 }))));
        }

        #endregion

        #region Converters

        [DllImport("libc")]
        static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);
        [DllImport("libc")]
        static extern int munmap(IntPtr addr, UIntPtr length);

        // the int pointers reach only memory below 2 GiB: map a page there
        static void WithLowMemory(Action<int> use)
        {
            // Asks for one 4096-byte page at 0x40000000 (1 GiB), which is below 2^31. The next
            // assert fails the test if the kernel places it anywhere else.
            IntPtr p = mmap((IntPtr)0x40000000, (UIntPtr)4096, 3, 0x100022, -1, IntPtr.Zero);
            Assert.Equal((IntPtr)0x40000000, p);
            // The cast to int keeps the address only because it lies below 2^31.
            try { use((int)p); }
            finally { munmap(p, (UIntPtr)4096); }
        }

        /// <summary>
        /// A string field marshals as a pointer, so this struct's byte form is IntPtr.Size long.
        /// </summary>
        struct Named
        {
            public string name;
        }

        [Fact]
        public void StructuresToBytesAndBack()
        {
            // Four 4-byte fields give 16 bytes, with the second value, 480, at offset 4.
            IMAGEMSG msg = new IMAGEMSG(640, 480, 12345, 921600);
            byte[] bytes = Converters.StructureToByteArray(msg);
            Assert.Equal(16, Converters.SizeOf(msg));
            Assert.Equal(480, BitConverter.ToInt32(bytes, 4));
            // The second argument only supplies the type; the result comes back as object and is
            // cast.
            Assert.Equal(msg, (IMAGEMSG)Converters.ByteArrayToStructure(bytes, new IMAGEMSG()));
            Assert.Equal(IntPtr.Size, Converters.StructureToByteArray(new Named { name = "x" }).Length);

            WithLowMemory(p =>
            {
                Marshal.Copy(bytes, 0, (IntPtr)p, bytes.Length);
                // GetStructure reads the same 16 bytes back from the int address, and Copy fills
                // the whole array from it.
                Assert.Equal(msg, (IMAGEMSG)Converters.GetStructure(p, new IMAGEMSG()));
                byte[] copy = new byte[bytes.Length];
                Converters.Copy(p, copy);
                Assert.Equal(bytes, copy);
            });
        }

        static Bitmap Pattern(int w, int h)
        {
            // Every pixel gets a colour computed from x and y, so a pixel-by-pixel comparison
            // detects any shift or loss.
            Bitmap b = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            for (int x = 0; x < w; x++)
                for (int y = 0; y < h; y++)
                    b.SetPixel(x, y, Color.FromArgb(x * 7 % 256, y * 5 % 256, (x ^ y) % 256));
            return b;
        }

        [Fact]
        public void ImagesToBytesAndBack()
        {
            Bitmap b = Pattern(64, 48);
            // PNG is lossless, so every pixel must match exactly after the round trip.
            Bitmap png = (Bitmap)Converters.byteArrayToImage(Converters.imageToByteArray(b, ImageFormat.Png));
            for (int x = 0; x < 64; x++)
                for (int y = 0; y < 48; y++)
                    Assert.Equal(b.GetPixel(x, y).ToArgb(), png.GetPixel(x, y).ToArgb());

            byte[] good = Converters.imageToJpegByteArray(b, 95);
            byte[] poor = Converters.imageToJpegByteArray(b, 10);
            // Quality 10 must encode smaller than quality 95, and decoding must keep JPEG as the
            // format and 64 by 48 as the size.
            Assert.True(poor.Length < good.Length);
            Image jpeg = Converters.byteArrayToImage(poor);
            Assert.Equal(ImageFormat.Jpeg, jpeg.RawFormat);
            Assert.Equal(new Size(64, 48), jpeg.Size);
        }

        [Fact]
        public void RawPixelsToImage()
        {
            WithLowMemory(p =>
            {
                // 3 x 2 pixels, 24 bits each in B, G, R order, rows 4-byte aligned
                byte[] pixels = new byte[24];
                // Each row of 3 pixels takes 9 bytes, padded to 12, so 2 rows take 24; byte i
                // holds i * 10.
                for (int i = 0; i < pixels.Length; i++)
                    pixels[i] = (byte)(i * 10);
                Marshal.Copy(pixels, 0, (IntPtr)p, pixels.Length);
                Bitmap b = (Bitmap)Converters.dataToImage(3, 2, p);
                Assert.Equal(new Size(3, 2), b.Size);
                Assert.Equal(PixelFormat.Format24bppRgb, b.PixelFormat);
                // the first pixel of each row, 12 bytes apart (libgdiplus reads
                // the pixels after it in a row of such a bitmap 4 bytes apart)
                Assert.Equal(Color.FromArgb(20, 10, 0).ToArgb(), b.GetPixel(0, 0).ToArgb());
                // Row 0 starts with bytes 0, 10, 20 as B, G, R, giving (20, 10, 0). Row 1 starts
                // at offset 12 with 120, 130, 140, giving (140, 130, 120).
                Assert.Equal(Color.FromArgb(140, 130, 120).ToArgb(), b.GetPixel(0, 1).ToArgb());
            });
        }

        [Fact]
        public void StretchImageFitsTheBox()
        {
            Image small = new Bitmap(100, 50);
            // An image already inside the box is returned as the same instance.
            Assert.Same(small, Converters.StretchImage(small, 200, 100, true));

            // ratio kept: the side that overflows more fits
            Assert.Equal(new Size(100, 50), Converters.StretchImage(new Bitmap(400, 200), 100, 100, true).Size);
            // 400x200 overflows 100x100 four times in width and twice in height, so both sides are
            // scaled by 1/4 to 100x50. Likewise 100x400 becomes 25x100.
            Assert.Equal(new Size(25, 100), Converters.StretchImage(new Bitmap(100, 400), 100, 100, true).Size);

            // ratio not kept
            Assert.Equal(new Size(100, 100), Converters.StretchImage(new Bitmap(400, 200), 100, 100, false).Size);
            // Without the ratio, each side over the box is clamped to it and a side within it is
            // kept: 800x100 into 700x480 gives 700x100.
            Assert.Equal(new Size(700, 100), Converters.StretchImage(new Bitmap(800, 100), 700, 480, false).Size);
            Assert.Equal(new Size(100, 500), Converters.StretchImage(new Bitmap(100, 600), 200, 500, false).Size);
            Assert.Equal(new Size(200, 100), Converters.StretchImage(new Bitmap(300, 100), 200, 480, false).Size);
            Image exact = new Bitmap(200, 100);
            // No side exceeds the box, so the same instance comes back.
            Assert.Same(exact, Converters.StretchImage(exact, 200, 480, false));
        }

        #endregion

        #region UDPMSG

        [Fact]
        public void UDPMSGSerializesAndDeSerializes()
        {
            UDPMSG back = UDPMSG.DeSerialize(new UDPMSG(IPAddress.Parse("10.1.2.3"), new byte[] { 9, 8, 7 }).Serialize());
            Assert.Equal(IPAddress.Parse("10.1.2.3"), back.mIPAddr);
            Assert.Equal(new byte[] { 9, 8, 7 }, back.mData);

            // Null address and null data must come back as nulls.
            back = UDPMSG.DeSerialize(new UDPMSG(null, null).Serialize());
            Assert.Null(back.mIPAddr);
            Assert.Null(back.mData);

            byte[] bytes = new UDPMSG(IPAddress.Loopback, new byte[] { 1, 2, 3 }).Serialize();
            Array.Resize(ref bytes, bytes.Length - 1);
            // A buffer one byte short must throw EndOfStreamException rather than return a partial
            // message.
            Assert.Throws<EndOfStreamException>(() => UDPMSG.DeSerialize(bytes));
        }

        #endregion
    }
}
