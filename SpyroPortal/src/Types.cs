/*
 * Declares fixed-size opaque layouts for the library's structures and the enums whose numbers are
 * stored in them. Module1 addresses fields by byte offset from these pointers, so each Size must
 * cover the largest offset it touches. The nested enums name values written into those fields, so
 * their numbers must stay as they are.
 */
using System.Runtime.InteropServices;

// The library's structures are raw memory blocks that Module1 reads and writes by byte offset; only
// their sizes and the enums that name stored values are declared here.

[StructLayout(LayoutKind.Sequential, Size = 17276)]
internal struct ralrerexPortalDriver_V2
{
    internal enum BatteryStatus
    {
    }
}

/// <summary>
/// 1072 bytes: the tests read the 1024-byte decrypted tag image starting at +44, which ends at byte
/// 1068.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 1072)]
internal struct ralrerexRfidTag
{
    /// <summary>
    /// The values line up with the two-bit slot codes of the portal's status report as DeviceTests
    /// reads them: 3 then 1 as a figure arrives, 2 then 0 as it is lifted.
    /// </summary>
    internal enum Presence
    {
        kPresence_NotPresent = 0,
        kPresence_Present = 1,
        kPresence_RemovePending = 2,
        kPresence_AddPending = 3,
    }

    internal enum IoState
    {
        kIoState_Idle = 0,
        kIoState_Reading = 1,
        kIoState_Writing = 2,
        kIoState_Cancelling = 3,
    }
}

/// <summary>
/// 248 bytes: the last field is the 8-byte block mask at +240..+247, which ProcessBlockState
/// clears.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 248)]
internal struct ralrerexSpyroTag
{
    internal enum SaveState
    {
        InProgress = 1,
        Idle = 3,
        Failed = 4,
        AccessDenied = 5,
        InvalidRequest = 6,
        KeysMissing = 9,
    }

    internal enum SaveType
    {
        ReadHeader = 0,
        ReadMagicMoment = 1,
        ReadRemainingData = 2,
        ReadData = 3,
        WriteData = 4,
        WriteMagicMoment = 5,
        TAGFULLRESTORE = 6,
        TAGAREARESTORE = 7,
        ReadRawBlocks = 8,
        ReadAllDecrypted = 9,
        DecryptBlock = 10,
        WriteRawImage = 11,
        Authenticate = 12,
        WriteToyCode = 13,
    }

    /// <summary>
    /// UpdateDataArea subtracts AreaHeader, so AreaHeader, MagicMoment and RemainingData (3, 4, 5)
    /// map onto FIELD, BACKUP and LAST (0, 1, 2), and both groups must keep this order.
    /// </summary>
    internal enum DataType
    {
        FIELD = 0,
        BACKUP = 1,
        LAST = 2,
        AreaHeader = 3,
        MagicMoment = 4,
        RemainingData = 5,
    }

    internal enum StateMachineEvent
    {
        Pending = 0,
        Complete = 1,
        Error = 2,
    }

    [StructLayout(LayoutKind.Sequential, Size = 0x54)]
    internal struct TagDataValidator
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 0x18)]
    internal struct DataRegion
    {
    }
}

[StructLayout(LayoutKind.Sequential, Size = 1)]
internal struct ralrerexPortalDebug
{
}

[StructLayout(LayoutKind.Sequential, Size = 368)]
internal struct ralrerexSpyroTag_OnlineData
{
}

[StructLayout(LayoutKind.Sequential, Size = 32)]
internal struct ralrerexSpyroTag_TagHeader
{
}

[StructLayout(LayoutKind.Sequential, Size = 80)]
internal struct ralrerexSpyroTag_MagicMomentAll
{
}

[StructLayout(LayoutKind.Sequential, Size = 96)]
internal struct ralrerexSpyroTag_RemainingDataAll
{
}

[StructLayout(LayoutKind.Sequential, Size = 64)]
internal struct ralrerexSpyroTag_MagicMomentData
{
}

[StructLayout(LayoutKind.Sequential, Size = 48)]
internal struct ralrerexSpyroTag_RemainingData
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct ralrerexSpyroTag_DataAreaHeader
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct ralrerexSpyroUpdateCodes
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct Data
    {
    }
}

namespace Numerics
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct LargeInt
    {
    }
}
