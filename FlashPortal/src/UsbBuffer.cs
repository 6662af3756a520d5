using System;
using System.Threading;

namespace FlashPortal
{
    /// <summary>
    /// One overlapped read's buffer. Blocked stays set until Unblock runs as the read's completion
    /// callback and records how many bytes arrived.
    /// </summary>
    public class UsbBuffer
    {
        public byte[] Data;
        public UInt32 BytesRead;
        public bool Blocked;

        public UsbBuffer(UInt32 size)
        {
            Data = new byte[size];
            Blocked = true;
        }

        public unsafe void Unblock(UInt32 errorcode, UInt32 numbytes, NativeOverlapped* poverlapped)
        {
            BytesRead = numbytes;
            Blocked = false;
        }
    }

    /// <summary>
    /// The queue of reports read from a portal; callers lock it around every use.
    /// </summary>
    public class PacketQueue<T> : System.Collections.Generic.Queue<T>
    {
    }

    public static class Helpers
    {
        public static void Debug(String category, String text)
        {
            System.Diagnostics.Trace.WriteLine(text, category);
        }
    }
}
