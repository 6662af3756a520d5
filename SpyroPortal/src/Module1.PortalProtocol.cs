using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

internal partial class Module1
{
    // Connection states at driver + 36 beside SetConnectionState's 2 (connected) and 3
    // (disconnected): 4 while the 'R' handshake awaits its answer, 11 and up once the session runs.
    private const int kStateAwaitingId = 4;
    private const int kStateSession = 11;

    /// <summary>
    /// Runs the driver's clocks: the state timeout (+48, back to the state at +60), the time since
    /// the portal last answered (+64, the session drops past +32 ms), the interval timer that
    /// Tickle reloads (+56, the antenna is released when it runs out) and the colour resend timer
    /// (+104). Presence moves on once per update.
    /// </summary>
    internal static unsafe void UpdateDriver(ralrerexPortalDriver_V2* driver, float seconds)
    {
        int ms = (int)(seconds * 1000f);
        byte* d = (byte*)driver;

        if (*(int*)(d + 48) > 0)
        {
            *(int*)(d + 48) -= ms;
            if (*(int*)(d + 48) <= 0)
            {
                *(int*)(d + 48) = 0;
                *(int*)(d + 36) = *(int*)(d + 60);
            }
        }

        if (*(int*)(d + 36) != 3)
        {
            *(int*)(d + 64) += ms;
            if (*(int*)(d + 32) > 0 && *(int*)(d + 64) > *(int*)(d + 32))
            {
                SetConnectionState(driver, false);
            }
        }

        if (*(int*)(d + 56) > 0)
        {
            *(int*)(d + 56) -= (int)(seconds * 1000000f);
            if (*(int*)(d + 56) <= 0)
            {
                *(int*)(d + 56) = 0;
                SetNotificationEnabled(driver, false);
            }
        }

        if (*(int*)(d + 104) > 0)
        {
            *(int*)(d + 104) = Math.Max(0, *(int*)(d + 104) - ms);
        }

        for (uint index = 0u; index < 16u; index++)
        {
            RefreshPresence(GetTagAt(driver, index));
        }
    }

    /// <summary>
    /// Takes one 32-byte report from the portal, command letter first.
    /// </summary>
    internal static unsafe void ReadDriver(ralrerexPortalDriver_V2* driver, sbyte* buffer, uint size)
    {
        byte* d = (byte*)driver;
        byte* report = (byte*)buffer;
        if (size < 3u)
        {
            return;
        }

        // Any report shows the portal is there; a dropped session starts again with the handshake.
        *(int*)(d + 64) = 0;
        if (*(int*)(d + 36) == 3)
        {
            SetConnectionState(driver, true);
        }

        switch ((char)report[0])
        {
            case 'R':
                *(int*)(d + 116) = report[1] * 100 + report[2];
                UpdateTimeout(driver);
                *(int*)(d + 48) = 0;
                *(int*)(d + 36) = kStateSession;
                SetActiveState(driver, 1);
                break;
            case 'A':
                *(int*)(d + 88) = report[1];
                break;
            case 'S':
                if (!IsSessionActive(driver) || size < 8u)
                {
                    break;
                }
                *(int*)(d + 88) = report[6];
                for (uint slot = 0u; slot < 16u; slot++)
                {
                    int bits = report[1 + slot / 4u] >> (int)(slot % 4u * 2u) & 3;
                    ralrerexRfidTag.Presence presence;
                    if ((bits & 2) != 0)
                    {
                        // Changed since the last report: the figure left or came back in between.
                        presence = (bits & 1) != 0 ? ralrerexRfidTag.Presence.kPresence_AddPending : ralrerexRfidTag.Presence.kPresence_RemovePending;
                    }
                    else
                    {
                        presence = (bits & 1) != 0 ? ralrerexRfidTag.Presence.kPresence_Present : ralrerexRfidTag.Presence.kPresence_NotPresent;
                    }
                    SetPresence(GetTagAt(driver, slot), presence);
                }
                if (GetDeviceCode(driver) > 300u && GetDeviceCode(driver) < 316u)
                {
                    *(d + 98) = report[7];
                }
                break;
            case 'Q':
            case 'W':
                ReadBlockAnswer(driver, report, size);
                break;
        }
    }

    /// <summary>
    /// The answer to the 'Q' or 'W' that awaits one: a read block goes into the cache decrypted, a
    /// written block is cached as written and the write moves on. A failed answer cancels the
    /// transfer.
    /// </summary>
    private static unsafe void ReadBlockAnswer(ralrerexPortalDriver_V2* driver, byte* report, uint size)
    {
        byte* d = (byte*)driver;
        if (!IsPendingCommand(driver) || *(int*)(d + 44) < 0)
        {
            return;
        }
        *(d + 97) = 0;
        ralrerexRfidTag* tag = GetTagAt(driver, (uint)*(int*)(d + 44));
        *(int*)(d + 44) = -1;
        bool read = report[0] == 'Q';
        int ioState = *(int*)((byte*)tag + 8);
        if (ioState != (int)(read ? ralrerexRfidTag.IoState.kIoState_Reading : ralrerexRfidTag.IoState.kIoState_Writing))
        {
            return;
        }
        uint block = report[2];
        if (report[1] < 0x10 || block != (uint)*(int*)(d + 72) || (read && size < 19u))
        {
            *(int*)((byte*)tag + 8) = (int)ralrerexRfidTag.IoState.kIoState_Cancelling;
            return;
        }

        byte* cached = (byte*)tag + 44 + block * 16u;
        if (read)
        {
            memcpy(cached, report + 3, 16u);
            if (ShouldEncryptTagBlock(tag, block))
            {
                ralrerexPortalAlgorithms_DecryptTagBlock(cached, block, (byte*)tag + 44);
            }
        }
        else
        {
            memcpy(cached, (void*)*(int*)((byte*)tag + 20), 16u);
            *(int*)((byte*)tag + 12) += 1;
            *(int*)((byte*)tag + 20) += 16;
            *(int*)((byte*)tag + 16) -= 1;
            if (*(int*)((byte*)tag + 16) == 0)
            {
                *(int*)((byte*)tag + 8) = (int)ralrerexRfidTag.IoState.kIoState_Idle;
            }
        }
        SetBlockCached(tag, block, true);
        UpdateBlockDirtyFlag(tag, block, cached);
    }

    /// <summary>
    /// Builds the next command for the portal from [0] and returns its length, 0 for none: the 'R'
    /// handshake, then 'A' when the portal's antenna is not in the wanted state, 'C' when the
    /// wanted colour differs from the one sent or its resend timer ran out, then 'Q' or 'W' for the
    /// first tag with a transfer, one awaiting its answer at a time.
    /// </summary>
    internal static unsafe uint WriteDriver(ralrerexPortalDriver_V2* driver, sbyte* buffer, uint size)
    {
        byte* d = (byte*)driver;
        byte* command = (byte*)buffer;
        int state = *(int*)(d + 36);
        if (state == 2)
        {
            command[0] = (byte)'R';
            SetStateWithTimeout(driver, kStateAwaitingId, 2);
            return 1u;
        }
        if (!IsStateAtLeastEleven(state))
        {
            return 0u;
        }
        if (*(d + 96) != *(int*)(d + 88))
        {
            *(int*)(d + 88) = *(d + 96);
            command[0] = (byte)'A';
            command[1] = *(d + 96);
            return 2u;
        }
        if (*(int*)(d + 108) != *(int*)(d + 112) || *(int*)(d + 104) <= 0)
        {
            return WriteColorCommand(driver, command, (uint)*(int*)(d + 108));
        }
        if (IsPendingCommand(driver))
        {
            return 0u;
        }

        for (uint slot = 0u; slot < 16u; slot++)
        {
            ralrerexRfidTag* tag = GetTagAt(driver, slot);
            uint block;
            uint count;
            bool write = *(int*)((byte*)tag + 8) == (int)ralrerexRfidTag.IoState.kIoState_Writing;
            if (write)
            {
                block = (uint)*(int*)((byte*)tag + 12);
            }
            else if (!TryGetPendingRange(tag, &block, &count))
            {
                continue;
            }
            if (!CanAccessBlock(tag, block))
            {
                continue;
            }

            command[0] = (byte)(write ? 'W' : 'Q');
            command[1] = (byte)(0x10u + slot);
            command[2] = (byte)block;
            *(d + 97) = 1;
            *(int*)(d + 44) = (int)slot;
            *(int*)(d + 72) = (int)block;
            if (!write)
            {
                return 3u;
            }
            memcpy(command + 3, (void*)*(int*)((byte*)tag + 20), 16u);
            if (ShouldEncryptTagBlock(tag, block))
            {
                ralrerexPortalAlgorithms_EncryptTagBlock(command + 3, block, (byte*)tag + 44);
            }
            return 19u;
        }
        return 0u;
    }

    /// <summary>
    /// Moves to newState; if nothing moves it on within timeout ms, UpdateDriver sets timeoutState.
    /// </summary>
    internal static unsafe void SetStateWithTimeout(ralrerexPortalDriver_V2* driver, int newState, int timeoutState, uint timeout)
    {
        *(int*)((nint)driver + 36) = newState;
        *(int*)((nint)driver + 60) = timeoutState;
        *(int*)((nint)driver + 48) = (int)timeout;
    }

    /// <summary>
    /// Each encrypted block has its own AES-128 key: the MD5 of the 32 header bytes, the block
    /// index and the salt named by PORTAL_TAG_SALT.
    /// </summary>
    private static unsafe ICryptoTransform CreateTagBlockCipher(uint blockIndex, byte* headerBlocks, bool encrypt)
    {
        byte[] salt = Encoding.ASCII.GetBytes(Environment.GetEnvironmentVariable("PORTAL_TAG_SALT") ?? "");
        byte[] material = new byte[33 + salt.Length];
        Marshal.Copy((IntPtr)headerBlocks, material, 0, 32);
        material[32] = (byte)blockIndex;
        salt.CopyTo(material, 33);

        Aes aes = Aes.Create();
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        using (MD5 md5 = MD5.Create())
        {
            aes.Key = md5.ComputeHash(material);
        }
        return encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor();
    }

    private static unsafe void TransformTagBlock(byte* block, uint blockIndex, byte* headerBlocks, bool encrypt)
    {
        byte[] data = new byte[16];
        Marshal.Copy((IntPtr)block, data, 0, 16);
        using (ICryptoTransform cipher = CreateTagBlockCipher(blockIndex, headerBlocks, encrypt))
        {
            data = cipher.TransformFinalBlock(data, 0, 16);
        }
        Marshal.Copy(data, 0, (IntPtr)block, 16);
    }

    internal static unsafe void ralrerexPortalAlgorithms_DecryptTagBlock(byte* block, uint blockIndex, byte* headerBlocks)
    {
        TransformTagBlock(block, blockIndex, headerBlocks, false);
    }

    internal static unsafe void ralrerexPortalAlgorithms_EncryptTagBlock(byte* block, uint blockIndex, byte* headerBlocks)
    {
        TransformTagBlock(block, blockIndex, headerBlocks, true);
    }
}
