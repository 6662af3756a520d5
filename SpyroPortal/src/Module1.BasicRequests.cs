internal partial class Module1
{
    /// <summary>
    /// The tag block that holds data block dataBlock (0..11) of an area: area 0 starts at block 8,
    /// area 1 at block 0x24, and every fourth block is a sector key block.
    /// </summary>
    private static uint GetAreaBlock(int area, uint dataBlock)
    {
        return (area == 0 ? 8u : 36u) + dataBlock + dataBlock / 3u;
    }

    /// <summary>
    /// The cached first block of an area (sequence, CRCs), or null while it is not cached.
    /// </summary>
    private static unsafe byte* GetAreaHeader(ralrerexSpyroTag* tag, int area)
    {
        return GetBlockDataPointer(GetRfidTag(tag), GetAreaBlock(area, 0u), 1u, false);
    }

    /// <summary>
    /// Checks the tag header's CRC and records it in the global FIELD flags.
    /// </summary>
    private static unsafe bool CheckTagHeader(ralrerexSpyroTag* tag, byte* header)
    {
        bool valid = ValidateTagImage(tag, header);
        SetDataChecked(tag, ralrerexSpyroTag.DataType.FIELD, true, -1, 0);
        SetDataValid(tag, ralrerexSpyroTag.DataType.FIELD, valid, -1, 0);
        return valid;
    }

    // MagicMomentAll holds data blocks 0-3 and 7 of an area, RemainingDataAll blocks 4-6 and 8-10.
    private static readonly uint[] MagicMomentBlocks = { 0u, 1u, 2u, 3u, 7u };
    private static readonly uint[] RemainingDataBlocks = { 4u, 5u, 6u, 8u, 9u, 10u };

    /// <summary>
    /// Copies an area's MagicMomentAll (80 bytes) or RemainingDataAll (96 bytes) out of the cached
    /// tag blocks.
    /// </summary>
    private static unsafe bool CopyAreaPart(ralrerexSpyroTag* tag, int area, bool remaining, byte* destination)
    {
        uint[] blocks = remaining ? RemainingDataBlocks : MagicMomentBlocks;
        uint size = remaining ? 48u : 64u;
        // Each run of data blocks is read with the key block in it skipped.
        return ReadSaveBlocks(tag, destination, size, GetAreaBlock(area, blocks[0]), 5u) != 0u
            && ReadSaveBlocks(tag, destination + size, (uint)(blocks.Length * 16) - size, GetAreaBlock(area, blocks[size / 16u]), 5u) != 0u;
    }

    /// <summary>
    /// Lays MagicMomentAll or RemainingDataAll into an area image of 15 blocks, key blocks included.
    /// </summary>
    private static unsafe void PutAreaPart(byte* image, bool remaining, byte* source)
    {
        uint[] blocks = remaining ? RemainingDataBlocks : MagicMomentBlocks;
        for (int index = 0; index < blocks.Length; index++)
        {
            memcpy(image + (GetAreaBlock(0, blocks[index]) - GetAreaBlock(0, 0u)) * 16u, source + index * 16, 16u);
        }
    }

    /// <summary>
    /// An area is intact when its header CRC holds and so do the CRCs of the parts asked for.
    /// </summary>
    private static unsafe bool IsAreaIntact(ralrerexSpyroTag* tag, int area, bool magicMoment, bool remaining)
    {
        byte* header = GetAreaHeader(tag, area);
        byte* part = stackalloc byte[96];
        bool valid = RefreshAreaHeader(tag, 0, area);
        if (valid && magicMoment)
        {
            valid = CopyAreaPart(tag, area, false, part) && ComputeMagicMomentCrc((ralrerexSpyroTag_MagicMomentData*)part) == ReadUInt16(header + 0x0A);
        }
        if (valid && remaining)
        {
            valid = CopyAreaPart(tag, area, true, part) && ComputeRemainingCrc((ralrerexSpyroTag_RemainingData*)part) == ReadUInt16(header + 0x0C);
        }
        SetDataValid(tag, ralrerexSpyroTag.DataType.FIELD, valid, 0, area);
        return valid;
    }

    /// <summary>
    /// Makes the intact area with the higher sequence (data offset 9) the active area of region 0;
    /// -1 when neither is intact.
    /// </summary>
    private static unsafe int SelectActiveArea(ralrerexSpyroTag* tag, bool magicMoment, bool remaining)
    {
        int chosen = -1;
        for (int area = 0; area < 2; area++)
        {
            if (IsAreaIntact(tag, area, magicMoment, remaining) && (chosen < 0
                || GetAreaHeader(tag, area)[9] > GetAreaHeader(tag, chosen)[9]))
            {
                chosen = area;
            }
        }
        SetActiveArea(tag, 0, chosen);
        return chosen;
    }

    /// <summary>
    /// Reads the blocks that hold size bytes from offset, key blocks included.
    /// </summary>
    private static unsafe ralrerexSpyroTag.StateMachineEvent ReadByteRange(ralrerexSpyroTag* tag, uint offset, uint size)
    {
        return ReadBlocks(tag, offset >> 4, ((offset + size + 15u) >> 4) - (offset >> 4), true);
    }

    /// <summary>
    /// Reads the header and both data areas.
    /// </summary>
    private static unsafe ralrerexSpyroTag.StateMachineEvent ReadFigureBlocks(ralrerexSpyroTag* tag)
    {
        memset((void*)((nint)tag + 240), 0, 8u);
        SetBlockFlag(tag, 0u);
        SetBlockFlag(tag, 1u);
        for (uint dataBlock = 0u; dataBlock < 12u; dataBlock++)
        {
            SetBlockFlag(tag, GetAreaBlock(0, dataBlock));
            SetBlockFlag(tag, GetAreaBlock(1, dataBlock));
        }
        return StartReadWithMask(tag, null, false);
    }

    private static unsafe void FinishRequest(ralrerexSpyroTag* tag, ralrerexSpyroTag.SaveState state)
    {
        *(int*)((nint)tag + 184) = 0;
        SetSaveState(tag, state);
    }

    /// <summary>
    /// Sets the reader waiting on a read just started, or fails the request when it was refused.
    /// </summary>
    private static unsafe bool AwaitRead(ralrerexSpyroTag* tag, ralrerexSpyroTag.StateMachineEvent read)
    {
        if (read == ralrerexSpyroTag.StateMachineEvent.Pending)
        {
            *(sbyte*)((nint)tag + 173) = 1;
            *(int*)((nint)tag + 136) = 8;
            return true;
        }
        if (read == ralrerexSpyroTag.StateMachineEvent.Error)
        {
            FinishRequest(tag, ralrerexSpyroTag.SaveState.Failed);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Runs a request made with RequestSave. Its blocks are read first; while a read runs the
    /// request waits with the reader operation flag (+173) set, and ProcessTagState calls again
    /// once the read is over. With the blocks cached, the request completes in the same call.
    /// </summary>
    internal static unsafe void ProcessBasicRequest(ralrerexSpyroTag* tag)
    {
        if (*(byte*)((nint)tag + 173) != 0 || GetSaveState(tag) != ralrerexSpyroTag.SaveState.InProgress)
        {
            return;
        }

        ralrerexSpyroTag.SaveType type = (ralrerexSpyroTag.SaveType)(*(int*)((nint)tag + 152));
        byte* save = (byte*)*(int*)((nint)tag + 156);
        uint offset = (uint)*(int*)((nint)tag + 160);
        uint size = (uint)*(int*)((nint)tag + 164);
        ralrerexSpyroTag.StateMachineEvent read;
        if (type == ralrerexSpyroTag.SaveType.ReadRawBlocks)
        {
            read = ReadByteRange(tag, offset, size);
        }
        else if (type == ralrerexSpyroTag.SaveType.ReadHeader)
        {
            read = ReadBlocks(tag, 0u, 2u, false);
        }
        else if (*(int*)((nint)tag + 184) != 0)
        {
            // A save that is writing has read everything already.
            read = ralrerexSpyroTag.StateMachineEvent.Complete;
        }
        else
        {
            read = ReadFigureBlocks(tag);
        }

        if (AwaitRead(tag, read))
        {
            return;
        }

        bool magicMoment = type != ralrerexSpyroTag.SaveType.ReadRemainingData;
        bool remaining = type != ralrerexSpyroTag.SaveType.ReadMagicMoment;
        int area;
        switch (type)
        {
            case ralrerexSpyroTag.SaveType.ReadHeader:
                byte* header = GetBlockDataPointer(GetRfidTag(tag), 0u, 2u, false);
                if (!CheckTagHeader(tag, header))
                {
                    FinishRequest(tag, ralrerexSpyroTag.SaveState.Failed);
                    return;
                }
                memcpy(save, header, 32u);
                break;
            case ralrerexSpyroTag.SaveType.ReadRawBlocks:
                if (!CopyFromTag(tag, save, size, offset))
                {
                    FinishRequest(tag, ralrerexSpyroTag.SaveState.Failed);
                    return;
                }
                break;
            case ralrerexSpyroTag.SaveType.WriteData:
            case ralrerexSpyroTag.SaveType.WriteMagicMoment:
                ProcessDataWrite(tag, type, save);
                return;
            default:
                area = SelectActiveArea(tag, magicMoment, remaining);
                if (area < 0)
                {
                    FinishRequest(tag, ralrerexSpyroTag.SaveState.Failed);
                    return;
                }
                if (magicMoment)
                {
                    CopyAreaPart(tag, area, false, save);
                    save += 80;
                }
                if (remaining)
                {
                    CopyAreaPart(tag, area, true, save);
                }
                break;
        }
        FinishRequest(tag, ralrerexSpyroTag.SaveState.Idle);
    }

    /// <summary>
    /// Builds in image the 15 blocks of region 0's next area: the active area with the caller's
    /// MagicMomentAll (and RemainingDataAll when withRemaining) laid over it, its sequence one above
    /// and new CRCs. Returns the active area, -1 when no area is intact, -2 when the buffers equal
    /// the active area and there is nothing to write.
    /// </summary>
    private static unsafe int BuildAreaImage(ralrerexSpyroTag* tag, bool withRemaining, byte* save, byte* image)
    {
        int active = SelectActiveArea(tag, true, true);
        if (active < 0)
        {
            return -1;
        }
        byte* current = stackalloc byte[176];
        CopyAreaPart(tag, active, false, current);
        CopyAreaPart(tag, active, true, current + 80);
        byte* remaining = withRemaining ? save + 80 : current + 80;
        if (memcmp(save, current, 80u) == 0 && memcmp(remaining, current + 80, 96u) == 0)
        {
            return -2;
        }

        memcpy(image, GetBlockDataPointer(GetRfidTag(tag), GetAreaBlock(active, 0u), 15u, false), 240u);
        PutAreaPart(image, false, save);
        PutAreaPart(image, true, remaining);
        image[9] = (byte)(current[9] + 1);
        WriteUInt16(image + 0x0A, ComputeMagicMomentCrc((ralrerexSpyroTag_MagicMomentData*)save));
        WriteUInt16(image + 0x0C, ComputeRemainingCrc((ralrerexSpyroTag_RemainingData*)remaining));
        WriteUInt16(image + 0x0E, ComputeDataAreaCrc((ralrerexSpyroTag_DataAreaHeader*)image));
        return active;
    }

    /// <summary>
    /// A save goes to the area that is not active, built in the work memory (+168) from the active
    /// area with the caller's buffers laid over it, its sequence one above and new CRCs. The data
    /// blocks are written first (step 1) and the area header last (step 2), so an area whose
    /// writing was cut off keeps its old header and is not taken for the newer one. Then the
    /// written area becomes active.
    /// </summary>
    private static unsafe void ProcessDataWrite(ralrerexSpyroTag* tag, ralrerexSpyroTag.SaveType type, byte* save)
    {
        byte* image = (byte*)*(int*)((nint)tag + 168);
        if (image == null)
        {
            FinishRequest(tag, ralrerexSpyroTag.SaveState.InvalidRequest);
            return;
        }

        if (*(int*)((nint)tag + 184) == 0)
        {
            int active = BuildAreaImage(tag, type == ralrerexSpyroTag.SaveType.WriteData, save, image);
            if (active < 0)
            {
                FinishRequest(tag, active == -1 ? ralrerexSpyroTag.SaveState.Failed : ralrerexSpyroTag.SaveState.Idle);
                return;
            }
            *(int*)((nint)tag + 188) = 1 - active;
            *(int*)((nint)tag + 160) = 1;
            *(int*)((nint)tag + 164) = 14;
            *(int*)((nint)tag + 184) = 1;
        }

        int area = *(int*)((nint)tag + 188);
        uint start = GetAreaBlock(area, 0u);
        while (true)
        {
            if (*(int*)((nint)tag + 164) == 0)
            {
                if (*(int*)((nint)tag + 184) == 1)
                {
                    *(int*)((nint)tag + 160) = 0;
                    *(int*)((nint)tag + 164) = 1;
                    *(int*)((nint)tag + 184) = 2;
                    continue;
                }
                // The caller's buffer takes the new sequence and CRCs, so it equals the area now active.
                memcpy(save + 9, image + 9, 7u);
                SetActiveArea(tag, 0, area);
                FinishRequest(tag, ralrerexSpyroTag.SaveState.Idle);
                return;
            }

            uint cursor = (uint)*(int*)((nint)tag + 160);
            byte* written = GetBlockDataPointer(GetRfidTag(tag), start + cursor, (uint)*(int*)((nint)tag + 164), false);
            switch (WriteChangedBlocks(tag, image + cursor * 16u, written, start, (uint*)((nint)tag + 160), (uint*)((nint)tag + 164)))
            {
                case -1:
                    FinishRequest(tag, ralrerexSpyroTag.SaveState.Failed);
                    return;
                case 0:
                    *(int*)((nint)tag + 164) = 0;
                    break;
                case 1:
                    *(sbyte*)((nint)tag + 173) = 1;
                    return;
            }
        }
    }

    /// <summary>
    /// Starts reading the first run of flagged blocks (mask at +240; key blocks only when +174 is
    /// set) that are not cached yet: Pending while it runs, Complete when all are cached, Error
    /// when the rfid tag refuses.
    /// </summary>
    internal static unsafe ralrerexSpyroTag.StateMachineEvent StartRead(ralrerexSpyroTag* tag)
    {
        ralrerexRfidTag* rfidTag = GetRfidTag(tag);
        bool keys = *(byte*)((nint)tag + 174) != 0;
        uint block = uint.MaxValue;
        while (FindNextFlaggedBlock(tag, &block))
        {
            if ((!keys && IsSectorKeyBlock(block)) || IsBlockCached(rfidTag, block))
            {
                continue;
            }
            uint count = 1u;
            while (block + count < 64u && IsBlockFlagged(tag, block + count) && !IsBlockCached(rfidTag, block + count)
                && (keys || !IsSectorKeyBlock(block + count)))
            {
                count++;
            }
            return StartTransfer(tag, block * 16u, null, count * 16u) ? ralrerexSpyroTag.StateMachineEvent.Pending : ralrerexSpyroTag.StateMachineEvent.Error;
        }
        return ralrerexSpyroTag.StateMachineEvent.Complete;
    }

    /// <summary>
    /// Error when the figure is gone, Pending while a reader operation is outstanding, else
    /// Complete.
    /// </summary>
    internal static unsafe ralrerexSpyroTag.StateMachineEvent ProcessTagPresence(ralrerexSpyroTag* tag)
    {
        if (!HasTag(tag))
        {
            return ralrerexSpyroTag.StateMachineEvent.Error;
        }
        if (*(byte*)((nint)tag + 173) != 0)
        {
            return ralrerexSpyroTag.StateMachineEvent.Pending;
        }
        return ralrerexSpyroTag.StateMachineEvent.Complete;
    }

    /// <summary>
    /// A request in progress fails once its figure is gone.
    /// </summary>
    internal static unsafe void HandlePresenceCheck(ralrerexSpyroTag* tag)
    {
        if (GetSaveState(tag) == ralrerexSpyroTag.SaveState.InProgress && ProcessTagPresence(tag) == ralrerexSpyroTag.StateMachineEvent.Error)
        {
            *(sbyte*)((nint)tag + 173) = 0;
            FinishRequest(tag, ralrerexSpyroTag.SaveState.Failed);
        }
    }

    /// <summary>
    /// Sub-state 8: the read that ReadBlocks started is over once the rfid tag's I/O is; the
    /// request then goes on, or fails when the transfer was cancelled.
    /// </summary>
    internal static unsafe void HandleReadWait(ralrerexSpyroTag* tag)
    {
        ralrerexRfidTag* rfidTag = GetRfidTag(tag);
        if (IsIoActive(rfidTag))
        {
            return;
        }
        *(int*)((nint)tag + 136) = 0;
        *(sbyte*)((nint)tag + 173) = 0;
        if (IsIoComplete(rfidTag) || !IsPresent(rfidTag))
        {
            FinishRequest(tag, ralrerexSpyroTag.SaveState.Failed);
        }
        else if (*(int*)((nint)tag + 208) != 0)
        {
            // A read with a transfer buffer (CopyReadData) hands its bytes over.
            if (!CopyFromTag(tag, (byte*)*(int*)((nint)tag + 208), (uint)*(int*)((nint)tag + 204), (uint)*(int*)((nint)tag + 200)))
            {
                FinishRequest(tag, ralrerexSpyroTag.SaveState.Failed);
            }
            *(int*)((nint)tag + 208) = 0;
        }
    }

    /// <summary>
    /// Sub-state 9: the same wait for a write that WriteChangedBlocks started.
    /// </summary>
    internal static unsafe void HandleWriteWait(ralrerexSpyroTag* tag)
    {
        HandleReadWait(tag);
    }
}
