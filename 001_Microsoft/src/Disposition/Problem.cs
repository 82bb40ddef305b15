namespace Disposition
{
    /// <summary>
    /// One finding of the dispose checker: the SPDisposeCheck ID, where it was found and the statement that caused it.
    /// </summary>
    public class Problem
    {
        public string ID;
        public string Module;
        public string Method;
        public string Assignment;
        public string Source;
        public int Line;
        public string Notes;
    }
}
