using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
    [DllImport("msvcrt.dll", EntryPoint = "memcmp", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static unsafe extern int memcmp(void* p0, void* p1, uint p2);

    [DllImport("libc", SetLastError = true)]
    private static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);

    [DllImport("libc", SetLastError = true)]
    private static extern int munmap(IntPtr addr, UIntPtr length);

    /// <summary>
    /// The library keeps pointers in 32-bit fields, so every block it points at must lie below 2 GB.
    /// On a 64-bit runtime the block is mapped low with mmap and its size is kept in the 16 bytes in
    /// front of it, for FreeMemory. The memory is zeroed.
    /// </summary>
    internal static unsafe void* AllocateMemory(uint size)
    {
        if (IntPtr.Size == 4)
        {
            IntPtr block = Marshal.AllocHGlobal((int)size);
            memset((void*)block, 0, size);
            return (void*)block;
        }

        UIntPtr length = (UIntPtr)(size + 16u);
        // PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_32BIT, with a low address hint.
        IntPtr mapped = mmap((IntPtr)0x10000000, length, 3, 0x22 | 0x40, -1, IntPtr.Zero);
        if (mapped == (IntPtr)(-1) || (ulong)mapped.ToInt64() + size + 16u > 0x80000000UL)
        {
            if (mapped != (IntPtr)(-1))
            {
                munmap(mapped, length);
            }
            throw new OutOfMemoryException("no memory below 2 GB");
        }

        *(uint*)mapped = size;
        return (void*)((byte*)mapped + 16);
    }

    internal static unsafe void FreeMemory(void* memory)
    {
        if (IntPtr.Size == 4)
        {
            Marshal.FreeHGlobal((IntPtr)memory);
            return;
        }

        byte* mapped = (byte*)memory - 16;
        munmap((IntPtr)mapped, (UIntPtr)(*(uint*)mapped + 16u));
    }

    // Tag fields are little-endian.
    internal static unsafe uint ReadByte(void* data)
    {
        return *(byte*)data;
    }

    internal static unsafe uint ReadUInt16(void* data)
    {
        byte* bytes = (byte*)data;
        return (uint)(bytes[0] | bytes[1] << 8);
    }

    internal static unsafe uint ReadUInt24(void* data)
    {
        byte* bytes = (byte*)data;
        return (uint)(bytes[0] | bytes[1] << 8 | bytes[2] << 16);
    }

    internal static unsafe uint ReadUInt32(void* data)
    {
        byte* bytes = (byte*)data;
        return (uint)(bytes[0] | bytes[1] << 8 | bytes[2] << 16 | bytes[3] << 24);
    }

    internal static unsafe void WriteUInt16(void* data, uint value)
    {
        byte* bytes = (byte*)data;
        bytes[0] = (byte)value;
        bytes[1] = (byte)(value >> 8);
    }

    internal static unsafe void WriteUInt24(void* data, uint value)
    {
        WriteUInt16(data, value);
        ((byte*)data)[2] = (byte)(value >> 16);
    }

    internal static unsafe void WriteUInt32(void* data, uint value)
    {
        WriteUInt24(data, value);
        ((byte*)data)[3] = (byte)(value >> 24);
    }

    /// <summary>
    /// The trading card id is the 8 bytes at header offset 0x14, low word first.
    /// </summary>
    internal static unsafe void SplitHeaderCounter(ralrerexSpyroTag_TagHeader* header, uint* lsw, uint* msw)
    {
        *lsw = ReadUInt32((byte*)header + 0x14);
        *msw = ReadUInt32((byte*)header + 0x18);
    }

    /// <summary>
    /// Each class of toy takes a block of 100 type values, from CHARACTER (0) to PET (500).
    /// </summary>
    internal static int ClassifyToyType(int toyType)
    {
        switch (toyType / 100)
        {
            case 0:
                return (int)SpyroPortal.SpyroToyType.kRalrerexSpyroTag_ToyType_CHARACTER;
            case 1:
                return (int)SpyroPortal.SpyroToyType.kRalrerexSpyroTag_ToyType_Character_2012;
            case 2:
                return (int)SpyroPortal.SpyroToyType.kRalrerexSpyroTag_ToyType_ITEM;
            case 3:
                return (int)SpyroPortal.SpyroToyType.kRalrerexSpyroTag_ToyType_EXPANSION;
            case 4:
                return (int)SpyroPortal.SpyroToyType.kRalrerexSpyroTag_ToyType_LEGENDARY;
            case 5:
                return (int)SpyroPortal.SpyroToyType.kRalrerexSpyroTag_ToyType_PET;
            default:
                return (int)SpyroPortal.SpyroToyType.kRalrerexSpyroTag_ToyType_UNKNOWN;
        }
    }

    internal static unsafe uint GetTagCount(ralrerexPortalDriver_V2* driver)
    {
        uint count = 0u;
        for (uint index = 0u; index < 16u; index++)
        {
            if (IsPresent(GetTagAt(driver, index)))
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// The smallest save buffer a request needs: the 32-byte header, MagicMomentAll (80),
    /// RemainingDataAll (96), both of them back to back (176), one block, or the whole tag image.
    /// </summary>
    internal static uint GetSaveSize(ralrerexSpyroTag.SaveType requestType)
    {
        switch (requestType)
        {
            case ralrerexSpyroTag.SaveType.ReadHeader:
                return 32u;
            case ralrerexSpyroTag.SaveType.ReadMagicMoment:
            case ralrerexSpyroTag.SaveType.WriteMagicMoment:
                return 80u;
            case ralrerexSpyroTag.SaveType.ReadRemainingData:
                return 96u;
            case ralrerexSpyroTag.SaveType.ReadData:
            case ralrerexSpyroTag.SaveType.WriteData:
                return 176u;
            case ralrerexSpyroTag.SaveType.ReadRawBlocks:
            case ralrerexSpyroTag.SaveType.DecryptBlock:
            case ralrerexSpyroTag.SaveType.WriteToyCode:
                return 16u;
            case ralrerexSpyroTag.SaveType.ReadAllDecrypted:
                return 1024u;
            case ralrerexSpyroTag.SaveType.WriteRawImage:
                return 32u;
            default:
                return 0u;
        }
    }

    /// <summary>
    /// The work buffer holds one block while decrypting and the whole image for a raw write.
    /// </summary>
    internal static uint GetWorkSize(ralrerexSpyroTag.SaveType requestType)
    {
        switch (requestType)
        {
            case ralrerexSpyroTag.SaveType.DecryptBlock:
            case ralrerexSpyroTag.SaveType.ReadAllDecrypted:
                return 16u;
            case ralrerexSpyroTag.SaveType.WriteRawImage:
                return 1024u;
            default:
                return 0u;
        }
    }

    internal static unsafe bool IsBlockMasked(ralrerexSpyroTag.TagDataValidator* validator, uint block)
    {
        return IsBlockChecked(validator, block);
    }
}
