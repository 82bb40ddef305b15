namespace Microsoft.Introspector
{
    using System;

    /// <summary>
    ///     One finding of a check item: where it was found and what the reviewer is told.
    /// </summary>
    public class Violation
    {
        public string Module;
        public string Type;
        public string Member;
        public string Statement;
        public string Source;
        public int Line;
        public string Comments;
    }
}
