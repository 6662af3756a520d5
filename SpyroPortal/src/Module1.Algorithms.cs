internal partial class Module1
{
    /// <summary>
    /// The driver pointer is not read, so the block size is 16 bytes for every driver.
    /// </summary>
    internal unsafe static uint GetBlockSize(ralrerexPortalDriver_V2* driver)
    {
        return 16u;
    }

    internal static ushort ralrerexPortalAlgorithms_UpdateCcittCrc16(ushort crc16, byte @byte)
    {
        ushort status = (ushort)(@byte << 8);
        for (uint num = 0u; num < 8; num++)
        {
            int num2;
            // A value above 32767 means bit 15 of crc XOR data is set, which selects the
            // polynomial 4129 (0x1021) for this shift.
            if ((crc16 ^ status) > 32767)
            {
                num2 = 1;
            }
            else
            {
                num2 = 0;
            }
            crc16 = (ushort)((uint)(crc16 << 1) ^ (uint)(num2 * 4129));
            status = (ushort)(status << 1);
        }
        return crc16;
    }

    internal unsafe static ushort ralrerexPortalAlgorithms_ComputeCcittCrc16(void* data, uint bytes)
    {
        // Starts from 0xFFFF, so zero bytes return 65535 unchanged.
        ushort status = 65535;
        byte* ptr = (byte*)data;
        for (uint num = 0u; num < bytes; num++)
        {
            status = ralrerexPortalAlgorithms_UpdateCcittCrc16(status, ptr[num]);
        }
        return status;
    }

    internal static int ralrerexPortalAlgorithms_IsAccessControlBlock(uint blockIndex)
    {
        // Returns 1 for indices 3, 7, 11 and so on, and 0 otherwise.
        return blockIndex % 4u == 3 ? 1 : 0;
    }
}
