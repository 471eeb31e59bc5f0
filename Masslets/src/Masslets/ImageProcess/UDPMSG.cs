/*
 * Pairs an IP address with a byte payload and turns both into one byte array and back. Serialize
 * writes each field as a 32-bit length followed by its bytes, with -1 marking null. DeSerialize
 * must therefore read them in the same order: address first, then payload.
 */
using System;
using System.IO;
using System.Net;

namespace Masslets.ImageProcess
{
    [Serializable]
    public class UDPMSG
    {
        IPAddress addr;
        byte[] data;
        public UDPMSG(IPAddress ip, byte[] dt)
        {
            addr = ip;
            data = dt;
        }
        public byte[] mData
        {
            get { return data; }
            set { data = value; }
        }
        public IPAddress mIPAddr
        {
            get { return addr; }
            set { addr = value; }
        }
        public byte[] Serialize()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter b = new BinaryWriter(ms);
            // Address bytes are 4 for IPv4 or 16 for IPv6, and the IPAddress constructor in
            // DeSerialize accepts either.
            WriteBytes(b, addr == null ? null : addr.GetAddressBytes());
            WriteBytes(b, data);
            b.Flush();

            return ms.ToArray();
        }
        public static UDPMSG DeSerialize(byte[] dt)
        {
            MemoryStream ms = new MemoryStream(dt);
            BinaryReader b = new BinaryReader(ms);

            byte[] ip = ReadBytes(b);
            byte[] payload = ReadBytes(b);
            return new UDPMSG(ip == null ? null : new IPAddress(ip), payload);
        }
        static void WriteBytes(BinaryWriter w, byte[] bytes)
        {
            if (bytes == null)
            {
                // A length of -1 keeps null apart from an empty array, which is written as length
                // 0.
                w.Write(-1);
                return;
            }
            w.Write(bytes.Length);
            w.Write(bytes);
        }
        static byte[] ReadBytes(BinaryReader r)
        {
            int length = r.ReadInt32();
            if (length < 0)
                return null;
            byte[] bytes = r.ReadBytes(length);
            // BinaryReader.ReadBytes returns fewer bytes at the end of the stream instead of
            // throwing, so short input is reported here.
            if (bytes.Length != length)
                throw new EndOfStreamException();
            return bytes;
        }
    }
}
