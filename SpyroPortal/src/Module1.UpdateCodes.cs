internal partial class Module1
{
    internal static unsafe void MultiplyUInt(Numerics.LargeInt* value, uint radix)
    {
        uint* words = (uint*)value;
        ulong low = (ulong)words[0] * radix;
        ulong high = (ulong)words[1] * radix + (low >> 32);
        words[0] = (uint)low;
        words[1] = (uint)high;
    }

    /// <summary>
    /// Divides in place and returns the remainder.
    /// </summary>
    internal static unsafe uint DivideUInt(Numerics.LargeInt* value, uint radix)
    {
        uint* words = (uint*)value;
        ulong whole = words[0] | (ulong)words[1] << 32;
        words[0] = (uint)(whole / radix);
        words[1] = (uint)(whole / radix >> 32);
        return (uint)(whole % radix);
    }

    private const string SpyroCodeAlphabet = "23456789BCDFGHJKLMNPQRSTVWXYZ";

    /// <summary>
    /// The digit of a code character: codes are base-29 numbers; -1 for a character outside the
    /// alphabet.
    /// </summary>
    internal static int GetSpyroCharIndex(sbyte c)
    {
        return c > 0 ? SpyroCodeAlphabet.IndexOf((char)c) : -1;
    }

    /// <summary>
    /// Decodes the code held in codes (first character most significant) and unpacks it into the
    /// two words of data, 16 bits at a time from the low half of the first word up, each word then
    /// XORed with key. A code whose value is more than the 64 bits of data hold is refused, or with
    /// clamp taken as the largest value; an empty code or one with a character outside the alphabet
    /// is refused.
    /// </summary>
    internal static unsafe bool ApplyUpdateCodes(ralrerexSpyroUpdateCodes* codes, ralrerexSpyroUpdateCodes.Data* data, uint key, bool clamp)
    {
        sbyte* code = GetUpdateCodesBuffer(codes);
        if (*code == 0)
        {
            return false;
        }
        Numerics.LargeInt value;
        uint* digits = (uint*)&value;
        ClearLargeInt(&value);
        bool overflow = false;
        for (; *code != 0; code++)
        {
            int digit = GetSpyroCharIndex(ToUpperAscii(*code));
            if (digit < 0)
            {
                return false;
            }
            overflow |= (digits[0] | (ulong)digits[1] << 32) > (ulong.MaxValue - (ulong)digit) / 29u;
            MultiplyUInt(&value, 29u);
            AddUInt(&value, (uint)digit);
        }
        if (overflow)
        {
            if (!clamp)
            {
                return false;
            }
            digits[0] = uint.MaxValue;
            digits[1] = uint.MaxValue;
        }

        uint* words = (uint*)data;
        for (int index = 0; index < 2; index++)
        {
            uint low = (uint)GetRandomInRange(&value, 0, 65535);
            uint high = (uint)GetRandomInRange(&value, 0, 65535);
            words[index] = (low | high << 16) ^ key;
        }
        return true;
    }

    /// <summary>
    /// The offset of a region's record in the spyro tag.
    /// </summary>
    internal static int GetRegionValue(int regionIndex)
    {
        return 4 + regionIndex * 16;
    }
}
