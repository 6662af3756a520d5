/*
 * Drives a portal over WinUSB on top of WinUsbDevice: the constructor opens and initializes the
 * device, Write sends framed packets on pipe 2 of interface 0, and Read issues one overlapped read
 * at a time on the interface and pipe held in mIFace and mPipeID. When a read completes on the
 * thread pool, ReadFinished takes the finished buffer from mPacketQueue, and ProcessSpyroPacket
 * strips the two-byte header and queues the payload in SpyroPacketsQueue for GetNextRead.
 * mReadFinished gates new reads; completion, a failed read or a Write sets it back.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace FlashPortal
{
    public class XboxSpyroPortal : WinUsbDevice, IPortalController
    {
        /// <summary>
        /// Size of each read buffer and of each payload array handed out by GetNextRead.
        /// </summary>
        private const UInt32 BUFFER_SIZE = 32;
        private const Int32 INPUT_REPORT_LENGTH = 32;
        private const Int32 OUTPUT_REPORT_LENGTH = 32;

        private bool mConnected = false;
        /// <summary>
        /// Interface and pipe for the next Read. They start at interface 0, pipe 0x81 (IN endpoint
        /// 1), and ReadFinished reloads them from a successfully completed Overlapped.
        /// </summary>
        private byte mIFace = 0;
        private byte mPipeID = 0x81;
        /// <summary>
        /// True while no read is outstanding; EndPointRead issues a new read only when it is set.
        /// </summary>
        private bool mReadFinished;

        /// <summary>
        /// Filled on the completion thread and drained by GetNextRead; both lock this queue object.
        /// </summary>
        private readonly PacketQueue<byte[]> SpyroPacketsQueue = new PacketQueue<byte[]>();

        /// <summary>
        /// Buffers handed to outstanding reads, oldest first, guarded by locking the queue itself.
        /// </summary>
        private readonly Queue<UsbBuffer> mPacketQueue = new Queue<UsbBuffer>();
        private readonly ManualResetEvent mDisposedMRE = new ManualResetEvent(false);
        private readonly ManualResetEvent mPacketsReadyMRE = new ManualResetEvent(false);

        public XboxSpyroPortal(String devicepath)
        {
            // Opening must come before initialization. mReadFinished is set so that the first Read
            // issues a read.
            GetDeviceHandle(devicepath);
            InitializeDevice();
            mReadFinished = true;
        }

        ~XboxSpyroPortal()
        {
        }

        public override void Dispose()
        {
            // The base cleanup resets and aborts the pipes before the event is signalled.
            base.Dispose();
            mDisposedMRE.Set();
        }

        public String DeviceRevision
        {
            get
            {
                String rev = "N/A";

                USB_DEVICE_DESCRIPTOR? tmp = WinUsbDevice.WinUsb_GetDescriptor(myDevInfo.winUsbHandleList[0],
                                                                DescriptorType.USB_DEVICE_DESCRIPTOR_TYPE, 0, 0);
                // A failed descriptor read leaves the value "N/A".
                if (tmp.HasValue)
                {
                    USB_DEVICE_DESCRIPTOR dev = tmp.Value;
                    UInt16 deviceDesc = dev.bcdDevice;
                    // Each byte of bcdDevice holds two BCD digits, printed as hex: 0x0102 gives
                    // "01.02", and 0x0110 gives "01.10".
                    rev = ((Int32)(deviceDesc >> 8)).ToString("X2")
                                + "." + ((Int32)(deviceDesc & 0x00ff)).ToString("X2");
                }

                return rev;
            }
        }

        public String SerialNumber
        {
            get
            {
                USB_DEVICE_DESCRIPTOR? tmp = WinUsbDevice.WinUsb_GetDescriptor(myDevInfo.winUsbHandleList[0],
                                                                DescriptorType.USB_DEVICE_DESCRIPTOR_TYPE, 0, 0);
                if (!tmp.HasValue)
                { return null; }
                USB_DEVICE_DESCRIPTOR dev = tmp.Value;
                // Uses the serial string index from the device descriptor; the result is null when
                // either descriptor read fails.
                return WinUsbDevice.WinUsb_GetStringDescriptor(myDevInfo.winUsbHandleList[0], dev.iSerialNumber, 0);
            }
        }

        public void TurnOffRingOfLights()
        {
            var IFace = 0;
            var PipeId = (byte)0x02;
            var Data = new byte[] { 0x01, 0x03, 0x00 };
            // Sends a fixed three-byte message on OUT pipe 2 of interface 0; the result is not
            // checked.
            EndPointSend((byte)IFace, PipeId, Data);
        }

        public void Disconnect()
        {
        }

        public Boolean Connected
        {
            get { return mConnected; }
            set { mConnected = value; }
        }
        
        public void Read()
        {
            // Does nothing while an earlier read is still outstanding.
            EndPointRead(mIFace, mPipeID);
        }

        /// <summary>
        /// Non-blocking: returns null when no packet is queued.
        /// </summary>
        public Byte[] GetNextRead()
        {
            Byte[] nextread = null;
            lock (SpyroPacketsQueue)
            {
                if (SpyroPacketsQueue.Count > 0)
                {
                    nextread = SpyroPacketsQueue.Dequeue();
                }
            }

            return nextread;
        }

        public void Write(Byte[] buffer, Int32 length)
        {
            // Prefixes the same two header bytes that ProcessSpyroPacket checks on input; for
            // example, a 30-byte buffer becomes a 32-byte packet. A failed send clears mConnected,
            // and mReadFinished is set so the next Read can issue.
            var Data = new Byte[buffer.Length + 2];
            Data[0] = 0x0B;
            Data[1] = 0x14;
            buffer.CopyTo(Data, 2);
            if (!EndPointSend(0, 2, Data))
            {
                mConnected = false;
            }
            mReadFinished = true;
        }

        private unsafe bool EndPointSend(Byte iface, Byte pipeid, byte[] data)
        {
            try
            {
                UInt32 bytes_written_unused = 0;
                // The synchronous write's length goes through a byte cast, so it is exact only for
                // data up to 255 bytes.
                return WinUsb_WritePipe(myDevInfo.winUsbHandleList[iface], pipeid, data, (byte)data.Length, ref bytes_written_unused, null);
            }
            catch (Exception e)
            {
                Helpers.Debug("Exception", "Exception:" + e.ToString());
                // Exceptions turn into false, so Write then marks the portal disconnected.
                return false;
            }
        }

        private unsafe void EndPointRead(Byte iface, Byte pipeid)
        {
            var bytes_read = 0U;   // Overlapped I/O handles it

            if (mReadFinished)
            {
                var AsyncResult = new System.Threading.Overlapped();
                // OffsetLow carries the interface and pipe through the read: iface 0 and pipe 0x81
                // give 0x0081, and ReadFinished splits it back.
                AsyncResult.OffsetLow = (iface << 8) | pipeid;

                var packet = new UsbBuffer(BUFFER_SIZE);
                lock (mPacketQueue)
                {
                    mPacketQueue.Enqueue(packet);
                }

                // A multicast delegate runs in the order its members were added, so packet.Unblock
                // runs before ReadFinished checks packet.Blocked.
                var callback = new IOCompletionCallback(packet.Unblock);
                callback += ReadFinished;
                // Pack pins packet.Data and ties the callback to the returned NativeOverlapped
                // until it is freed.
                var poverlapped = AsyncResult.Pack(callback, packet.Data);

                var ok = WinUsb_ReadPipe(myDevInfo.winUsbHandleList[iface], pipeid, packet.Data, BUFFER_SIZE, ref bytes_read, poverlapped);

                // The packet (with buffer) being sent to ReadPipe must stay
                // valid until the read completes.
                mReadFinished = false;
                // Only a failure that is not pending is freed here, with its packet taken out of
                // the queue so the next Read can issue a read. A pending read is freed in
                // ReadFinished.
                if (!ok && Marshal.GetLastWin32Error() != ERROR_IO_PENDING)
                {
                    Overlapped.Unpack(poverlapped);
                    Overlapped.Free(poverlapped);
                    lock (mPacketQueue)
                    {
                        UsbBuffer[] queued = mPacketQueue.ToArray();
                        mPacketQueue.Clear();
                        foreach (UsbBuffer other in queued)
                        {
                            if (other != packet)
                            {
                                mPacketQueue.Enqueue(other);
                            }
                        }
                    }
                    mReadFinished = true;
                    mConnected = false;
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread for each completed read. The finally block frees the
        /// NativeOverlapped and re-enables reads, even on the early return when no unblocked packet
        /// is at the head.
        /// </summary>
        private unsafe void ReadFinished(UInt32 errorcode, UInt32 numbytes, System.Threading.NativeOverlapped* poverlapped)
        {
            try
            {
                var AsyncResult = Overlapped.Unpack(poverlapped);
                lock (mPacketQueue)
                {
                    mPacketsReadyMRE.Set();
                }

                // The read target is updated only after a successful completion.
                if (errorcode == 0)
                {
                    mIFace = (Byte)(AsyncResult.OffsetLow >> 8);
                    mPipeID = (Byte)(AsyncResult.OffsetLow & 0xFF);
                }

                UsbBuffer packet = null;

                lock (mPacketQueue)
                {
                    if (mPacketQueue.Count > 0)
                    {
                        // Only the head of the queue is inspected, so packets are handed on in the
                        // order their reads were issued.
                        packet = mPacketQueue.Peek();
                        if (!packet.Blocked)
                        {
                            mPacketQueue.Dequeue();
                        }
                        else
                        {
                            packet = null;
                        }
                    }
                    if (packet == null)
                    {
                        mPacketsReadyMRE.Reset();
                        // No more packets to process
                        return;
                    }
                }

                ProcessSpyroPacket(packet.BytesRead, packet.Data);
            }
            finally
            {
                Overlapped.Free(poverlapped);
                mReadFinished = true;
            }
        }

        /// <summary>
        /// Keeps only packets longer than 2 bytes that start with the two header bytes Write adds.
        /// It copies buffer.Length - 2 bytes, for example 30 of a 32-byte buffer, into a 32-byte
        /// array whose last two bytes stay zero.
        /// </summary>
        private void ProcessSpyroPacket(UInt32 numbytes, Byte[] buffer)
        {
            if (numbytes > 2 && buffer[0] == 0x0B && buffer[1] == 0x14)
            {
                var data = new Byte[BUFFER_SIZE];
                Buffer.BlockCopy(buffer, 2, data, 0, buffer.Length - 2);

                lock (SpyroPacketsQueue)
                {
                    SpyroPacketsQueue.Enqueue(data);
                }
            }
        }
    }
}
