using System;

internal partial class Module1
{
    internal static unsafe void ProcessBasicRequest(ralrerexSpyroTag* tag)
    {
        throw new NotImplementedException("issue 4: loading a figure");
    }

    internal static unsafe ralrerexSpyroTag.StateMachineEvent StartRead(ralrerexSpyroTag* tag)
    {
        throw new NotImplementedException("issue 4: loading a figure");
    }

    internal static unsafe ralrerexSpyroTag.StateMachineEvent ProcessTagPresence(ralrerexSpyroTag* tag)
    {
        throw new NotImplementedException("issue 4: loading a figure");
    }

    internal static unsafe void HandlePresenceCheck(ralrerexSpyroTag* tag)
    {
        throw new NotImplementedException("issue 4: loading a figure");
    }

    internal static unsafe void HandleEncryptionFlag(ralrerexSpyroTag* tag)
    {
        throw new NotImplementedException("issue 4: loading a figure");
    }

    internal static unsafe void HandleRetryState(ralrerexSpyroTag* tag)
    {
        throw new NotImplementedException("issue 4: loading a figure");
    }
}
