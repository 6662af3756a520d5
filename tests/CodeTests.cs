/*
 * Checks the presence state of a new tag, the packing of bounded fields into one LargeInt, and the
 * decoding of update codes. Encode writes a number as a base-29 code with its most significant
 * digit first, the reverse of how ApplyUpdateCodes reads it. Copy hands that code, NUL-terminated,
 * through CopyUpperCodeToBuffer.
 */
using System.Text;
using Xunit;

public unsafe class CodeTests
{
    [Fact]
    public void PresenceCasesHoldOnAFreshTag()
    {
        // The tag comes from AllocateMemory, zeroed and below 2 GB, so it must go back through
        // FreeMemory, which finds the mapping size stored in front of it.
        ralrerexRfidTag* tag = Module1.InitializeTag((ralrerexRfidTag*)Module1.AllocateMemory(1072u));
        Module1.RunPresenceCases(tag);
        Assert.Equal(ralrerexRfidTag.Presence.kPresence_NotPresent, Module1.GetPresence(tag));
        Module1.FreeMemory(tag);
    }

    [Fact]
    public void MixedRadixFieldsRoundTrip()
    {
        int[,] fields = { { 7, 1, 10 }, { 200, 0, 255 }, { -3, -5, 5 }, { 1000, 0, 1023 }, { 28, 0, 28 } };
        Numerics.LargeInt value;
        Module1.ClearLargeInt(&value);
        for (int i = 0; i < fields.GetLength(0); i++)
            Assert.True(Module1.TryRandomInRange(&value, fields[i, 0], fields[i, 1], fields[i, 2], false));
        // Fields come out in the reverse order of packing, each read taking off the last one put
        // in; once all five are out the value is zero.
        for (int i = fields.GetLength(0) - 1; i >= 0; i--)
            Assert.Equal(fields[i, 0], Module1.GetRandomInRange(&value, fields[i, 1], fields[i, 2]));
        Assert.True(Module1.IsLessThanUInt(&value, 1u));

        Assert.False(Module1.TryRandomInRange(&value, 11, 1, 10, false));
        // 11 lies outside 1..10, so it is refused without clamp and stored as 10 with clamp.
        Assert.True(Module1.TryRandomInRange(&value, 11, 1, 10, true));
        Assert.Equal(10, Module1.GetRandomInRange(&value, 1, 10));
    }

    static string Encode(ulong value)
    {
        const string alphabet = "23456789BCDFGHJKLMNPQRSTVWXYZ";
        string code = "";
        do
        {
            code = alphabet[(int)(value % 29)] + code;
            value /= 29;
        } while (value != 0);
        // Lowercased so that the decoder's own uppercasing is exercised.
        return code.ToLowerInvariant();
    }

    static bool Copy(ralrerexSpyroUpdateCodes* codes, string code)
    {
        byte[] text = Encoding.ASCII.GetBytes(code + "\0");
        fixed (byte* c = text)
        {
            return Module1.CopyUpperCodeToBuffer(codes, (sbyte*)c);
        }
    }

    [Fact]
    public void UpdateCodeGivesBackItsData()
    {
        const uint key = 0x5A5A1234;
        uint* words = stackalloc uint[2];
        ralrerexSpyroUpdateCodes codes;
        string code = Encode(((ulong)(0xDEADBEEFu ^ key) << 32) | (0x00C0FFEEu ^ key));
        Assert.True(Copy(&codes, code));
        Assert.True(Module1.ApplyUpdateCodes(&codes, (ralrerexSpyroUpdateCodes.Data*)words, key, false));
        Assert.Equal(0x00C0FFEEu, words[0]);
        Assert.Equal(0xDEADBEEFu, words[1]);

        // Vowels, 0 and 1 are not code characters: the copy refuses them, and so does the decoder.
        words[0] = 1;
        Assert.False(Copy(&codes, "BCDA"));
        Assert.False(Module1.ApplyUpdateCodes(&codes, (ralrerexSpyroUpdateCodes.Data*)words, key, false));
        Assert.True(Copy(&codes, "BCDF"));
        ((byte*)&codes)[3] = (byte)'A';
        Assert.False(Module1.ApplyUpdateCodes(&codes, (ralrerexSpyroUpdateCodes.Data*)words, key, false));
        Assert.Equal(1u, words[0]);

        // A value past the 64 bits the data holds is refused unless clamped.
        Assert.True(Copy(&codes, "ZZZZZZZZZZZZZZ"));
        Assert.False(Module1.ApplyUpdateCodes(&codes, (ralrerexSpyroUpdateCodes.Data*)words, key, false));
        Assert.True(Module1.ApplyUpdateCodes(&codes, (ralrerexSpyroUpdateCodes.Data*)words, key, true));
        // Clamping sets all 64 bits, so each word decodes as 0xFFFFFFFF XOR key, which is ~key.
        Assert.Equal(~key, words[1]);
    }
}
