namespace Microsoft.Introspector
{
    using System;

    /// <summary>
    ///		Attribute to mark the rule classes that are run when analysis is restricted to MEX enabled check items
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public class MexEnabledAttribute : Attribute
    {
        protected bool _enabled;

        public MexEnabledAttribute(bool enabled)
        {
            _enabled = enabled;
        }
    }
}
