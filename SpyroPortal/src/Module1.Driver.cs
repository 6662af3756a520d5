/*
 * Keeps the low-level state of a portal driver that holds up to 16 RFID tag records, reading and
 * writing fields of the driver and of each tag by raw byte offsets. Each tag record is 1072 bytes,
 * and the records sit back to back from driver offset 120. A record holds a presence word, an I/O
 * state word, a pending block range, a cached-block bitmap, an all-zero-block bitmap and a
 * 1024-byte data image of 64 blocks of 16 bytes. SetPresence and RefreshPresence move tags through
 * the add-pending and remove-pending states and cancel active I/O when a tag leaves. BeginRead and
 * BeginWrite queue a block range, and TryGetPendingRange hands out the next run of uncached blocks
 * to fetch.
 */
using System;

internal partial class Module1
{
    [System.Runtime.InteropServices.DllImport("msvcrt.dll", EntryPoint = "memset", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static unsafe extern void* memset(void* p0, int p1, uint p2);

    [System.Runtime.InteropServices.DllImport("msvcrt.dll", EntryPoint = "memcpy", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static unsafe extern void* memcpy(void* p0, void* p1, uint p2);

    /// <summary>
    /// Blocks 0 through 7 are never encrypted; from block 8 up, every block except access-control
    /// blocks is. Returns 1 or 0 rather than bool.
    /// </summary>
    internal static int ralrerexPortalAlgorithms_ShouldEncryptBlock(uint blockIndex)
    {
        return blockIndex >= 8u && ralrerexPortalAlgorithms_IsAccessControlBlock(blockIndex) == 0 ? 1 : 0;
    }

    /// <summary>
    /// Replaces the 64-bit value msw:lsw with value * 29 + addend. The low word is multiplied as
    /// two 16-bit halves so that no partial product overflows 32 bits. For example, lsw = 0x10000
    /// and msw = 0 give middle = 29 &lt;&lt; 16, so lsw becomes 0x1D0000 + addend.
    /// </summary>
    internal static unsafe void MultiplyAdd29(uint* lsw, uint* msw, uint addend)
    {
        uint middle;
        uint high;
        uint low = (uint)((*(int*)lsw & 65535) * 29) + addend;
        high = (uint)(*(int*)msw * 29);
        middle = (uint)((*(int*)lsw >> 16 & 65535) * 29);
        high += (middle >> 16 & 65535u);
        middle = (middle & 65535u) << 16;
        int carry;
        // Unsigned wraparound means the sum overflowed, so one is carried into the high word.
        if (middle + low < low)
        {
            carry = 1;
        }
        else
        {
            carry = 0;
        }

        high += (uint)carry;
        low += middle;
        *(int*)lsw = (int)low;
        *(int*)msw = (int)high;
    }

    /// <summary>
    /// Divides the 64-bit value msw:lsw by 29 in place and writes the remainder to rmd. It is long
    /// division over four 16-bit digits, most significant first. Each remainder is below 29, so
    /// partial = remainder &lt;&lt; 16 | digit always fits in 32 bits.
    /// </summary>
    internal static unsafe void DivideBy29(uint* lsw, uint* msw, uint* rmd)
    {
        uint partial;
        uint remainder;
        uint quotientHigh;
        uint quotientLow = 0u;
        quotientHigh = 0u;
        remainder = 0u;
        // Example: msw = 1 and lsw = 0 (2^32) give quotients 0 and 0, then 65536 / 29 = 2259
        // remainder 25, then (25 << 16) / 29 = 56496 remainder 16. That is 2^32 = 148102320 * 29 +
        // 16.
        partial = (remainder << 16) | (uint)(*(int*)msw >> 16 & 65535);
        quotientHigh |= partial / 29u << 16;
        remainder = partial % 29u;
        partial = (remainder << 16) | (uint)(*(int*)msw & 65535);
        quotientHigh |= partial / 29u;
        remainder = partial % 29u;
        partial = (remainder << 16) | (uint)(*(int*)lsw >> 16 & 65535);
        quotientLow |= partial / 29u << 16;
        remainder = partial % 29u;
        partial = (remainder << 16) | (uint)(*(int*)lsw & 65535);
        quotientLow |= partial / 29u;
        remainder = partial % 29u;
        *(int*)lsw = (int)quotientLow;
        *(int*)msw = (int)quotientHigh;
        *(int*)rmd = (int)remainder;
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsStateAtLeastEleven(int state)
    {
        return state >= kStateSession;
    }

    internal static unsafe void LogMessage(ralrerexPortalDebug* debug, sbyte* str, sbyte* args)
    {
    }

    internal static unsafe void LogImportantMessage(ralrerexPortalDebug* debug, sbyte* str, sbyte* args, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool important)
    {
    }

    internal static unsafe void LogBuffer(ralrerexPortalDebug* debug, void* inputBuffer, int size)
    {
    }

    internal static unsafe void LogMessageWithFlag(ralrerexPortalDebug* debug, sbyte* str, sbyte* args, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool important)
    {
    }

    internal static unsafe void LogTypedMessage(ralrerexPortalDebug* debug, sbyte* type, sbyte* str, sbyte* args)
    {
    }

    internal static unsafe void LogTaggedEvent(ralrerexPortalDebug* debug, int tag, int @event, void* data)
    {
    }

    /// <summary>
    /// Returns null for an index of 16 or more. Otherwise the record lies at driver + 120 + index *
    /// 1072, so index 2 is at driver + 2264.
    /// </summary>
    internal static unsafe ralrerexRfidTag* GetTagAt(ralrerexPortalDriver_V2* driver, uint index)
    {
        ralrerexRfidTag* result;
        if (index < 16u)
        {
            result = (ralrerexRfidTag*)((nint)driver + 120 + (int)(index * 1072u));
        }
        else
        {
            result = null;
        }

        return result;
    }

    internal static unsafe ralrerexRfidTag* GetTag(ralrerexPortalDriver_V2* driver, uint index)
    {
        return GetTagAt(driver, index);
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsSessionActive(ralrerexPortalDriver_V2* driver)
    {
        // The int at offset 84 is the session flag that SetActiveState writes and
        // SetConnectionState clears.
        return *(int*)((nint)driver + 84L) != 0;
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsNotificationEnabled(ralrerexPortalDriver_V2* driver)
    {
        return *(byte*)((nint)driver + 96L) != 0;
    }

    internal static unsafe void SetNotificationEnabled(ralrerexPortalDriver_V2* driver, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool state)
    {
        *(sbyte*)((nint)driver + 96L) = (sbyte)(state ? 1 : 0);
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsPendingCommand(ralrerexPortalDriver_V2* driver)
    {
        return *(byte*)((nint)driver + 97L) != 0;
    }

    internal static unsafe uint GetDeviceCode(ralrerexPortalDriver_V2* driver)
    {
        return (uint)*(int*)((nint)driver + 116L);
    }

    /// <summary>
    /// Unpacks a 0xRRGGBB value from offset 112. The value -1 that SetConnectionState stores reads
    /// back as 255, 255, 255.
    /// </summary>
    internal static unsafe void GetRgbColor(ralrerexPortalDriver_V2* driver, byte* r, byte* g, byte* b)
    {
        *(sbyte*)r = (sbyte)(*(int*)((nint)driver + 112L) >> 16 & 255);
        *(sbyte*)g = (sbyte)(*(int*)((nint)driver + 112L) >> 8 & 255);
        *(sbyte*)b = (sbyte)(*(int*)((nint)driver + 112L) & 255);
    }

    internal static unsafe void SetRgbColor(ralrerexPortalDriver_V2* driver, byte r, byte g, byte b)
    {
        *(int*)((nint)driver + 108L) = (r << 16 | g << 8 | b);
    }

    /// <summary>
    /// The raw byte at offset 98 maps linearly from 164..255 onto 0..1, and values of 164 or less
    /// give 0. For example, 210 gives 46 / 91 ≈ 0.505. ResetTags stores 255, which reads as 1.0.
    /// </summary>
    internal static unsafe float GetBatteryFraction(ralrerexPortalDriver_V2* driver)
    {
        float result;
        if (*(byte*)((nint)driver + 98L) <= 164u)
        {
            result = 0f;
        }
        else
        {
            result = (float)((uint)(*(byte*)((nint)driver + 98L) - 164) / 91.0);
        }

        return result;
    }

    internal static unsafe float GetBatteryFractionIfActive(ralrerexPortalDriver_V2* driver)
    {
        float result;
        if (*(int*)((nint)driver + 84L) == 0)
        {
            result = 0f;
        }
        else
        {
            result = GetBatteryFraction(driver);
        }

        return result;
    }

    internal static unsafe ralrerexPortalDriver_V2.BatteryStatus GetBatteryStatus(ralrerexPortalDriver_V2* driver)
    {
        return (ralrerexPortalDriver_V2.BatteryStatus)(*(int*)((nint)driver + 100L));
    }

    /// <summary>
    /// Connecting stores 2 at offset 36 and zeroes offset 60, and disconnecting stores 3. Either
    /// way the timers, the session flag, the pending-command byte and all tag records are reset,
    /// and the color at offset 112 becomes -1.
    /// </summary>
    internal static unsafe void SetConnectionState(ralrerexPortalDriver_V2* driver, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool connect)
    {
        if (connect)
        {
            *(int*)((nint)driver + 36L) = 2;
            *(int*)((nint)driver + 60L) = 0;
        }
        else
        {
            *(int*)((nint)driver + 36L) = 3;
        }

        ResetTimers(driver);
        InitializeIntervalTimer(driver);
        *(int*)((nint)driver + 68L) = 0;
        *(int*)((nint)driver + 84L) = 0;
        *(int*)((nint)driver + 88L) = 0;
        *(int*)((nint)driver + 92L) = 0;
        *(sbyte*)((nint)driver + 97L) = 0;
        *(int*)((nint)driver + 112L) = -1;
        ResetTags(driver);
    }

    internal static unsafe void SetStateWithTimeout(ralrerexPortalDriver_V2* driver, int newState, int timeoutState)
    {
        // Passes the int at offset 24, read as unsigned, as the timeout argument of the
        // four-argument overload.
        SetStateWithTimeout(driver, newState, timeoutState, (uint)(*(int*)((nint)driver + 24L)));
    }

    internal static unsafe void ResetTimers(ralrerexPortalDriver_V2* driver)
    {
        *(int*)((nint)driver + 64L) = 0;
        *(int*)((nint)driver + 48L) = 0;
    }

    /// <summary>
    /// Scales the setting at offset 4 by one million into the interval field at offset 56. For
    /// example, 5 becomes 5,000,000.
    /// </summary>
    internal static unsafe void InitializeIntervalTimer(ralrerexPortalDriver_V2* driver)
    {
        *(int*)((nint)driver + 56L) = *(int*)((nint)driver + 4L) * 1000 * 1000;
    }

    /// <summary>
    /// Marking each tag remove-pending before clearing it sets the tag's change flag and cancels
    /// any active I/O, so each previously present tag goes through a removal transition.
    /// </summary>
    internal static unsafe void ResetTags(ralrerexPortalDriver_V2* driver)
    {
        *(int*)((nint)driver + 40L) = 0;
        *(int*)((nint)driver + 44L) = -1;
        for (int num = 0; num < 16; num++)
        {
            SetPresence((ralrerexRfidTag*)((nint)driver + 120 + num * 1072), ralrerexRfidTag.Presence.kPresence_RemovePending);
            ClearTagData((ralrerexRfidTag*)((nint)driver + 120 + num * 1072));
        }

        *(int*)((nint)driver + 52L) = 0;
        *(int*)((nint)driver + 72L) = 0;
        *(int*)((nint)driver + 104L) = 0;
        *(sbyte*)((nint)driver + 98L) = unchecked((sbyte)255);
        *(int*)((nint)driver + 76L) = 0;
    }

    internal static unsafe void SetActiveState(ralrerexPortalDriver_V2* driver, int state)
    {
        *(int*)((nint)driver + 84L) = state;
    }

    /// <summary>
    /// Builds a 4-byte set-color command in buffer: the byte 67 ('C'), then red, green and blue
    /// from bits 16-23, 8-15 and 0-7. Color 0x00FF8000 gives 67, 0xFF, 0x80, 0x00. It also records
    /// the color and loads offset 104 with the setting at offset 20 times 1000. The return value is
    /// the command length.
    /// </summary>
    internal static unsafe uint WriteColorCommand(ralrerexPortalDriver_V2* driver, byte* buffer, uint color)
    {
        *(int*)((nint)driver + 112L) = unchecked((int)color);
        *(int*)((nint)driver + 104L) = *(int*)((nint)driver + 20L) * 1000;
        *(sbyte*)buffer = 67;
        *(sbyte*)((nint)buffer + 1L) = (sbyte)(*(int*)((nint)driver + 112L) >> 16);
        *(sbyte*)((nint)buffer + 2L) = (sbyte)(*(int*)((nint)driver + 112L) >> 8);
        *(sbyte*)((nint)buffer + 3L) = (sbyte)(*(int*)((nint)driver + 112L));
        return 4u;
    }

    /// <summary>
    /// Offset 17272 equals 120 + 16 * 1072, the first byte after the tag array.
    /// </summary>
    internal static unsafe void AttachDriverDebug(ralrerexPortalDriver_V2* driver, ralrerexPortalDebug* aDebug)
    {
        *(int*)((nint)driver + 17272L) = (int)aDebug;
    }

    /// <summary>
    /// A setting of -1 at offset 28 selects a default that depends on the device code at offset
    /// 116: 40000 for codes 301 through 315, and 0 for any other code. Any other setting is
    /// multiplied by 1000, so 30 gives 30000.
    /// </summary>
    internal static unsafe void UpdateTimeout(ralrerexPortalDriver_V2* driver)
    {
        if (*(int*)((nint)driver + 28L) == -1)
        {
            if ((uint)(*(int*)((nint)driver + 116L)) > 300u && (uint)(*(int*)((nint)driver + 116L)) < 316u)
            {
                *(int*)((nint)driver + 32L) = 40000;
            }
            else
            {
                *(int*)((nint)driver + 32L) = 0;
            }
        }
        else
        {
            *(int*)((nint)driver + 32L) = *(int*)((nint)driver + 28L) * 1000;
        }
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool ShouldEncryptTagBlock(ralrerexRfidTag* tag, uint block)
    {
        return ralrerexPortalAlgorithms_ShouldEncryptBlock(block) != 0;
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool CanAccessBlock(ralrerexRfidTag* tag, uint block)
    {
        // Unencrypted blocks are always accessible. Encrypted ones need blocks 0 and 1 cached
        // first.
        return !ShouldEncryptTagBlock(tag, block) || AreBlocksCached(tag, 0u, 2u);
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsBlockCached(ralrerexRfidTag* tag, uint block)
    {
        // The cached bitmap is 8 bytes at tag offset 28, one bit per block. Block 13, for example,
        // is bit 5 of byte 29.
        return (*(byte*)((nint)tag + 28L + (int)(block >> 3)) & (1 << (int)(block & 7))) != 0;
    }

    internal static unsafe void SetBlockCached(ralrerexRfidTag* tag, uint block, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool cached)
    {
        if (cached)
        {
            *(sbyte*)((nint)tag + 28L + (int)(block >> 3)) = (sbyte)(*(byte*)((nint)tag + 28L + (int)(block >> 3)) | (1 << (int)(block & 7)));
        }
        else
        {
            *(sbyte*)((nint)tag + 28L + (int)(block >> 3)) = (sbyte)(*(byte*)((nint)tag + 28L + (int)(block >> 3)) & ~(1 << (int)(block & 7)));
        }
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool AreBlocksCached(ralrerexRfidTag* tag, uint start, uint count)
    {
        int num2 = unchecked((int)(start + count));
        for (int num = unchecked((int)start); num < num2; num++)
        {
            if (!IsBlockCached(tag, (uint)num))
            {
                return false;
            }
        }

        return true;
    }

    internal static unsafe void SetBlocksCached(ralrerexRfidTag* tag, uint start, uint count, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool cached)
    {
        int num2 = unchecked((int)(start + count));
        for (int num = unchecked((int)start); num < num2; num++)
        {
            SetBlockCached(tag, (uint)num, cached);
        }
    }

    /// <summary>
    /// Returns a pointer into the data image only when the range has 1 to 64 blocks and ends by
    /// block 64, and every block checked is cached. When includeSectorKeyBlocks is false,
    /// sector-key blocks are skipped rather than checked, but a request for that single block alone
    /// returns null. For example, offset 3 with count 2 gives tag + 44 + 48.
    /// </summary>
    internal static unsafe byte* GetBlockDataPointer(ralrerexRfidTag* tag, uint blockOffset, uint blockCount, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool includeSectorKeyBlocks)
    {
        if (blockCount < 1u)
        {
            return null;
        }

        if (blockOffset + blockCount > 64u)
        {
            return null;
        }

        for (uint num = blockOffset; num < blockOffset + blockCount; num++)
        {
            if (!includeSectorKeyBlocks && IsSectorKeyBlock(num))
            {
                if (blockCount == 1u)
                {
                    return null;
                }
            }
            else if (!IsBlockCached(tag, num))
            {
                return null;
            }
        }

        return (byte*)((nint)tag + 44 + (int)(blockOffset * 16u));
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsSectorKeyBlock(uint block)
    {
        return ralrerexPortalAlgorithms_IsAccessControlBlock(block) != 0;
    }

    internal static unsafe ralrerexRfidTag.Presence GetPresence(ralrerexRfidTag* tag)
    {
        return (ralrerexRfidTag.Presence)(*(int*)tag);
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsPresent(ralrerexRfidTag.Presence s)
    {
        switch (s)
        {
            case ralrerexRfidTag.Presence.kPresence_Present:
            case ralrerexRfidTag.Presence.kPresence_AddPending:
                return true;
            default:
                return false;
        }
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsPresent(ralrerexRfidTag* tag)
    {
        return IsPresent((ralrerexRfidTag.Presence)(*(int*)tag));
    }

    /// <summary>
    /// Copies 4 to 7 bytes from the start of block 0, and only after block 0 is cached; any other
    /// size returns false without copying.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool CopyTagData(ralrerexRfidTag* tag, void* data, uint size)
    {
        bool result; if (!IsBlockCached(tag, 0u))
        {
            result = false;
        }
        else if (size >= 4u && size <= 7u)
        {
            memcpy(data, (void*)((nint)tag + 44), size);
            result = true;
        }
        else
        {
            result = false;
        }

        return result;
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool TryGetPendingRange(ralrerexRfidTag* tag, uint* blockOffset, uint* blockCount)
    {
        bool result;
        if (*(int*)((nint)tag + 8L) != (int)ralrerexRfidTag.IoState.kIoState_Reading)
        {
            result = false;
        }
        else if ((uint)(*(int*)((nint)tag + 16L)) <= 0u)
        {
            result = false;
        }
        else
        {
            int first = -1;
            int last = -1;
            for (uint block = (uint)(*(int*)((nint)tag + 12L)); block < (uint)(*(int*)((nint)tag + 12L) + *(int*)((nint)tag + 16L)); block++)
            {
                if (IsBlockCached(tag, block))
                {
                    if (first >= 0)
                    {
                        break;
                    }

                    continue;
                }

                if (first < 0)
                {
                    first = unchecked((int)block);
                }
                else if (last != unchecked((int)(block - 1u)))
                {
                    break;
                }

                last = unchecked((int)block);
            }

            if (first >= 0)
            {
                uint value;
                uint skipped = (uint)(first - *(int*)((nint)tag + 12L));
                value = (uint)(last - first + 1);
                *(int*)((nint)tag + 16L) = *(int*)((nint)tag + 16L) - unchecked((int)skipped);
                *(int*)((nint)tag + 12L) = first;
                *(int*)blockOffset = first;
                *(int*)blockCount = unchecked((int)value);
                result = true;
            }
            else
            {
                *(int*)((nint)tag + 8L) = (int)ralrerexRfidTag.IoState.kIoState_Idle;
                result = false;
            }
        }

        return result;
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsIoActive(ralrerexRfidTag* tag)
    {
        // I/O state values 1 and 2 count as active; 0 is idle.
        int ioState = *(int*)((nint)tag + 8L);
        return ioState > 0 && ioState <= 2;
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsIoComplete(ralrerexRfidTag* tag)
    {
        return *(int*)((nint)tag + 8L) == (int)ralrerexRfidTag.IoState.kIoState_Cancelling;
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool BeginTransfer(ralrerexRfidTag* tag, uint offset, void* data, uint size, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool write)
    {
        bool result;
        if (!IsPresent((ralrerexRfidTag.Presence)(*(int*)tag)) || *(byte*)((nint)tag + 4L) == 0)
        {
            result = false;
        }
        else if (IsIoActive(tag))
        {
            result = false;
        }
        else
        {
            *(int*)((nint)tag + 8L) = (int)ralrerexRfidTag.IoState.kIoState_Idle;
            if ((offset & 15u) != 0u)
            {
                result = false;
            }
            else if (size == 0u || (size & 15u) != 0u)
            {
                result = false;
            }
            else if (offset + size > 1024u)
            {
                result = false;
            }
            else
            {
                *(int*)((nint)tag + 12L) = (int)(offset / 16u);
                *(int*)((nint)tag + 16L) = (int)(size / 16u);
                *(int*)((nint)tag + 20L) = (int)data;
                ralrerexRfidTag.IoState ioState;
                if (write)
                {
                    ioState = ralrerexRfidTag.IoState.kIoState_Writing;
                }
                else
                {
                    ioState = ralrerexRfidTag.IoState.kIoState_Reading;
                }

                *(int*)((nint)tag + 8L) = (int)ioState;
                result = true;
            }
        }

        return result;
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool BeginRead(ralrerexRfidTag* tag, uint offset, uint size, int priority)
    {
        bool result;
        if (!BeginTransfer(tag, offset, null, size, false))
        {
            result = false;
        }
        else
        {
            *(int*)((nint)tag + 24L) = priority;
            uint firstBlock = offset / 16u;
            uint count = size / 16u;
            if (AreBlocksCached(tag, firstBlock, count))
            {
                *(int*)((nint)tag + 8L) = (int)ralrerexRfidTag.IoState.kIoState_Idle;
            }

            result = true;
        }

        return result;
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool BeginWrite(ralrerexRfidTag* tag, uint offset, void* data, uint size)
    {
        return BeginTransfer(tag, offset, data, size, true);
    }

    /// <summary>
    /// Returns the same pointer. The record starts not present and idle, with no priority, no debug
    /// pointer and an empty data image.
    /// </summary>
    internal static unsafe ralrerexRfidTag* InitializeTag(ralrerexRfidTag* tag)
    {
        *(int*)tag = (int)ralrerexRfidTag.Presence.kPresence_NotPresent;
        *(sbyte*)((nint)tag + 4L) = 0;
        *(sbyte*)((nint)tag + 5L) = 0;
        *(int*)((nint)tag + 8L) = (int)ralrerexRfidTag.IoState.kIoState_Idle;
        *(int*)((nint)tag + 24L) = 0;
        *(int*)((nint)tag + 1068L) = 0;
        ClearTagData(tag);
        return tag;
    }

    internal static unsafe void ReleaseTag(ralrerexRfidTag* tag)
    {
    }

    /// <summary>
    /// Turns the present byte (offset 4) and change flag (offset 5) into a presence state. A
    /// present tag that changed or lost its byte becomes remove-pending, and an absent tag with the
    /// byte set becomes add-pending. Otherwise the state settles to present or not present.
    /// </summary>
    internal static unsafe void RefreshPresence(ralrerexRfidTag* tag)
    {
        if (IsPresent(tag) && *(byte*)((nint)tag + 5L) != 0)
        {
            *(int*)tag = (int)ralrerexRfidTag.Presence.kPresence_RemovePending;
        }
        else if (IsPresent(tag) && *(byte*)((nint)tag + 4L) == 0)
        {
            *(int*)tag = (int)ralrerexRfidTag.Presence.kPresence_RemovePending;
        }
        else if (!IsPresent(tag) && *(byte*)((nint)tag + 4L) != 0)
        {
            *(int*)tag = (int)ralrerexRfidTag.Presence.kPresence_AddPending;
        }
        else
        {
            ralrerexRfidTag.Presence presence;
            if (*(byte*)((nint)tag + 4L) != 0)
            {
                presence = ralrerexRfidTag.Presence.kPresence_Present;
            }
            else
            {
                presence = ralrerexRfidTag.Presence.kPresence_NotPresent;
            }

            *(int*)tag = (int)presence;
        }

        *(sbyte*)((nint)tag + 5L) = 0;
        // A newly added tag starts idle. Any state other than present cancels non-idle I/O.
        if (*(int*)tag == (int)ralrerexRfidTag.Presence.kPresence_AddPending)
        {
            *(int*)((nint)tag + 8L) = (int)ralrerexRfidTag.IoState.kIoState_Idle;
        }
        else if (*(int*)tag != (int)ralrerexRfidTag.Presence.kPresence_Present && *(int*)((nint)tag + 8L) != 0)
        {
            *(int*)((nint)tag + 8L) = (int)ralrerexRfidTag.IoState.kIoState_Cancelling;
        }
    }

    /// <summary>
    /// Any pending state requested, or any change of the present byte, is turned into add-pending
    /// or remove-pending. In that case the data is cleared and the change flag is set for
    /// RefreshPresence. ResetTags passing remove-pending therefore always clears the tag and marks
    /// it changed.
    /// </summary>
    internal static unsafe void SetPresence(ralrerexRfidTag* tag, ralrerexRfidTag.Presence s)
    {
        ralrerexRfidTag.IoState ioState = (ralrerexRfidTag.IoState)(*(int*)((nint)tag + 8L));
        bool pending = s == ralrerexRfidTag.Presence.kPresence_RemovePending || s == ralrerexRfidTag.Presence.kPresence_AddPending;
        if (pending || *(byte*)((nint)tag + 4L) != (IsPresent(s) ? 1 : 0))
        {
            ralrerexRfidTag.Presence newPresence;
            if (IsPresent(s))
            {
                newPresence = ralrerexRfidTag.Presence.kPresence_AddPending;
            }
            else
            {
                newPresence = ralrerexRfidTag.Presence.kPresence_RemovePending;
            }

            s = newPresence;
            ClearTagData(tag);
            *(sbyte*)((nint)tag + 5L) = 1;
        }

        *(bool*)((nint)tag + 4L) = IsPresent(s);
        // Any state other than present cancels an I/O that was not idle when the call began.
        if (s != ralrerexRfidTag.Presence.kPresence_Present)
        {
            if (ioState != ralrerexRfidTag.IoState.kIoState_Idle)
            {
                *(int*)((nint)tag + 8L) = (int)ralrerexRfidTag.IoState.kIoState_Cancelling;
            }
        }
    }

    /// <summary>
    /// Zeroes the 1024-byte data image, the cached bitmap and the all-zero bitmap, so every block
    /// must be fetched again. Non-idle I/O is marked cancelling, not dropped.
    /// </summary>
    internal static unsafe void ClearTagData(ralrerexRfidTag* tag)
    {
        if (*(int*)((nint)tag + 8L) != (int)ralrerexRfidTag.IoState.kIoState_Idle)
        {
            *(int*)((nint)tag + 8L) = (int)ralrerexRfidTag.IoState.kIoState_Cancelling;
        }
        memset((void*)((nint)tag + 44), 0, 1024u);
        memset((void*)((nint)tag + 28), 0, 8u);
        memset((void*)((nint)tag + 36), 0, 8u);
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsBlockDirty(ralrerexRfidTag* tag, uint block)
    {
        return (*(byte*)((nint)tag + 36L + (int)(block >> 3)) & (1 << (int)(block & 7))) != 0;
    }

    /// <summary>
    /// The bitmap at offset 36 gets a set bit when all 16 bytes of the block are zero. Any nonzero
    /// byte clears the bit and returns early.
    /// </summary>
    internal static unsafe void UpdateBlockDirtyFlag(ralrerexRfidTag* tag, uint block, byte* blockData)
    {
        for (uint num = 0u; num < 16u; num++)
        {
            if (*(byte*)((nint)blockData + (int)num) != 0)
            {
                *(sbyte*)((nint)tag + 36 + (int)(block >> 3)) = (sbyte)(*(byte*)((nint)tag + 36L + (int)(block >> 3)) & ~(1 << (int)(block & 7)));
                return;
            }
        }

        *(sbyte*)((nint)tag + 36 + (int)(block >> 3)) = (sbyte)(*(byte*)((nint)tag + 36L + (int)(block >> 3)) | (1 << (int)(block & 7)));
    }

    internal static unsafe void AttachTagDebug(ralrerexRfidTag* tag, ralrerexPortalDebug* aDebug)
    {
        *(int*)((nint)tag + 1068L) = (int)aDebug;
    }
}
