/*
 * Runs one of three command-line modes chosen by the arguments. The first is a PTR bandwidth
 * server kept up until standard input is closed. The second is a client that prints the bandwidth
 * carried by each event it receives until standard input is closed. The third is a one-shot image
 * fit that feeds a JPEG file's bytes into a JPEGDecompress masslet and writes the fitted result
 * from that masslet's subscriber. A known mode exits with 0; anything else prints usage and exits
 * with 1.
 */
using System;
using System.Drawing;
using System.IO;
using Masslets;
using Masslets.ImageProcess;
using MassTools;
using MassTools.NetworkAwareness.AvailableBW;

namespace Example
{
    /// <summary>
    /// Drives the masslets and mass tools as their host would.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "server")
            {
                AvailableBW_PTR tool = new AvailableBW_PTR();
                tool.StartServer();
                Console.WriteLine("PTR server started");
                // Blocks until standard input reaches its end, which is what keeps the server
                // serving.
                Console.In.ReadToEnd();
                tool.StopServer();
            }
            else if (args.Length == 2 && args[0] == "client")
            {
                AvailableBW_PTR tool = new AvailableBW_PTR();
                tool.SetRemoteAddr(args[1]);
                // Subscribed before Start, so any event raised once the tool runs reaches the
                // handler.
                tool.AddSubscriber(delegate(object sender, MassToolEventArgs e)
                {
                    Console.WriteLine("available bandwidth: {0} Mbit/s", e.mData);
                });
                tool.Start();
                Console.In.ReadToEnd();
                tool.Stop();
            }
            else if (args.Length == 5 && args[0] == "image")
            {
                // A non-numeric width or height throws FormatException here, before any file is
                // read.
                int width = Int32.Parse(args[3]);
                int height = Int32.Parse(args[4]);
                JPEGDecompress jpeg = new JPEGDecompress();
                ((DataOutput)jpeg).AddSubscriber(delegate(object sender, MassletEventArgs e)
                {
                    // Decodes the relayed bytes and fits them inside width by height with the
                    // aspect ratio kept. The tests show that an image already within the box comes
                    // back unchanged. The result is saved as JPEG at quality 90.
                    Image image = Converters.byteArrayToImage(e.mData);
                    Image fitted = Converters.StretchImage(image, width, height, true);
                    File.WriteAllBytes(args[2], Converters.imageToJpegByteArray(fitted, 90));
                    Console.WriteLine("in: {0}x{1}, out: {2}x{3}", image.Width, image.Height, fitted.Width, fitted.Height);
                }, true);
                // The masslet is started before its own input handler is called directly with the
                // file's bytes. The tests show the relay to subscribers happens within that call,
                // so the output file exists before Stop.
                jpeg.Start();
                ((DataInput)jpeg).GetSubscriber()(null, new MassletEventArgs(File.ReadAllBytes(args[1])));
                jpeg.Stop();
            }
            else
            {
                Console.WriteLine("usage: Example.exe server | client <address> | image <in.jpg> <out.jpg> <width> <height>");
                return 1;
            }
            return 0;
        }
    }
}
