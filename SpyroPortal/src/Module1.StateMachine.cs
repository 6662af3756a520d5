internal partial class Module1
{
    // ---- The state machine of RunCurrentState (step at +184) ----

    /// <summary>
    /// Step 0: reads the header and both areas, builds the next area of region 0 in the work
    /// memory (+168) from the save memory (MagicMomentAll and RemainingDataAll back to back) and
    /// moves on to the start state (2), which writes it.
    /// </summary>
    internal static unsafe void BuildAreaWrite(ralrerexSpyroTag* tag)
    {
        if (AwaitRead(tag, ReadFigureBlocks(tag)))
        {
            return;
        }
        int active = BuildAreaImage(tag, true, (byte*)*(int*)((nint)tag + 156), (byte*)*(int*)((nint)tag + 168));
        if (active < 0)
        {
            FinishRequest(tag, active == -1 ? ralrerexSpyroTag.SaveState.Failed : ralrerexSpyroTag.SaveState.Idle);
            return;
        }
        *(int*)((nint)tag + 212) = 0;
        *(int*)((nint)tag + 160) = 0;
        *(int*)((nint)tag + 164) = 15;
        *(int*)((nint)tag + 184) = 2;
    }

    /// <summary>
    /// Marks an area's header, magic moment and remaining data checked, and valid or not.
    /// </summary>
    internal static unsafe void UpdateDataAreas(ralrerexSpyroTag* tag, int regionIndex, int area, bool valid)
    {
        UpdateDataArea(tag, ralrerexSpyroTag.DataType.AreaHeader, valid, regionIndex, area);
        UpdateDataArea(tag, ralrerexSpyroTag.DataType.MagicMoment, valid, regionIndex, area);
        UpdateDataArea(tag, ralrerexSpyroTag.DataType.RemainingData, valid, regionIndex, area);
    }

    /// <summary>
    /// What follows the write into the other area: the data writes (step 4), at once when runNow is
    /// set, else on the next step.
    /// </summary>
    internal static unsafe ralrerexSpyroTag.StateMachineEvent ContinueStateMachine(ralrerexSpyroTag* tag, bool runNow)
    {
        *(int*)((nint)tag + 184) = 4;
        return runNow ? ProcessDataWrites(tag) : ralrerexSpyroTag.StateMachineEvent.Pending;
    }

    /// <summary>
    /// The header, magic moment and remaining data of an area keep their checked and valid flags in
    /// the region's FIELD, BACKUP and LAST bits.
    /// </summary>
    internal static unsafe void UpdateDataArea(ralrerexSpyroTag* tag, ralrerexSpyroTag.DataType type, bool valid, int regionIndex, int area)
    {
        ralrerexSpyroTag.DataType bits = (ralrerexSpyroTag.DataType)(type - ralrerexSpyroTag.DataType.AreaHeader);
        SetDataChecked(tag, bits, true, regionIndex, area);
        SetDataValid(tag, bits, valid, regionIndex, area);
    }

    /// <summary>
    /// Checks the area header's CRC in the cached blocks and records it in the FIELD flags.
    /// </summary>
    internal static unsafe bool RefreshAreaHeader(ralrerexSpyroTag* tag, int regionIndex, int area)
    {
        byte* header = GetAreaHeader(tag, area);
        bool valid = header != null && ComputeDataAreaCrc((ralrerexSpyroTag_DataAreaHeader*)header) == ReadUInt16(header + 0x0E);
        SetDataChecked(tag, ralrerexSpyroTag.DataType.FIELD, true, regionIndex, area);
        SetDataValid(tag, ralrerexSpyroTag.DataType.FIELD, valid, regionIndex, area);
        return valid;
    }

    /// <summary>
    /// Step 5: one attempt per call at the next area marked modified: its header is checked again
    /// (an area just written, justWritten, passes) and its mark taken off. Complete and Idle once no area
    /// is marked, Error when a header fails.
    /// </summary>
    internal static unsafe ralrerexSpyroTag.StateMachineEvent AdvanceKeyAttempt(ralrerexSpyroTag* tag, bool justWritten)
    {
        for (int region = 0; region < GetProtocolVersion(); region++)
        {
            for (int area = 0; area < 2; area++)
            {
                if (*(byte*)((nint)tag + 4 + region * 16 + 13 + area) == 0)
                {
                    continue;
                }
                bool valid = RefreshAreaHeader(tag, region, area) || justWritten;
                UnmarkAreaModified(tag, region, area);
                if (!valid)
                {
                    FinishRequest(tag, ralrerexSpyroTag.SaveState.Failed);
                    return ralrerexSpyroTag.StateMachineEvent.Error;
                }
                return ralrerexSpyroTag.StateMachineEvent.Pending;
            }
        }
        FinishRequest(tag, ralrerexSpyroTag.SaveState.Idle);
        return ralrerexSpyroTag.StateMachineEvent.Complete;
    }

    // ---- The requests made with work memory (ProcessRequest) ----

    /// <summary>
    /// A raw image is fit to write when its header CRC holds.
    /// </summary>
    internal static unsafe bool ValidateTagImage(ralrerexSpyroTag* tag, byte* image)
    {
        return ComputeTagHeaderCrc((ralrerexSpyroTag_TagHeader*)image) == ReadUInt16(image + 30);
    }

    /// <summary>
    /// After a raw image write the active area is taken again from the blocks written.
    /// </summary>
    internal static unsafe void FinishWriteState(ralrerexSpyroTag* tag)
    {
        SelectActiveArea(tag, true, true);
        *(int*)((nint)tag + 184) = 0;
    }

    /// <summary>
    /// Starts reading size bytes from offset, key blocks included, with memory as the transfer
    /// buffer (+200..+208): the sub-state 8 handler copies them over once the read is done.
    /// </summary>
    internal static unsafe bool CopyReadData(ralrerexSpyroTag* tag, uint offset, byte* memory, uint size)
    {
        if (size == 0u || offset + size > 1024u
            || ReadByteRange(tag, offset, size) == ralrerexSpyroTag.StateMachineEvent.Error)
        {
            return false;
        }
        *(int*)((nint)tag + 200) = (int)offset;
        *(int*)((nint)tag + 204) = (int)size;
        *(int*)((nint)tag + 208) = (int)memory;
        *(int*)((nint)tag + 136) = 8;
        return true;
    }

    /// <summary>
    /// The whole tag, decrypted (the driver decrypts what it reads), into the save memory.
    /// </summary>
    internal static unsafe void ProcessDecryptedReadState(ralrerexSpyroTag* tag)
    {
        if (AwaitRead(tag, ReadBlocks(tag, 0u, 64u, true)))
        {
            return;
        }
        SetSaveState(tag, CopyFromTag(tag, (byte*)*(int*)((nint)tag + 156), 1024u, 0u) ? ralrerexSpyroTag.SaveState.Idle : ralrerexSpyroTag.SaveState.Failed);
    }

    /// <summary>
    /// Reads the header and the block at the cursor (+160), then runs DecryptAndVerifyBlock until
    /// it has nothing left to write.
    /// </summary>
    internal static unsafe void ProcessBlockState(ralrerexSpyroTag* tag)
    {
        memset((void*)((nint)tag + 240), 0, 8u);
        SetBlockFlag(tag, 0u);
        SetBlockFlag(tag, 1u);
        SetBlockFlag(tag, (uint)*(int*)((nint)tag + 160));
        if (AwaitRead(tag, StartReadWithMask(tag, null, false)))
        {
            return;
        }
        switch (DecryptAndVerifyBlock(tag))
        {
            case 1:
                *(sbyte*)((nint)tag + 173) = 1;
                break;
            case 0:
                SetSaveState(tag, ralrerexSpyroTag.SaveState.Idle);
                break;
            default:
                SetSaveState(tag, ralrerexSpyroTag.SaveState.Failed);
                break;
        }
    }

    /// <summary>
    /// Writes the 16-byte toy code of the save memory into the tag block at the request's offset.
    /// </summary>
    internal static unsafe void ProcessToyCodeState(ralrerexSpyroTag* tag)
    {
        if (*(int*)((nint)tag + 184) == 0)
        {
            if (AwaitRead(tag, ReadBlocks(tag, 0u, 2u, false)))
            {
                return;
            }
            *(int*)((nint)tag + 188) = *(int*)((nint)tag + 160) >> 4;
            *(int*)((nint)tag + 160) = 0;
            *(int*)((nint)tag + 164) = 1;
            *(int*)((nint)tag + 184) = 1;
        }
        switch (WriteChangedBlocks(tag, (byte*)*(int*)((nint)tag + 156), null, (uint)*(int*)((nint)tag + 188), (uint*)((nint)tag + 160), (uint*)((nint)tag + 164)))
        {
            case 1:
                *(sbyte*)((nint)tag + 173) = 1;
                break;
            case 0:
                FinishRequest(tag, ralrerexSpyroTag.SaveState.Idle);
                break;
            default:
                FinishRequest(tag, ralrerexSpyroTag.SaveState.Failed);
                break;
        }
    }

    // ---- Reader sub-states 1 to 7 ----

    internal static unsafe void HandleActivePresence(ralrerexSpyroTag* tag)
    {
        HandlePresenceCheck(tag);
        *(int*)((nint)tag + 136) = 0;
    }

    /// <summary>
    /// A restore rewrote the figure, so the keys read before it no longer hold.
    /// </summary>
    internal static unsafe void HandleRestoreState(ralrerexSpyroTag* tag)
    {
        if (IsRestore((ralrerexSpyroTag.SaveType)(*(int*)((nint)tag + 152))))
        {
            ClearKeys(tag);
        }
        *(int*)((nint)tag + 136) = 0;
    }

    internal static unsafe void HandleReadPending(ralrerexSpyroTag* tag)
    {
        HandleReadWait(tag);
    }

    internal static unsafe void HandleWriteReady(ralrerexSpyroTag* tag)
    {
        HandleWriteWait(tag);
    }

    /// <summary>
    /// Once a data write is over, the area it went to (the one not active in region +212) is
    /// marked modified.
    /// </summary>
    internal static unsafe void HandleDataWrite(ralrerexSpyroTag* tag)
    {
        HandleWriteWait(tag);
        int region = *(int*)((nint)tag + 212);
        if (*(int*)((nint)tag + 136) == 0 && GetActiveArea(tag, region) >= 0)
        {
            MarkAreaModified(tag, region, 1 - GetActiveArea(tag, region));
        }
    }

    /// <summary>
    /// Once a read is over, the header sector is checked again: its CRC sets the global flags.
    /// </summary>
    internal static unsafe void HandleSectorValidation(ralrerexSpyroTag* tag)
    {
        HandleReadWait(tag);
        byte* header = GetBlockDataPointer(GetRfidTag(tag), 0u, 2u, false);
        if (*(int*)((nint)tag + 136) == 0 && header != null)
        {
            CheckTagHeader(tag, header);
        }
    }

    /// <summary>
    /// Reads the blocks of the mask at +240 until all are cached, then lets the request go on.
    /// </summary>
    internal static unsafe void HandleAccessMaskCheck(ralrerexSpyroTag* tag)
    {
        if (IsIoActive(GetRfidTag(tag)))
        {
            return;
        }
        switch (StartRead(tag))
        {
            case ralrerexSpyroTag.StateMachineEvent.Complete:
                *(int*)((nint)tag + 136) = 0;
                *(sbyte*)((nint)tag + 173) = 0;
                break;
            case ralrerexSpyroTag.StateMachineEvent.Error:
                *(int*)((nint)tag + 136) = 0;
                *(sbyte*)((nint)tag + 173) = 0;
                FinishRequest(tag, ralrerexSpyroTag.SaveState.Failed);
                break;
        }
    }
}
