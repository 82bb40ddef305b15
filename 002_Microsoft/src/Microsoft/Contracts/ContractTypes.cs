/*
 * Declares delegate signatures and enums with no behavior of their own. Each enum member has an
 * explicit number, so values stay the same if members are reordered, and Mutability is marked
 * Serializable so its values can go through .NET serialization.
 */
namespace Microsoft.Contracts
{
    using System;

    public delegate bool CheckInvariantDelegate(bool throwException);

    [return: NotNull]
    public delegate Guard FrameGuardGetter(object o);

    public delegate void GuardThreadStart();

    public delegate void InitGuardSetsDelegate();

    public delegate bool InvariantHoldsDelegate();

    public delegate bool ThreadConditionDelegate();

    [Serializable]
    public enum Mutability
    {
        Unspecified = 0,
        Immutable = 1,
        Mutable = 2,
        HasInitializationPhase = 3
    }

    public enum SharingMode
    {
        Unshared = 0,
        LockProtected = 1,
        Immutable = 2
    }

    public enum ThreadActivity
    {
        None = 0,
        Reading = 1,
        Writing = 2
    }

    public enum ThreadCapability
    {
        None = 0,
        Readable = 1,
        Writable = 2
    }
}
