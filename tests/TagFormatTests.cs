/*
 * Checks the CCITT CRC-16 routine against the standard check string, and shows that the tag header
 * CRC covers only the first 30 header bytes.
 */
using System.Text;
using Xunit;

public unsafe class TagFormatTests
{
    [Fact]
    public void HeaderCrcIsCcittOverTheFirstThirtyBytes()
    {
        byte[] check = Encoding.ASCII.GetBytes("123456789");
        fixed (byte* data = check)
        {
            // 0x29B1 is the well-known CRC-16/CCITT-FALSE result for the nine ASCII digits.
            Assert.Equal(0x29B1, Module1.ralrerexPortalAlgorithms_ComputeCcittCrc16(data, 9u));
        }

        byte[] header = new byte[32];
        for (int i = 0; i < 32; i++)
        {
            // The bytes run 0, 7, 14 up to 217, so no two are equal and a change at any position
            // alters the input.
            header[i] = (byte)(i * 7);
        }
        fixed (byte* data = header)
        {
            ushort crc = Module1.ComputeTagHeaderCrc((ralrerexSpyroTag_TagHeader*)data);
            Assert.Equal(Module1.ralrerexPortalAlgorithms_ComputeCcittCrc16(data, 30u), crc);
            // The CRC field itself (bytes 30 and 31) is not covered.
            data[30] ^= 0xFF;
            Assert.Equal(crc, Module1.ComputeTagHeaderCrc((ralrerexSpyroTag_TagHeader*)data));
            data[29] ^= 0xFF;
            Assert.NotEqual(crc, Module1.ComputeTagHeaderCrc((ralrerexSpyroTag_TagHeader*)data));
        }
    }
}
