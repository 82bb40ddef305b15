using System;

namespace SPDisposeCheck
{
    /// <summary>
    /// Marks a method (for one SPDisposeCheck ID, or all with 999) or a whole module that the dispose checker skips.
    /// Disposablizer finds it by its full name and reads the ID from the first argument.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Module | AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class SPDisposeCheckIgnoreAttribute : Attribute
    {
        public SPDisposeCheckIgnoreAttribute(int id, string reason)
        {
        }
    }
}
