/*
 * Validates save requests and runs them step by step against a tag state block that is addressed
 * only by byte offsets: the request type is at 152, the caller buffer at 156, the block cursor at
 * 160, the remaining count or size at 164, the work buffer at 168 and the sub-state at 184.
 * ProcessTagState runs the handler for the tag state at 136. While the save state is InProgress,
 * it then hands over to ProcessRequest when the byte at 172 is set (work-buffer requests) or to
 * ProcessBasicRequest otherwise. Write phases compare a 16-byte-per-block image with the tag's
 * cached blocks through WriteChangedBlocks, which advances the cursor and count in place. Reads
 * flag blocks in an eight-byte bitmap at 240 before StartRead. The byte at 173 marks an operation
 * in flight, and ProcessRequest does nothing while it is set.
 */
using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
    /// <summary>
    /// Runs the start step first. Only a start that reports neither Pending nor Error goes on to
    /// ContinueStateMachine(tag, false), so a Complete start falls through to the continuation on
    /// the same call.
    /// </summary>
    internal static unsafe ralrerexSpyroTag.StateMachineEvent RunStateMachine(ralrerexSpyroTag* tag)
    {
        ralrerexSpyroTag.StateMachineEvent startResult = RunStartState(tag);
        if (startResult == ralrerexSpyroTag.StateMachineEvent.Pending)
        {
            return ralrerexSpyroTag.StateMachineEvent.Pending;
        }
        if (startResult == ralrerexSpyroTag.StateMachineEvent.Error)
        {
            return ralrerexSpyroTag.StateMachineEvent.Error;
        }
        return ContinueStateMachine(tag, false);
    }

    /// <summary>
    /// Writes the changed blocks of the data area that is not active, once the tag presence check
    /// has settled, and reports Complete only when no blocks remain.
    /// </summary>
    internal static unsafe ralrerexSpyroTag.StateMachineEvent RunStartState(ralrerexSpyroTag* tag)
    {
        ralrerexSpyroTag.StateMachineEvent presence = ProcessTagPresence(tag);
        if (presence == ralrerexSpyroTag.StateMachineEvent.Pending)
        {
            return ralrerexSpyroTag.StateMachineEvent.Pending;
        }
        if (presence == ralrerexSpyroTag.StateMachineEvent.Error)
        {
            // A failed presence check returns the save state to Idle, not Failed, so the request
            // ends without being marked as a failed write.
            SetSaveState(tag, ralrerexSpyroTag.SaveState.Idle);
            return ralrerexSpyroTag.StateMachineEvent.Error;
        }

        // The active area of the area index stored at 212 is flipped with 1 - active. For example,
        // active 0 gives otherArea 1 and block offset 36, while active 1 gives otherArea 0 and
        // offset 8. Any other value, such as the -1 that ClearKeys sets, also takes the 36 branch.
        int otherArea = 1 - GetActiveArea(tag, *((int*)((nint)tag + 212)));
        uint blockOffset;
        if (otherArea == 0)
        {
            blockOffset = 8u;
        }
        else
        {
            blockOffset = 36u;
        }
        // The source is the work image offset by the cursor in 16-byte blocks, so cursor 3 starts
        // at byte 48. The destination is the tag's cached data from block blockOffset + cursor,
        // spanning the remaining count.
        byte* source = *((byte**)((nint)tag + 168)) + (*((int*)((nint)tag + 160)) * 16);
        byte* destination = GetBlockDataPointer(GetRfidTag(tag), blockOffset + ((uint)(*((int*)((nint)tag + 160))))
            , ((uint)(*((int*)((nint)tag + 164))))
            , false);
        // WriteChangedBlocks advances the cursor at 160 and the remaining count at 164 through the
        // pointers it receives. It returns -1 on failure, 0 when done, and 1 when a write was
        // issued and more may remain.
        int writeResult = WriteChangedBlocks(tag, source, destination, blockOffset, ((uint*)((nint)tag + 160)), ((uint*)((nint)tag + 164)));
        // -1 fails the save. 0 forces the count to zero so the check below reports Complete. 1
        // sets the in-flight byte at 173, which keeps ProcessRequest from running until the write
        // finishes.
        switch (writeResult)
        {
            case -1:
                SetSaveState(tag, ralrerexSpyroTag.SaveState.Failed);
                return ralrerexSpyroTag.StateMachineEvent.Error;
            case 0:
                *((int*)((nint)tag + 164)) = 0;
                break;
            case 1:
                *((sbyte*)((nint)tag + 173)) = 1;
                break;
        }

        // A nonzero count means more blocks are left, so Pending tells the caller to run this step
        // again.
        if (*((int*)((nint)tag + 164)) == 0)
        {
            return ralrerexSpyroTag.StateMachineEvent.Complete;
        }
        return ralrerexSpyroTag.StateMachineEvent.Pending;
    }

    /// <summary>
    /// After the presence check, each area whose byte at offset 12 of its 16-byte record is zero
    /// gets its active copy flipped. The header, magic-moment and remaining-data parts are then
    /// rewritten into the new copy, and the header is refreshed. The record for area n starts at
    /// byte 4 + n*16, so area 1's flag is at byte 32.
    /// </summary>
    internal static unsafe ralrerexSpyroTag.StateMachineEvent ProcessDataWrites(ralrerexSpyroTag* tag)
    {
        ralrerexSpyroTag.StateMachineEvent presence = ProcessTagPresence(tag);
        if (presence == ralrerexSpyroTag.StateMachineEvent.Pending)
        {
            return ralrerexSpyroTag.StateMachineEvent.Pending;
        }
        if (presence == ralrerexSpyroTag.StateMachineEvent.Error)
        {
            SetSaveState(tag, ralrerexSpyroTag.SaveState.Idle);
            return ralrerexSpyroTag.StateMachineEvent.Error;
        }

        for (int area = 0; area < GetProtocolVersion(); area++)
        {
            if (*((byte*)((nint)tag + 4 + (area * 16) + 12)) != 0)
            {
                continue;
            }
            SetActiveArea(tag, area, 1 - GetActiveArea(tag, area));
            UpdateDataArea(tag, ralrerexSpyroTag.DataType.AreaHeader, true, area, GetActiveArea(tag, area));
            UpdateDataArea(tag, ralrerexSpyroTag.DataType.MagicMoment, true, area, GetActiveArea(tag, area));
            UpdateDataArea(tag, ralrerexSpyroTag.DataType.RemainingData, true, area, GetActiveArea(tag, area));
            RefreshAreaHeader(tag, area, GetActiveArea(tag, area));
        }

        // A nonzero value at 220 sends the request into the key-attempt path, with the sub-state
        // set to 5. Otherwise the save ends Idle and Complete.
        if (*((int*)((nint)tag + 220)) != 0)
        {
            *((int*)((nint)tag + 184)) = 5;
            return AdvanceKeyAttempt(tag, true);
        }
        SetSaveState(tag, ralrerexSpyroTag.SaveState.Idle);
        return ralrerexSpyroTag.StateMachineEvent.Complete;
    }

    /// <summary>
    /// Authentication is the key-attempt path entered with false, not the true used after data
    /// writes.
    /// </summary>
    internal static unsafe ralrerexSpyroTag.StateMachineEvent Authenticate(ralrerexSpyroTag* tag)
    {
        return AdvanceKeyAttempt(tag, false);
    }

    /// <summary>
    /// Sub-state 0 reads and checks the tag, sub-state 2 writes the whole image, and sub-state 4
    /// clears keys and finishes. State 0 drops straight into state 2 on the same call once its
    /// checks pass.
    /// </summary>
    internal static unsafe void ProcessWriteState(ralrerexSpyroTag* tag)
    {
        int state = *((int*)((nint)tag + 184));
        if (state == 0)
        {
            // A pending read sets the in-flight byte and moves the tag state at 136 to 8, which
            // ProcessTagState routes to HandleReadWait. State 184 stays 0, so the next pass starts
            // these reads again.
            ralrerexSpyroTag.StateMachineEvent readResult = ReadBlocks(tag, 0u, 2u, false);
            if (readResult == ralrerexSpyroTag.StateMachineEvent.Pending)
            {
                *((sbyte*)((nint)tag + 173)) = 1;
                *((int*)((nint)tag + 136)) = 8;
                return;
            }
            if (readResult == ralrerexSpyroTag.StateMachineEvent.Error)
            {
                SetSaveState(tag, ralrerexSpyroTag.SaveState.Failed);
                return;
            }

            // Copies the first 32 bytes of the caller's buffer at 156 over the start of the work
            // image at 168, before all 64 blocks, including sector key blocks, are read.
            memcpy(*(byte**)((nint)tag + 168), *(byte**)((nint)tag + 156), 32u);
            readResult = ReadBlocks(tag, 0u, 64u, true);
            if (readResult == ralrerexSpyroTag.StateMachineEvent.Pending)
            {
                *((sbyte*)((nint)tag + 173)) = 1;
                *((int*)((nint)tag + 136)) = 8;
                return;
            }
            if (readResult == ralrerexSpyroTag.StateMachineEvent.Error)
            {
                SetSaveState(tag, ralrerexSpyroTag.SaveState.Failed);
                return;
            }

            // The cursor and count are only set up after the work image passes ValidateTagImage:
            // all 64 blocks, starting at block 0.
            if (!ValidateTagImage(tag, *((byte**)((nint)tag + 168))))
            {
                SetSaveState(tag, ralrerexSpyroTag.SaveState.Failed);
                return;
            }
            *((int*)((nint)tag + 160)) = 0;
            *((int*)((nint)tag + 164)) = 64;
            *((int*)((nint)tag + 184)) = 2;
            // The local state is updated as well, so the write phase below runs in this same call
            // without waiting for another pass.
            state = 2;
        }

        if (state == 2)
        {
            // Uses the same source and destination arithmetic as RunStartState, but with block
            // offset 0, so the image maps one-to-one onto tag blocks.
            byte* source = *((byte**)((nint)tag + 168)) + (*((int*)((nint)tag + 160)) * 16);
            byte* destination = GetBlockDataPointer(GetRfidTag(tag), ((uint)(*((int*)((nint)tag + 160))))
                , ((uint)(*((int*)((nint)tag + 164)))), false);
            int writeResult = WriteChangedBlocks(tag, source, destination, 0u, ((uint*)((nint)tag + 160)), ((uint*)((nint)tag + 164)));
            // -1 clears the loaded keys before failing. 0 ends the writing. 1 means a write is in
            // flight, and the sub-state still moves to 4 if that write used up the last remaining
            // block.
            switch (writeResult)
            {
                case -1:
                    ClearKeys(tag);
                    SetSaveState(tag, ralrerexSpyroTag.SaveState.Failed);
                    break;
                case 0:
                    *((int*)((nint)tag + 184)) = 4;
                    break;
                case 1:
                    *((sbyte*)((nint)tag + 173)) = 1;
                    if (*((int*)((nint)tag + 164)) == 0)
                    {
                        *((int*)((nint)tag + 184)) = 4;
                    }
                    break;
            }
        }
        else if (state == 4)
        {
            // Keys are cleared before finishing, so every finished write leaves the key and area
            // masks empty.
            ClearKeys(tag);
            FinishWriteState(tag);
            SetSaveState(tag, ralrerexSpyroTag.SaveState.Idle);
        }
    }

    /// <summary>
    /// Reads blocks 0 and 1, then copies the requested range into the caller's buffer. The offset
    /// at 160 and the size at 164 come from the request.
    /// </summary>
    internal static unsafe void ProcessReadState(ralrerexSpyroTag* tag)
    {
        switch (*((int*)((nint)tag + 184)))
        {
            case 0:
                ralrerexSpyroTag.StateMachineEvent readResult = ReadBlocks(tag, 0u, 2u, false);
                // The same retry pattern as the write path: pending sets tag state 8 and keeps
                // sub-state 0, so the read starts over on the next pass.
                if (readResult == ralrerexSpyroTag.StateMachineEvent.Pending)
                {
                    *((sbyte*)((nint)tag + 173)) = 1;
                    *((int*)((nint)tag + 136)) = 8;
                }
                else if (readResult == ralrerexSpyroTag.StateMachineEvent.Error)
                {
                    SetSaveState(tag, ralrerexSpyroTag.SaveState.Failed);
                }
                else if (CopyReadData(tag, ((uint)(*((int*)((nint)tag + 160)))), *((byte**)((nint)tag + 156))
                        , ((uint)(*((int*)((nint)tag + 164))))))
                {
                    *((sbyte*)((nint)tag + 173)) = 1;
                    *((int*)((nint)tag + 184)) = 4;
                }
                else
                {
                    SetSaveState(tag, ralrerexSpyroTag.SaveState.Failed);
                }
                break;
            // Sub-state 4 is reached only after CopyReadData succeeds. It clears the keys and
            // returns to Idle.
            case 4:
                ClearKeys(tag);
                SetSaveState(tag, ralrerexSpyroTag.SaveState.Idle);
                break;
        }
    }

    /// <summary>
    /// Returns -1, 0 or 1 under the WriteChangedBlocks convention. -1 is also returned, with the
    /// save state set to Failed, when blocks 0–1 or the block at the cursor are not available.
    /// </summary>
    internal static unsafe int DecryptAndVerifyBlock(ralrerexSpyroTag* tag)
    {
        byte* keyBlocks = GetBlockDataPointer(GetRfidTag(tag), 0u, 2u, false);
        if (keyBlocks == null)
        {
            SetSaveState(tag, ralrerexSpyroTag.SaveState.Failed);
            return -1;
        }

        byte* tagBlock = GetBlockDataPointer(GetRfidTag(tag), ((uint)(*((int*)((nint)tag + 160)))), 1u, false);
        if (tagBlock == null)
        {
            SetSaveState(tag, ralrerexSpyroTag.SaveState.Failed);
            return -1;
        }

        byte* workBlock = *((byte**)((nint)tag + 168));
        // Zeroes the first 16 bytes of the work buffer. ralrerexPortalAlgorithms_DecryptTagBlock
        // then fills them from the cursor block, using blocks 0–1. The result is passed to
        // WriteChangedBlocks against that same tag block.
        memset(workBlock, 0, 16u);
        ralrerexPortalAlgorithms_DecryptTagBlock(workBlock, ((uint)(*((int*)((nint)tag + 160)))), keyBlocks);
        return WriteChangedBlocks(tag, workBlock, tagBlock, 0u, ((uint*)((nint)tag + 160)), ((uint*)((nint)tag + 164)));
    }

    internal static unsafe void ProcessRequest(ralrerexSpyroTag* tag)
    {
        // Only work-buffer requests (172 set) are handled here, and only when nothing is in
        // flight. Basic requests go through ProcessBasicRequest instead.
        if ((*((byte*)((nint)tag + 173)) != 0) || (*((byte*)((nint)tag + 172)) == 0))
        {
            return;
        }
        if (GetSaveState(tag) != ralrerexSpyroTag.SaveState.InProgress)
        {
            return;
        }

        switch ((ralrerexSpyroTag.SaveType)(*((int*)((nint)tag + 152))))
        {
            case ralrerexSpyroTag.SaveType.ReadRawBlocks:
                ProcessReadState(tag);
                break;
            case ralrerexSpyroTag.SaveType.ReadAllDecrypted:
                ProcessDecryptedReadState(tag);
                break;
            case ralrerexSpyroTag.SaveType.DecryptBlock:
                ProcessBlockState(tag);
                break;
            case ralrerexSpyroTag.SaveType.WriteRawImage:
                ProcessWriteState(tag);
                break;
            // An Authenticate request does nothing here. It stays InProgress until something else
            // changes its save state.
            case ralrerexSpyroTag.SaveType.Authenticate:
                break;
            case ralrerexSpyroTag.SaveType.WriteToyCode:
                ProcessToyCodeState(tag);
                break;
            default:
                SetSaveState(tag, ralrerexSpyroTag.SaveState.InvalidRequest);
                break;
        }
    }

    /// <summary>
    /// Accepts only the seven listed request types, and only when a present tag is attached and no
    /// request is running. It records a basic request with the byte at 172 cleared and no work
    /// buffer, then starts it at once through ProcessBasicRequest.
    /// </summary>
    internal static unsafe void RequestSave(ralrerexSpyroTag* tag
            , ralrerexSpyroTag.SaveType requestType
            , void* saveMemory
            , uint saveSize
            , uint saveOffset
    )
    {
        if ((GetRfidTag(tag) == null) || !IsPresent(GetRfidTag(tag)))
        {
            SetSaveState(tag, ralrerexSpyroTag.SaveState.InvalidRequest);
            return;
        }
        // A request issued while another is InProgress is rejected, and the save state is
        // overwritten with InvalidRequest.
        if (GetSaveState(tag) == ralrerexSpyroTag.SaveState.InProgress)
        {
            SetSaveState(tag, ralrerexSpyroTag.SaveState.InvalidRequest);
            return;
        }

        switch (requestType)
        {
            case ralrerexSpyroTag.SaveType.ReadHeader:
            case ralrerexSpyroTag.SaveType.ReadData:
            case ralrerexSpyroTag.SaveType.WriteData:
            case ralrerexSpyroTag.SaveType.ReadMagicMoment:
            case ralrerexSpyroTag.SaveType.WriteMagicMoment:
            case ralrerexSpyroTag.SaveType.ReadRemainingData:
            case ralrerexSpyroTag.SaveType.ReadRawBlocks:
                break;
            default:
                SetSaveState(tag, ralrerexSpyroTag.SaveState.InvalidRequest);
                return;
        }

        // GetSaveSize gives the minimum buffer size for each type. A smaller saveSize is rejected
        // before any request field is written.
        if (GetSaveSize(requestType) > saveSize)
        {
            SetSaveState(tag, ralrerexSpyroTag.SaveState.InvalidRequest);
            return;
        }

        *((sbyte*)((nint)tag + 172)) = 0;
        *((void**)((nint)tag + 156)) = saveMemory;
        *((int*)((nint)tag + 164)) = ((int)(saveSize));
        *((int*)((nint)tag + 152)) = ((int)(requestType));
        *((int*)((nint)tag + 160)) = ((int)(saveOffset));
        SetSaveState(tag, ralrerexSpyroTag.SaveState.InProgress);
        ProcessBasicRequest(tag);
    }

    /// <summary>
    /// Runs the same presence and busy checks as RequestSave, then checks that the needed keys and
    /// areas are loaded and that the buffers are large enough. It then records a work-buffer
    /// request and runs its first step at once.
    /// </summary>
    internal static unsafe void RequestSaveWithWork(ralrerexSpyroTag* tag
            , ralrerexSpyroTag.SaveType requestType
            , void* saveMemory
            , uint saveSize
            , uint saveOffset
            , void* workMemory
            , uint workSize
    )
    {
        if ((GetRfidTag(tag) == null) || !IsPresent(GetRfidTag(tag)))
        {
            SetSaveState(tag, ralrerexSpyroTag.SaveState.InvalidRequest);
            return;
        }
        if (GetSaveState(tag) == ralrerexSpyroTag.SaveState.InProgress)
        {
            SetSaveState(tag, ralrerexSpyroTag.SaveState.InvalidRequest);
            return;
        }

        uint requiredKeys;
        uint requiredAreas;
        switch (requestType)
        {
            case ralrerexSpyroTag.SaveType.ReadRawBlocks:
                requiredKeys = 0;
                requiredAreas = 0;
                break;
            case ralrerexSpyroTag.SaveType.ReadAllDecrypted:
                requiredKeys = 63;
                requiredAreas = 5;
                break;
            case ralrerexSpyroTag.SaveType.DecryptBlock:
                requiredKeys = 1;
                requiredAreas = 1;
                break;
            case ralrerexSpyroTag.SaveType.WriteRawImage:
                requiredKeys = 0;
                requiredAreas = 0;
                break;
            case ralrerexSpyroTag.SaveType.Authenticate:
                requiredKeys = 1;
                requiredAreas = 1;
                break;
            case ralrerexSpyroTag.SaveType.WriteToyCode:
                requiredKeys = 1;
                requiredAreas = 1;
                break;
            default:
                SetSaveState(tag, ralrerexSpyroTag.SaveState.InvalidRequest);
                return;
        }

        // Finds the required bits that are missing from the loaded key mask at 176. For example,
        // ReadAllDecrypted needs 63 (bits 0–5). With only 15 loaded, 63 ^ (15 & 63) = 48, so the
        // request fails with KeysMissing.
        uint missingKeys = requiredKeys ^ (((uint)(*((int*)((nint)tag + 176)))) & requiredKeys);
        if (missingKeys != 0)
        {
            SetSaveState(tag, ralrerexSpyroTag.SaveState.KeysMissing);
            return;
        }

        // The same test against the area mask at 180. For example, a required 5 with 1 held gives
        // 5 ^ 1 = 4, which is denied.
        uint missingAreas = requiredAreas ^ (((uint)(*((int*)((nint)tag + 180)))) & requiredAreas);
        if (missingAreas != 0)
        {
            SetSaveState(tag, ralrerexSpyroTag.SaveState.AccessDenied);
            return;
        }

        uint requiredSaveSize = GetSaveSize(requestType);
        if (requiredSaveSize > saveSize)
        {
            SetSaveState(tag, ralrerexSpyroTag.SaveState.InvalidRequest);
            return;
        }
        // A null buffer is accepted only when the type needs no buffer of that kind, meaning its
        // required size is zero.
        if ((requiredSaveSize > 0) && (saveMemory == null))
        {
            SetSaveState(tag, ralrerexSpyroTag.SaveState.InvalidRequest);
            return;
        }

        uint requiredWorkSize = GetWorkSize(requestType);
        if (requiredWorkSize > workSize)
        {
            SetSaveState(tag, ralrerexSpyroTag.SaveState.InvalidRequest);
            return;
        }
        if ((requiredWorkSize > 0) && (workMemory == null))
        {
            SetSaveState(tag, ralrerexSpyroTag.SaveState.InvalidRequest);
            return;
        }

        *((sbyte*)((nint)tag + 172)) = 1;
        *((void**)((nint)tag + 156)) = saveMemory;
        *((int*)((nint)tag + 164)) = ((int)(saveSize));
        *((int*)((nint)tag + 152)) = ((int)(requestType));
        // The sub-state at 184 is reset to 0 before ProcessRequest, so every work-buffer request
        // starts from its first step.
        SetSaveState(tag, ralrerexSpyroTag.SaveState.InProgress);
        *((int*)((nint)tag + 160)) = ((int)(saveOffset));
        *((void**)((nint)tag + 168)) = workMemory;
        *((int*)((nint)tag + 184)) = 0;
        ProcessRequest(tag);
    }

    /// <summary>
    /// With no RFID tag attached, the tag is reported as not present instead of being queried.
    /// </summary>
    internal static unsafe ralrerexRfidTag.Presence GetPresence(ralrerexSpyroTag* tag)
    {
        if (GetRfidTag(tag) != null)
        {
            return GetPresence(GetRfidTag(tag));
        }
        return ralrerexRfidTag.Presence.kPresence_NotPresent;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool HasTag(ralrerexSpyroTag* tag)
    {
        if (GetRfidTag(tag) != null)
        {
            return IsPresent(GetRfidTag(tag));
        }
        return false;
    }

    /// <summary>
    /// Runs one step of the tag state machine at 136. States 0 and 10 share the presence check, and
    /// any other value runs no handler. Afterwards, a running request is advanced by the path that
    /// matches its flag at 172.
    /// </summary>
    internal static unsafe void ProcessTagState(ralrerexSpyroTag* tag)
    {
        ralrerexRfidTag* rfidTag = GetRfidTag(tag);
        if (rfidTag == null)
        {
            return;
        }

        switch (*((int*)((nint)tag + 136)))
        {
            case 0:
            case 10:
                HandlePresenceCheck(tag);
                break;
            case 1:
                HandleActivePresence(tag);
                break;
            case 2:
                HandleRestoreState(tag);
                break;
            case 3:
                HandleReadPending(tag);
                break;
            case 4:
                HandleWriteReady(tag);
                break;
            case 5:
                HandleDataWrite(tag);
                break;
            case 6:
                HandleSectorValidation(tag);
                break;
            case 7:
                HandleAccessMaskCheck(tag);
                break;
            case 8:
                HandleReadWait(tag);
                break;
            case 9:
                HandleWriteWait(tag);
                break;
        }

        if (GetSaveState(tag) == ralrerexSpyroTag.SaveState.InProgress)
        {
            if (*((byte*)((nint)tag + 172)) != 0)
            {
                ProcessRequest(tag);
            }
            else
            {
                ProcessBasicRequest(tag);
            }
        }
    }

    /// <summary>
    /// Clears the request fields, the in-flight and work-buffer flags, the sub-state and the read
    /// bitmap. The loaded keys and area records are left alone, and ResetAndClearKeys clears both.
    /// </summary>
    internal static unsafe void ResetState(ralrerexSpyroTag* tag)
    {
        *((int*)((nint)tag + 148)) = 0;
        *((int*)((nint)tag + 152)) = 0;
        *((int*)((nint)tag + 156)) = 0;
        *((int*)((nint)tag + 160)) = 0;
        *((int*)((nint)tag + 164)) = 0;
        *((int*)((nint)tag + 168)) = 0;
        *((sbyte*)((nint)tag + 172)) = 0;
        *((sbyte*)((nint)tag + 173)) = 0;
        *((int*)((nint)tag + 184)) = 0;
        *((int*)((nint)tag + 200)) = 0;
        *((int*)((nint)tag + 204)) = 0;
        *((int*)((nint)tag + 208)) = 0;
        *((int*)((nint)tag + 188)) = 0;
        memset((void*)((nint)tag + 240), 0, 8u);
    }

    /// <summary>
    /// A null mask keeps whatever bitmap is already at 240. Otherwise the caller's eight bytes
    /// replace it. The flag at 174 records whether sector key blocks are part of the read.
    /// </summary>
    internal static unsafe ralrerexSpyroTag.StateMachineEvent StartReadWithMask(ralrerexSpyroTag* tag
            , byte* maskArray
            , [MarshalAs(UnmanagedType.U1)] bool readSectorKeyBlocks
    )
    {
        if (maskArray != null)
        {
            memcpy((void*)((nint)tag + 240), maskArray, 8u);
        }
        *((int*)((nint)tag + 208)) = 0;
        *((bool*)((nint)tag + 174)) = readSectorKeyBlocks;
        ralrerexSpyroTag.StateMachineEvent result = StartRead(tag);
        return result;
    }

    /// <summary>
    /// Rebuilds the read bitmap from scratch for blockCount blocks starting at blockIndex. Blocks
    /// that IsSectorKeyBlock reports are skipped unless readSectorKeyBlocks is true, and a skipped
    /// block still counts toward blockCount.
    /// </summary>
    internal static unsafe ralrerexSpyroTag.StateMachineEvent ReadBlocks(ralrerexSpyroTag* tag
            , uint blockIndex
            , uint blockCount
            , [MarshalAs(UnmanagedType.U1)] bool readSectorKeyBlocks
    )
    {
        memset((void*)((nint)tag + 240), 0, 8u);
        for (; blockCount != 0; blockIndex++, blockCount--)
        {
            if (!readSectorKeyBlocks && IsSectorKeyBlock(blockIndex))
            {
                continue;
            }
            SetBlockFlag(tag, blockIndex);
        }
        *((int*)((nint)tag + 208)) = 0;
        *((bool*)((nint)tag + 174)) = readSectorKeyBlocks;
        ralrerexSpyroTag.StateMachineEvent result = StartRead(tag);
        return result;
    }

    /// <summary>
    /// Zeroes the key mask and area mask, and resets every area record: both ints, the three flag
    /// bytes, and the active area set to -1. It also clears the 16 bytes at 224–239 and the value
    /// at 220 that selects the key-attempt path.
    /// </summary>
    internal static unsafe void ClearKeys(ralrerexSpyroTag* tag)
    {
        *((int*)((nint)tag + 176)) = 0;
        *((int*)((nint)tag + 180)) = 0;
        for (int area = 0; area < GetProtocolVersion(); area++)
        {
            *((int*)((nint)tag + 4 + (area * 16))) = 0;
            *((int*)((nint)tag + 4 + (area * 16) + 4)) = 0;
            SetActiveArea(tag, area, -1);
            *((sbyte*)((nint)tag + 4 + (area * 16) + 12)) = 0;
            *((sbyte*)((nint)tag + 4 + (area * 16) + 13)) = 0;
            *((sbyte*)((nint)tag + 4 + (area * 16) + 14)) = 0;
        }
        memset((void*)((nint)tag + 224), 0, 8u);
        memset((void*)((nint)tag + 232), 0, 8u);
        *((int*)((nint)tag + 220)) = 0;
    }

    internal static unsafe void ResetAndClearKeys(ralrerexSpyroTag* tag)
    {
        ResetState(tag);
        ClearKeys(tag);
    }

    internal static unsafe void SetRfidTag(ralrerexSpyroTag* tag, ralrerexRfidTag* rfidTag)
    {
        *((ralrerexRfidTag**)((nint)tag + 132)) = rfidTag;
        // The tag block pointer itself is passed as the debug object, reinterpreted as
        // ralrerexPortalDebug*.
        AttachTagDebug(*((ralrerexRfidTag**)((nint)tag + 132)), ((ralrerexPortalDebug*)(tag)));
    }

    /// <summary>
    /// One bit per block in the bitmap at 240. Block 13 maps to byte 13 &gt;&gt; 3 = 1 and bit 13
    /// &amp; 7 = 5, which is mask 0x20.
    /// </summary>
    internal static unsafe void SetBlockFlag(ralrerexSpyroTag* tag, uint block)
    {
        uint index = (block >> 3);
        *((sbyte*)((nint)tag + 240 + (int)index)) = ((sbyte)(*((byte*)((nint)tag + 240 + (int)index)) | (1 << ((int)(block & 7)))));
    }

    /// <summary>
    /// Clears the same bit that SetBlockFlag sets, leaving the other seven blocks in that byte
    /// unchanged.
    /// </summary>
    internal static unsafe void ClearBlockFlag(ralrerexSpyroTag* tag, uint block)
    {
        uint index = (block >> 3);
        *((sbyte*)((nint)tag + 240 + (int)index)) = ((sbyte)(*((byte*)((nint)tag + 240 + (int)index)) & ~(1 << ((int)(block & 7)))));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsBlockFlagged(ralrerexSpyroTag* tag, uint block)
    {
        uint index = (block >> 3);
        return (*((byte*)((nint)tag + 240 + (int)index)) & (1 << ((int)(block & 7)))) != 0;
    }

    /// <summary>
    /// Increments before testing, so the starting value is never checked itself. Passing
    /// uint.MaxValue wraps to 0 and scans from block 0. The scan stops with false once the index
    /// reaches 64.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool FindNextFlaggedBlock(ralrerexSpyroTag* tag, uint* block)
    {
        while (true)
        {
            *block = *block + 1;
            if (*block >= 64u)
            {
                return false;
            }
            if (IsBlockFlagged(tag, *block))
            {
                return true;
            }
        }
    }

    /// <summary>
    /// CCITT CRC-16 over the first 30 bytes of the header.
    /// </summary>
    internal static unsafe ushort ComputeTagHeaderCrc(ralrerexSpyroTag_TagHeader* rd)
    {
        return ralrerexPortalAlgorithms_ComputeCcittCrc16(rd, 30u);
    }

    /// <summary>
    /// Starts from 0xFFFF and runs over the first 14 bytes, then feeds the fixed bytes 5 and 0 as
    /// if they followed in the data.
    /// </summary>
    internal static unsafe ushort ComputeDataAreaCrc(ralrerexSpyroTag_DataAreaHeader* rd)
    {
        byte* bytes = ((byte*)(rd));
        ushort crc = 65535;
        for (uint i = 0; i < 14u; i++)
        {
            crc = ralrerexPortalAlgorithms_UpdateCcittCrc16(crc, bytes[i]);
        }
        crc = ralrerexPortalAlgorithms_UpdateCcittCrc16(crc, 5);
        crc = ralrerexPortalAlgorithms_UpdateCcittCrc16(crc, 0);
        return crc;
    }

    /// <summary>
    /// Covers the 48 bytes that start at offset 16; the first 16 bytes are left out.
    /// </summary>
    internal static unsafe ushort ComputeMagicMomentCrc(ralrerexSpyroTag_MagicMomentData* rd)
    {
        return ralrerexPortalAlgorithms_ComputeCcittCrc16((void*)((nint)rd + 16), 48u);
    }

    /// <summary>
    /// Covers the 48 data bytes followed by 224 zero bytes, so the result equals a CRC over 272
    /// bytes padded with zeros.
    /// </summary>
    internal static unsafe ushort ComputeRemainingCrc(ralrerexSpyroTag_RemainingData* rd)
    {
        ushort crc = ralrerexPortalAlgorithms_ComputeCcittCrc16((void*)(rd), 48u);
        for (uint i = 0; i < 224u; i++)
        {
            crc = ralrerexPortalAlgorithms_UpdateCcittCrc16(crc, 0);
        }
        return crc;
    }

    /// <summary>
    /// Copies up to blockCount blocks into dst, 16 bytes at a time, and stops early once dstSize is
    /// used up. Sector key blocks are skipped without using up the count or any destination space.
    /// Masked blocks are written as zeros instead of tag data.
    /// </summary>
    internal static unsafe void CopyTagData(ralrerexSpyroTag.TagDataValidator* validator
            , byte* dst
            , uint dstSize
            , byte* tagData
            , uint blockIndex
            , uint blockCount
    )
    {
        uint block = blockIndex;
        while (blockCount > 0)
        {
            if (IsSectorKeyBlock(block))
            {
                block = block + 1;
                continue;
            }
            uint copySize;
            // The last copy can be partial. For example, dstSize 40 with three blocks copies 16,
            // 16 and 8 bytes, then stops when the size reaches zero.
            if (dstSize < 16u)
            {
                copySize = dstSize;
            }
            else
            {
                copySize = 16u;
            }
            if (IsBlockMasked(validator, block))
            {
                memset(dst, 0, copySize);
            }
            else
            {
                byte* source = ((byte*)((nint)tagData + (int)(block * 16u)));
                memcpy(dst, source, copySize);
            }
            dstSize = (dstSize - copySize);
            if (dstSize == 0)
            {
                break;
            }
            dst = ((byte*)((nint)dst + (int)copySize));
            blockCount = (blockCount - 1);
            block = block + 1;
        }
    }
}
