using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Builds figure tag images (64 blocks of 16 bytes: the header in blocks 0-1, two data areas, the
/// data blocks encrypted) with the library's own CRC and encryption functions.
/// </summary>
public static unsafe class Figure
{
    public const string Salt = "test salt: any 53 ASCII bytes will do for the tests..";

    static Figure()
    {
        // The static constructor sets the salt in the process environment, so it is in place
        // before any method of this class builds or encrypts an image.
        Environment.SetEnvironmentVariable("PORTAL_TAG_SALT", Salt);
    }

    /// <summary>
    /// This method is empty on purpose: calling it is enough to run the static constructor, so
    /// callers use it to make sure the environment variable is set.
    /// </summary>
    public static void Init()
    {
    }

    public static byte[] Header(uint serial, uint toyType, ulong card, ushort variant)
    {
        // The 32 bytes fill blocks 0 and 1 of the image. The card value is stored as two 32-bit
        // halves at 0x14 and 0x18, low half first.
        byte[] header = new byte[32];
        fixed (byte* h = header)
        {
            Module1.WriteUInt32(h, serial);
            Module1.WriteUInt24(h + 0x10, toyType);
            Module1.WriteUInt32(h + 0x14, (uint)card);
            Module1.WriteUInt32(h + 0x18, (uint)(card >> 32));
            Module1.WriteUInt16(h + 0x1C, variant);
            // The header CRC is written last, so it is computed over fields that are already in
            // place.
            Module1.WriteUInt16(h + 0x1E, Module1.ComputeTagHeaderCrc((ralrerexSpyroTag_TagHeader*)h));
        }
        return header;
    }

    /// <summary>The 192 data bytes of one area, with its sequence and three CRCs.</summary>
    public static byte[] Area(uint xp, ushort money, byte platform, byte hat, string name, ushort heroPoints, byte sequence)
    {
        byte[] data = new byte[192];
        fixed (byte* a = data)
        {
            // The first 33000 of xp go into the 24-bit field at offset 0, and any excess goes into
            // the 16-bit field at 0x73. For example, xp 40000 stores 33000 and 7000, while xp 1200
            // stores 1200 and 0.
            uint low = Math.Min(xp, 33000u);
            Module1.WriteUInt24(a, low);
            Module1.WriteUInt16(a + 0x73, xp - low);
            Module1.WriteUInt16(a + 0x03, money);
            a[0x13] = platform;
            a[0x75] = hat;
            // The name is written as UTF-16 at 0x20, two bytes per character, so "Ember" takes
            // offsets 0x20-0x29.
            Encoding.Unicode.GetBytes(name).CopyTo(data, 0x20);
            Module1.WriteUInt16(a + 0x4A, heroPoints);
            a[0x09] = sequence;
        }
        // Sealing happens after every field is written, because the CRCs must cover the final
        // bytes.
        return Seal(data);
    }

    /// <summary>Sets the three CRCs of an area's data.</summary>
    public static byte[] Seal(byte[] data)
    {
        fixed (byte* a = data)
        {
            // The magic moment CRC is taken over the area from offset 0, and the remaining CRC
            // over the area from 0x40.
            Module1.WriteUInt16(a + 0x0A, Module1.ComputeMagicMomentCrc((ralrerexSpyroTag_MagicMomentData*)a));
            Module1.WriteUInt16(a + 0x0C, Module1.ComputeRemainingCrc((ralrerexSpyroTag_RemainingData*)(a + 0x40)));
            // The data area CRC is computed after the two CRCs at 0x0A and 0x0C have been stored.
            Module1.WriteUInt16(a + 0x0E, Module1.ComputeDataAreaCrc((ralrerexSpyroTag_DataAreaHeader*)a));
        }
        return data;
    }

    public static int AreaBlock(int area, int dataBlock)
    {
        // Area 0 starts at block 8 and area 1 at block 0x24, and every fourth block is skipped.
        // For area 0, data blocks 0-2 map to 8-10, block 3 maps to 12, and block 11 maps to
        // 8+11+3=22. For area 1, block 11 maps to 36+14=50.
        return (area == 0 ? 8 : 0x24) + dataBlock + dataBlock / 3;
    }

    /// <summary>The 1024-byte image as the portal holds it: encrypted where the format says so.</summary>
    public static byte[] Image(byte[] header, byte[] area0, byte[] area1)
    {
        byte[] image = new byte[1024];
        // The header and both areas are placed before Crypt runs, because Crypt hands the
        // encryption call the whole image as well as each block.
        header.CopyTo(image, 0);
        for (int area = 0; area < 2; area++)
        {
            byte[] data = area == 0 ? area0 : area1;
            // A null area copies nothing, so its blocks stay zero, though Crypt still processes
            // them.
            for (int i = 0; data != null && i < 12; i++)
            {
                Buffer.BlockCopy(data, i * 16, image, AreaBlock(area, i) * 16, 16);
            }
        }
        Crypt(image, true);
        return image;
    }

    public static void Crypt(byte[] image, bool encrypt)
    {
        fixed (byte* i = image)
        {
            // Blocks 0-7, which hold the header, are never passed to the encryption calls.
            for (uint block = 8; block < 64; block++)
            {
                if (Module1.ralrerexPortalAlgorithms_ShouldEncryptBlock(block) != 0)
                {
                    if (encrypt)
                        Module1.ralrerexPortalAlgorithms_EncryptTagBlock(i + block * 16, block, i);
                    else
                        Module1.ralrerexPortalAlgorithms_DecryptTagBlock(i + block * 16, block, i);
                }
            }
        }
    }

    /// <summary>The plain data of one area of an encrypted image.</summary>
    public static byte[] ReadArea(byte[] image, int area)
    {
        // Decryption works on a copy, so the caller's image stays encrypted.
        byte[] plain = (byte[])image.Clone();
        Crypt(plain, false);
        byte[] data = new byte[192];
        for (int i = 0; i < 12; i++)
        {
            Buffer.BlockCopy(plain, AreaBlock(area, i) * 16, data, i * 16, 16);
        }
        return data;
    }

    /// <summary>The image of stubs/portal/figures/ember.bin.</summary>
    public static byte[] Sample()
    {
        // Area 1 is left empty (null), so only area 0 carries data.
        return Image(Header(0x12345678, 0x1C, 0x0000000500000009UL, 0x3200), Area(1200, 777, 0x05, 12, "Ember", 40, 1), null);
    }
}

/// <summary>
/// Plays the portal for SpyroAPI (32-byte reports, command letter first): answers each command the
/// driver writes and reports status, from one tag image per slot; with its antenna off it reports
/// no figures.
/// </summary>
public class TestPortal
{
    public readonly SpyroPortal.SpyroAPI Api = new SpyroPortal.SpyroAPI();
    /// <summary>
    /// Slot images are indexed 0-15, and a null entry means the slot is empty.
    /// </summary>
    public readonly byte[][] Slots = new byte[16][];
    /// <summary>
    /// Every non-empty command the driver writes is recorded here in order, as the 33-byte buffer
    /// it was written into.
    /// </summary>
    public readonly List<byte[]> Commands = new List<byte[]>();
    public byte Battery = 200;
    /// <summary>
    /// When Answering is false, commands are still recorded, but no answer and no status report
    /// reach the API.
    /// </summary>
    public bool Answering = true;
    public bool Antenna;
    /// <summary>
    /// This is the block number whose 'Q' reads fail; -1 means no read fails.
    /// </summary>
    public int FailReadsOf = -1;
    /// <summary>
    /// This holds the presence each slot had in the last status report, so that Status can flag
    /// changes.
    /// </summary>
    private readonly bool[] reported = new bool[16];

    public TestPortal()
    {
        Figure.Init();
    }

    public byte[] Status()
    {
        byte[] report = new byte[32];
        report[0] = (byte)'S';
        for (int slot = 0; slot < 16; slot++)
        {
            bool present = Antenna && Slots[slot] != null;
            // Each slot gets two bits: bit 0 means present, and bit 1 means the presence changed
            // since the previous Status. For example, slot 5 goes in report byte 2 at bits 2-3. A
            // figure placed with the antenna on reads 3 in the first report and 1 after that.
            int bits = (present ? 1 : 0) | (present != reported[slot] ? 2 : 0);
            reported[slot] = present;
            report[1 + slot / 4] |= (byte)(bits << (slot % 4 * 2));
        }
        report[6] = (byte)(Antenna ? 1 : 0);
        report[7] = Battery;
        return report;
    }

    public byte[] Answer(byte[] command)
    {
        byte[] answer = new byte[32];
        answer[0] = command[0];
        // Command byte 1 carries the slot offset by 0x10, so 0x13 addresses slot 3.
        int slot = command[1] - 0x10;
        int block = command[2];
        switch ((char)command[0])
        {
            case 'R':
                answer[1] = 3;
                answer[2] = 5;
                return answer;
            case 'A':
                Antenna = command[1] != 0;
                answer[1] = command[1];
                answer[2] = 0xFF;
                answer[3] = 0x77;
                return answer;
            case 'Q':
                // A failed read answers with 1 in byte 1 instead of the echoed slot byte, and
                // still reports the requested block.
                if (slot < 0 || slot > 15 || Slots[slot] == null || block == FailReadsOf)
                {
                    answer[1] = 1;
                    answer[2] = (byte)block;
                    return answer;
                }
                answer[1] = command[1];
                answer[2] = (byte)block;
                // Each block is 16 bytes at block*16 of the slot image, and it is returned from
                // answer byte 3 onward.
                Buffer.BlockCopy(Slots[slot], block * 16, answer, 3, 16);
                return answer;
            case 'W':
                if (Slots[slot] == null)
                {
                    answer[1] = 1;
                    answer[2] = (byte)block;
                    return answer;
                }
                // The write goes straight into the slot's image, so later 'Q' reads and ReadArea
                // both see it.
                Buffer.BlockCopy(command, 3, Slots[slot], block * 16, 16);
                answer[1] = command[1];
                answer[2] = (byte)block;
                return answer;
            default:
                // An unknown command letter gets no answer; Tick then delivers only the status
                // report.
                return null;
        }
    }

    /// <summary>One tick as PortalManager runs it: reports in, one command out, the clock.</summary>
    public void Tick(float seconds = 0.01f)
    {
        byte[] command = new byte[33];
        // Write fills the buffer and returns its length, where 0 means the driver had nothing to
        // send.
        uint length = Api.Write(command, 33);
        byte[] answer = null;
        if (length > 0)
        {
            Commands.Add(command);
            answer = Answering ? Answer(command) : null;
        }
        // The command's answer is delivered before the status report, and Update runs after both.
        if (answer != null)
            Api.Read(answer, 32);
        if (Answering)
            Api.Read(Status(), 32);
        Api.Update(seconds);
    }

    /// <summary>Runs the handshake and opens the antenna, as PortalManager does.</summary>
    public TestPortal Connect()
    {
        for (int i = 0; i < 5; i++)
        {
            Tick();
            // The antenna is opened once, on the first tick where the connection is up and the
            // antenna is still closed.
            if (Api.GetConnectionState() && !Api.IsAntennaEnabled())
                Api.OpenAntenna(true);
        }
        return this;
    }

    /// <summary>Places a figure and makes it the API's tag, as PortalManager does on arrival.</summary>
    public TestPortal Place(uint slot, byte[] image)
    {
        Slots[slot] = image;
        // The first tick reports the arrival, with the change bit set, before GetTag is called,
        // and the second tick lets GetTag start talking to the portal.
        Tick();
        Api.GetTag(slot);
        Tick();
        return this;
    }

    /// <summary>Runs a request until it is no longer busy, as the tag updates of PortalManager do.</summary>
    public SpyroPortal.SpyroSaveState Run(Action request)
    {
        request();
        // If the 2000-tick limit runs out, Run returns whatever state remains, which may still be
        // SAVESTATE_BUSY.
        TickUntil(() => Api.Tag_GetState() != SpyroPortal.SpyroSaveState.SAVESTATE_BUSY);
        return Api.Tag_GetState();
    }

    public SpyroPortal.SpyroSaveState Load()
    {
        // The stages run in order (header, magic moment, remaining data), and the first stage that
        // does not end READY stops the sequence and gives its state.
        SpyroPortal.SpyroSaveState state = Run(Api.Tag_Load_Header);
        if (state == SpyroPortal.SpyroSaveState.SAVESTATE_READY)
            state = Run(Api.Tag_Load_MagicMoment);
        if (state == SpyroPortal.SpyroSaveState.SAVESTATE_READY)
            state = Run(Api.Tag_Load_RemainingData);
        return state;
    }

    public void TickUntil(Func<bool> done, int limit = 2000)
    {
        // The condition is checked before each step, so a condition that is already true costs no
        // ticks.
        for (int i = 0; i < limit && !done(); i++)
        {
            Api.Tag_Update();
            Tick();
        }
    }
}

internal static unsafe class Native
{
    /// <summary>Reads a private pointer field (Mono's FieldInfo.GetValue misreads pointer fields).</summary>
    public static T* Field<T>(object owner, string name) where T : unmanaged
    {
        System.Reflection.FieldInfo field = owner.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        // The dynamic method is attached to this module and skips visibility checks, which lets it
        // load a private field.
        var getter = new System.Reflection.Emit.DynamicMethod("get", typeof(IntPtr), new[] { typeof(object) }, typeof(Native).Module, true);
        var il = getter.GetILGenerator();
        il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
        il.Emit(System.Reflection.Emit.OpCodes.Castclass, field.DeclaringType);
        il.Emit(System.Reflection.Emit.OpCodes.Ldfld, field);
        // Conv_I turns the loaded pointer into a native int, so it can be returned as an IntPtr.
        il.Emit(System.Reflection.Emit.OpCodes.Conv_I);
        il.Emit(System.Reflection.Emit.OpCodes.Ret);
        // Invoke returns the IntPtr boxed, so it is unboxed before the cast to T*.
        return (T*)(IntPtr)getter.Invoke(null, new[] { owner });
    }

    internal static ralrerexRfidTag* Slot(SpyroPortal.SpyroAPI api, uint slot)
    {
        // The API's private driver pointer, mDriver, is read and passed to GetTagAt for the given
        // slot.
        return Module1.GetTagAt(Field<ralrerexPortalDriver_V2>(api, "mDriver"), slot);
    }
}
