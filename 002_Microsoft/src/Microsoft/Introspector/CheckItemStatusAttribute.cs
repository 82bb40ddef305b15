namespace Microsoft.Introspector
{
    using System;


    #region " CheckItemStatusAttribute Class "
    /// <summary>
    ///		Attribute to mark the rule class based on its status -
    ///		InvalidValue, Implemented, NotImplemented, InvalidClient 
    /// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public class CheckItemStatusAttribute : Attribute
    {
        #region " Members "
            /// <summary>
            /// Holds the status given to the constructor. The public Status setter can replace it
            /// later, so a reader may see a value other than the one in the attribute declaration.
            /// </summary>
            protected CheckItemStatus _status;
        #endregion " Members "

        #region "Constructor"
            /// <summary>
            /// Initializes a new instance of the <see cref="CheckItemStatusAttribute"/> class.
            /// </summary>
            /// <param name="status">The status.</param>
            public CheckItemStatusAttribute(CheckItemStatus status)
            {
                _status = status;
            }
        #endregion "Constructor"

        #region "Properties"
            /// <summary>
            /// Gets or sets the status.
            /// </summary>
            /// <value>The status.</value>
            public CheckItemStatus Status
            {
                get{ return _status ; }
                // The attribute is not inherited and a class can carry at most one, so each rule
                // class states its own status.
                set{ _status = value ; }
            }
        #endregion "Properties"
    }
    #endregion " CheckItemStatusAttribute Class "
}
