using System;

internal partial class Module1
{
    internal static unsafe void UpdateDriver(ralrerexPortalDriver_V2* driver, float seconds)
    {
        throw new NotImplementedException("issue 3: the portal driver");
    }

    internal static unsafe void ReadDriver(ralrerexPortalDriver_V2* driver, sbyte* buffer, uint size)
    {
        throw new NotImplementedException("issue 3: the portal driver");
    }

    internal static unsafe uint WriteDriver(ralrerexPortalDriver_V2* driver, sbyte* buffer, uint size)
    {
        throw new NotImplementedException("issue 3: the portal driver");
    }

    internal static unsafe void SetStateWithTimeout(ralrerexPortalDriver_V2* driver, int newState, int timeoutState, uint timeout)
    {
        throw new NotImplementedException("issue 3: the portal driver");
    }

    internal static unsafe void ralrerexPortalAlgorithms_DecryptTagBlock(byte* block, uint blockIndex, byte* headerBlocks)
    {
        throw new NotImplementedException("issue 3: the portal driver");
    }
}
