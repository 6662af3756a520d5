/*
 * Helpers for reading and updating a Spyro tag's state and the flag sets of its data validator,
 * all through fixed byte offsets from raw pointers. Validator flags cover the header, regions,
 * sectors, per-area check and valid bits, and a per-block checked bitmap. Tag flags cover
 * per-region check and valid bits, the active area, a modified-area count, and block bitmaps that
 * transfers consult. CopyFromTag and ReadSaveBlocks copy cached block data out, while
 * StartTransfer and WriteChangedBlocks start reads and writes on the underlying RFID tag.
 * RunCurrentState dispatches on a state value stored in the tag.
 */
using System.Runtime.InteropServices;

internal unsafe partial class Module1
{
    internal static uint Min(uint left, uint right)
    {
        return left < right ? left : right;
    }
    
    internal static ralrerexSpyroTag.TagDataValidator* GetValidator(ralrerexSpyroTag.TagDataValidator* validator)
    {
        return validator;
    }
    
    /// <summary>
    /// The validator keeps one bit per block in a bitmap starting at byte 0x4C: byte block &gt;&gt;
    /// 3, bit block &amp; 7, so block 13 is bit 5 of byte 0x4D. IsBlockChecked reads the same bit,
    /// and bits are only ever set here, never cleared.
    /// </summary>
    internal static void MarkBlockChecked(ralrerexSpyroTag.TagDataValidator* validator, uint block)
    {
        *(sbyte*)((int)validator + 0x4C + (int)(block >> 3)) = (sbyte)(*(byte*)((int)validator + 0x4C + (int)(block >> 3)) | (1 << (int)(block & 7)));
    }
    
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsBlockChecked(ralrerexSpyroTag.TagDataValidator* validator, uint block)
    {
        return (*(byte*)((int)validator + 0x4C + (int)(block >> 3)) & (1 << (int)(block & 7))) != 0;
    }
    
    /// <summary>
    /// Bit 0 of the validator's int at offset 4 is the header flag; the region flags below share
    /// that int, starting at bit 1.
    /// </summary>
    internal static void SetHeaderValid(ralrerexSpyroTag.TagDataValidator* validator)
    {
        *(int*)((int)validator + 4u) = *(int*)((int)validator + 4u) | 1;
    }
    
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsHeaderValid(ralrerexSpyroTag.TagDataValidator* validator)
    {
        return (*(int*)((int)validator + 4u) & 1) != 0;
    }
    
    /// <summary>
    /// Region n uses bit n + 1 of the int at offset 4 (2 &lt;&lt; n), so region 0 is bit 1 and
    /// never collides with the header bit.
    /// </summary>
    internal static void SetRegionValid(ralrerexSpyroTag.TagDataValidator* validator, int regionIndex)
    {
        *(int*)((int)validator + 4u) = *(int*)((int)validator + 4u) | (2 << regionIndex);
    }
    
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsRegionValid(ralrerexSpyroTag.TagDataValidator* validator, int regionIndex)
    {
        return (*(int*)((int)validator + 4u) & (2 << regionIndex)) != 0;
    }
    
    /// <summary>
    /// The sector bitmap at offset 8 has one bit per group of four blocks (block &gt;&gt; 2), so
    /// blocks 4 to 7 all share bit 1.
    /// </summary>
    internal static void SetSectorValid(ralrerexSpyroTag.TagDataValidator* validator, uint block)
    {
        *(int*)((int)validator + 8u) = *(int*)((int)validator + 8u) | (1 << (int)(block >> 2));
    }
    
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsSectorValid(ralrerexSpyroTag.TagDataValidator* validator, uint block)
    {
        return (*(int*)((int)validator + 8u) & (1 << (int)(block >> 2))) != 0;
    }
    
    /// <summary>
    /// The status is the first int of the validator.
    /// </summary>
    internal static int GetStatus(ralrerexSpyroTag.TagDataValidator* validator)
    {
        return *(int*)validator;
    }
    
    /// <summary>
    /// Each area has its own int at 0xC + regionIndex * 8 + areaIndex * 4, which allows two areas
    /// per region. The four accessors that follow use bit 1 for checked, 2 for valid, 4 for backup
    /// checked and 8 for backup valid within that int.
    /// </summary>
    internal static void SetAreaChecked(ralrerexSpyroTag.TagDataValidator* validator, int regionIndex, int areaIndex)
    {
        *(int*)((int)validator + 0xC + regionIndex * 8 + areaIndex * 4) = *(int*)((int)validator + 0xC + regionIndex * 8 + areaIndex * 4) | 1;
    }
    
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsAreaChecked(ralrerexSpyroTag.TagDataValidator* validator, int regionIndex, int areaIndex)
    {
        return (*(int*)((int)validator + 0xC + regionIndex * 8 + areaIndex * 4) & 1) != 0;
    }
    
    internal static void SetAreaValid(ralrerexSpyroTag.TagDataValidator* validator, int regionIndex, int areaIndex)
    {
        *(int*)((int)validator + 0xC + regionIndex * 8 + areaIndex * 4) = *(int*)((int)validator + 0xC + regionIndex * 8 + areaIndex * 4) | 2;
    }
    
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsAreaValid(ralrerexSpyroTag.TagDataValidator* validator, int regionIndex, int areaIndex)
    {
        return (*(int*)((int)validator + 0xC + regionIndex * 8 + areaIndex * 4) & 2) != 0;
    }
    
    internal static void SetAreaBackupChecked(ralrerexSpyroTag.TagDataValidator* validator, int regionIndex, int areaIndex)
    {
        *(int*)((int)validator + 0xC + regionIndex * 8 + areaIndex * 4) = *(int*)((int)validator + 0xC + regionIndex * 8 + areaIndex * 4) | 4;
    }
    
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsAreaBackupChecked(ralrerexSpyroTag.TagDataValidator* validator, int regionIndex, int areaIndex)
    {
        return (*(int*)((int)validator + 0xC + regionIndex * 8 + areaIndex * 4) & 4) != 0;
    }
    
    internal static void SetAreaBackupValid(ralrerexSpyroTag.TagDataValidator* validator, int regionIndex, int areaIndex)
    {
        *(int*)((int)validator + 0xC + regionIndex * 8 + areaIndex * 4) = *(int*)((int)validator + 0xC + regionIndex * 8 + areaIndex * 4) | 8;
    }
    
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsAreaBackupValid(ralrerexSpyroTag.TagDataValidator* validator, int regionIndex, int areaIndex)
    {
        return (*(int*)((int)validator + 0xC + regionIndex * 8 + areaIndex * 4) & 8) != 0;
    }
    
    /// <summary>
    /// The end is the sum of the region's ints at offsets 8 and 0x10; GetSecondAreaEnd does the
    /// same with offsets 0xC and 0x14.
    /// </summary>
    internal static uint GetFirstAreaEnd(ralrerexSpyroTag.DataRegion* region)
    {
        return (uint)(*(int*)((int)region + 8u) + *(int*)((int)region + 0x10u));
    }
    
    internal static uint GetSecondAreaEnd(ralrerexSpyroTag.DataRegion* region)
    {
        return (uint)(*(int*)((int)region + 0xCu) + *(int*)((int)region + 0x14u));
    }
    
    /// <summary>
    /// The tag holds a pointer to its RFID tag at offset 0x84, and every block read or write in
    /// this code goes through it.
    /// </summary>
    internal static ralrerexRfidTag* GetRfidTag(ralrerexSpyroTag* tag)
    {
        return (ralrerexRfidTag*)*(int*)((int)tag + 0x84u);
    }
    
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsFullRestore(ralrerexSpyroTag.SaveType reqType)
    {
        return reqType == ralrerexSpyroTag.SaveType.TAGFULLRESTORE;
    }
    
    /// <summary>
    /// This depends on the enum order, because any SaveType whose value lies between TAGFULLRESTORE
    /// and TAGAREARESTORE inclusive counts as a restore.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsRestore(ralrerexSpyroTag.SaveType reqType)
    {
        return reqType >= ralrerexSpyroTag.SaveType.TAGFULLRESTORE && reqType <= ralrerexSpyroTag.SaveType.TAGAREARESTORE;
    }
    
    /// <summary>
    /// Data blocks are the sector key blocks, blocks 0 and 1, blocks 8 to 22 (0x16) and blocks 36
    /// to 50 (0x32). Block 2, for example, is not one.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsDataBlock(int blockIndex)
    {
        bool result;
        if (IsSectorKeyBlock((uint)blockIndex))
        {
            result = true;
        }
        else if (blockIndex >= 0 && blockIndex < 2)
        {
            result = true;
        }
        else
        {
            result = ((blockIndex >= 0x24 && blockIndex <= 0x32) || (blockIndex >= 8 && blockIndex <= 0x16));
        }
        return result;
    }
    
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsBlankBlock(byte* blockMem, uint blockIndex)
    {
        return false;
    }
    
    /// <summary>
    /// Each offset maps to a rank from 0 to 7, and 7 minus that rank is returned, so lower ranks
    /// give higher priority. Blocks 0 and 1 get rank 0. Sector key blocks get rank 6. In each area,
    /// starting at block 8 or 36, the first block gets rank 1. The next four get 2 in the active
    /// area or 4 in the other, and the four after that get 3 or 5. Every other block gets rank 7,
    /// so its priority is 0.
    /// </summary>
    internal static int GetBlockReadPriority(uint offset, int activeArea)
    {
        uint block = (uint)(offset >> 4);
        int result = 7;
        if (block < 2u)
        {
            result = 0;
        }
        else if (IsSectorKeyBlock(block))
        {
            result = 6;
        }
        else
        {
            for (int i = 0; i < 2; i++)
            {
                uint areaStart = ((i != 0) ? 0x24u : 8u);
                if (block >= areaStart && block < areaStart + 1u)
                {
                    result = 1;
                    break;
                }
                if (block >= areaStart + 1u && block < areaStart + 5u)
                {
                    // For example, offset 0x90 is block 9, one past area 0's start; with
                    // activeArea 0 it gets rank 2, and the method returns 5.
                    result = ((activeArea == i) ? 2 : 4);
                    break;
                }
                if (block >= areaStart + 5u && block < areaStart + 9u)
                {
                    result = ((activeArea == i) ? 3 : 5);
                    break;
                }
            }
        }
        return 7 - result;
    }
    
    /// <summary>
    /// The save state is stored as an int at tag offset 0x94.
    /// </summary>
    internal static ralrerexSpyroTag.SaveState GetSaveState(ralrerexSpyroTag* tag)
    {
        return (ralrerexSpyroTag.SaveState)(*(int*)((int)tag + 0x94u));
    }
    
    internal static void SetSaveState(ralrerexSpyroTag* tag, ralrerexSpyroTag.SaveState newState)
    {
        *(int*)((int)tag + 0x94u) = (int)newState;
    }
    
    /// <summary>
    /// The tag's marked-block bitmap starts at offset 0xE0 and uses the same byte and bit split as
    /// the validator's block bitmap. It runs up to the force-zero bitmap at 0xE8, which leaves 8
    /// bytes, or 64 blocks.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsBlockMarked(ralrerexSpyroTag* tag, uint block)
    {
        return (*(byte*)((int)tag + 0xE0 + (int)(block >> 3)) & (1 << (int)(block & 7))) != 0;
    }
    
    /// <summary>
    /// Blocks blockOffset to blockOffset + blockCount - 1 are checked, and the loop stops at the
    /// first marked one; with blockCount 0 it returns false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool AnyBlockMarked(ralrerexSpyroTag* tag, uint blockOffset, uint blockCount)
    {
        uint block = blockOffset;
        bool result;
        while (true)
        {
            if (block < blockOffset + blockCount)
            {
                if (IsBlockMarked(tag, block))
                {
                    result = true;
                    break;
                }
                block++;
            }
            else
            {
                result = false;
                break;
            }
        }
        return result;
    }
    
    internal static void MarkBlock(ralrerexSpyroTag* tag, uint block)
    {
        *(sbyte*)((int)tag + 0xE0 + (int)(block >> 3)) = (sbyte)(*(byte*)((int)tag + 0xE0 + (int)(block >> 3)) | (1 << (int)(block & 7)));
    }
    
    /// <summary>
    /// The force-zero bitmap at 0xE8 is read by ReadSaveBlocks, which writes zeros for flagged
    /// blocks instead of copying their data. WriteChangedBlocks clears the flag when a block
    /// already matches the tag.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsBlockForcedZero(ralrerexSpyroTag* tag, uint block)
    {
        return (*(byte*)((int)tag + 0xE8 + (int)(block >> 3)) & (1 << (int)(block & 7))) != 0;
    }
    
    internal static void SetBlockForceZero(ralrerexSpyroTag* tag, uint block, [MarshalAs(UnmanagedType.U1)] bool forceZero)
    {
        if (forceZero)
        {
            *(sbyte*)((int)tag + 0xE8 + (int)(block >> 3)) = (sbyte)(*(byte*)((int)tag + 0xE8 + (int)(block >> 3)) | (1 << (int)(block & 7)));
        }
        else
        {
            *(sbyte*)((int)tag + 0xE8 + (int)(block >> 3)) = (sbyte)(*(byte*)((int)tag + 0xE8 + (int)(block >> 3)) & ~(1 << (int)(block & 7)));
        }
    }
    
    /// <summary>
    /// With regionIndex -1, the tag-wide valid word at 0xB4 is read: bit 1 for FIELD, 8 for BACKUP
    /// and 0x10 for LAST. Otherwise area must be 0 or 1, and regionIndex must be below
    /// GetProtocolVersion(). The region's valid word is then the int at 8 + regionIndex * 16.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsDataValid(ralrerexSpyroTag* tag, ralrerexSpyroTag.DataType type, int regionIndex, int area)
    {
        bool result;
        if (regionIndex == -1)
        {
            switch (type)
            {
                case ralrerexSpyroTag.DataType.FIELD:
                    result = ((*(int*)((int)tag + 0xB4u) & 1) != 0);
                    break;
                case ralrerexSpyroTag.DataType.BACKUP:
                    result = ((*(int*)((int)tag + 0xB4u) & 8) != 0);
                    break;
                case ralrerexSpyroTag.DataType.LAST:
                    result = ((*(int*)((int)tag + 0xB4u) & 0x10) != 0);
                    break;
                default:
                    result = false;
                    break;
            }
        }
        else if (area < 0 || area > 1)
        {
            result = false;
        }
        else if (regionIndex < 0 || regionIndex >= GetProtocolVersion())
        {
            result = false;
        }
        else
        {
            // Each type has two adjacent bits, one per area: FIELD uses 2 << area, BACKUP 8 <<
            // area and LAST 0x20 << area. BACKUP for area 1 is therefore 0x10.
            switch (type)
            {
                case ralrerexSpyroTag.DataType.FIELD:
                    result = ((*(int*)((int)tag + regionIndex * 16 + 4u + 4u) & (2 << area)) != 0);
                    break;
                case ralrerexSpyroTag.DataType.BACKUP:
                    result = ((*(int*)((int)tag + regionIndex * 16 + 4u + 4u) & (8 << area)) != 0);
                    break;
                case ralrerexSpyroTag.DataType.LAST:
                    result = ((*(int*)((int)tag + regionIndex * 16 + 4u + 4u) & (0x20 << area)) != 0);
                    break;
                default:
                    result = false;
                    break;
            }
        }
        return result;
    }
    
    /// <summary>
    /// This mirrors IsDataValid's layout and range checks and sets or clears the bit as valid says.
    /// It returns true when a bit was written, and false for an unknown type or an index out of
    /// range, in which case nothing changes.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool SetDataValid(ralrerexSpyroTag* tag, ralrerexSpyroTag.DataType type, [MarshalAs(UnmanagedType.U1)] bool valid, int regionIndex, int area)
    {
        bool result;
        if (regionIndex == -1)
        {
            uint mask;
            switch (type)
            {
                case ralrerexSpyroTag.DataType.FIELD:
                    mask = 1u;
                    break;
                case ralrerexSpyroTag.DataType.BACKUP:
                    mask = 8u;
                    break;
                case ralrerexSpyroTag.DataType.LAST:
                    mask = 0x10u;
                    break;
                default:
                    return false;
            }
            if (valid)
            {
                *(int*)((int)tag + 0xB4u) = (*(int*)((int)tag + 0xB4u) | (int)mask);
            }
            else
            {
                *(int*)((int)tag + 0xB4u) = (*(int*)((int)tag + 0xB4u) & ~(int)mask);
            }
            result = true;
        }
        else if (area < 0 || area > 1)
        {
            result = false;
        }
        else if (regionIndex < 0 || regionIndex >= GetProtocolVersion())
        {
            result = false;
        }
        else
        {
            uint areaMask;
            switch (type)
            {
                case ralrerexSpyroTag.DataType.FIELD:
                    areaMask = 2u << area;
                    break;
                case ralrerexSpyroTag.DataType.BACKUP:
                    areaMask = 8u << area;
                    break;
                case ralrerexSpyroTag.DataType.LAST:
                    areaMask = 0x20u << area;
                    break;
                default:
                    return false;
            }
            if (valid)
            {
                *(int*)((int)tag + regionIndex * 16 + 4u + 4u) = (*(int*)((int)tag + regionIndex * 16 + 4u + 4u) | (int)areaMask);
            }
            else
            {
                *(int*)((int)tag + regionIndex * 16 + 4u + 4u) = (*(int*)((int)tag + regionIndex * 16 + 4u + 4u) & ~(int)areaMask);
            }
            result = true;
        }
        return result;
    }
    
    /// <summary>
    /// This has the same layout as IsDataValid, but the tag-wide checked word is at 0xB0, and each
    /// region's checked word is the int at 4 + regionIndex * 16, just before its valid word.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsDataChecked(ralrerexSpyroTag* tag, ralrerexSpyroTag.DataType type, int regionIndex, int area)
    {
        bool result;
        if (regionIndex == -1)
        {
            switch (type)
            {
                case ralrerexSpyroTag.DataType.FIELD:
                    result = ((*(int*)((int)tag + 0xB0u) & 1) != 0);
                    break;
                case ralrerexSpyroTag.DataType.BACKUP:
                    result = ((*(int*)((int)tag + 0xB0u) & 8) != 0);
                    break;
                case ralrerexSpyroTag.DataType.LAST:
                    result = ((*(int*)((int)tag + 0xB0u) & 0x10) != 0);
                    break;
                default:
                    result = false;
                    break;
            }
        }
        else if (area < 0 || area > 1)
        {
            result = false;
        }
        else if (regionIndex < 0 || regionIndex >= GetProtocolVersion())
        {
            result = false;
        }
        else
        {
            switch (type)
            {
                case ralrerexSpyroTag.DataType.FIELD:
                    result = ((*(int*)((int)tag + regionIndex * 16 + 4u) & (2 << area)) != 0);
                    break;
                case ralrerexSpyroTag.DataType.BACKUP:
                    result = ((*(int*)((int)tag + regionIndex * 16 + 4u) & (8 << area)) != 0);
                    break;
                case ralrerexSpyroTag.DataType.LAST:
                    result = ((*(int*)((int)tag + regionIndex * 16 + 4u) & (0x20 << area)) != 0);
                    break;
                default:
                    result = false;
                    break;
            }
        }
        return result;
    }
    
    /// <summary>
    /// Like SetDataValid, but it writes the checked words read by IsDataChecked; it returns false,
    /// with nothing changed, for an unknown type or an index out of range.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool SetDataChecked(ralrerexSpyroTag* tag, ralrerexSpyroTag.DataType type, [MarshalAs(UnmanagedType.U1)] bool @checked, int regionIndex, int area)
    {
        bool result;
        if (regionIndex == -1)
        {
            uint mask;
            switch (type)
            {
                case ralrerexSpyroTag.DataType.FIELD:
                    mask = 1u;
                    break;
                case ralrerexSpyroTag.DataType.BACKUP:
                    mask = 8u;
                    break;
                case ralrerexSpyroTag.DataType.LAST:
                    mask = 0x10u;
                    break;
                default:
                    return false;
            }
            if (@checked)
            {
                *(int*)((int)tag + 0xB0u) = (*(int*)((int)tag + 0xB0u) | (int)mask);
            }
            else
            {
                *(int*)((int)tag + 0xB0u) = (*(int*)((int)tag + 0xB0u) & ~(int)mask);
            }
            result = true;
        }
        else if (area < 0 || area > 1)
        {
            result = false;
        }
        else if (regionIndex < 0 || regionIndex >= GetProtocolVersion())
        {
            result = false;
        }
        else
        {
            uint areaMask;
            switch (type)
            {
                case ralrerexSpyroTag.DataType.FIELD:
                    areaMask = 2u << area;
                    break;
                case ralrerexSpyroTag.DataType.BACKUP:
                    areaMask = 8u << area;
                    break;
                case ralrerexSpyroTag.DataType.LAST:
                    areaMask = 0x20u << area;
                    break;
                default:
                    return false;
            }
            if (@checked)
            {
                *(int*)((int)tag + regionIndex * 16 + 4u) = (*(int*)((int)tag + regionIndex * 16 + 4u) | (int)areaMask);
            }
            else
            {
                *(int*)((int)tag + regionIndex * 16 + 4u) = (*(int*)((int)tag + regionIndex * 16 + 4u) & ~(int)areaMask);
            }
            result = true;
        }
        return result;
    }
    
    /// <summary>
    /// The active area of a region is the int at 12 + regionIndex * 16, so each 16-byte region
    /// record holds a checked word, a valid word, the active area, and two modified bytes at offset
    /// 17.
    /// </summary>
    internal static int GetActiveArea(ralrerexSpyroTag* tag, int regionIndex)
    {
        return *(int*)((int)tag + regionIndex * 16 + 4u + 8u);
    }
    
    internal static void SetActiveArea(ralrerexSpyroTag* tag, int regionIndex, int area)
    {
        *(int*)((int)tag + regionIndex * 16 + 4u + 8u) = area;
    }
    
    /// <summary>
    /// The block number is taken relative to the area and moved to an absolute tag block: area 0
    /// starts at block 8 and area 1 at block 36. Any other area value leaves the block number
    /// unchanged. A block with no data in the cache reports not dirty, and only then is
    /// IsBlockDirty asked.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsAreaBlockDirty(ralrerexSpyroTag* tag, uint block, int area)
    {
        switch (area)
        {
            case 0:
                block += 8u;
                break;
            case 1:
                block += 36u;
                break;
        }
        bool result;
        if (GetBlockDataPointer(GetRfidTag(tag), block, 1u, false) == (byte*)0)
        {
            result = false;
        }
        else
        {
            result = IsBlockDirty((ralrerexRfidTag*)*(int*)((int)tag + 0x84u), block);
        }
        return result;
    }
    
    /// <summary>
    /// Every region from startingRegion up to GetProtocolVersion() - 1 has both of its areas set as
    /// checked and valid for all three data types, marked modified, and active area set to 0.
    /// </summary>
    internal static void ResetRegions(ralrerexSpyroTag* tag, int startingRegion)
    {
        for (int i = startingRegion; i < GetProtocolVersion(); i++)
        {
            for (int j = 0; j < 2; j++)
            {
                SetDataChecked(tag, ralrerexSpyroTag.DataType.FIELD, true, i, j);
                SetDataValid(tag, ralrerexSpyroTag.DataType.FIELD, true, i, j);
                // UpdateDataAreas runs after the FIELD flags are set and before the BACKUP and
                // LAST flags are.
                UpdateDataAreas(tag, i, j, true);
                SetDataChecked(tag, ralrerexSpyroTag.DataType.BACKUP, true, i, j);
                SetDataChecked(tag, ralrerexSpyroTag.DataType.LAST, true, i, j);
                SetDataValid(tag, ralrerexSpyroTag.DataType.BACKUP, true, i, j);
                SetDataValid(tag, ralrerexSpyroTag.DataType.LAST, true, i, j);
                MarkAreaModified(tag, i, j);
            }
            SetActiveArea(tag, i, 0);
        }
    }
    
    /// <summary>
    /// The modified byte for an area is at 17 + regionIndex * 16 + areaIndex, and the int at 0xDC
    /// counts the areas flagged. The counter only goes up when the byte was 0, so marking the same
    /// area twice counts once.
    /// </summary>
    internal static void MarkAreaModified(ralrerexSpyroTag* tag, int regionIndex, int areaIndex)
    {
        if (*(byte*)((int)tag + regionIndex * 16 + 4u + 13u + areaIndex) == 0)
        {
            *(int*)((int)tag + 0xDCu) = *(int*)((int)tag + 0xDCu) + 1;
            *(sbyte*)((int)tag + regionIndex * 16 + 4u + 13u + areaIndex) = 1;
        }
    }
    
    /// <summary>
    /// The counter only goes down when the area's byte is set and the counter is nonzero, so it
    /// cannot wrap below zero.
    /// </summary>
    internal static void UnmarkAreaModified(ralrerexSpyroTag* tag, int regionIndex, int areaIndex)
    {
        if (*(byte*)((int)tag + regionIndex * 16 + 4u + 13u + areaIndex) != 0 && *(int*)((int)tag + 0xDCu) != 0)
        {
            *(int*)((int)tag + 0xDCu) = *(int*)((int)tag + 0xDCu) - 1;
            *(sbyte*)((int)tag + regionIndex * 16 + 4u + 13u + areaIndex) = 0;
        }
    }
    
    /// <summary>
    /// This copies saveSize bytes starting at byte saveOffset of the cached tag image into saveMem,
    /// and returns true once copied.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool CopyFromTag(ralrerexSpyroTag* tag, byte* saveMem, uint saveSize, uint saveOffset)
    {
        // An empty request or one past the 1024-byte tag image sets the Failed state and returns
        // false.
        if (saveSize == 0u)
        {
            SetSaveState(tag, ralrerexSpyroTag.SaveState.Failed);
        }
        else if (saveOffset + saveSize > 1024u)
        {
            SetSaveState(tag, ralrerexSpyroTag.SaveState.Failed);
        }
        else
        {
            uint firstBlock = saveOffset >> 4;
            // The size from the start of the first block is rounded up to whole blocks: 20 bytes
            // at offset 8 becomes (8 + 20 + 15) >> 4 = 2 blocks.
            uint paddedSize = (saveOffset & 15u) + saveSize + 16u - 1u;
            uint blockCount = paddedSize >> 4;
            // The pointer covers whole blocks, so the bytes before saveOffset within the first
            // block are stepped over before copying. If the cache gives no pointer, false is
            // returned without setting the Failed state.
            byte* blockData = GetBlockDataPointer(GetRfidTag(tag), firstBlock, blockCount, true);
            if (blockData != (byte*)0)
            {
                blockData += (int)(saveOffset & 15u);
                memcpy(saveMem, blockData, saveSize);
                return true;
            }
        }
        return false;
    }
    
    /// <summary>
    /// Blocks from blockOffset onward are copied, 16 bytes each, into saveMem until saveSize is
    /// used up, and the count of blocks copied is returned. Zero is returned for an empty request,
    /// for a range past block 64, or as soon as a needed block is not in the cache.
    /// </summary>
    internal static uint ReadSaveBlocks(ralrerexSpyroTag* tag, byte* saveMem, uint saveSize, uint blockOffset, uint blockCount)
    {
        if (saveSize == 0u)
        {
            return 0u;
        }
        if (blockOffset + blockCount > 64u)
        {
            return 0u;
        }
        uint result = 0u;
        for (uint blockIndex = blockOffset; blockIndex < blockOffset + blockCount; blockIndex++)
        {
            // Sector key blocks are passed over without using space in saveMem or adding to the
            // count.
            if (IsSectorKeyBlock(blockIndex))
            {
                continue;
            }
            // The last block may be partial: with saveSize 20, the first block copies 16 bytes and
            // the second copies 4, after which the loop ends and 2 is returned.
            uint copySize = Min(saveSize, 16u);
            if (IsBlockForcedZero(tag, blockIndex))
            {
                memset(saveMem, 0, copySize);
            }
            else
            {
                byte* blockData = GetBlockDataPointer(GetRfidTag(tag), blockIndex, 1u, false);
                if (blockData == (byte*)0)
                {
                    return 0u;
                }
                memcpy(saveMem, blockData, copySize);
            }
            result += 1u;
            saveSize -= copySize;
            if (saveSize <= 0u)
            {
                break;
            }
            saveMem += (int)copySize;
        }
        return result;
    }
    
    /// <summary>
    /// Offset, size and memory are stored at 0xC8, 0xCC and 0xD0 before any check, so they hold the
    /// latest request even when it is refused. A non-null memory pointer starts a write, and a null
    /// one starts a read.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool StartTransfer(ralrerexSpyroTag* tag, uint offset, void* memory, uint size)
    {
        *(int*)((int)tag + 0xC8u) = (int)offset;
        *(int*)((int)tag + 0xCCu) = (int)size;
        *(int*)((int)tag + 0xD0u) = (int)memory;
        bool result;
        if (memory != (void*)0)
        {
            // A write whose block range includes block 0 or a sector key block is refused, and
            // nothing is sent to the RFID tag.
            uint firstBlock = offset >> 4;
            uint paddedSize = size + 16u - 1u;
            uint blockCount = paddedSize >> 4;
            for (uint blockIndex = firstBlock; blockIndex < firstBlock + blockCount; blockIndex++)
            {
                if (blockIndex == 0u)
                {
                    return false;
                }
                if (IsSectorKeyBlock(blockIndex))
                {
                    return false;
                }
            }
            result = BeginWrite(GetRfidTag(tag), offset, memory, size);
        }
        else
        {
            // Reads take their priority from GetBlockReadPriority, using the active area of region
            // 0.
            result = BeginRead(GetRfidTag(tag), offset, size, GetBlockReadPriority(offset, GetActiveArea(tag, 0)));
        }
        return result;
    }
    
    /// <summary>
    /// Starting at *reqBlockOffset, this looks for the next block of srcMem that needs writing and
    /// starts a write for it. The result is 1 when a write was started, -1 when StartTransfer
    /// refused it, and 0 when nothing in the range needs writing. tagBlockOffset turns
    /// request-relative indexes into tag block numbers. On success the request is moved past the
    /// written blocks, so the caller can call again until *reqBlockCount is 0.
    /// </summary>
    internal static int WriteChangedBlocks(ralrerexSpyroTag* tag, byte* srcMem, byte* tagMem, uint tagBlockOffset, uint* reqBlockOffset, uint* reqBlockCount)
    {
        // Blocks are only compared with tagMem when it is non-null and the tag's int at 0x98
        // equals 4.
        bool compareWithTag = tagMem != null && *(int*)((int)tag + 0x98u) == 4;
        byte* writeMem = srcMem;
        uint blockIndex = *reqBlockOffset;
        int firstBlock = -1;
        int lastBlock = -1;
        while (blockIndex < *reqBlockOffset + *reqBlockCount)
        {
            uint tagBlock = tagBlockOffset + blockIndex;
            if (tagBlock != 0u)
            {
                // Sector key blocks are tested on their own because IsDataBlock accepts them. Tag
                // block 0 is never written, and since it bypasses this test it also never ends a
                // run that has already started.
                bool skip = tagBlock == 2u || !IsDataBlock((int)tagBlock) || IsSectorKeyBlock(tagBlock);
                // A block that already matches the tag copy needs no write, and its force-zero
                // flag is cleared because the tag holds the intended bytes.
                if (!skip && compareWithTag && memcmp(srcMem, tagMem, 16u) == 0)
                {
                    SetBlockForceZero(tag, tagBlock, false);
                    skip = true;
                }
                if (skip)
                {
                    if (firstBlock >= 0)
                    {
                        break;
                    }
                }
                else
                {
                    if (firstBlock < 0)
                    {
                        firstBlock = (int)blockIndex;
                    }
                    else if (lastBlock != (int)(blockIndex - 1u))
                    {
                        break;
                    }
                    lastBlock = (int)blockIndex;
                    // The break after the first block to write is recorded ends the scan, so
                    // firstBlock equals lastBlock and each call starts a write of one block.
                    break;
                }
            }
            blockIndex += 1u;
            srcMem += 16;
            if (tagMem != null)
            {
                tagMem += 16;
            }
        }
        if (firstBlock >= 0)
        {
            uint writeCount = (uint)(lastBlock - firstBlock + 1);
            *(int*)((int)tag + 0xC0u) = (int)(tagBlockOffset + (uint)firstBlock);
            *(int*)((int)tag + 0xC4u) = (int)writeCount;
            // writeMem still points at the start of the request, so the source is found from
            // firstBlock - *reqBlockOffset. The tag's ints at 0xC0 and 0xC4 hold the block and
            // count being written.
            if (StartTransfer(tag, (uint)(*(int*)((int)tag + 0xC0u) * 16), (void*)(writeMem + (firstBlock - (int)*reqBlockOffset) * 16), (uint)(*(int*)((int)tag + 0xC4u) * 16)))
            {
                // For example, with *reqBlockOffset 3 and *reqBlockCount 5, and block 4 written,
                // doneCount is 2, so the request becomes offset 5 with count 3.
                uint doneCount = (uint)(lastBlock - (int)*reqBlockOffset + 1);
                if (doneCount < *reqBlockCount)
                {
                    *(int*)reqBlockOffset = lastBlock + 1;
                    *(int*)reqBlockCount -= (int)doneCount;
                }
                else
                {
                    *(int*)reqBlockCount = 0;
                }
                *(int*)((int)tag + 136u) = 9;
                return 1;
            }
            return -1;
        }
        return 0;
    }
    
    /// <summary>
    /// The result is 2 when the block is already marked, 0 when its data is cached or the read
    /// completed at once, 1 when a read is pending, and -1 when the read fails. A pending read sets
    /// the tag's byte at 0xAD to 1 and its int at 0x88 to 8.
    /// </summary>
    internal static int EnsureBlockLoaded(ralrerexSpyroTag* tag, uint blockIndex)
    {
        if (IsBlockMarked(tag, blockIndex))
        {
            return 2;
        }
        if (GetBlockDataPointer(GetRfidTag(tag), blockIndex, 1u, false) != (byte*)0)
        {
            return 0;
        }

        switch (ReadBlocks(tag, blockIndex, 1u, false))
        {
            case ralrerexSpyroTag.StateMachineEvent.Pending:
                *(sbyte*)((int)tag + 0xADu) = 1;
                *(int*)((int)tag + 136u) = 8;
                return 1;
            case ralrerexSpyroTag.StateMachineEvent.Complete:
                return 0;
            default:
                return -1;
        }
    }
    
    /// <summary>
    /// The state value is the int at 0xB8; values 0, 2, 3, 4 and 5 each run one handler, and any
    /// other value does nothing.
    /// </summary>
    internal static void RunCurrentState(ralrerexSpyroTag* tag)
    {
        switch (*(int*)((int)tag + 0xB8u))
        {
            case 0:
                BuildAreaWrite(tag);
                break;
            case 2:
                StepStartState(tag);
                break;
            case 3:
                RunStateMachine(tag);
                break;
            case 4:
                ProcessDataWrites(tag);
                break;
            case 5:
                Authenticate(tag);
                break;
        }
    }
    
    /// <summary>
    /// Pending and Error from the start state are passed through. Any other event is handed on to
    /// ContinueStateMachine.
    /// </summary>
    internal static ralrerexSpyroTag.StateMachineEvent StepStartState(ralrerexSpyroTag* tag)
    {
        ralrerexSpyroTag.StateMachineEvent startEvent = RunStartState(tag);
        ralrerexSpyroTag.StateMachineEvent result;
        if (startEvent != ralrerexSpyroTag.StateMachineEvent.Pending)
        {
            if (startEvent != ralrerexSpyroTag.StateMachineEvent.Error)
            {
                result = ContinueStateMachine(tag, false);
            }
            else
            {
                result = ralrerexSpyroTag.StateMachineEvent.Error;
            }
        }
        else
        {
            result = ralrerexSpyroTag.StateMachineEvent.Pending;
        }
        return result;
    }
}
