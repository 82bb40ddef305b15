namespace IXVEVO.ImageAssistant.ImagePal.Common.TR
{
    /// <summary>
    /// Result of comparing one item of the target with the reference, stored as int in the "CompareResultType" column
    /// and matched by the CompareFilter row filters. The analysers write some states under other names than the filters,
    /// statistics and helpers read them: those names are aliases of the state they stand for (after the last member).
    /// BothSame, OnlyInBase, OnlyInTarget, BothDiff and BaseVersionLess are 1-5, the values the advisories (2, 3, 4) and the
    /// supported platforms' Family column (1-5) hold; TargetNotGood is 9, the certificates' yellow-bang filter.
    /// None is the value no compared row holds; Empty is the value of the filter that selects nothing.
    /// </summary>
    public enum CompareResultType
    {
        Empty = -1,
        None = 0,
        BothSame = 1,
        OnlyInBase = 2,
        OnlyInTarget = 3,
        BothDiff = 4,
        BaseVersionLess = 5,
        NotCompared = 6,
        OutOfDate = 7,
        YellowBang = 8,
        TargetNotGood = 9,
        GrayBang = 10,
        Warning,
        ActionRequired,
        FromKnowledgeBase,
        NoBase,
        NoTarget,
        Success,
        Error,
        Updated,
        RemoteInvalid,
        InBoth,
        MemoryAddition,
        MemoryRemoval,

        Lower = OutOfDate,
        VersionLess = OutOfDate,
        Matched = BothSame,
        Installed = BothSame,
        InTargetSameInRefImage = BothSame,
        Different = BothDiff,
        NewerThanReference = BothDiff,
        InTargetDiffInRefImage = BothDiff,
        NotInReference = OnlyInTarget,
        InTargetNotInRefImage = OnlyInTarget,
        NotInstalled = OnlyInBase,
        OnlyinSubset = OnlyInBase,
        BothDifferent = OnlyInBase,
        InRefImageNotInTarget = OnlyInBase,
        NotInstalledFromKnowledge = YellowBang,
        ProblemDevice = YellowBang
    }
}
