namespace Microsoft.Contracts
{
    using System;

    /// <summary>
    ///     The guard of an object's frame, as returned by a FrameGuardGetter.
    /// </summary>
    public class Guard
    {
    }
}
