namespace IXVEVO.ImageAssistant.ImagePal.Common.TR
{
    /// <summary>
    /// Result of comparing one item of the target with the reference, stored as int in the "CompareResultType" column
    /// and matched by the CompareFilter row filters, so each name has its own value.
    /// None is the value no compared row holds; Empty is the value of the filter that selects nothing.
    /// </summary>
    public enum CompareResultType
    {
        Empty = -1,
        None = 0,
        NotCompared,
        OnlyInBase,
        OnlyInTarget,
        BothSame,
        BothDiff,
        OutOfDate,
        YellowBang,
        GrayBang,
        Warning,
        ActionRequired,
        FromKnowledgeBase,
        NoBase,
        NoTarget,
        Success,
        Error,
        Updated,
        Installed,
        NotInstalled,
        NotInstalledFromKnowledge,
        NotInReference,
        NewerThanReference,
        Matched,
        Different,
        Lower,
        RemoteInvalid,
        TargetNotGood,
        InBoth,
        MemoryAddition,
        MemoryRemoval,
        OnlyinSubset,
        BothDifferent,
        BaseVersionLess
    }
}
