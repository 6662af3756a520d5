using System;

internal partial class Module1
{
    internal static unsafe ralrerexSpyroTag.StateMachineEvent ContinueStateMachine(ralrerexSpyroTag* tag, bool flag)
    {
        throw new NotImplementedException("issue 6: the rest of Module1");
    }

    internal static unsafe ralrerexSpyroTag.StateMachineEvent AdvanceKeyAttempt(ralrerexSpyroTag* tag, bool flag)
    {
        throw new NotImplementedException("issue 6: the rest of Module1");
    }

    internal static unsafe void UpdateDataArea(ralrerexSpyroTag* tag, ralrerexSpyroTag.DataType type, bool flag, int regionIndex, int area)
    {
        throw new NotImplementedException("issue 6: the rest of Module1");
    }

    internal static unsafe void RefreshAreaHeader(ralrerexSpyroTag* tag, int regionIndex, int area)
    {
        throw new NotImplementedException("issue 6: the rest of Module1");
    }

    internal static unsafe bool ValidateTagImage(ralrerexSpyroTag* tag, byte* image)
    {
        throw new NotImplementedException("issue 6: the rest of Module1");
    }

    internal static unsafe void FinishWriteState(ralrerexSpyroTag* tag)
    {
        throw new NotImplementedException("issue 6: the rest of Module1");
    }

    internal static unsafe bool CopyReadData(ralrerexSpyroTag* tag, uint offset, byte* memory, uint size)
    {
        throw new NotImplementedException("issue 6: the rest of Module1");
    }

    internal static unsafe void ProcessDecryptedReadState(ralrerexSpyroTag* tag)
    {
        throw new NotImplementedException("issue 6: the rest of Module1");
    }

    internal static unsafe void ProcessBlockState(ralrerexSpyroTag* tag)
    {
        throw new NotImplementedException("issue 6: the rest of Module1");
    }

    internal static unsafe void ProcessToyCodeState(ralrerexSpyroTag* tag)
    {
        throw new NotImplementedException("issue 6: the rest of Module1");
    }

    internal static unsafe void HandleActivePresence(ralrerexSpyroTag* tag)
    {
        throw new NotImplementedException("issue 6: the rest of Module1");
    }

    internal static unsafe void HandleRestoreState(ralrerexSpyroTag* tag)
    {
        throw new NotImplementedException("issue 6: the rest of Module1");
    }

    internal static unsafe void HandleReadPending(ralrerexSpyroTag* tag)
    {
        throw new NotImplementedException("issue 6: the rest of Module1");
    }

    internal static unsafe void HandleWriteReady(ralrerexSpyroTag* tag)
    {
        throw new NotImplementedException("issue 6: the rest of Module1");
    }

    internal static unsafe void HandleDataWrite(ralrerexSpyroTag* tag)
    {
        throw new NotImplementedException("issue 6: the rest of Module1");
    }

    internal static unsafe void HandleSectorValidation(ralrerexSpyroTag* tag)
    {
        throw new NotImplementedException("issue 6: the rest of Module1");
    }

    internal static unsafe void HandleAccessMaskCheck(ralrerexSpyroTag* tag)
    {
        throw new NotImplementedException("issue 6: the rest of Module1");
    }

    internal static unsafe void zu(ralrerexSpyroTag* tag)
    {
        throw new NotImplementedException("issue 6: the rest of Module1");
    }

    internal static unsafe void yw(ralrerexSpyroTag* tag, int regionIndex, int area, bool flag)
    {
        throw new NotImplementedException("issue 6: the rest of Module1");
    }

    internal static unsafe void RunTwoStateCase(ralrerexRfidTag* tag, ralrerexRfidTag.Presence first, ralrerexRfidTag.Presence last, params ralrerexRfidTag.Presence[] expected)
    {
        throw new NotImplementedException("issue 6: the rest of Module1");
    }

    internal static unsafe void RunThreeStateCase(ralrerexRfidTag* tag, ralrerexRfidTag.Presence first, ralrerexRfidTag.Presence second, ralrerexRfidTag.Presence last, params ralrerexRfidTag.Presence[] expected)
    {
        throw new NotImplementedException("issue 6: the rest of Module1");
    }

    internal static unsafe void RunFourStateCase(ralrerexRfidTag* tag, ralrerexRfidTag.Presence first, ralrerexRfidTag.Presence second, ralrerexRfidTag.Presence third, ralrerexRfidTag.Presence last, params ralrerexRfidTag.Presence[] expected)
    {
        throw new NotImplementedException("issue 6: the rest of Module1");
    }

    internal static unsafe void MultiplyUInt(Numerics.LargeInt* value, uint radix)
    {
        throw new NotImplementedException("issue 6: the rest of Module1");
    }

    internal static unsafe uint DivideUInt(Numerics.LargeInt* value, uint radix)
    {
        throw new NotImplementedException("issue 6: the rest of Module1");
    }

    internal static unsafe int GetSpyroCharIndex(sbyte c)
    {
        throw new NotImplementedException("issue 6: the rest of Module1");
    }

    internal static unsafe bool ApplyUpdateCodes(ralrerexSpyroUpdateCodes* codes, ralrerexSpyroUpdateCodes.Data* data, uint key, bool clamp)
    {
        throw new NotImplementedException("issue 6: the rest of Module1");
    }

    internal static unsafe int GetRegionValue(int regionIndex)
    {
        throw new NotImplementedException("issue 6: the rest of Module1");
    }
}
