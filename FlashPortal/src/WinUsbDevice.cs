/*
 * Wraps the WinUSB API for a single device: it opens a device path for overlapped I/O, initializes
 * WinUSB on it and on up to seven associated interfaces, and records the bulk and interrupt pipes
 * that each interface exposes. GetDeviceHandle must succeed before InitializeDevice runs.
 * InitializeDevice fills winUsbHandleList and, through InitializeInterface, fills the pipeids map
 * and the pipe fields of myDevInfo. Control transfers and descriptor reads go through the
 * interface handle in slot 0. Disposal resets and aborts every recorded pipe, then calls
 * WinUsb_Free on each handle slot and closes the device handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;

namespace FlashPortal
{
    /// <summary>
    /// A basic C# interface to the winusb driver
    /// </summary>
    public class WinUsbDevice : IDisposable
    {
        /// <summary>
        /// USB descriptor type codes passed to WinUsb_GetDescriptor; the code here requests only
        /// the device and string types.
        /// </summary>
        internal enum DescriptorType : ushort
        {
            USB_DEVICE_DESCRIPTOR_TYPE = 0x01,
            USB_CONFIGURATION_DESCRIPTOR_TYPE = 0x02,
            USB_STRING_DESCRIPTOR_TYPE = 0x03,
            USB_INTERFACE_DESCRIPTOR_TYPE = 0x04,
            USB_ENDPOINT_DESCRIPTOR_TYPE = 0x05
        }
        /// <summary>
        /// Policy codes given to the SetPipePolicy overloads; InitializeInterface uses four of
        /// them.
        /// </summary>
        internal enum POLICY_TYPE : int
        {
            SHORT_PACKET_TERMINATE = 0x01,
            AUTO_CLEAR_STALL = 0x02,
            PIPE_TRANSFER_TIMEOUT = 0x03,
            IGNORE_SHORT_PACKETS = 0x04,
            ALLOW_PARTIAL_READS = 0x05,
            AUTO_FLUSH = 0x06,
            RAW_IO = 0x07,
        }
        /// <summary>
        /// Pipe type reported by WinUsb_QueryPipe; the members rely on their implicit values 0 to
        /// 3, so their order must not change.
        /// </summary>
        internal enum USBD_PIPE_TYPE
        {
            UsbdPipeTypeControl,
            UsbdPipeTypeIsochronous,
            UsbdPipeTypeBulk,
            UsbdPipeTypeInterrupt
        }
        /// <summary>
        /// Pack = 1 gives the 18-byte wire layout (1+1+2+1+1+1+1+2+2+2+1+1+1+1). The static
        /// WinUsb_GetDescriptor requires exactly Marshal.SizeOf of this struct to come back, so
        /// adding or reordering fields breaks that check.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct USB_DEVICE_DESCRIPTOR
        {
            public byte bLength;
            public byte bDescriptorType;
            public ushort bcdUSB;
            public byte DeviceClass;
            public byte DeviceSubClass;
            public byte bDeviceProtocol;
            public byte bMaxPacketSize0;
            public ushort idVendor;
            public ushort idProduct;
            public ushort bcdDevice;
            public byte iManufacturer;
            public byte iProduct;
            public byte iSerialNumber;
            public byte bNumConfigurations;
        };
        internal enum USB_DEVICE_SPEED
        {
            UsbLowSpeed = 1,
            UsbFullSpeed,
            UsbHighSpeed
        }
        internal struct USB_CONFIGURATION_DESCRIPTOR
        {
            internal byte bLength;
            internal byte bDescriptorType;
            internal ushort wTotalLength;
            internal byte bNumInterfaces;
            internal byte bConfigurationValue;
            internal byte iConfiguration;
            internal byte bmAttributes;
            internal byte MaxPower;
        };
        /// <summary>
        /// Filled by WinUsb_QueryPipe; PipeId is the endpoint address, whose bit 7 gives the
        /// direction.
        /// </summary>
        internal struct WINUSB_PIPE_INFORMATION
        {
            internal USBD_PIPE_TYPE PipeType;
            internal byte PipeId;
            internal ushort MaximumPacketSize;
            internal byte Interval;
        };
        /// <summary>
        /// Filled by WinUsb_QueryInterfaceSettings; bNumEndpoints sets how many pipes
        /// InitializeInterface queries.
        /// </summary>
        internal struct USB_INTERFACE_DESCRIPTOR
        {
            internal byte bLength;
            internal byte bDescriptorType;
            internal byte bInterfaceNumber;
            internal byte bAlternateSetting;
            internal byte bNumEndpoints;
            internal byte bInterfaceClass;
            internal byte bInterfaceSubClass;
            internal byte bInterfaceProtocol;
            internal byte iInterface;
        };
        /// <summary>
        /// The 8-byte setup packet (1+1+2+2+2) that is passed by value to WinUsb_ControlTransfer;
        /// Pack = 1 keeps the ushort fields at their wire offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        internal struct WINUSB_SETUP_PACKET
        {
            internal byte RequestType;
            internal byte Request;
            internal ushort Value;
            internal ushort Index;
            internal ushort Length;
        };

        /// <summary>
        /// Per-device state shared by the open, initialize, transfer and close methods of this
        /// class and its subclasses.
        /// </summary>
        internal class devInfo
        {
            internal SafeFileHandle deviceHandle;
            internal byte bulkInPipe;
            internal byte bulkOutPipe;
            internal byte interruptInPipe;
            internal byte interruptOutPipe;
            /// <summary>
            /// Slot 0 holds the handle from WinUsb_Initialize, and slots 1 to 7 hold associated
            /// interfaces; unfilled slots stay IntPtr.Zero. The "Interface" and "iface" arguments
            /// elsewhere index this array.
            /// </summary>
            internal IntPtr[] winUsbHandleList = new IntPtr[8];
        }
        /// <summary>
        /// Maps each initialized interface handle to the pipe ids found on it, so that dispose can
        /// reset and abort each pipe.
        /// </summary>
        private readonly Dictionary<IntPtr, List<byte>> pipeids = new Dictionary<IntPtr, List<byte>>();

        internal devInfo myDevInfo = new devInfo();
        internal const uint DEVICE_SPEED = 0x01;
        /// <summary>
        /// Bit 7 of an endpoint address is set for IN (device to host): 0x81 &amp; 0x80 is 0x80, so
        /// it is IN; 0x02 &amp; 0x80 is 0, so it is OUT.
        /// </summary>
        internal const byte USB_ENDPOINT_DIRECTION_MASK = 0x80;
        internal const uint ERROR_OPERATION_ABORTED = 995;
        /// <summary>
        /// Last-error value meaning that an overlapped request was queued rather than failed; the
        /// subclass's read path checks for it.
        /// </summary>
        internal const uint ERROR_IO_PENDING = 997;
        internal const uint ERROR_NO_TOKEN = 1008;
        /// <summary>
        /// With a null overlapped pointer the control transfer runs synchronously, and Buffer is
        /// pinned only for the call.
        /// </summary>
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern unsafe bool WinUsb_ControlTransfer(IntPtr InterfaceHandle,
                                                WINUSB_SETUP_PACKET SetupPacket,
                                                byte[] Buffer,
                                                uint BufferLength,
                                                ref uint LengthTransferred,
                                                NativeOverlapped* lpOverlapped);
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_Free(IntPtr InterfaceHandle);
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_Initialize(SafeFileHandle DeviceHandle,
                                       ref IntPtr InterfaceHandle);
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_QueryDeviceInformation(IntPtr InterfaceHandle,
                                                   uint InformationType,
                                                   ref uint BufferLength,
                                                   ref byte Buffer);
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_QueryInterfaceSettings(IntPtr InterfaceHandle,
                                                   byte AlternateInterfaceNumber,
                                                   ref USB_INTERFACE_DESCRIPTOR UsbAltInterfaceDescriptor);
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_GetAssociatedInterface(IntPtr InterfaceHandle,
                                                                    byte AssociatedInterfaceIndex,
                                                                    ref IntPtr AssociatedInterfaceHandle);
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_QueryPipe(IntPtr InterfaceHandle,
                                       byte AlternateInterfaceNumber,
                                       byte PipeIndex,
                                       ref WINUSB_PIPE_INFORMATION PipeInformation);
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern unsafe bool WinUsb_ReadPipe(IntPtr InterfaceHandle,
                                        byte PipeID,
                                        byte[] Buffer,
                                        uint BufferLength,
                                        ref uint LengthTransferred,
                                        NativeOverlapped* lpOverlapped);
        /// <summary>
        /// Marshals a one-byte policy value by reference; it is used when ValueLength is 1.
        /// </summary>
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_SetPipePolicy( IntPtr InterfaceHandle,
                                           byte PipeID,
                                            uint PolicyType,
                                            uint ValueLength,
                                           ref byte Value);
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_ResetPipe( IntPtr InterfaceHandle,  byte PipeID);
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_AbortPipe(IntPtr InterfaceHandle, byte PipeID);
        /// <summary>
        /// Second import of the same native function that passes a 32-bit value, for four-byte
        /// policies such as the transfer timeout.
        /// </summary>
        [DllImport("winusb.dll", EntryPoint = "WinUsb_SetPipePolicy", SetLastError = true)]
        internal static extern bool WinUsb_SetPipePolicy1(IntPtr InterfaceHandle,
                                           byte PipeID,
                                            uint PolicyType,
                                            uint ValueLength,
                                           ref uint Value);
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern unsafe bool WinUsb_WritePipe(IntPtr InterfaceHandle,
                                         byte PipeID,
                                           byte[] Buffer,
                                         uint BufferLength,
                                         ref uint LengthTransferred,
                                         NativeOverlapped* lpOverlapped);
        /// <summary>
        /// Overload that marshals the result straight into a USB_DEVICE_DESCRIPTOR.
        /// </summary>
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_GetDescriptor(IntPtr InterfaceHandle,
                                           DescriptorType DescriptorType,
                                                            byte Index,
                                                            ushort LanguageID,
                                                            out USB_DEVICE_DESCRIPTOR descriptor,
                                                            uint BufferLength,
                                                            out uint LengthTransferred);
        /// <summary>
        /// Overload that writes into a raw caller-pinned buffer; it is used for string descriptors
        /// of variable length.
        /// </summary>
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_GetDescriptor(IntPtr InterfaceHandle,
                                                            DescriptorType DescriptorType,
                                                            byte Index,
                                                            ushort LanguageID,
                                                            IntPtr descriptor,
                                                            uint BufferLength,
                                                            out uint LengthTransferred);
        /// <summary>
        /// Runs the same cleanup when Dispose was never called.
        /// </summary>
        ~WinUsbDevice()
        {
            dispose();
        }

        public virtual void Dispose()
        {
            dispose();
            // The finalizer is suppressed so that the cleanup does not run a second time.
            GC.SuppressFinalize(this);
        }

        private void dispose()
        {
            // Pipes are reset and aborted while their interface handles are still valid, and the
            // handles are freed only afterward in CloseDeviceHandle.
            foreach (var ptr in pipeids)
            {
                foreach (var id in ptr.Value)
                {
                    WinUsb_ResetPipe(ptr.Key, id);
                    WinUsb_AbortPipe(ptr.Key, id);
                }
            }
            CloseDeviceHandle();
        }
        internal void CloseDeviceHandle()
        {
            try
            {
                // Visits all eight slots, including any still IntPtr.Zero when the device has
                // fewer interfaces; the result of each call is discarded.
                foreach (IntPtr handle in myDevInfo.winUsbHandleList)
                {
                    bool ok = WinUsb_Free(handle);
                }
                // The file handle is closed last, after every WinUsb handle built on it has been
                // freed.
                if (myDevInfo.deviceHandle != null && !(myDevInfo.deviceHandle.IsInvalid))
                {
                    myDevInfo.deviceHandle.Close();
                }
            }
            catch (Exception e)
            {
                Helpers.Debug("Exception", "CloseDeviceHandle:" + e.ToString());
                // The exception is logged and rethrown, so callers still see the failure.
                throw;
            }
        }
        internal bool GetDeviceHandle(string devicePathName)
        {
            // FILE_FLAG_OVERLAPPED is needed so that reads can take a NativeOverlapped and
            // complete asynchronously.
            myDevInfo.deviceHandle = FileIO.CreateFile(devicePathName,
                FileIO.GENERIC_WRITE | FileIO.GENERIC_READ,
                FileIO.FILE_SHARE_READ | FileIO.FILE_SHARE_WRITE,
                IntPtr.Zero,
                FileIO.OPEN_EXISTING,
                FileIO.FILE_FLAG_OVERLAPPED,
                IntPtr.Zero);
            if (!myDevInfo.deviceHandle.IsInvalid)
            {
                // Binds the handle to the thread pool's completion port, so a finished overlapped
                // read runs the IOCompletionCallback packed into its Overlapped.
                ThreadPool.BindHandle(myDevInfo.deviceHandle);
                return true;
            }
            else
            {
                // The error code is only wrapped locally; the caller receives just false.
                int err = Marshal.GetLastWin32Error();
                Win32Exception w = new Win32Exception(err);
                return false;
            }
        }
        /// <summary>
        /// Requires a handle from GetDeviceHandle. It returns false, with nothing stored in
        /// winUsbHandleList, when WinUsb_Initialize fails.
        /// </summary>
        internal bool InitializeDevice()
        {
            try
            {
                bool status;
                IntPtr interfaceHandle = new IntPtr();
                status = WinUsb_Initialize(myDevInfo.deviceHandle, ref interfaceHandle);
                if (status)
                {
                    myDevInfo.winUsbHandleList[0] = interfaceHandle;
                    // Interface 0 is set up before any associated interface is asked for; its
                    // result does not affect the return value.
                    InitializeInterface(0);
                    bool result = false;

                    //gets additional interfaces
                    for (byte i = 0; i < 7; i++)
                    {
                        // Associated index i counts the interfaces after the first, so its handle
                        // goes in slot i+1. The loop stops at the first failure and runs at most 7
                        // times, which fits the 8-slot list. For example, a device with three
                        // interfaces fills slots 0, 1 and 2, and index 2 then fails.
                        result = WinUsb_GetAssociatedInterface(myDevInfo.winUsbHandleList[0], i, ref interfaceHandle);
                        if (!result)
                        {
                            break;
                        }
                        else
                        {
                            myDevInfo.winUsbHandleList[i + 1] = interfaceHandle;
                            InitializeInterface(i + 1);
                        }
                    }
                }
                else
                {
                    status = false;
                }
                // Reflects only WinUsb_Initialize; a failure to get an associated interface just
                // ends the loop.
                return status;
            }
            catch (Exception e)
            {
                Helpers.Debug("Exception", "Exception:" + e.ToString());
                throw;
            }
        }
        /// <summary>
        /// Reads alternate setting 0 of the interface in the given slot, records its pipe ids and
        /// sorts them by type and direction into myDevInfo. Each kind has one field, so when pipes
        /// of the same kind appear on several interfaces, the last one queried is kept.
        /// </summary>
        internal bool InitializeInterface(int Interface)
        {
            USB_INTERFACE_DESCRIPTOR interfaceDescriptor = new USB_INTERFACE_DESCRIPTOR();
            WINUSB_PIPE_INFORMATION pipeInfo = new WINUSB_PIPE_INFORMATION();
            // A PIPE_TRANSFER_TIMEOUT of 0 means WinUSB transfers on these pipes never time out.
            uint bTimeOut = 0;

            interfaceDescriptor.bLength = 0;
            interfaceDescriptor.bDescriptorType = 0;
            interfaceDescriptor.bInterfaceNumber = 0;
            interfaceDescriptor.bAlternateSetting = 0;
            interfaceDescriptor.bNumEndpoints = 0;
            interfaceDescriptor.bInterfaceClass = 0;
            interfaceDescriptor.bInterfaceSubClass = 0;
            interfaceDescriptor.bInterfaceProtocol = 0;
            interfaceDescriptor.iInterface = 0;

            pipeInfo.PipeType = USBD_PIPE_TYPE.UsbdPipeTypeControl;
            pipeInfo.PipeId = 0;
            pipeInfo.MaximumPacketSize = 0;
            pipeInfo.Interval = 0;

            var ok = WinUsb_QueryInterfaceSettings(myDevInfo.winUsbHandleList[Interface], 0, ref interfaceDescriptor);
            if (ok)
            {
                var ids = new List<byte>();
                // The map entry is keyed by the handle, so initializing the same handle again
                // replaces its pipe list.
                pipeids[myDevInfo.winUsbHandleList[Interface]] = ids;
                // Runs from 0 to bNumEndpoints - 1; an interface with no endpoints records an
                // empty list.
                for (int i = 0; i <= interfaceDescriptor.bNumEndpoints - 1; i++)
                {
                    WinUsb_QueryPipe(myDevInfo.winUsbHandleList[Interface], 0, Convert.ToByte(i), ref pipeInfo);
                    ids.Add(pipeInfo.PipeId);

                    // Bulk IN: short packets are not ignored (Convert.ToByte(false) is 0) and the
                    // timeout is 0. The byte argument selects the one-byte overload, and the uint
                    // argument selects the four-byte one.
                    if (pipeInfo.PipeType == USBD_PIPE_TYPE.UsbdPipeTypeBulk & UsbEndpointDirectionIn(pipeInfo.PipeId))
                    {
                        myDevInfo.bulkInPipe = pipeInfo.PipeId;
                        SetPipePolicy(Interface, myDevInfo.bulkInPipe, Convert.ToUInt32(POLICY_TYPE.IGNORE_SHORT_PACKETS), Convert.ToByte(false));
                        SetPipePolicy(Interface, myDevInfo.bulkInPipe, Convert.ToUInt32(POLICY_TYPE.PIPE_TRANSFER_TIMEOUT), bTimeOut);
                    }

                    else if (pipeInfo.PipeType == USBD_PIPE_TYPE.UsbdPipeTypeBulk & UsbEndpointDirectionOut(pipeInfo.PipeId))
                    {
                        myDevInfo.bulkOutPipe = pipeInfo.PipeId;
                        SetPipePolicy(Interface, myDevInfo.bulkOutPipe, Convert.ToUInt32(POLICY_TYPE.IGNORE_SHORT_PACKETS), Convert.ToByte(false));
                        SetPipePolicy(Interface, myDevInfo.bulkOutPipe, Convert.ToUInt32(POLICY_TYPE.PIPE_TRANSFER_TIMEOUT), bTimeOut);
                    }
                    else if (pipeInfo.PipeType == USBD_PIPE_TYPE.UsbdPipeTypeInterrupt & UsbEndpointDirectionIn(pipeInfo.PipeId))
                    {
                        myDevInfo.interruptInPipe = pipeInfo.PipeId;
                        // Interrupt pipes get RAW_IO and AUTO_CLEAR_STALL set to 1
                        // (Convert.ToByte(true)).
                        SetPipePolicy(Interface, myDevInfo.interruptInPipe, Convert.ToUInt32(POLICY_TYPE.RAW_IO), Convert.ToByte(true));
                        SetPipePolicy(Interface, myDevInfo.interruptInPipe, Convert.ToUInt32(POLICY_TYPE.AUTO_CLEAR_STALL), Convert.ToByte(true));
                    }
                    else if (pipeInfo.PipeType == USBD_PIPE_TYPE.UsbdPipeTypeInterrupt & UsbEndpointDirectionOut(pipeInfo.PipeId))
                    {
                        myDevInfo.interruptOutPipe = pipeInfo.PipeId;
                        SetPipePolicy(Interface, myDevInfo.interruptOutPipe, Convert.ToUInt32(POLICY_TYPE.RAW_IO), Convert.ToByte(true));
                        SetPipePolicy(Interface, myDevInfo.interruptOutPipe, Convert.ToUInt32(POLICY_TYPE.AUTO_CLEAR_STALL), Convert.ToByte(true));
                    }
                }
            }
            // True when the interface settings could be read; failures of pipe queries or policy
            // settings do not change it.
            return ok;
        }
        /// <summary>
        /// Determines whether the operating system is XP or later.
        /// </summary>
        /// <returns>True if OS is XP or newer</returns>
        internal bool IsWindowsXpOrLater()
        {
            try
            {
                OperatingSystem os = Environment.OSVersion;
                Version vs = new Version(5, 1);
                // Version compares major, then minor, so 5.1 and every higher version pass.
                if (os.Version >= vs)
                {
                    return true;
                }
                else
                { return false; }
            }
            catch (Exception e)
            {
                Helpers.Debug("Exception", "Exception:" + e.ToString());
                throw;
            }
        }
        /// <summary>
        /// Issues a synchronous control transfer on interface 0, with wLength and the buffer size
        /// both taken from Data.Length. The data is filled into the existing array. The byte count
        /// in bOut is not passed back, so the caller sees only success or failure. A Data longer
        /// than 65535 makes Convert.ToUInt16 throw, and the exception is logged and rethrown.
        /// </summary>
        public unsafe bool SetupRead(byte bType, byte bReq, ushort wVal, ushort wInd, ref byte[] Data)
        {
            bool status = false;
            uint bOut = 0;
            try
            {
                WINUSB_SETUP_PACKET SetupPacket;
                SetupPacket.RequestType = bType;
                SetupPacket.Request = bReq;
                SetupPacket.Value = wVal;
                SetupPacket.Index = wInd;
                SetupPacket.Length = Convert.ToUInt16(Data.Length);

                status = WinUsb_ControlTransfer(myDevInfo.winUsbHandleList[0], SetupPacket,
                  Data, Convert.ToUInt16(Data.Length), ref bOut, null);

                return status;
            }
            catch (Exception e)
            {
                Helpers.Debug("Exception", "Exception:" + e.ToString());
                throw;
            }
        }
        public unsafe bool SetupWrite(byte bType, byte bReq, ushort wVal, ushort wInd, byte[] Data)
        {
            bool status = false;
            uint bOut = 0;
            try
            {
                // A null Data becomes an empty array, which gives wLength 0, a request with no
                // data stage.
                if (Data == null)
                {
                    Data = new byte[0];
                }
                WINUSB_SETUP_PACKET SetupPacket;
                SetupPacket.RequestType = bType;
                SetupPacket.Request = bReq;
                SetupPacket.Value = wVal;
                SetupPacket.Index = wInd;
                SetupPacket.Length = Convert.ToUInt16(Data.Length);
                status = WinUsb_ControlTransfer(myDevInfo.winUsbHandleList[0], SetupPacket,
                    Data, Convert.ToUInt16(SetupPacket.Length), ref bOut, null);
                return status;
            }
            catch (Exception e)
            {
                Helpers.Debug("Exception", "Exception:" + e.ToString());
                throw;
            }
        }
        /// <summary>
        /// For 1-byte policy values. Policies are set through the handle of the interface that
        /// owns the pipe.
        /// </summary>
        private bool SetPipePolicy(int Interface, byte pipeId, uint policyType, byte value)
        {
            try
            {
                // ValueLength 1 matches the single byte that is passed by reference.
                bool status = WinUsb_SetPipePolicy(myDevInfo.winUsbHandleList[Interface], pipeId, policyType, 1, ref value);
                return status;
            }
            catch (Exception e)
            {
                Helpers.Debug("Exception", "Exception:" + e.ToString());
                throw;
            }
        }
        private bool SetPipePolicy(int Interface, byte pipeId, uint policyType, uint value)
        {
            try
            {
                // ValueLength 4 matches the uint that is passed by reference.
                bool status = WinUsb_SetPipePolicy1(myDevInfo.winUsbHandleList[Interface],
                                        pipeId,
                                        policyType,
                                        4,
                                        ref value);
                return status;
            }
            catch (Exception e)
            {
                Helpers.Debug("Exception", "Exception:" + e.ToString());
                throw;
            }
        }
        private bool UsbEndpointDirectionIn(int addr)
        {
            try
            {
                // True only when bit 7 is set; for example, 0x81 returns true.
                if ((addr & USB_ENDPOINT_DIRECTION_MASK) == USB_ENDPOINT_DIRECTION_MASK)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Helpers.Debug("Exception", "Exception:" + e.ToString());
                throw;
            }
        }
        private bool UsbEndpointDirectionOut(int addr)
        {
            try
            {
                // True only when bit 7 is clear; for example, 0x02 returns true.
                if ((addr & USB_ENDPOINT_DIRECTION_MASK) == 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Helpers.Debug("Exception", "Exception:" + e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Requests the device descriptor at index 0 with language 0 and returns null unless the
        /// call succeeds and exactly sizeof(USB_DEVICE_DESCRIPTOR), 18 bytes, comes back.
        /// </summary>
        internal static USB_DEVICE_DESCRIPTOR? WinUsb_GetDescriptor(IntPtr InterfaceHandle,
                                                                DescriptorType DescriptorType,
                                                                byte Index,
                                                                ushort LanguageID)
        {
            USB_DEVICE_DESCRIPTOR descriptor;
            descriptor = new USB_DEVICE_DESCRIPTOR();

            uint inSize = (uint)Marshal.SizeOf(descriptor);
            uint sizeOut;

            bool res = WinUsb_GetDescriptor(InterfaceHandle, DescriptorType.USB_DEVICE_DESCRIPTOR_TYPE, 0, 0, out descriptor,
                (uint)Marshal.SizeOf(descriptor), out sizeOut);
            // A short transfer counts as a failure.
            res &= (inSize == sizeOut);

            if (!res)
                return null;

            return descriptor;
        }

        /// <summary>
        /// A string descriptor holds bLength (the total bytes, including the 2-byte header) in byte
        /// 0, the type in byte 1, then UTF-16LE characters. The buffer stays pinned by fixed until
        /// the characters are copied into the returned string.
        /// </summary>
        internal static unsafe string WinUsb_GetStringDescriptor(IntPtr InterfaceHandle,
            byte Index,
            ushort LanguageID)
        {
            byte[] buffer = new byte[1000];
            uint sizeOut;
            fixed (byte* pBuf = buffer)
            {
                // The request always uses language ID 0x0409 (US English).
                LanguageID = 0x0409;
                if (WinUsb_GetDescriptor(InterfaceHandle, DescriptorType.USB_STRING_DESCRIPTOR_TYPE, Index, LanguageID, (IntPtr)pBuf,
                    1000, out sizeOut))
                {
                    // For example, bLength 10 gives (10 - 2) / 2 = 4 characters, read from offset
                    // 2.
                    byte charCount = (byte)((*pBuf - 2) / 2);
                    return Marshal.PtrToStringUni((IntPtr)(pBuf + 2), charCount);
                }
                else
                    return null;
            }
        }
    }
}
