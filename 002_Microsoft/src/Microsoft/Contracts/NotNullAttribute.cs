namespace Microsoft.Contracts
{
    using System;

    /// <summary>
    ///     Marks a value that is never null.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = false)]
    public sealed class NotNullAttribute : Attribute
    {
    }
}
