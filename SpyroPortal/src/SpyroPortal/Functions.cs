/*
 * Provides two-word integer arithmetic, a word-wise CRC-16, code-character checks and SpyroAPI, a
 * managed wrapper over unmanaged buffers for one portal driver and one active figure. The SpyroAPI
 * constructor allocates the tag view, online data, a back-to-back save buffer, a work buffer and
 * the driver, then initializes 16 slots and sets the driver's timings. Callers pass raw bytes
 * through Read and Write and advance time with Update. To work on a figure they pick a slot with
 * GetTag, issue Tag_Load_ requests and pump Tag_Update. Getters then read fixed offsets from the
 * loaded buffers, and setters change those bytes locally until Tag_Save_Data writes them back.
 */
#pragma warning disable CC0031
#pragma warning disable IDE1006
#pragma warning disable RCS1118
#pragma warning disable RCS1187
#pragma warning disable RCS1213
#pragma warning disable RCS1233
#pragma warning disable
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module1
{
    /// <summary>
    /// The body is empty, so every message routed here is dropped whatever its importance flag.
    /// </summary>
    internal static unsafe void LogTagMessage(ralrerexSpyroTag* tag, sbyte* str, sbyte* args, bool important)
    {
    }


    /// <summary>
    /// Zeroes the whole 368-byte block and returns the same pointer, so it can wrap an allocation
    /// directly, as the SpyroAPI constructor does.
    /// </summary>
    internal static unsafe ralrerexSpyroTag_OnlineData* ClearOnlineData(ralrerexSpyroTag_OnlineData* data)
    {
        memset(data, 0, 368u);
        return data;
    }


    internal static int GetProtocolVersion()
    {
        return 2;
    }


    /// <summary>
    /// Each 32-bit word is fed to the CCITT update one byte at a time, least significant byte
    /// first, so the result is the CRC of the words' little-endian bytes on any host; a count of 0
    /// returns initial unchanged.
    /// </summary>
    internal static unsafe ushort ComputeCrc16(uint* data, uint count, ushort initial)
    {
        for (uint index = 0; index < count; index++)
        {
            uint word = data[index];
            initial = ralrerexPortalAlgorithms_UpdateCcittCrc16(initial, (byte)(word & 255));
            initial = ralrerexPortalAlgorithms_UpdateCcittCrc16(initial, (byte)((word >> 8) & 255));
            initial = ralrerexPortalAlgorithms_UpdateCcittCrc16(initial, (byte)((word >> 16) & 255));
            initial = ralrerexPortalAlgorithms_UpdateCcittCrc16(initial, (byte)((word >> 24) & 255));
        }

        return initial;
    }


    /// <summary>
    /// A LargeInt is handled as two 32-bit words with index 0 the low word, as the carry loops
    /// below show; both are cleared here.
    /// </summary>
    internal static unsafe Numerics.LargeInt* ClearLargeInt(Numerics.LargeInt* value)
    {
        uint* words = (uint*)value;
        for (uint index = 0; index < 2u; index++)
        {
            words[index] = 0;
        }

        return value;
    }


    /// <summary>
    /// Stores v in the low word and clears the high word, so the whole value equals v.
    /// </summary>
    internal static unsafe void AssignUInt(Numerics.LargeInt* value, uint v)
    {
        uint* words = (uint*)value;
        words[0] = v;
        for (uint index = 1; index < 2u; index++)
        {
            words[index] = 0;
        }
    }


    internal static unsafe Numerics.LargeInt* SetLargeInt(Numerics.LargeInt* value, uint v)
    {
        AssignUInt(value, v);
        return value;
    }


    /// <summary>
    /// The CRC covers both words, low word first, through ComputeCrc16.
    /// </summary>
    internal static unsafe ushort ComputeLargeIntCrc16(Numerics.LargeInt* value, ushort initial)
    {
        return ComputeCrc16((uint*)value, 2u, initial);
    }


    /// <summary>
    /// Adds other into value word by word, carrying into the high word; a carry out of the high
    /// word is dropped, so sums wrap modulo 2^64. Example: {0xFFFFFFFF, 0} + {1, 0}: the low sum
    /// wraps to 0, which is below the old word, so carry 1 makes the result {0, 1}.
    /// </summary>
    internal static unsafe void AddLargeInt(Numerics.LargeInt* value, Numerics.LargeInt* other)
    {
        uint* left = (uint*)value;
        uint* right = (uint*)other;
        uint carry = 0;

        for (uint index = 0; index < 2u; index++)
        {
            // Adding the carry wraps only when the word is 0xFFFFFFFF and the carry is 1; that
            // leaves the word 0, so the later add cannot wrap again and carry stays 1.
            bool overflow = left[index] + carry < carry;
            left[index] += carry;
            carry = (!overflow && left[index] + right[index] >= left[index]) ? 0u : 1u;
            left[index] += right[index];
        }
    }


    /// <summary>
    /// v is added to the low word and then reused as the carry into the high word. Example:
    /// {0xFFFFFFFF, 5} + 2 gives {1, 6}.
    /// </summary>
    internal static unsafe void AddUInt(Numerics.LargeInt* value, uint v)
    {
        uint* words = (uint*)value;

        for (uint index = 0; index < 2u; index++)
        {
            bool overflow = words[index] + v < v;
            words[index] += v;
            v = overflow ? 1u : 0u;
        }
    }


    /// <summary>
    /// Mirrors AddLargeInt with a borrow; if other is larger than value the result wraps modulo
    /// 2^64.
    /// </summary>
    internal static unsafe void SubtractLargeInt(Numerics.LargeInt* value, Numerics.LargeInt* other)
    {
        uint* left = (uint*)value;
        uint* right = (uint*)other;
        uint borrow = 0;

        for (uint index = 0; index < 2u; index++)
        {
            // Subtracting the borrow underflows only when the borrow is 1 and the word is 0.
            bool underflow = left[index] - borrow > left[index];
            left[index] -= borrow;
            borrow = (!underflow && left[index] - right[index] <= left[index]) ? 0u : 1u;
            left[index] -= right[index];
        }
    }


    /// <summary>
    /// v becomes the borrow for the high word. Example: {0, 1} - 1 gives {0xFFFFFFFF, 0}.
    /// </summary>
    internal static unsafe void SubtractUInt(Numerics.LargeInt* value, uint v)
    {
        uint* words = (uint*)value;

        for (uint index = 0; index < 2u; index++)
        {
            bool underflow = words[index] - v > words[index];
            words[index] -= v;
            v = underflow ? 1u : 0u;
        }
    }


    /// <summary>
    /// The loop visits only the high word; any nonzero high word means the value is at least 2^32
    /// and cannot be below a uint, otherwise the low words decide.
    /// </summary>
    internal static unsafe bool IsLessThanUInt(Numerics.LargeInt* value, uint v)
    {
        uint* words = (uint*)value;

        for (int index = 1; index >= 1; index--)
        {
            if (words[index] != 0)
            {
                return false;
            }
        }

        return words[0] < v;
    }


    /// <summary>
    /// Compares from the high word down, and the first differing word decides; equal values return
    /// false, so the test is strict.
    /// </summary>
    internal static unsafe bool IsLessThanLargeInt(Numerics.LargeInt* value, Numerics.LargeInt* other)
    {
        uint* left = (uint*)value;
        uint* right = (uint*)other;

        for (int index = 1; index >= 0; index--)
        {
            if (left[index] < right[index])
            {
                return true;
            }
            if (left[index] > right[index])
            {
                return false;
            }
        }

        return false;
    }


    /// <summary>
    /// Any nonzero high word puts the value above every uint; otherwise the low word is compared
    /// strictly.
    /// </summary>
    internal static unsafe bool IsGreaterThanUInt(Numerics.LargeInt* value, uint v)
    {
        uint* words = (uint*)value;

        for (int index = 1; index >= 1; index--)
        {
            if (words[index] != 0)
            {
                return true;
            }
        }

        return words[0] > v;
    }


    /// <summary>
    /// Same scan as IsLessThanLargeInt with the outcomes swapped; equal values also return false.
    /// </summary>
    internal static unsafe bool IsGreaterThanLargeInt(Numerics.LargeInt* value, Numerics.LargeInt* other)
    {
        uint* left = (uint*)value;
        uint* right = (uint*)other;

        for (int index = 1; index >= 0; index--)
        {
            if (left[index] < right[index])
            {
                return false;
            }
            if (left[index] > right[index])
            {
                return true;
            }
        }

        return false;
    }


    /// <summary>
    /// Only 'a' to 'z' (97 to 122) are shifted down by 32; every other byte, including negative
    /// ones, is returned unchanged.
    /// </summary>
    internal static sbyte ToUpperAscii(sbyte c)
    {
        if (97 <= c && c <= 122)
        {
            return (sbyte)(c - 32);
        }

        return c;
    }


    /// <summary>
    /// Checks case-insensitively: a character is valid when GetSpyroCharIndex finds its uppercase
    /// form.
    /// </summary>
    internal static bool IsValidSpyroChar(sbyte c)
    {
        return GetSpyroCharIndex(ToUpperAscii(c)) >= 0;
    }


    /// <summary>
    /// Appends a bounded value to the accumulator: MultiplyUInt scales it by the range size max -
    /// min + 1, then value - min is added. With min 1, max 6 and valueIn 9, value clamps to 6: with
    /// clamp set, 5 is added and true returned; without it nothing is added and false returned.
    /// </summary>
    internal static unsafe bool TryRandomInRange(Numerics.LargeInt* accumulator, int valueIn, int min, int max, bool clamp)
    {
        if (max < min)
        {
            return false;
        }

        int value = valueIn;
        if (value < min)
        {
            value = min;
        }
        if (value > max)
        {
            value = max;
        }

        // This runs before the clamp decision, so the accumulator changes even when the method
        // returns false; only max < min leaves it untouched.
        MultiplyUInt(accumulator, (uint)(max - min + 1));

        if (clamp || value == valueIn)
        {
            AddUInt(accumulator, (uint)(value - min));
            return true;
        }

        return false;
    }


    /// <summary>
    /// Uses the same range size as TryRandomInRange and shifts DivideUInt's result up by min.
    /// </summary>
    internal static unsafe int GetRandomInRange(Numerics.LargeInt* accumulator, int min, int max)
    {
        return (int)DivideUInt(accumulator, (uint)(max - min + 1)) + min;
    }


    /// <summary>
    /// The extra argument for the four-argument overload is the XOR of the first two 32-bit words
    /// of dataIn.
    /// </summary>
    internal static unsafe bool ApplyUpdateCodes(ralrerexSpyroUpdateCodes* codes, ralrerexSpyroUpdateCodes.Data* dataIn, bool clamp)
    {
        uint* words = (uint*)dataIn;
        return ApplyUpdateCodes(codes, dataIn, words[0] ^ words[1], clamp);
    }


    /// <summary>
    /// Returns the struct's own address, the same start CopyUpperCodeToBuffer writes the code to.
    /// </summary>
    internal static unsafe sbyte* GetUpdateCodesBuffer(ralrerexSpyroUpdateCodes* codes)
    {
        return (sbyte*)codes;
    }


    /// <summary>
    /// Copies a zero-terminated code into the start of codes, uppercased. At most 15 characters fit
    /// before the terminator (16 bytes in all). An invalid character or a 16th character writes 0
    /// to the first byte, leaving an empty string, and returns false. Validity is checked before
    /// length. An empty code writes only the terminator and returns true.
    /// </summary>
    internal static unsafe bool CopyUpperCodeToBuffer(ralrerexSpyroUpdateCodes* codes, sbyte* codeIn)
    {
        sbyte* start = (sbyte*)codes;
        sbyte* dest = start;

        while (*codeIn != 0)
        {
            if (!IsValidSpyroChar(*codeIn))
            {
                *start = 0;
                return false;
            }
            if (dest >= start + 15)
            {
                *start = 0;
                return false;
            }

            *dest = ToUpperAscii(*codeIn);
            dest++;
            codeIn++;
        }

        *dest = 0;
        return true;
    }
}
namespace SpyroPortal
{
    /// <summary>
    /// SpyroAPI casts the library's integer results straight to this type, so member order fixes
    /// their meaning; each upper-case alias shares the value of a k-prefixed member.
    /// </summary>
    public enum SpyroPresence : int
    {
        kNotPresent,
        kPresent,
        kJustDeparted,
        kJustArrived,
        PRESENCE_PRESENT = kPresent,
        PRESENCE_REMOVED = kJustDeparted,
        PRESENCE_QUERY = kJustArrived,
    }

    /// <summary>
    /// Also cast directly from GetSaveState; the four alias names reuse values 0, 1, 3 and 9.
    /// </summary>
    public enum SpyroSaveState : int
    {
        kSaveStateInactive,
        kSaveStateLoad,
        kSaveStateSave,
        kSaveStateActive,
        kSaveStateLoadError,
        kSaveStateSaveError,
        kSaveStateBadParamError,
        kSaveStateGeneralError,
        kSaveStateChecksumError,
        kSaveStateNotReadyError,
        SAVESTATE_BLANK = kSaveStateInactive,
        SAVESTATE_BUSY = kSaveStateLoad,
        SAVESTATE_READY = kSaveStateActive,
        SAVESTATE_LOAD_NEED_MAGIC_MOMENT = kSaveStateNotReadyError,
    }

    public enum PortalConnectionState : int
    {
        kConnectionStateNotConnected = 0x00000000,	// 0
        kConnectionStatePossibleDisconnection = 0x00000001,	// 1
        kConnectionStateConnected = 0x00000002,	// 2
    }

    /// <summary>
    /// Groups start at 0, 100, 200, 300, 400 and 500; several names share a value, such as
    /// CHARACTER with Whirlwind and Character_2012 with JetVac, so turning such a value into text
    /// may give either name.
    /// </summary>
    public enum SpyroToyType : int
    {
        kRalrerexSpyroTag_ToyType_UNKNOWN = -1,
        kRalrerexSpyroTag_ToyType_Character_Whirlwind = 0x00000000,	///< Whirlwind Spyro
        kRalrerexSpyroTag_ToyType_Character_SonicBoom = 0x00000001,	///< Sonic Boom
        kRalrerexSpyroTag_ToyType_Character_Warnado = 0x00000002,	///< Warnado
        kRalrerexSpyroTag_ToyType_Character_LightningRod = 0x00000003,	///< Lightning Rod
        kRalrerexSpyroTag_ToyType_Character_Bash = 0x00000004,	///< Bash
        kRalrerexSpyroTag_ToyType_Character_Terrafin = 0x00000005,	///< Terrafin
        kRalrerexSpyroTag_ToyType_Character_DinoRang = 0x00000006,	///< Dino Rang
        kRalrerexSpyroTag_ToyType_Character_PrismBreak = 0x00000007,	///< Prism Break
        kRalrerexSpyroTag_ToyType_Character_Sunburn = 0x00000008,	///< Sunburn
        kRalrerexSpyroTag_ToyType_Character_Eruptor = 0x00000009,	///< Eruptor
        kRalrerexSpyroTag_ToyType_Character_Ignitor = 0x0000000a,	///< Ignitor
        kRalrerexSpyroTag_ToyType_Character_Flameslinger = 0x0000000b,	///< Flameslinger
        kRalrerexSpyroTag_ToyType_Character_Zap = 0x0000000c,	///< Zap
        kRalrerexSpyroTag_ToyType_Character_WhamShell = 0x0000000d,	///< Wham Shell
        kRalrerexSpyroTag_ToyType_Character_GillGrunt = 0x0000000e,	///< Gill Grunt
        kRalrerexSpyroTag_ToyType_Character_SlamBam = 0x0000000f,	///< Slam Bam
        kRalrerexSpyroTag_ToyType_Character_Spyro = 0x00000010,	///< Spyro
        kRalrerexSpyroTag_ToyType_Character_Voodood = 0x00000011,	///< Voodood
        kRalrerexSpyroTag_ToyType_Character_DoubleTrouble = 0x00000012,	///< Double Trouble
        kRalrerexSpyroTag_ToyType_Character_TriggerHappy = 0x00000013,	///< Trigger Happy
        kRalrerexSpyroTag_ToyType_Character_Drobot = 0x00000014,	///< Drobot
        kRalrerexSpyroTag_ToyType_Character_DrillSergeant = 0x00000015,	///< Drill Sergeant
        kRalrerexSpyroTag_ToyType_Character_Boomer = 0x00000016,	///< Boomer
        kRalrerexSpyroTag_ToyType_Character_WreckingBall = 0x00000017,	///< Wrecking Ball
        kRalrerexSpyroTag_ToyType_Character_Camo = 0x00000018,	///< C.A.M.O.
        kRalrerexSpyroTag_ToyType_Character_Zook = 0x00000019,	///< Zook
        kRalrerexSpyroTag_ToyType_Character_StealthElf = 0x0000001a,	///< Stealth Elf
        kRalrerexSpyroTag_ToyType_Character_StumpSmash = 0x0000001b,	///< Stump Smash
        kRalrerexSpyroTag_ToyType_Character_DarkSpyro = 0x0000001c,	///< Dark Spyro
        kRalrerexSpyroTag_ToyType_Character_Hex = 0x0000001d,	///< Hex
        kRalrerexSpyroTag_ToyType_Character_ChopChop = 0x0000001e,	///< Chop Chop
        kRalrerexSpyroTag_ToyType_Character_GhostRoaster = 0x0000001f,	///< Ghost Roaster
        kRalrerexSpyroTag_ToyType_Character_Cynder = 0x00000020,	///< Cynder
        kRalrerexSpyroTag_ToyType_Character_2012 = 0x00000064,
        kRalrerexSpyroTag_ToyType_CHARACTER = 0x00000000,
        kRalrerexSpyroTag_ToyType_Character_JetVac = 0x00000064,	///< Jet-Vac
        kRalrerexSpyroTag_ToyType_Character_Swarm = 0x00000065,	///< Swarm
        kRalrerexSpyroTag_ToyType_Character_Crusher = 0x00000066,	///< Crusher
        kRalrerexSpyroTag_ToyType_Character_Flashwing = 0x00000067,	///< Flashwing
        kRalrerexSpyroTag_ToyType_Character_HotHead = 0x00000068,	///< Hot Head
        kRalrerexSpyroTag_ToyType_Character_HotDog = 0x00000069,	///< Hot Dog
        kRalrerexSpyroTag_ToyType_Character_Chill = 0x0000006a,	///< Chill
        kRalrerexSpyroTag_ToyType_Character_Thumpback = 0x0000006b,	///< Thumpback
        kRalrerexSpyroTag_ToyType_Character_PopFizz = 0x0000006c,	///< Pop Fizz
        kRalrerexSpyroTag_ToyType_Character_Ninjinni = 0x0000006d,	///< Ninjini
        kRalrerexSpyroTag_ToyType_Character_Bouncer = 0x0000006e,	///< Bouncer
        kRalrerexSpyroTag_ToyType_Character_Sprocket = 0x0000006f,	///< Sprocket
        kRalrerexSpyroTag_ToyType_Character_TreeRex = 0x00000070,	///< Tree Rex
        kRalrerexSpyroTag_ToyType_Character_Shroomboom = 0x00000071,	///< Shroomboom
        kRalrerexSpyroTag_ToyType_Character_EyeBrawl = 0x00000072,	///< Eye Brawl
        kRalrerexSpyroTag_ToyType_Character_FrightRider = 0x00000073,	///< Fright Rider
        kRalrerexSpyroTag_ToyType_ITEM = 0x000000c8,
        kRalrerexSpyroTag_ToyType_Item_Anvil = 0x000000c8,	///< Anvil
        kRalrerexSpyroTag_ToyType_Item_SecretStash = 0x000000c9,	///< Secret Stash
        kRalrerexSpyroTag_ToyType_Item_Regeneration = 0x000000ca,	///< Regeneration
        kRalrerexSpyroTag_ToyType_Item_CrossedSwords = 0x000000cb,	///< Crossed Swords
        kRalrerexSpyroTag_ToyType_Item_Hourglass = 0x000000cc,	///< Hourglass
        kRalrerexSpyroTag_ToyType_Item_Shield = 0x000000cd,	///< Shield
        kRalrerexSpyroTag_ToyType_Item_SpeedBoots = 0x000000ce,	///< Speed Boots
        kRalrerexSpyroTag_ToyType_Item_Sparx = 0x000000cf,	///< Sparx
        kRalrerexSpyroTag_ToyType_Item_Cannon = 0x000000d0,	///< Cannon
        kRalrerexSpyroTag_ToyType_Item_Catapult = 0x000000d1,	///< Catapult
        kRalrerexSpyroTag_ToyType_EXPANSION = 0x0000012c,
        kRalrerexSpyroTag_ToyType_Expansion_Dragon = 0x0000012c,	///< Dragonfire
        kRalrerexSpyroTag_ToyType_Expansion_Ice = 0x0000012d,	///< Ice
        kRalrerexSpyroTag_ToyType_Expansion_Pirate = 0x0000012e,	///< Pirate
        kRalrerexSpyroTag_ToyType_Expansion_Undead = 0x0000012f,	///< Undead
        kRalrerexSpyroTag_ToyType_Expansion_PVPUnlock = 0x00000130,	///< PVP Unlock
        kRalrerexSpyroTag_ToyType_LEGENDARY = 0x00000190,
        kRalrerexSpyroTag_ToyType_Legendary_Bash = 0x00000194,	///< Legendary Bash
        kRalrerexSpyroTag_ToyType_Legendary_Spyro = 0x000001a0,	///< Legendary Spyro
        kRalrerexSpyroTag_ToyType_Legendary_TriggerHappy = 0x000001a3,	///< Legendary Trigger Happy
        kRalrerexSpyroTag_ToyType_Legendary_ChopChop = 0x000001ae,	///< Legendary Chop Chop
        kRalrerexSpyroTag_ToyType_PET = 0x000001f4,
        kRalrerexSpyroTag_ToyType_Pet_Terrafin = 0x000001f9,	///< Terrafin Pet
        kRalrerexSpyroTag_ToyType_Pet_GillGrunt = 0x00000202,	///< Gill Grunt Pet
        kRalrerexSpyroTag_ToyType_Pet_TriggerHappy = 0x00000207,	///< Trigger Happy Pet
        kRalrerexSpyroTag_ToyType_Pet_StealthElf = 0x0000020e,	///< Stealth Elf Pet
        kRalrerexSpyroTag_ToyType_SideKick_TreeRex = 0x0000021c,	///< Tree Rex Sidekick
        kRalrerexSpyroTag_ToyType_SideKick_Thumpback = 0x0000021d,	///< Thumpback Sidekick
        kRalrerexSpyroTag_ToyType_SideKick_Ninjini = 0x0000021e,	///< Ninjini Sidekick
        kRalrerexSpyroTag_ToyType_SideKick_EyeBrawl = 0x0000021f,	///< Eye Brawl Sidekick
    }

    /// <summary>
    /// Every pointer field refers to memory from AllocateMemory. One tag view, mSpyroTag, serves
    /// whichever slot GetTag last selected, so only one figure is loaded or saved at a time.
    /// </summary>
    public class SpyroAPI
    {
        unsafe ralrerexPortalDriver_V2* mDriver;
        /// <summary>
        /// Set by GetTag; slot queries such as GetPresence go through the driver instead.
        /// </summary>
        unsafe ralrerexRfidTag* mTag;
        unsafe ralrerexSpyroTag* mSpyroTag;
        unsafe ralrerexSpyroTag_OnlineData* mSpyroData;
        unsafe ralrerexSpyroTag_MagicMomentAll* mSpyroMagicMomentAll;
        unsafe ralrerexSpyroTag_RemainingDataAll* mSpyroRemainingDataAll;
        /// <summary>
        /// Lent to the tag view by Tag_Save_Data.
        /// </summary>
        unsafe sbyte* mWorkBuffer;

        public unsafe SpyroAPI()
        {
            // Everything the library points at lies below 2 GB (its pointer fields are 32 bits).
            mSpyroTag = (ralrerexSpyroTag*)Module1.AllocateMemory(248u);
            // Resets the tag view before it is handed to the driver as a debug sink.
            Module1.ResetAndClearKeys(mSpyroTag);
            mSpyroData = Module1.ClearOnlineData((ralrerexSpyroTag_OnlineData*)Module1.AllocateMemory(368u));
            // MagicMomentAll and RemainingDataAll lie back to back, so a WriteData request hands
            // both over as one 176-byte save buffer.
            mSpyroMagicMomentAll = (ralrerexSpyroTag_MagicMomentAll*)Module1.AllocateMemory(176u);
            // 80 is the size Tag_Load_MagicMoment reads, leaving 176 - 80 = 96 bytes, exactly what
            // Tag_Load_RemainingData reads.
            mSpyroRemainingDataAll = (ralrerexSpyroTag_RemainingDataAll*)((nint)mSpyroMagicMomentAll + 80);
            mWorkBuffer = (sbyte*)Module1.AllocateMemory(1024u);

            mDriver = (ralrerexPortalDriver_V2*)Module1.AllocateMemory(17276u);
            // The tag view doubles as the debug object for the driver and for each slot below.
            Module1.AttachDriverDebug(mDriver, (ralrerexPortalDebug*)mSpyroTag);
            // Only slots 0 to 15 are initialized, so slot indices passed later should stay below
            // 16.
            for (UInt32 slot = 0; slot < 16; slot++)
            {
                Module1.InitializeTag(Module1.GetTagAt(mDriver, slot));
                Module1.AttachTagDebug(Module1.GetTagAt(mDriver, slot), (ralrerexPortalDebug*)mSpyroTag);
            }
            // 5 s without Tickle releases the antenna; the colour is sent again every second, so a
            // portal that missed it catches up; an unanswered handshake is sent again after
            // 1000 ms; no timeout is configured (-1), so UpdateTimeout gives wireless portals 40 s
            // to answer and wired ones none.
            *(int*)((nint)mDriver + 4) = 5;
            *(int*)((nint)mDriver + 20) = 1;
            *(int*)((nint)mDriver + 24) = 1000;
            *(int*)((nint)mDriver + 28) = -1;
            // Must follow the field writes above, since it works from the -1 just stored.
            Module1.UpdateTimeout(mDriver);
            Module1.SetConnectionState(mDriver, true);
        }

        /// <summary>
        /// Makes the figure on slot aIndex the one the Tag_ functions work on, with nothing of the
        /// previous figure kept.
        /// </summary>
        public unsafe void GetTag(UInt32 aIndex)
        {
            mTag = Module1.GetTagAt(mDriver, aIndex);
            Module1.SetRfidTag(mSpyroTag, mTag);
            // The reset follows SetRfidTag so the keys belong to the new slot. mSpyroData and the
            // save buffer are not touched: they keep the previous figure's bytes until a new load
            // completes.
            Module1.ResetAndClearKeys(mSpyroTag);
            Module1.SetSaveState(mSpyroTag, ralrerexSpyroTag.SaveState.Idle);
        }

        /// <summary>
        /// Saves both buffers to the figure unless a request is still running; the area image is
        /// assembled in the work buffer.
        /// </summary>
        public unsafe void Tag_Save_Data()
        {
            // A save requested while another request is in progress is dropped without notice;
            // callers must check Tag_GetState and call again.
            if (Module1.GetSaveState(mSpyroTag) == ralrerexSpyroTag.SaveState.InProgress)
            {
                return;
            }
            *(int*)((nint)mSpyroTag + 168) = (int)mWorkBuffer;
            // The work-buffer address is stored as a 32-bit int just before the request, which
            // depends on the constructor's low-memory layout; the 176 bytes cover both the 80-byte
            // and 96-byte parts.
            Module1.RequestSave(mSpyroTag, ralrerexSpyroTag.SaveType.WriteData, mSpyroMagicMomentAll, 176u, 0u);
        }

        public unsafe void Update(float aDeltaInSec)
        {
            // Drives the driver's timers, including the Tickle timeout and the colour and
            // handshake resends set in the constructor, so it should be called regularly.
            Module1.UpdateDriver(mDriver, aDeltaInSec);
        }


        /// <summary>
        /// Copies aSize bytes into unmanaged memory, lets ReadDriver work on them and copies them
        /// back, so changes made by the driver show up in aBuffer; aSize must not exceed aBuffer's
        /// length, or Marshal.Copy throws.
        /// </summary>
        public unsafe void Read(Byte[] aBuffer, UInt32 aSize)
        {
            sbyte* buffer = (sbyte *) Module1.AllocateMemory(aSize);
            IntPtr bufferptr = (IntPtr)buffer;

            Marshal.Copy(aBuffer, 0, bufferptr, (int)aSize);

            Module1.ReadDriver(mDriver, buffer, aSize);

            Marshal.Copy((IntPtr)buffer, aBuffer, 0, (int)aSize);
            Module1.FreeMemory(buffer);
        }


        /// <summary>
        /// Same copy-in, copy-out pattern as Read; the driver's return value is passed through.
        /// </summary>
        public unsafe UInt32 Write(Byte[] aBuffer, UInt32 aSize)
        {
            sbyte* buffer = (sbyte*)Module1.AllocateMemory(aSize);
            UInt32 ret;

            IntPtr bufferptr = (IntPtr)buffer;

            Marshal.Copy(aBuffer, 0, bufferptr, (int)aSize);

            ret = Module1.WriteDriver(mDriver, buffer, aSize);

            Marshal.Copy((IntPtr)buffer, aBuffer, 0, (int)aSize);
            Module1.FreeMemory(buffer);

            return ret;
        }


        /// <summary>
        /// Only the red, green and blue channels are sent; alpha is ignored.
        /// </summary>
        public unsafe void SetColor(Color aColor)
        {
            Module1.SetRgbColor(mDriver, aColor.R, aColor.G, aColor.B);
        }


        /// <summary>
        /// GetConnectionState makes the same query.
        /// </summary>
        public unsafe Boolean IsConnected()
        {
            return Module1.IsSessionActive(mDriver);
        }


        public unsafe Boolean IsAntennaEnabled()
        {
            return Module1.IsNotificationEnabled(mDriver);
        }


        /// <summary>
        /// The antenna is driven through the driver's notification flag; IsAntennaEnabled reads the
        /// same flag.
        /// </summary>
        public unsafe void OpenAntenna(Boolean aEnable)
        {
            Module1.SetNotificationEnabled(mDriver, aEnable);
        }


        public unsafe float GetBattery()
        {
            return Module1.GetBatteryFractionIfActive(mDriver);
        }


        public unsafe UInt32 GetTagCount()
        {
            return Module1.GetTagCount(mDriver);
        }


        public unsafe Boolean GetConnectionState()
        {
            return Module1.IsSessionActive(mDriver);
        }


        /// <summary>
        /// Queries a slot through the driver without selecting it; Tag_GetPresence reports on the
        /// tag view instead.
        /// </summary>
        public unsafe SpyroPresence GetPresence(UInt32 aIndex)
        {
            return (SpyroPresence)Module1.GetPresence(Module1.GetTag(mDriver, aIndex));
        }


        /// <summary>
        /// Restarting the interval timer keeps the antenna open; the constructor sets a 5 s limit,
        /// so call it more often than that.
        /// </summary>
        public unsafe void Tickle()
        {
            Module1.InitializeIntervalTimer(mDriver);
        }


        /// <summary>
        /// Loads are requests: RequestSave queues the transfer, Tag_Update calls ProcessTagState,
        /// and Tag_GetState reports progress. The 32 header bytes land at the start of mSpyroData,
        /// where the getters read offsets 0, 16 and 28.
        /// </summary>
        public unsafe void Tag_Load_Header()
        {
            Module1.RequestSave(mSpyroTag, ralrerexSpyroTag.SaveType.ReadHeader, mSpyroData, 32u, 0u);
        }
        public unsafe void Tag_Load_MagicMoment()
        {
            // Fills the first 80 bytes of the save buffer, read by the experience, money,
            // platform, hat and name getters.
            Module1.RequestSave(mSpyroTag, ralrerexSpyroTag.SaveType.ReadMagicMoment, mSpyroMagicMomentAll, 80u, 0u);
        }
        public unsafe void Tag_Load_RemainingData()
        {
            // Fills the 96 bytes after them, read by the hero-point and challenge-level accessors.
            Module1.RequestSave(mSpyroTag, ralrerexSpyroTag.SaveType.ReadRemainingData, mSpyroRemainingDataAll, 96u, 0u);
        }
        public void Tag_Load_Region2() {
            // The returned value is discarded; nothing is stored.
            Module1.GetRegionValue(1);
        }

        public unsafe void Tag_Update()
        {
            Module1.ProcessTagState(mSpyroTag);
        }


        public unsafe SpyroPresence Tag_GetPresence()
        {
            return (SpyroPresence)Module1.GetPresence(mSpyroTag);
        }


        public unsafe SpyroSaveState Tag_GetState()
        {
            return (SpyroSaveState)Module1.GetSaveState(mSpyroTag);
        }


        public unsafe SpyroToyType Tag_GetToyClass() {
            // Classifies the 16-bit value at header offset 16; Tag_GetToyType reads 24 bits from
            // the same offset.
            return (SpyroToyType)Module1.ClassifyToyType((int)Module1.ReadUInt16((void *)((nint)mSpyroData + 16)));
        }

        
        public unsafe UInt32 Tag_GetToyType() {
            return Module1.ReadUInt24((void *)((nint)mSpyroData + 16));
        }


        public unsafe UInt32 Tag_GetSubType()
        {
            // The same 16-bit word supplies the flag tested by IsLightCore and the top four bits
            // returned by GetYearItemCode.
            return Module1.ReadUInt16((void *)((nint)mSpyroData + 28));
        }


        public unsafe UInt32 Tag_GetExperience()
        {
            // Adds the 24-bit value at offset 0 to the 16-bit value at offset 67, undoing
            // Tag_SetExperience's split.
            return Module1.ReadUInt24((void*)mSpyroMagicMomentAll)
                + Module1.ReadUInt16((void*)((nint)mSpyroMagicMomentAll + 67));
        }


        public unsafe UInt32 Tag_GetMoney()
        {
            return Module1.ReadUInt16((void*)((nint)mSpyroMagicMomentAll + 3));
        }


        public unsafe UInt32 Tag_GetPlatform()
        {
            return Module1.ReadByte((void*)((nint)mSpyroMagicMomentAll + 19));
        }


        public unsafe UInt32 Tag_GetHat()
        {
            // A nonzero byte at offset 69 wins; otherwise the 16-bit value at offset 20 is
            // returned.
            if (Module1.ReadByte((void*)((nint)mSpyroMagicMomentAll + 69)) != 0) {
                return Module1.ReadByte((void*)((nint)mSpyroMagicMomentAll + 69));
            }
            else {
                return Module1.ReadUInt16((void*)((nint)mSpyroMagicMomentAll + 20));
            }
        }


        public unsafe Boolean IsLightCore() {
            // Tests bit 9 (mask 512). Example: 0x3200 returns true.
            return (Module1.ReadUInt16((void *)((nint)mSpyroData + 28)) & 512) != 0;
        }


        public unsafe UInt32 GetYearItemCode()
        {
            // Keeps the top four bits and shifts them down by dividing by 4096. Example: 0x3200
            // gives 3.
            return (Module1.ReadUInt16((void*)((nint)mSpyroData + 28)) & 61440) / 4096;
        }


        public unsafe void Tag_GetTradingCardID(UInt32* lsw, UInt32* msw) {
            // Writes the two halves of the header counter through caller-supplied pointers.
            Module1.SplitHeaderCounter((ralrerexSpyroTag_TagHeader*)mSpyroData, lsw, msw);
        }


        public unsafe UInt32 Tag_GetHeroPoints()
        {
            return Module1.ReadUInt16((void*)((nint)mSpyroRemainingDataAll + 10));
        }


        public unsafe void Tag_SetHeroPoints(UInt32 aPoint)
        {
            // Offset 10 of the second part is offset 90 of the save buffer; the change reaches the
            // figure only through Tag_Save_Data.
            Module1.WriteUInt16((void*)((nint)mSpyroRemainingDataAll + 10), aPoint);
        }


        public unsafe void Tag_SetExperience(UInt32 aExperience)
        {
            // Up to 33000 goes into the 24-bit field and the rest into the 16-bit field at offset
            // 67. Example: 40000 stores 33000 and 7000.
            UInt32 excess = 0;
            UInt32 experience = aExperience;

            // The signed cast turns inputs of 2^31 or more negative, so they skip the split.
            if((Int32)aExperience - 33000 > 0) {
                excess = aExperience - 33000;
                experience = aExperience - excess;
            }

            Module1.WriteUInt24(mSpyroMagicMomentAll, experience);
            Module1.WriteUInt16((void*)((nint)mSpyroMagicMomentAll + 67), excess);
        }


        public unsafe UInt32 Tag_GetChallengeLevel()
        {
            // A 32-bit value at offset 44 of the second part, offset 124 of the save buffer.
            return Module1.ReadUInt32((void*)((nint)mSpyroRemainingDataAll + 44));
        }


        public unsafe void Tag_SetChallengeLevel(UInt32 aLevel)
        {
            Module1.WriteUInt32((void*)((nint)mSpyroRemainingDataAll + 44), aLevel);
        }


        public unsafe UInt32 Tag_GetSerial()
        {
            // The first 32 bits of the loaded header.
            return Module1.ReadUInt32(mSpyroData);
        }

        public unsafe string Tag_GetName()
        {
            // Reads UTF-16 characters from offset 32 of the save buffer up to the first zero
            // character.
            return Marshal.PtrToStringUni((IntPtr)((nint)mSpyroMagicMomentAll + 32));
        }
    }
}
#pragma warning restore
