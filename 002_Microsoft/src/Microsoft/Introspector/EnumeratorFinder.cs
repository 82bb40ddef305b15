/*
 * Finds how a foreach-style enumerator loop is built in one method: the object whose GetEnumerator
 * result initialises the given enumerator variable, and the variable and type that receive its
 * Current value. The whole traversal runs inside the constructor, so the three Get methods can be
 * called as soon as the object exists. While a statement is visited, its node is held in
 * currentStatement. The MemberBinding and MethodCall overrides read it to decide whether a match
 * belongs to a local declaration, and record what they find in the processing fields.
 */
namespace Microsoft.Introspector
{
    using System;
    using System.Compiler;

    #region "Enumerator Finder class"
    /// <summary>
    /// This class makes a complete pass over the method looking for the 
    /// pattern of loop for a Collection Enumerator
    /// 
    /// enumerator e = source.GetEnumerator();
    /// ..............
    /// while ( e.MoveNext() )
    /// {
    ///		target = (EnumeratedType)e.Current;
    ///		.......................
    ///	}
    /// </summary>
    public class EnumeratorFinder : StandardVisitor
    {
        #region "Parameter Members"
        /// <summary>
        /// Kept alongside the other parameters; the traversal itself is started on the
        /// constructor's argument.
        /// </summary>
        Method _method;
        /// <summary>
        /// The enumerator variable; it is matched by node identity in VisitMemberBinding and by
        /// local name in VisitMethodCall.
        /// </summary>
        Node _enumeratorVariable;
        #endregion "Parameter Members"

        #region "Processing Members"
        /// <summary>
        /// Null whenever the visitor is outside an assignment, local declaration or expression
        /// statement, so matches found elsewhere are ignored.
        /// </summary>
        Statement currentStatement;
        /// <summary>
        /// Set only when the matching call sits in a local declaration of the enumerator variable;
        /// the Get methods fall back on its type when no target was recorded.
        /// </summary>
        Expression enumeratorSourceObject;
        /// <summary>
        /// Holds the last LocalDeclaration that read Current, so the declaration itself rather than
        /// a plain variable node is stored.
        /// </summary>
        Node enumeratorTargetVariable;
        string enumeratorTargetType;
        #endregion "Processing Members"

        #region "Constructor"
        /// <summary>
        /// Constructor for EnumeratorFinder
        /// </summary>
        /// <param name="enumeratorVariable"></param>
        /// <param name="method"></param>
        public EnumeratorFinder(Node enumeratorVariable, Method method)
        {
            // The fields must be set before VisitMethod, because the overrides read
            // _enumeratorVariable during the traversal.
            _method = method;
            _enumeratorVariable = enumeratorVariable;
            VisitMethod(method);
        }
        #endregion "Constructor"

        #region "Overridden Methods"

        /// <summary>
        /// Overridden method - tracks the statement currently being visited
        /// </summary>
        /// <param name="assignment"></param>
        /// <returns></returns>
        public override Statement VisitAssignmentStatement(AssignmentStatement assignment)
        {
            // Each statement override clears currentStatement in finally, even if the base visit
            // throws, so later members are not attributed to a finished statement.
            try
            {
                this.currentStatement = assignment;
                return base.VisitAssignmentStatement(assignment);
            }
            finally
            {
                this.currentStatement = null;
            }
        }

        /// <summary>
        /// Overridden method - tracks the statement currently being visited
        /// </summary>
        /// <param name="localDeclarations"></param>
        /// <returns></returns>
        public override Statement VisitLocalDeclarationsStatement(LocalDeclarationsStatement localDeclarations)
        {
            try
            {
                this.currentStatement = localDeclarations;
                return base.VisitLocalDeclarationsStatement(localDeclarations);
            }
            finally
            {
                this.currentStatement = null;
            }
        }

        /// <summary>
        /// Overridden method - tracks the statement currently being visited
        /// </summary>
        /// <param name="statement"></param>
        /// <returns></returns>
        public override Statement VisitExpressionStatement(ExpressionStatement statement)
        {
            try
            {
                this.currentStatement = statement;
                return base.VisitExpressionStatement(statement);
            }
            finally
            {
                this.currentStatement = null;
            }
        }

        /// <summary>
        /// Overriden method looks for MemberBindings with form .Current to figure out the 
        /// target of the enumerator
        /// </summary>
        /// <param name="memberBinding"></param>
        /// <returns></returns>
        public override Expression VisitMemberBinding(MemberBinding memberBinding)
        {
            if (this.currentStatement != null)
            {
                // Only reads of Current on the enumerator variable itself are considered.
                if (memberBinding.BoundMember.Name.ToString() == "Current")
                {
                    if (memberBinding.TargetObject == _enumeratorVariable)
                    {
                        // Assignment and expression statements are recognised but record nothing;
                        // only declarations such as "Customer c = (Customer)e.Current" yield a
                        // target.
                        switch (this.currentStatement.NodeType)
                        {
                            case NodeType.AssignmentStatement:
                                break;
                            case NodeType.ExpressionStatement:
                                break;
                            case NodeType.LocalDeclarationsStatement:
                                foreach (LocalDeclaration localDecl in ((LocalDeclarationsStatement)this.currentStatement).Declarations)
                                {
                                    // With several declarations in one statement, each overwrites
                                    // the previous one, so the last declaration wins.
                                    enumeratorTargetVariable = localDecl as Node;
                                    enumeratorTargetType = localDecl.InitialValue.Type.FullName;
                                }
                                break;
                        }
                    }
                }
            }
            return base.VisitMemberBinding(memberBinding);
        }

        /// <summary>
        /// Overriden method looks for calls to GetEnumerator and Current to figure out the 
        /// source of the enumerator
        /// </summary>
        /// <param name="call"></param>
        /// <returns></returns>
        public override Expression VisitMethodCall(MethodCall call)
        {
            // get member being bound
            MemberBinding binding = (MemberBinding)call.Callee;
            Member boundMember = binding.BoundMember;

            // The GetEnumerator and Current branches do the same thing: both take the callee's
            // target object as the source.
            if (boundMember.Name.ToString() == "GetEnumerator")
            {
                if (this.currentStatement is LocalDeclarationsStatement)
                {
                    if (_enumeratorVariable is Local)
                    {
                        // Declarations are matched to the enumerator by name string, not by node,
                        // so any local declared with the same name counts as a match.
                        foreach (LocalDeclaration localDecl in ((LocalDeclarationsStatement)this.currentStatement).Declarations)
                            if (localDecl.Name.ToString() == ((Local)_enumeratorVariable).Name.ToString())
                                enumeratorSourceObject = ((MemberBinding)call.Callee).TargetObject;
                    }
                }
            }
            else if (boundMember.Name.ToString() == "Current")
            {
                if (this.currentStatement is LocalDeclarationsStatement)
                {
                    if (_enumeratorVariable is Local)
                    {
                        foreach (LocalDeclaration localDecl in ((LocalDeclarationsStatement)this.currentStatement).Declarations)
                            if (localDecl.Name.ToString() == ((Local)_enumeratorVariable).Name.ToString())
                                enumeratorSourceObject = ((MemberBinding)call.Callee).TargetObject;
                    }
                }
            }
            return base.VisitMethodCall(call);
        }

#endregion "Overridden Methods"

        #region "Exposed Methods"
        /// <summary>
        /// Returns the Source enumerable in the ForEach statement
        /// </summary>
        /// <returns></returns>
        public string GetForEachSourceEnumerable()
        {
            // Returns an empty string, not null, when no source was found.
            if ( enumeratorSourceObject != null)
                return Project.PrintNode(enumeratorSourceObject);
            return "";
        }

        /// <summary>
        /// Returns the target variable in the ForEach statement
        /// </summary>
        /// <returns></returns>
        public string GetForEachTargetVariable()
        {
            if (enumeratorTargetVariable != null)
            {
                // A recorded declaration gives its bare name; any other node is printed by
                // Project.PrintNode.
                if (enumeratorTargetVariable is LocalDeclaration)
                    return ((LocalDeclaration)enumeratorTargetVariable).Name.ToString();
                else
                    return Project.PrintNode(enumeratorTargetVariable);
            }
            else if (this.enumeratorSourceObject != null)
            {
                // With no recorded target, a name is made from the last dotted segment of a type
                // name plus "1". For example, a source with template argument "MyApp.Customer"
                // gives "Customer1".
                if(this.enumeratorSourceObject.Type.IsGeneric == true)
                {
                    // LastIndexOf returns -1 when the name has no dot, so the whole name is kept.
                    if (this.enumeratorSourceObject.Type.TemplateArguments.Count > 0)
                        return this.enumeratorSourceObject.Type.TemplateArguments[0].FullName.Substring(this.enumeratorSourceObject.Type.TemplateArguments[0].FullName.LastIndexOf(".")+1) + "1";
                    else if(this.enumeratorSourceObject.Type.NestedTypes != null && this.enumeratorSourceObject.Type.NestedTypes.Count > 0)
                        return this.enumeratorSourceObject.Type.NestedTypes[0].ConsolidatedTemplateArguments[0].FullName.Substring(this.enumeratorSourceObject.Type.NestedTypes[0].ConsolidatedTemplateArguments[0].FullName.LastIndexOf(".") + 1) + "1";
                }
                else
                {
                    // A non-generic source uses its own type, so "System.Collections.ArrayList"
                    // gives "ArrayList1".
                    return this.enumeratorSourceObject.Type.FullName.Substring(this.enumeratorSourceObject.Type.FullName.LastIndexOf(".") + 1) +"1";
                }
            }
            // Reached when nothing was found, and also when a generic source has neither template
            // arguments nor nested types.
            return string.Empty;
        }

        /// <summary>
        /// Returns the target type in the ForEach statement
        /// </summary>
        /// <returns></returns>
        public string GetForEachTargetType()
        {
            // Prefers the type recorded from a declaration's initial value; otherwise it returns
            // the source's full type name, which is the collection's type, not the element's.
            if (!string.IsNullOrEmpty(enumeratorTargetType))
                return enumeratorTargetType;
            else if (this.enumeratorSourceObject != null)
                return this.enumeratorSourceObject.Type.FullName;
            return string.Empty;
        }
        #endregion "Exposed Methods"
    }
    #endregion "Enumerator Finder class"
}
