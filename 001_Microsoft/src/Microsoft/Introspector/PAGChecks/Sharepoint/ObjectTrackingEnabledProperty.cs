/*
 * Flags SharePoint LINQ DataContext usage in traced methods. InspectMethod walks each method trace
 * twice. The first pass covers assignments and reports any that set ObjectTrackingEnabled, on a
 * member declared by Microsoft.SharePoint.Linq.DataContext, to a value whose text is TRUE in any
 * case. The second pass covers object instances and reports a type inheriting DataContext only
 * while the violation list is still empty. Check runs the scan, appends reviewer Comment1 when any
 * violation exists, and returns the instance itself.
 */
using System;
using System.Linq;
using Microsoft.Introspector;
using System.Compiler;

namespace Microsoft.Introspector.PAGChecks.Sharepoint
{
    [CheckItemStatusAttribute(Microsoft.Introspector.CheckItemStatus.MoreBetaTesting)]
    [MexEnabledAttribute(true)]
    /// <summary>
    /// This checkitem detects violation where 'ObjectTrackingEnabled' is set to true for any data context type. If any violation is not found, then it detects if data context is being used or not.
    /// </summary>
    class ObjectTrackingEnabledProperty : CheckItem
    {
        /// <summary>
        /// This name is compared exactly against the declaring type of an assigned member, but
        /// IsDataContextType uses it as a base type. So instances of derived contexts count, while
        /// an assignment must bind to a member declared on this type itself.
        /// </summary>
        private const string DATA_CONTEXT = "Microsoft.SharePoint.Linq.DataContext";

        public ObjectTrackingEnabledProperty() : base("ObjectTrackingEnabledProperty") { }

        public override CheckItem Check(Project project)
        {
            Reset();
            
            InspectMethod(project);            
            if (Violations.Count > 0)
                Comments.Append(ReviewerComments["Comment1"]);
            return this;
        }

        private void InspectMethod(Project project)
        {
            Violation Violation;
            foreach (Project.MethodTrace method in project.MethodTraces.Values)
            {
                foreach (AssignmentStatement assignment in method.Assignments)
                {
                    MemberBinding targetProperty = assignment.Target as MemberBinding;
                    // The source text is upper-cased and trimmed before the comparison, so "true"
                    // and " True " both match.
                    if (targetProperty != null && targetProperty.BoundMember.DeclaringType.FullName.Equals(DATA_CONTEXT) && targetProperty.BoundMember.Name.ToString().Equals("ObjectTrackingEnabled") && assignment.Source.ToString().ToUpper().Trim().Equals("TRUE"))
                    {
                        Violation = new Violation
                        {
                            Module = method.Module.Name,
                            Type = method.Method.DeclaringType.FullName,
                            Member = method.Method.FullName,
                            Statement = Project.PrintNode(assignment),
                            Source = project.GetSourceDocument(assignment),
                            Line = project.GetSourceLine(assignment),
                            Comments = GetFormattedViolationComments("Comment1", targetProperty.BoundMember.DeclaringType.FullName)
                        };
                        Violations.Add(Violation);
                    }
                }

                foreach (Project.ObjectInstance objInstance in method.ObjectInstances)
                {
                    // The Count test makes instance reports a fallback. Once the list holds any
                    // entry, whether from an assignment or from an earlier instance, no further
                    // instance entries are added, so at most one Comment2 violation is recorded in
                    // a pass. An assignment found in a later method is still added after it.
                    if (IsDataContextType(objInstance.Type) && Violations.Count <= 0)
                    {
                        Violation = new Violation
                        {
                            Module = method.Module.Name,
                            Type = objInstance.Type.FullName,
                            Member = objInstance.MethodTrace.Method.FullName,
                            Statement = Project.PrintNode(objInstance.ObjectNode),
                            Source = project.GetSourceDocument(objInstance.ObjectNode),
                            Line = project.GetSourceLine(objInstance.ObjectNode),
                            Comments = GetFormattedViolationComments("Comment2", objInstance.Type.FullName)
                        };
                        Violations.Add(Violation);
                    }
                }
            }
        }

        /// <summary>
        /// This is true for any type that Project.TypeInherits reports as inheriting the
        /// DataContext name, including the type itself if that method counts it.
        /// </summary>
        private bool IsDataContextType(TypeNode type)
        {
            return Project.TypeInherits(type, DATA_CONTEXT);
        }
    }
}
