/*
 * Finds SharePoint objects that code creates without disposing, or disposes when it should not,
 * and reports each one as a Problem tagged with an SPDisposeCheckID. Check loads a module, or
 * every .dll and .exe under a path. It drops modules that lack a microsoft.sharepoint reference,
 * carry the ignore attribute or declare system. or microsoft. namespaces, and walks the rest with
 * the System.Compiler visitor. The visit fills one MethodTrace per method with its assignments,
 * statements, Dispose or Close calls and ObjectInstances, and reports some patterns at once.
 * ProcessMethodTraces then matches instances against dispose calls gathered from all visited
 * methods, so it must run last, and none of this state is cleared between Check calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Globalization;

using System.Compiler;

namespace Disposition
{
    /// <summary>
    /// Instance fields carry the state between the two passes: the visit callbacks write
    /// currentMethodTrace, MethodTraces and DisposeCalls, and the Process and Validate methods read
    /// them after the walk. Because DisposeCalls spans every module this instance visits, a dispose
    /// call found in one module can satisfy an instance recorded in another.
    /// </summary>
    internal class Disposablizer : StandardVisitor
    {

        /// <summary>
        /// One value produced by an assignment whose source is a construction, call or cast, as
        /// seen inside one method. The type flags are fixed in the constructor from the source's
        /// static type. Disposed, DisposeMethodCall and Returned are filled in later by VisitReturn
        /// and ProcessMethodTraces.
        /// </summary>
        public class ObjectInstance {

            public int UniqueKey;
            public MethodTrace MethodTrace;
            public bool Disposable;
            public bool ServicedComponent;
            public bool SPObject;
            public bool SPDisposable;
            /// <summary>
            /// Rule ID chosen by TryGetSPId from the expression that produced the value. It keeps
            /// the enum default SPDisposeCheckID_000 when IsSPObject rejects the type or no pattern
            /// matches, and the report filters treat ID 0 as undocumented.
            /// </summary>
            public SPDisposeCheckID SPId;
            public TypeNode Type;
            /// <summary>
            /// Every assignment through which this value is known to travel, starting with the
            /// initial one. VisitReturn appends the copies found by GetAssignments, and
            /// ProcessMethodTraces treats a Dispose or Close on the target or source of any of them
            /// as disposing this value. Appending at each Return can add the same assignment more
            /// than once, which leaves the Exists checks that read the list unchanged.
            /// </summary>
            public List<AssignmentStatement> RelatedAssignments = new List<AssignmentStatement>();
            /// <summary>
            /// Set by ProcessMethodTraces when a matching Dispose or Close call is found in
            /// DisposeCalls; false until that pass runs.
            /// </summary>
            public bool Disposed;
            /// <summary>
            /// The matched dispose call. ValidateDisposeCall and ValidateDisposeCalls compare it by
            /// UniqueKey with the method's own dispose statements, which separates calls already
            /// tied to an instance from unclaimed ones.
            /// </summary>
            public MethodCall DisposeMethodCall;
            public AssignmentStatement InitialAssignment;
            public List<Node> RelatedNodes = new List<Node>();
            /// <summary>
            /// Set in VisitReturn when a return hands back a node that is the target of one of
            /// RelatedAssignments. ProcessMethodTraces only adds an explanatory note for it and
            /// still reports the instance.
            /// </summary>
            public Boolean Returned;
            public Boolean V1;

            /// <summary>
            /// Fills every flag from the assignment's source type at the moment the assignment is
            /// visited. ObjectInstances.Add runs after this constructor returns, so the new
            /// instance is not yet in methodTrace.ObjectInstances while TryGetSPId scans that list.
            /// </summary>
            public ObjectInstance(AssignmentStatement assignment, MethodTrace methodTrace, Boolean v1) {
                UniqueKey = assignment.Source.UniqueKey;
                MethodTrace = methodTrace;
                Disposable = IsDisposable(assignment.Source.Type);
                ServicedComponent = IsServicedComponent(assignment.Source.Type);
                V1 = v1;
                // The assignment inside the condition stores SPObject and tests it at once. Only
                // values of the types IsSPObject accepts get a rule ID and become SPDisposable;
                // every other value keeps both flags false and is passed over by
                // ProcessMethodTraces.
                if (SPObject = IsSPObject(assignment.Source.Type)) {
                    SPId = TryGetSPId(assignment, methodTrace);
                    SPDisposable = true;
                }
                Type = assignment.Source.Type;
                InitialAssignment = assignment;
                RelatedAssignments.Add(assignment);
            }

            /// <summary>
            /// Picks the rule ID for the way the value was obtained by comparing the full name of
            /// the called constructor or method with fixed strings. Constructions and ordinary
            /// calls are matched directly, while casts are traced back through an earlier instance
            /// in the same method. Anything unmatched falls through to SPDisposeCheckID_000.
            /// </summary>
            private SPDisposeCheckID TryGetSPId(AssignmentStatement assignment, MethodTrace methodTrace) {

                switch (assignment.Source.NodeType) {
                    case NodeType.Construct:
                        if (assignment.Source is Construct) {
                            // Each constructor is listed twice, once spelled with #ctor and once
                            // with .ctor after the type name, so either spelling of the
                            // constructor in FullName matches. Example: new SPSite with a
                            // System.String argument gives 110, and new SPSiteAdministration with
                            // a System.Guid argument gives 250.
                            if (((assignment.Source as Construct).Constructor as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPSite.#ctor(System.Guid)" || 
                                ((assignment.Source as Construct).Constructor as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPSite..ctor(System.Guid)" || 
                                ((assignment.Source as Construct).Constructor as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPSite.#ctor(System.String)" || 
                                ((assignment.Source as Construct).Constructor as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPSite..ctor(System.String)" ||
                                ((assignment.Source as Construct).Constructor as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPSite.#ctor(System.Guid,Microsoft.SharePoint.Administration.SPUrlZone)" ||
                                ((assignment.Source as Construct).Constructor as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPSite..ctor(System.Guid,Microsoft.SharePoint.Administration.SPUrlZone)" ||
                                ((assignment.Source as Construct).Constructor as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPSite.#ctor(System.Guid,Microsoft.SharePoint.SPUserToken)" ||
                                ((assignment.Source as Construct).Constructor as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPSite..ctor(System.Guid,Microsoft.SharePoint.SPUserToken)" ||
                                ((assignment.Source as Construct).Constructor as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPSite.#ctor(System.String,Microsoft.SharePoint.SPUserToken)" ||
                                ((assignment.Source as Construct).Constructor as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPSite..ctor(System.String,Microsoft.SharePoint.SPUserToken)" ||
                                ((assignment.Source as Construct).Constructor as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPSite.#ctor(System.Guid,Microsoft.SharePoint.Administration.SPUrlZone,Microsoft.SharePoint.SPUserToken)" ||
                                ((assignment.Source as Construct).Constructor as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPSite..ctor(System.Guid,Microsoft.SharePoint.Administration.SPUrlZone,Microsoft.SharePoint.SPUserToken)")
                                return SPDisposeCheckID.SPDisposeCheckID_110;
                            else if (((assignment.Source as Construct).Constructor as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.Administration.SPSiteAdministration.#ctor(System.Guid)" ||
                                ((assignment.Source as Construct).Constructor as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.Administration.SPSiteAdministration..ctor(System.Guid)" ||
                                ((assignment.Source as Construct).Constructor as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.Administration.SPSiteAdministration.#ctor(System.String)" ||
                                ((assignment.Source as Construct).Constructor as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.Administration.SPSiteAdministration..ctor(System.String)")
                                return SPDisposeCheckID.SPDisposeCheckID_250;
                        }
                        // A construction through any other constructor leaves the switch here and
                        // ends with ID 000.
                        break;
                    // All three call opcodes share one table keyed by the callee's full name
                    // including parameter types. For instance, SPSite.OpenWeb(System.String) maps
                    // to 120 and SPSite.get_RootWeb to 140.
                    case NodeType.Call:
                    case NodeType.Calli:
                    case NodeType.Callvirt:
                        if ((assignment.Source as MethodCall) != null) {
                            if (((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method != null) {
                                // The branches are tested top to bottom, and the first equal
                                // string returns its ID.
                                if (((((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.SPSite.OpenWeb"||
                                    (((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.SPSite.OpenWeb(System.Guid)" ||
                                    (((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.SPSite.OpenWeb(System.String)" ||
                                    (((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.SPSite.OpenWeb(System.String,System.Boolean)"||
                                    (((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.SPSite.OpenWeb()"))
                                        return SPDisposeCheckID.SPDisposeCheckID_120;
                                    else if (((((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.SPWebCollection.get_Item(System.Int32)"||
                                        (((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.SPWebCollection.get_Item(System.String)"  ||
                                        (((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.SPWebCollection.get_Item(System.Guid)"))
                                        return SPDisposeCheckID.SPDisposeCheckID_130;
                                    else if ((((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.SPWebCollection.Add(System.String)" ||
                                        (((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.SPWebCollection.Add(System.String,System.String,System.String,System.UInt32,Microsoft.Sharepoint.SPWebTemplate,System.Boolean,System.Boolean)" ||
                                        (((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.SPWebCollection.Add(System.String,System.String,System.String,System.UInt32,System.String,System.Boolean,System.Boolean)")
                                        return SPDisposeCheckID.SPDisposeCheckID_150;
                                    else if ((((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.SPWeb.GetLimitedWebPartManager(System.String,System.Web.UI.WebControls.WebParts.PersonalizationScope)" ||
                                        (((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.SPFile.GetLimitedWebPartManager(System.Web.UI.WebControls.WebParts.PersonalizationScope)")
                                        return SPDisposeCheckID.SPDisposeCheckID_160;
                                    else if ((((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.SPWebCollection.Add(System.String)" ||
                                        (((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.SPWebCollection.Add(System.String,System.String,System.String,System.UInt32,Microsoft.SharePoint.SPWebTemplate,System.Boolean,System.Boolean)" ||
                                        (((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.SPWebCollection.Add(System.String, System.String,System.String,System.UInt32,System.String,System.Boolean,System.Boolean)")
                                        return SPDisposeCheckID.SPDisposeCheckID_190;
                                    else if (((((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.Administration.SPSiteCollection.get_Item(System.Int32)" || 
                                        (((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.Administration.SPSiteCollection.get_Item(System.String)" ))
                                        return SPDisposeCheckID.SPDisposeCheckID_230;
                                    else if (((((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.Administration.SPSiteCollection.Add(System.String,System.String,System.String)" ||
                                        (((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.Administration.SPSiteCollection.Add(System.String,System.String,System.String,System.UInt32,System.String,System.String,System.String,System.String)" || 
                                        (((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.Administration.SPSiteCollection.Add(System.String,System.String,System.String,System.UInt32,System.String,System.String, System.String,System.String,System.String,System.String,System.String)" ||
                                        (((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.Administration.SPSiteCollection.Add(System.String,System.String,System.String,System.UInt32,System.String,System.String,System.String,System.String,System.String,System.String,System.String,System.Boolean)" || 
                                        (((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.Administration.SPSiteCollection.Add(System.String,System.String,System.String,System.UInt32,System.String,System.String,System.String,System.String,System.String,System.String,System.String,System.String)"))
                                        return SPDisposeCheckID.SPDisposeCheckID_240;
                                    else if ((((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.WebControls.ContextSelector`1<Microsoft.SharePoint.Administration.SPSiteAdministration>.get_CurrentItem")
                                        return SPDisposeCheckID.SPDisposeCheckID_260;
                                    else if ((((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.Publishing.PublishingWebCollection.Add(System.String)" || 
                                        (((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.Publishing.PublishingWebCollection.Add(System.String,System.UInt32,System.String)" )
                                        return SPDisposeCheckID.SPDisposeCheckID_310;
                                    else if ((((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.Publishing.PublishingWeb.GetVariation(Microsoft.SharePoint.Publishing.VariationLabel)" )
                                        return SPDisposeCheckID.SPDisposeCheckID_320;
                                    else if ((((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.Office.Server.UserProfiles.UserProfile.get_PersonalSite" )
                                        return SPDisposeCheckID.SPDisposeCheckID_400;
                                    else if ((((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.Portal.SiteData.AreaManager.GetArea(Microsoft.SharePoint.Portal.PortalContext,System.Guid)" )                        
                                        return SPDisposeCheckID.SPDisposeCheckID_500;
                                    else if ((((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.SPSite.get_RootWeb")
                                        return SPDisposeCheckID.SPDisposeCheckID_140;
                                    else if ((((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.SPWeb.get_ParentWeb")
                                        return SPDisposeCheckID.SPDisposeCheckID_170;
                                }
                            }
                        break;
                    // Handles a cast whose operand is a call made on a local. The ID depends on
                    // how that local was first filled, so the earlier instance whose initial
                    // target is a local of the same name is looked up.
                    case NodeType.Castclass:
                        if (assignment.Source is BinaryExpression) {
                            if ((assignment.Source as BinaryExpression).Operand1 is MethodCall) {
                                if (((((assignment.Source as BinaryExpression).Operand1 as MethodCall).Callee as MemberBinding).TargetObject as Local) != null) {
                                    String localName = (((((assignment.Source as BinaryExpression).Operand1 as MethodCall).Callee as MemberBinding).TargetObject as Local).Name).ToString();
                                    // Scans the instances recorded earlier in this method in
                                    // order; the current instance is not in the list yet. Locals
                                    // are compared by the text of their names. The first instance
                                    // that matches the name and also hits a known pattern returns
                                    // its ID, and a name match with no pattern lets the scan
                                    // continue.
                                    for( int i = 0; i < methodTrace.ObjectInstances.Count; i++) {
                                        if ( (methodTrace.ObjectInstances[i].InitialAssignment.Target as Local) != null ){
                                            if ( (methodTrace.ObjectInstances[i].InitialAssignment.Target as Local).Name.ToString() == localName ){
                                                if (methodTrace.ObjectInstances[i].InitialAssignment.Source as MethodCall != null){
                                                    // The local was filled by a call made on the result
                                                    // of another call, and that inner callee decides:
                                                    // get_Webs gives 180, GetPublishingWebs 300, and
                                                    // get_AllWebs or GetSubwebsForCurrentUser 130.
                                                    // Example: local e is assigned from
                                                    // site.get_AllWebs().M() for any method M, so a
                                                    // later cast of e.N() yields 130.
                                                    if (((methodTrace.ObjectInstances[i].InitialAssignment.Source as MethodCall).Callee as MemberBinding).TargetObject as MethodCall != null) {
                                                        if (((((methodTrace.ObjectInstances[i].InitialAssignment.Source as MethodCall).Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPWeb.get_Webs")
                                                            return SPDisposeCheckID.SPDisposeCheckID_180;
                                                        else if (((((methodTrace.ObjectInstances[i].InitialAssignment.Source as MethodCall).Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.Publishing.PublishingWeb.GetPublishingWebs")
                                                            return SPDisposeCheckID.SPDisposeCheckID_300;
                                                        else if(((((methodTrace.ObjectInstances[i].InitialAssignment.Source as MethodCall).Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPSite.get_AllWebs")
                                                            return SPDisposeCheckID.SPDisposeCheckID_130;
                                                        else if (((((methodTrace.ObjectInstances[i].InitialAssignment.Source as MethodCall).Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPWeb.GetSubwebsForCurrentUser"){
                                                            return SPDisposeCheckID.SPDisposeCheckID_130;
                                                        }
                                                    } else if ((((methodTrace.ObjectInstances[i].InitialAssignment.Source as MethodCall).Callee as MemberBinding).TargetObject as Local) != null ||
                                                               (((methodTrace.ObjectInstances[i].InitialAssignment.Source as MethodCall).Callee as MemberBinding).TargetObject as MemberBinding) != null ) {
                                                        if (((methodTrace.ObjectInstances[i].InitialAssignment.Source as MethodCall).Callee as MemberBinding).TargetObject.Type.FullName.ToString() == "Microsoft.SharePoint.Administration.SPSiteCollection")
                                                            return SPDisposeCheckID.SPDisposeCheckID_230;
                                                        else if (((methodTrace.ObjectInstances[i].InitialAssignment.Source as MethodCall).Callee as MemberBinding).TargetObject.Type.FullName.ToString() == "Microsoft.SharePoint.Publishing.PublishingWebCollection")
                                                            return SPDisposeCheckID.SPDisposeCheckID_300;
                                                        else if (((methodTrace.ObjectInstances[i].InitialAssignment.Source as MethodCall).Callee as MemberBinding).TargetObject.Type.FullName.ToString() == "Microsoft.SharePoint.SPWebCollection")
                                                            return SPDisposeCheckID.SPDisposeCheckID_130;
                                                    }
                                                
                                                }
                                            }
                                        }
                                    }
                                }
                                
                            } 
                        }
                        break;
                    default:
                        break;
                }

                // Reached for any source kind not handled above and for every pattern that did not
                // match.
                return SPDisposeCheckID.SPDisposeCheckID_000;
            }

        }

        public class SPDisposeCheck {

        }

        /// <summary>
        /// Everything recorded about one method, keyed in MethodTraces by the method's UniqueKey.
        /// The visitor appends to the lists in visiting order and ProcessMethodTraces reads them
        /// afterwards. A trace can also be created for a called method that is never visited, and
        /// its lists then stay empty.
        /// </summary>
        public class MethodTrace {

            public int UniqueKey;
            public Module Module;
            public Method Method;
            /// <summary>
            /// All assignment statements of the method in visiting order. GetAssignments searches
            /// this list for copies of a value.
            /// </summary>
            public List<AssignmentStatement> Assignments = new List<AssignmentStatement>();
            /// <summary>
            /// Instances created by VisitAssignmentStatement; ProcessMethodTraces skips a trace
            /// that has none.
            /// </summary>
            public List<ObjectInstance> ObjectInstances = new List<ObjectInstance>();
            public List<String> SPPropCalls = new List<string>();
            public List<MethodCall> MethodCalls = new List<MethodCall>();
            /// <summary>
            /// Expression statements whose call targets a member named Dispose or Close, recorded
            /// by VisitExpressionStatement. Each entry's Expression is a MethodCall, which is why
            /// readers cast it directly.
            /// </summary>
            public List<ExpressionStatement> DisposeCalls = new List<ExpressionStatement>();
            /// <summary>
            /// Assignment and expression statements in visiting order; this is the sequence
            /// ChaseSPCalls walks.
            /// </summary>
            public List<Statement> Statements = new List<Statement>();
            public List<MethodTrace> ReturnsTo = new List<MethodTrace>();
            public List<Return> Returns = new List<Return>();

            /// <summary>
            /// Reads method.DeclaringType.DeclaringModule, so the method needs a declaring type.
            /// AddProblem later uses Module to name the .dll or .exe.
            /// </summary>
            public MethodTrace(Method method) {
                UniqueKey = method.UniqueKey;
                Module = method.DeclaringType.DeclaringModule;
                Method = method;
            }
        }

        /// <summary>
        /// Trace of the method being visited. VisitMethod sets it, and every other visit callback
        /// uses it to record statements and report problems.
        /// </summary>
        private MethodTrace currentMethodTrace;
        /// <summary>
        /// Statement that the expressions being visited belong to. VisitAssignmentStatement,
        /// VisitExpressionStatement and VisitBranch set it and VisitBlock clears it; other
        /// statement kinds leave the last value in place. VisitExpression, VisitMethodCall and
        /// VisitConstruct decide what a call means by inspecting this statement.
        /// </summary>
        private Statement currentStatement;
        /// <summary>
        /// Turns on Trace.WriteLine output. Once a Check call sets it to true, it stays true for
        /// later calls on the same instance.
        /// </summary>
        private Boolean Debug;
        /// <summary>
        /// Enables the extra SPSite.get_RootWeb and SPWeb.get_ParentWeb checks in VisitExpression,
        /// VisitMethodCall and ChaseSPCalls, and is copied into every ObjectInstance.
        /// </summary>
        private Boolean V1;
        /// <summary>
        /// Report filters. The common filter shows ID 0 only with ShowUndocumented or
        /// OnlyUndocumented, and shows a numbered ID only when OnlyUndocumented and OnlyDisposed
        /// are both off. Example: ID 170 with all flags false is reported, ID 0 with all flags
        /// false is not, and ID 170 with OnlyUndocumented true is not.
        /// </summary>
        private Boolean ShowUndocumented;
        private Boolean OnlyUndocumented;
        /// <summary>
        /// When set, suppresses ChaseSPCalls and the numbered reports of missing or uncaptured
        /// disposal, leaving the checks made by ValidateDisposeCall and ValidateDisposeCalls.
        /// </summary>
        private Boolean OnlyDisposed;
        /// <summary>
        /// When set, skips ValidateDisposeCall and ValidateDisposeCalls, so only findings about
        /// missing disposal remain.
        /// </summary>
        private Boolean OnlyNotDisposed;
        
        /// <summary>
        /// Message of the ArgumentException thrown by both Check overloads when the input is
        /// neither a module nor an existing file or directory.
        /// </summary>
        private static string invalidPath = "Specified Path is not valid";
       
        /// <summary>
        /// Findings in the order they were added; Check returns a copy as an array.
        /// </summary>
        private List<Problem> problems = new List<Problem>();
        

        /// <summary>
        /// Every Dispose or Close call that VisitMethodCall sees in every method of every module
        /// visited by this instance. ProcessMethodTraces searches the whole list, so a call in one
        /// method, such as a field disposed in another method of the class, can count for an
        /// instance created elsewhere.
        /// </summary>
        private List<MethodCall> DisposeCalls = new List<MethodCall>();
        /// <summary>
        /// One trace per method, keyed by Method.UniqueKey. VisitMethod and
        /// VisitAssignmentStatement reuse an existing entry instead of adding a second one for the
        /// same key.
        /// </summary>
        private Dictionary<int, MethodTrace> MethodTraces = new Dictionary<int,MethodTrace>();
        /// <summary>
        /// File names of modules that passed the ignore-attribute test, filled by
        /// ExcludeSPDisposeCheckForModule. A module can appear here and still be skipped by the
        /// later module-kind or namespace test in ProcessModule.
        /// </summary>
        public List<String> ModulesChecked = new List<string>();
        public List<String> ModulesIgnored = new List<string>();
        /// <summary>
        /// Entries of the form method : rule ID, recorded whenever ExcludeSPDisposeCheckForMethod
        /// finds a matching ignore attribute. It also receives bare method names when the unstacker
        /// throws in VisitMethod.
        /// </summary>
        public List<String> MethodsIgnored = new List<string>();
       
        public Disposablizer() { }

        /// <summary>
        /// Checks one module that is already loaded and returns every problem this instance holds,
        /// including any from earlier calls. The options are stored in fields first because the
        /// visit callbacks and ProcessMethodTraces read them from there rather than from
        /// parameters.
        /// </summary>
        public Problem[] Check(Module module, Boolean debug, Boolean v1, Boolean showUndocumented, Boolean onlyUndocumented, Boolean onlyDisposed, Boolean onlyNotDisposed) {
            // Adds a ConsoleTraceListener to the process-wide Trace.Listeners so Trace.WriteLine
            // output appears on the console. The listener is not removed afterwards.
            if (debug) {
                Debug = debug;
                ConsoleTraceListener myWriter = new ConsoleTraceListener(); 
                Trace.Listeners.Add(myWriter); 
            }
            V1 = v1;
            ShowUndocumented = showUndocumented;
            OnlyUndocumented = onlyUndocumented;
            OnlyDisposed = onlyDisposed;
            OnlyNotDisposed = onlyNotDisposed;
            // A null module raises ArgumentException with the path message. Otherwise
            // ProcessModule still applies its filters and may visit nothing.
            if (module != null)
                ProcessModule(module);
            else
                throw new ArgumentException(invalidPath);

            // Runs only after the visit has filled MethodTraces and DisposeCalls; called any
            // earlier, it would find no instances.
            ProcessMethodTraces();
            return problems.ToArray();
        }

        /// <summary>
        /// Same as the module overload, but loads the input itself: a path naming a .dll or .exe
        /// file is processed directly, and a directory is searched recursively.
        /// </summary>
        public Problem[] Check(string path, Boolean debug, Boolean v1, Boolean showUndocumented, Boolean onlyUndocumented, Boolean onlyDisposed, Boolean onlyNotDisposed) {
            if (debug) {
                Debug = debug;
                ConsoleTraceListener myWriter = new ConsoleTraceListener();
                Trace.Listeners.Add(myWriter);
            }
            V1 = v1;
            ShowUndocumented = showUndocumented;
            OnlyUndocumented = onlyUndocumented;
            OnlyDisposed = onlyDisposed;
            OnlyNotDisposed = onlyNotDisposed;
            // File.Exists is tested first, so a path naming a file is never treated as a
            // directory.
            if (File.Exists(path))
                ProcessFile(path);
            else if (Directory.Exists(path))
                ProcessDirectory(path);
            else
                throw new ArgumentException(invalidPath);

            ProcessMethodTraces();
            return problems.ToArray();
        }

        /// <summary>
        /// Loads the file through Module.GetModule with a null cache argument. withSymbols is
        /// passed as the fourth argument, and ProcessFile always passes true.
        /// </summary>
        private Module LoadModule(string fileName, bool withSymbols) {
            return Module.GetModule(fileName, null, false, withSymbols, true, false);
        }

        private bool MismatchedSymbols(Module module, string fileName) {
            if (module.MetadataImportErrors != null && module.MetadataImportErrors[0] is System.InvalidOperationException) {
                if (((System.InvalidOperationException)(module.MetadataImportErrors[0])).Message == "The pdb associated with " + fileName + " is out of date.")
                    return true;
                else {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Filters a module and visits it when it qualifies. The tests run in order: SharePoint
        /// reference, ignore attribute, then module kind and namespaces. Only the ignore-attribute
        /// test records the module in ModulesChecked or ModulesIgnored, so a module rejected by the
        /// reference test appears in neither list.
        /// </summary>
        private void ProcessModule(Module module) {
            if(Debug)
                Trace.WriteLine("Processing module: " + module.Name);
            if (module == null)
                return;
            // Modules without any microsoft.sharepoint assembly reference are dropped before any
            // visiting and are not listed anywhere.
            if (!ReferencesSharepoint(module)) {
                return;
            }
            if (ExcludeSPDisposeCheckForModule(module)) {
                return;
            }
            // Unmanaged DLLs and modules that declare a system. or microsoft. namespace are
            // skipped here, after they have already been listed as checked.
            if (module.Kind == ModuleKindFlags.UnmanagedDynamicallyLinkedLibrary || IsMSAssembly(module))
                return;

            if(module != null){
                VisitModule(module);
            }

        }

        /// <summary>
        /// Loads one file with symbols, hands it to ProcessModule and then disposes the module. A
        /// file that GetModule cannot load gives a null result and is skipped without error.
        /// </summary>
        private void ProcessFile(string fileName) {
            if(Debug)
                Trace.WriteLine("Processing file: " + Path.GetFileName(fileName).ToString());
            // The extension test runs after culture-aware lowercasing, so Foo.DLL qualifies while
            // Foo.pdb or Foo.config is ignored.
            if (fileName.ToLower(CultureInfo.CurrentCulture).EndsWith(".dll") || fileName.ToLower(CultureInfo.CurrentCulture).EndsWith(".exe")) {
                Module module = LoadModule(fileName, true);
                if (module != null) {
                    if(Debug)
                        Trace.WriteLine("Visiting module: " + Path.GetFileName(fileName).ToString());
                    ProcessModule(module);
                    module.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns true on the first assembly reference whose lowercased name starts with
        /// microsoft.sharepoint, which also accepts longer names such as
        /// microsoft.sharepoint.publishing.
        /// </summary>
        private bool ReferencesSharepoint(Module module) {
            AssemblyReferenceList assemblyReferences = module.AssemblyReferences;
            foreach (AssemblyReference assemblyReference in assemblyReferences) {
                if (assemblyReference.Name.ToLower().StartsWith("microsoft.sharepoint")) {
                    if(Debug)
                        Trace.WriteLine("Found Sharepoint Reference: " + assemblyReference.Name);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when any namespace's lowercased full name starts with system. or
        /// microsoft.; because of the trailing dot, a namespace named exactly System does not match
        /// while System.Foo does.
        /// </summary>
        private bool IsMSAssembly(Module module) {
            NamespaceList namespaces = module.GetNamespaceList();
            foreach (Namespace ns in namespaces) {
                if (ns.FullName.ToLower().StartsWith("system.") || ns.FullName.ToLower().StartsWith("microsoft.")) {
                    if(Debug)
                        Trace.WriteLine("Found MS Namespace: " + ns.FullName.ToString());
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Works depth first: the files of this directory are processed before each subdirectory is
        /// entered, and every file goes through ProcessFile's extension filter.
        /// </summary>
        private void ProcessDirectory(string path) {
            string[] files = Directory.GetFiles(path);
            foreach (string file in files)
                ProcessFile(file);
            string[] dirs = Directory.GetDirectories(path);
            foreach (string directory in dirs)
                ProcessDirectory(directory);
        }

        /// <summary>
        /// Second pass over everything the visit collected. For each SPDisposable instance not
        /// ignored by attribute, a matching call in the global DisposeCalls marks it disposed and
        /// may yield a should-not-dispose finding. Without a match, a not-disposed finding is made
        /// unless the source is a do-not-dispose member or a field-level dispose exists.
        /// ChaseSPCalls and ValidateDisposeCalls then run per trace unless OnlyDisposed or
        /// OnlyNotDisposed turn them off.
        /// </summary>
        private void ProcessMethodTraces() {

            if(Debug)
                Trace.WriteLine("Processing Method Traces...");
          
            foreach (MethodTrace methodTrace in MethodTraces.Values) {
                
                // Traces created only as call targets, or for methods with no qualifying
                // assignment, have no instances and are skipped entirely, including the
                // ChaseSPCalls and ValidateDisposeCalls steps.
                if (methodTrace.ObjectInstances.Count > 0) {
                    StringBuilder notes;

                    foreach (ObjectInstance objectInstance in methodTrace.ObjectInstances) {
                       
                        if (objectInstance.SPDisposable) {
                            // An ignore attribute on the method naming this instance's rule ID, or
                            // 999, skips both the disposed and the not-disposed checks for the
                            // instance.
                            if (!ExcludeSPDisposeCheckForMethod(objectInstance.MethodTrace.Method, objectInstance.SPId)) {
                                // Returns the first call in DisposeCalls, from any visited method,
                                // whose member is named Dispose or Close and whose receiver
                                // matches one of the instance's related assignments. Calls without
                                // a receiver object never match.
                                MethodCall methodCall = DisposeCalls.Find((methodCall1) => {
                                    Member member = (methodCall1.Callee as MemberBinding).BoundMember;
                                    Expression targetObject = (methodCall1.Callee as MemberBinding).TargetObject;
                                    if (targetObject == null)
                                        return false;

                                    ObjectInstance currentObjectInstance = objectInstance;
                                    bool exists = false;
                                    if (member.Name.ToString() == "Dispose" || member.Name.ToString() == "Close") {
                                        exists = currentObjectInstance.RelatedAssignments.Exists((assignment) => {

                                            // A receiver that is a field or property access is
                                            // compared by the hash of its printed text, because
                                            // two accesses to the same field are distinct nodes
                                            // whose UniqueKeys need not agree. The assignment's
                                            // target is used when it is a member binding,
                                            // otherwise its source. Any other receiver must have
                                            // the same UniqueKey as the target or source of a
                                            // related assignment.
                                            if (targetObject.NodeType == NodeType.MemberBinding) {

                                                if (assignment.Target.NodeType == NodeType.MemberBinding)
                                                    return GetMemberBindingHash(assignment.Target as MemberBinding) == GetMemberBindingHash(targetObject as MemberBinding);
                                                else if (assignment.Source.NodeType == NodeType.MemberBinding)
                                                    return GetMemberBindingHash(assignment.Source as MemberBinding) == GetMemberBindingHash(targetObject as MemberBinding);
                                            } else if (targetObject.UniqueKey == assignment.Target.UniqueKey ||
                                                targetObject.UniqueKey == assignment.Source.UniqueKey)
                                                return true;
                                            return false;
                                        }
                                        );
                                    }
                                    return exists;
                                });

                                // Disposed is recomputed here for every qualifying instance,
                                // overwriting any earlier value.
                                objectInstance.Disposed = (methodCall != null);
                                if (objectInstance.Disposed) {
                                    objectInstance.DisposeMethodCall = methodCall;
                                    // A disposed instance is then checked for being a value that
                                    // should not be disposed at all, unless OnlyNotDisposed asks
                                    // for missing-disposal findings only.
                                    if (!OnlyNotDisposed)
                                        ValidateDisposeCall(objectInstance);
                                } else {
                                    // Values obtained from members listed by DoNotDisposeMethod,
                                    // such as SPSite.get_RootWeb, produce no not-disposed finding.
                                    // Example: w = site.get_RootWeb() that is never disposed stays
                                    // silent, while disposing w leads ValidateDisposeCall to
                                    // report 655.
                                    if (objectInstance.SPDisposable && !DndDisposeCall(objectInstance)) {

                                        bool dispFound = false;
                                        // Fallback for a value stored in a field: any call in
                                        // DisposeCalls whose receiver is a member binding to a
                                        // member with the same full name counts, whichever object
                                        // the member is reached through.
                                        if (objectInstance.InitialAssignment.Target is MemberBinding) {
                                            String memberName = (objectInstance.InitialAssignment.Target as MemberBinding).BoundMember.FullName;

                                            foreach (MethodCall methodCall1 in DisposeCalls) {
                                                if ((methodCall1.Callee is MemberBinding)) {

                                                    if ((methodCall1.Callee as MemberBinding).TargetObject is MemberBinding) {


                                                        if (((methodCall1.Callee as MemberBinding).TargetObject as MemberBinding).BoundMember.FullName == memberName) {
                                                            dispFound = true;
                                                            break;
                                                        }
                                                    }


                                                }
                                            }

                                        }

                                        // Nothing was found, so a not-disposed finding is built,
                                        // located by the initial assignment's text and source
                                        // position.
                                        if (!dispFound) {
                                            notes = new StringBuilder();
                                            // A returned instance is still reported; the note only
                                            // tells the reader that the caller may dispose it.
                                            if (objectInstance.Returned)
                                                notes.Append("\t NOTE: This instance was returned from the method and can likely be ignored as long as the type is disposed in the caller.\n\t SPDisposeCheck will automatically determine if the instance was disposed in the calling method\n");
                                            notes.Append("\t Disposable type not disposed: ");
                                            // For a derived type GetSPType gives a colon-separated
                                            // chain, for example
                                            // Ns.MyWeb:Microsoft.SharePoint.SPWeb.
                                            notes.Append(GetSPType(objectInstance.InitialAssignment.Source.Type));
                                            notes.Append("\n\t ***This may be a false positive depending on how the type was created or if it is disposed outside the current scope");
                                            // Same filter as elsewhere. Example: SPId 120 with
                                            // ShowUndocumented, OnlyUndocumented and OnlyDisposed
                                            // all false is reported. SPId 0 under the same flags
                                            // is not, and is reported as soon as ShowUndocumented
                                            // or OnlyUndocumented is set.
                                            if(((int)objectInstance.SPId == 0 && ShowUndocumented) || ((int)objectInstance.SPId == 0 && OnlyUndocumented) || ((int)objectInstance.SPId != 0 && (!OnlyUndocumented) && (!OnlyDisposed)))
                                                AddProblem(objectInstance.SPId.ToString(), objectInstance.MethodTrace.Module, objectInstance.MethodTrace.Method.FullName.ToString(), CodePrinter.StatementToString(objectInstance.InitialAssignment), objectInstance.InitialAssignment.SourceContext, notes.ToString());
                                        }
                                    }
                                }

                            }
                        }
                    }
                    
                    // Runs once per trace after all of its instances are settled, so
                    // ValidateDisposeCalls can leave out the dispose statements already matched to
                    // an instance above.
                    if (!OnlyDisposed)
                        ChaseSPCalls(methodTrace);
                    if (!OnlyNotDisposed)
                        ValidateDisposeCalls(methodTrace);
                }
            }
        }

        private MethodCall DisposedFromMethodCall(ObjectInstance objectInstance) {
            MethodCall methodCall = null;
            methodCall = DisposeCalls.Find((methodCall1) => {
                Member member = (methodCall1.Callee as MemberBinding).BoundMember;
                Expression targetObject = (methodCall1.Callee as MemberBinding).TargetObject;
                if (targetObject == null)
                    return false;
               
                if (member.Name.ToString() == "Dispose" || member.Name.ToString() == "Close") {
                   bool exists =  objectInstance.RelatedAssignments.Exists((assignment) => {

                       if (targetObject.NodeType == NodeType.MemberBinding) {

                           if (assignment.Target.NodeType == NodeType.MemberBinding)
                               return GetMemberBindingHash(assignment.Target as MemberBinding) == GetMemberBindingHash(targetObject as MemberBinding);
                           else if (assignment.Source.NodeType == NodeType.MemberBinding)
                               return GetMemberBindingHash(assignment.Source as MemberBinding) == GetMemberBindingHash(targetObject as MemberBinding);
                       } else if (targetObject.UniqueKey == assignment.Target.UniqueKey ||
                            targetObject.UniqueKey == assignment.Source.UniqueKey)
                           return true;
                       return false;
                    }
                    );
                    return exists;
                }
                return false;

            });
           
            return methodCall;
        }

        /// <summary>
        /// Builds and records one Problem. Module gets .dll for managed or unmanaged library kinds
        /// and .exe for any other kind, and Notes is set only when non-empty.
        /// </summary>
        private Problem AddProblem(string id, Module module, String methodName, String statement, SourceContext sourceContext, String notes) {
            Problem problem = new Problem();
            problem.ID = id;
            if (module.Kind == ModuleKindFlags.DynamicallyLinkedLibrary || module.Kind == ModuleKindFlags.UnmanagedDynamicallyLinkedLibrary)
                problem.Module = module.Name + ".dll";
            else
                problem.Module = module.Name + ".exe";
            problem.Method = methodName;
            problem.Assignment = statement;
            // Without a source document, Source stays unset and Line keeps its default. When a
            // document exists, the statement's EndLine is used as the line.
            if (sourceContext.Document != null) {
                problem.Source = sourceContext.Document.Name.ToString();
                problem.Line = sourceContext.EndLine;
            }

            if (!String.IsNullOrEmpty(notes))
                problem.Notes = notes;
            problems.Add(problem);
            return problems[problems.Count - 1];
        }


        /// <summary>
        /// Two nodes count as the same when their UniqueKey values are equal; this is how a
        /// recorded dispose statement is tied to the call found in DisposeCalls.
        /// </summary>
        private bool NodeMatches(Node node1, Node node2) {
            return node1.UniqueKey == node2.UniqueKey;
        }

        /// <summary>
        /// Reports a Dispose or Close on an instance whose value came from a member that should not
        /// be disposed. It needs both the producing call and the matched dispose statement inside
        /// this instance's own method, so when the matched call lies in another method nothing is
        /// reported here.
        /// </summary>
        private void ValidateDisposeCall(ObjectInstance objectInstance) {
            MethodCall methodCall = null;
            // The producing call is the assignment's source, or the first operand of a cast. Any
            // other source leaves it null, and the check below then fails.
            if (objectInstance.InitialAssignment.Source as MethodCall != null)
                methodCall = (MethodCall)objectInstance.InitialAssignment.Source;
            else if(objectInstance.InitialAssignment.Source as BinaryExpression != null)
                if((objectInstance.InitialAssignment.Source as BinaryExpression).Operand1 as MethodCall != null)
                    methodCall = (MethodCall)(objectInstance.InitialAssignment.Source as BinaryExpression).Operand1;
           
            string notes = "Dispose should not be called on this object.\nInitial Assignment: {0}";
            ExpressionStatement stat = null;
            // Looks up, among this method's dispose statements, the one whose expression is the
            // same node as DisposeMethodCall. That statement supplies the text and position of the
            // finding.
            stat = objectInstance.MethodTrace.DisposeCalls.Find((stat1) => {
                if (stat1 == null)
                    return false;
                return NodeMatches(stat1.Expression, objectInstance.DisposeMethodCall);
              
            });
            
            SPDisposeCheckID id;
            // The ID returned by DoNotDisposeMethod is the one reported, and the notes include the
            // printed initial assignment. Example: w = site.get_RootWeb() followed by w.Dispose()
            // gives 655 at the Dispose statement.
            if (methodCall != null && stat != null && DoNotDisposeMethod(methodCall, out id))
                   AddProblem(id.ToString(), objectInstance.MethodTrace.Module, objectInstance.MethodTrace.Method.FullName, CodePrinter.StatementToString(stat), stat.SourceContext, String.Format(notes, CodePrinter.StatementToString(objectInstance.InitialAssignment)));
            
        }

        /// <summary>
        /// Returns true when the instance's producing call, taken the same way as in
        /// ValidateDisposeCall, is a member that DoNotDisposeMethod lists. The ID it returns is
        /// discarded.
        /// </summary>
        private Boolean DndDisposeCall(ObjectInstance objectInstance) {
            MethodCall methodCall = null;
            if (objectInstance.InitialAssignment.Source as MethodCall != null)
                methodCall = (MethodCall)objectInstance.InitialAssignment.Source;
            else if (objectInstance.InitialAssignment.Source as BinaryExpression != null)
                if ((objectInstance.InitialAssignment.Source as BinaryExpression).Operand1 as MethodCall != null)
                    methodCall = (MethodCall)(objectInstance.InitialAssignment.Source as BinaryExpression).Operand1;

            SPDisposeCheckID id;
            if (methodCall != null && DoNotDisposeMethod(methodCall, out id)) return true;
           
            return false;
        }

        /// <summary>
        /// Checks the method's dispose statements that no instance claimed by looking at the call
        /// chain of the dispose itself, so inline patterns with no variable are still caught.
        /// Example: SPContext.get_Current().get_Web().Dispose() has no instance; its callee is
        /// SPWeb.Dispose on a get_Web call, so DoNotDisposeMethod returns 650.
        /// </summary>
        private void ValidateDisposeCalls(MethodTrace methodTrace) {

            // Keeps the statements whose expression is not the DisposeMethodCall of any instance
            // in this trace, so a dispose already reported by ValidateDisposeCall is not reported
            // a second time.
            List<ExpressionStatement> stats = methodTrace.DisposeCalls.FindAll((stat) => {
                if (stat == null)
                    return false;
                bool exists;
                MethodCall methodCall = (MethodCall)stat.Expression;
                exists = methodTrace.ObjectInstances.Exists((obj) => {
                    
                        if (obj.DisposeMethodCall == null)
                            return false;
                        if (NodeMatches(obj.DisposeMethodCall, stat.Expression))
                            return true;
                        return false;
                    }
                );
                return (!exists);
            });
       
            foreach (ExpressionStatement stat in stats) {
                String notes = "Dispose should not be called on this object.";
                MethodCall methodCall = (MethodCall)stat.Expression;
                SPDisposeCheckID id;
                 // Each kept statement with a known pattern is reported with the returned ID; the
                 // rest are ignored.
                 if (DoNotDisposeMethod(methodCall, out id))
                         AddProblem(id.ToString(), methodTrace.Module, methodTrace.Method.FullName, CodePrinter.StatementToString(stat), stat.SourceContext, notes);

            }

        }

        /// <summary>
        /// Decides whether a call yields an object that must not be disposed, and under which ID.
        /// Given the producing call, it matches members such as SPContext.get_Web directly. Given a
        /// Dispose call, it looks through the receiver chain in the SPWeb.Dispose, SPSite.Dispose
        /// and SPSiteAdministration.Dispose branches. Anything unmatched returns false with ID 000.
        /// </summary>
        private Boolean DoNotDisposeMethod(MethodCall methodCall, out SPDisposeCheckID id) {
            if((methodCall.Callee as MemberBinding) != null){

                // Plain reads of these listed members match whatever object they are called on.
                if ((methodCall.Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPListEventProperties.get_Web") {
                    id = SPDisposeCheckID.SPDisposeCheckID_600;
                    return true;    
                } else if ((methodCall.Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPWebEventProperties.get_Web") {
                    id = SPDisposeCheckID.SPDisposeCheckID_605;
                    return true;
                } else if ((methodCall.Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPItemEventProperties.get_Web") {
                    id = SPDisposeCheckID.SPDisposeCheckID_610;
                    return true;
                } else if ((methodCall.Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPListItem.get_Web" &&
                    (methodCall.Callee as MemberBinding).TargetObject is MethodCall && 
                    ((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee is MemberBinding &&
                    (((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPItemEventProperties.get_ListItem") {
                        // Reached only for a chain like properties.ListItem.Web, where
                        // SPListItem.get_Web is called on the result of
                        // SPItemEventProperties.get_ListItem; SPListItem.get_Web on any other
                        // receiver falls through.
                        id = SPDisposeCheckID.SPDisposeCheckID_615;
                        return true;
                } else if ((methodCall.Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPFeature.get_Parent" &&
                    (methodCall.Callee as MemberBinding).TargetObject is MethodCall &&
                    ((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee is MemberBinding &&
                    (((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPFeatureReceiverProperties.get_Feature") {
                    id = SPDisposeCheckID.SPDisposeCheckID_630;
                    return true;
                } else if ((methodCall.Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPList.get_ParentWeb") {
                    id = SPDisposeCheckID.SPDisposeCheckID_635;
                    return true;
                } else if ((methodCall.Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPWeb.get_ParentWeb") {
                    id = SPDisposeCheckID.SPDisposeCheckID_640;
                    return true;
                } else if ((methodCall.Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPContext.get_Web") {
                    id = SPDisposeCheckID.SPDisposeCheckID_650;
                    return true;
                } else if ((methodCall.Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPSite.get_RootWeb") {
                    id = SPDisposeCheckID.SPDisposeCheckID_655;
                    return true;
                } else if ((methodCall.Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(System.Web.HttpContext)") {
                    id = SPDisposeCheckID.SPDisposeCheckID_660;
                    return true;
                } else if ((methodCall.Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPWeb.Dispose" &&
                    (methodCall.Callee as MemberBinding).TargetObject is MethodCall &&
                    ((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee is MemberBinding) {

                        // Handles Dispose called straight on a producing call, as in
                        // x.get_Web().Dispose(). The inner callee is checked against the same list
                        // as above and gets the same ID; if none matches, no later branch is tried
                        // and the result is false.
                        if ((((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPListEventProperties.get_Web") {
                            id = SPDisposeCheckID.SPDisposeCheckID_600;
                            return true;
                        }else if ((((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPWebEventProperties.get_Web") {
                            id = SPDisposeCheckID.SPDisposeCheckID_605;
                            return true;
                        } else if ((((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPItemEventProperties.get_Web") {
                            id = SPDisposeCheckID.SPDisposeCheckID_610;
                            return true;
                        } else if ((((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPListItem.get_Web" &&
                            (((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).TargetObject is MethodCall &&
                            ((((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).TargetObject as MethodCall).Callee is MemberBinding &&
                            (((((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPItemEventProperties.get_ListItem") {
                            id = SPDisposeCheckID.SPDisposeCheckID_615;
                            return true;
                        } else if ((((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPFeature.get_Parent" &&
                            (((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).TargetObject is MethodCall &&
                            ((((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).TargetObject as MethodCall).Callee is MemberBinding &&
                            (((((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPFeatureReceiverProperties.get_Feature") {
                            id = SPDisposeCheckID.SPDisposeCheckID_630;
                            return true;
                        } else if ((((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPList.get_ParentWeb") {
                            id = SPDisposeCheckID.SPDisposeCheckID_635;
                            return true;
                        } else if ((((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPWeb.get_ParentWeb") {
                            id = SPDisposeCheckID.SPDisposeCheckID_640;
                            return true;
                        } else if ((((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPContext.get_Web") {
                            id = SPDisposeCheckID.SPDisposeCheckID_650;
                            return true;
                        } else if ((((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPSite.get_RootWeb") {
                            id = SPDisposeCheckID.SPDisposeCheckID_655;
                            return true;
                        } else if ((((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(System.Web.HttpContext)") {
                            id = SPDisposeCheckID.SPDisposeCheckID_660;
                            return true;
                        }

                } else if ((methodCall.Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPWeb.get_Site" &&
                    (methodCall.Callee as MemberBinding).TargetObject is MethodCall && 
                    ((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee is MemberBinding &&
                    (((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPItemEventProperties.get_Web"){
                        // SPWeb.get_Site matches only on the Web of SPItemEventProperties, giving
                        // 620, or on the Web of its ListItem in the next branch, giving 625.
                        id = SPDisposeCheckID.SPDisposeCheckID_620;
                        return true;
                } else if ((methodCall.Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPWeb.get_Site" &&
                    (methodCall.Callee as MemberBinding).TargetObject is MethodCall &&
                    ((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee is MemberBinding &&
                    (((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPListItem.get_Web" &&
                    (((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).TargetObject is MethodCall &&
                    ((((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).TargetObject as MethodCall).Callee is MemberBinding &&
                    (((((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPItemEventProperties.get_ListItem"){
                        id = SPDisposeCheckID.SPDisposeCheckID_625;
                        return true;
                }else if((methodCall.Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPContext.get_Site"){
                        id = SPDisposeCheckID.SPDisposeCheckID_645;
                        return true;
                } else if ((methodCall.Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.WebControls.SPControl.GetContextSite(System.Web.HttpContext)"){
                    id = SPDisposeCheckID.SPDisposeCheckID_665;
                    return true;
                } else if ((methodCall.Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPSite.Dispose" &&
                    (methodCall.Callee as MemberBinding).TargetObject is MethodCall &&
                    ((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee is MemberBinding) {
                       
                    // Same look-through for SPSite.Dispose: the Site of an event-properties Web,
                    // SPContext.get_Site and SPControl.GetContextSite give 620, 625, 645 and 665.
                    if ((((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPWeb.get_Site" &&
                        (((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).TargetObject is MethodCall &&
                        ((((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).TargetObject as MethodCall).Callee is MemberBinding &&
                        (((((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPItemEventProperties.get_Web") {
                        id = SPDisposeCheckID.SPDisposeCheckID_620;
                        return true;
                     }else if((((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPWeb.get_Site" &&
                        (((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).TargetObject is MethodCall &&
                        ((((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).TargetObject as MethodCall).Callee is MemberBinding &&
                        (((((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPListItem.get_Web" &&
                        (((((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).TargetObject is MethodCall &&
                        ((((((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).TargetObject as MethodCall).Callee is MemberBinding &&
                        (((((((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPItemEventProperties.get_ListItem") {
                        id = SPDisposeCheckID.SPDisposeCheckID_625;
                        return true;
                     }else if ((((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPContext.get_Site"){
                        id = SPDisposeCheckID.SPDisposeCheckID_645;
                        return true;
                    } else if ((((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.WebControls.SPControl.GetContextSite(System.Web.HttpContext)"){
                        id = SPDisposeCheckID.SPDisposeCheckID_665;
                        return true;
                    }
                } else if ((methodCall.Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.Administration.SPSiteAdministration.Dispose" &&
                    (methodCall.Callee as MemberBinding).TargetObject is MethodCall &&
                    ((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee is MemberBinding &&
                    (((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.WebControls.ContextSelector`1<Microsoft.SharePoint.Administration.SPSiteAdministration>.get_CurrentItem" &&
                    (((methodCall.Callee as MemberBinding).TargetObject as MethodCall).Callee as MemberBinding).BoundMember.DeclaringType.DeclaringModule.ContainingAssembly.Version.Major >= 14) {
                        // Reported only when the assembly declaring ContextSelector has major
                        // version 14 or higher; with a lower version, disposing CurrentItem
                        // returns false.
                        id = SPDisposeCheckID.SPDisposeCheckID_670;
                        return true;
                } 
            }
                            
          
            // Default for every call that matched nothing; callers test the boolean and never
            // report ID 000 from here.
            id = SPDisposeCheckID.SPDisposeCheckID_000;
            return false;
        }

   

        /// <summary>
        /// Second-pass checks that look for specific SharePoint calls and for a matching Dispose or
        /// Close in the same method. Matching compares printed expression text from CodePrinter
        /// with an expected receiver plus member suffix, so it depends on that printer's output
        /// format. A finding is added when no match exists; when matches exist, a finding listing
        /// them is added only in Debug mode.
        /// </summary>
        private void ChaseSPCalls(MethodTrace methodTrace) {
            // OnlyUndocumented turns off these checks completely, since every finding here carries
            // a numbered ID.
            if (OnlyUndocumented)
                return;
            foreach (Statement statement in methodTrace.Statements) {
                switch (statement.NodeType) {
                    case NodeType.AssignmentStatement:
                        AssignmentStatement assignment = statement as AssignmentStatement;

                        // With V1 on, reading SPSite.get_LockIssue, get_SecondaryContact or
                        // get_Owner into a variable gives ID 140 unless the method disposes that
                        // variable's RootWeb, or the variable itself when both are locals.
                        if (assignment.Source as MethodCall != null  && ((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method != null && V1 && !ExcludeSPDisposeCheckForMethod(methodTrace.Method, SPDisposeCheckID.SPDisposeCheckID_140)) {
                            if (((((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.SPSite.get_LockIssue" ||
                                (((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.SPSite.get_SecondaryContact" ||
                                (((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.SPSite.get_Owner")) {
                                // Keeps dispose statements whose receiver prints as the assigned
                                // target followed by .{Microsoft.SharePoint.SPSite}get_RootWeb(),
                                // or equals the target when both are locals. Example: with the
                                // target printed as s, a Dispose on
                                // s.{Microsoft.SharePoint.SPSite}get_RootWeb() matches.
                                List<ExpressionStatement> stats = methodTrace.DisposeCalls.FindAll((stat) => {
                                    if (stat == null)
                                        return false;
                                    MethodCall disposeCall = (MethodCall)stat.Expression;
                                    if (disposeCall.Callee.NodeType == NodeType.MemberBinding) {
                                        Expression targetObject = (disposeCall.Callee as MemberBinding).TargetObject;
                                        if (targetObject is MethodCall && assignment.Target is Local)
                                            return CodePrinter.ExpressionToString(targetObject as MethodCall) == CodePrinter.ExpressionToString(assignment.Target as Local) + ".{Microsoft.SharePoint.SPSite}get_RootWeb()";
                                        if (targetObject is MethodCall && assignment.Target is MemberBinding)
                                            return CodePrinter.ExpressionToString(targetObject as MethodCall) == CodePrinter.ExpressionToString(assignment.Target as MemberBinding) + ".{Microsoft.SharePoint.SPSite}get_RootWeb()";
                                        if (targetObject is Local && assignment.Target is Local)
                                            return CodePrinter.ExpressionToString(targetObject as Local) == CodePrinter.ExpressionToString(assignment.Target as Local);
                                    }
                                    return false;
                                });
                                StringBuilder content = new StringBuilder();
                                // When matches exist, a finding that lists them is produced only
                                // in Debug mode; otherwise they produce nothing. A dispose
                                // statement without a source document is labelled implicit, and
                                // one with a document gets its file and line.
                                if (stats.Count > 0 && Debug) {
                                    foreach (ExpressionStatement stat in stats) {
                                        if (stat.SourceContext.Document != null) {
                                            content.Append("\t Dispose Explicitly Called on SPSite.RootWeb\n\t ");
                                            content.Append(CodePrinter.StatementToString(stat));
                                            content.Append(" \n");
                                            content.Append("\t Source: ");
                                            content.Append(stat.SourceContext.Document.Name.ToString());
                                            content.Append(" \n");
                                            content.Append("\t Line: ");
                                            content.Append(stat.SourceContext.EndLine.ToString());
                                            content.Append(" \n");
                                        } else {
                                            content.Append("\t Dispose Implicitly Called on SPSite.RootWeb\n\t ");
                                            content.Append(CodePrinter.StatementToString(stat));
                                            content.Append(" \n");
                                        }
                                    }

                                    AddProblem(SPDisposeCheckID.SPDisposeCheckID_140.ToString(), methodTrace.Module, methodTrace.Method.FullName.ToString(), CodePrinter.StatementToString(assignment), statement.SourceContext, content.ToString());
                                } else if (stats.Count == 0) {
                                    // When no dispose is found, the finding is added whether Debug
                                    // is on or off.
                                    content.Append("Dispose/Close was not called on SPSite.RootWeb after a LockIssue, SecondaryContact, or Owner property call");

                                    AddProblem(SPDisposeCheckID.SPDisposeCheckID_140.ToString(), methodTrace.Module, methodTrace.Method.FullName.ToString(), CodePrinter.StatementToString(assignment), statement.SourceContext, content.ToString());
                                }
                            }
                        } else if(assignment.Source as MethodCall != null  && ((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method != null && VersionForMethodAssemblyIs(((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method, 11)) {
                            // Area.get_Web from an assembly of major version 11 is handled the
                            // same way under ID 500, matching a dispose on the target's Web.
                            if (((((assignment.Source as MethodCall).Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.Portal.SiteData.Area.get_Web")) {
                                List<ExpressionStatement> stats = methodTrace.DisposeCalls.FindAll((stat) => {
                                    if (stat == null)
                                        return false;
                                    MethodCall disposeCall = (MethodCall)stat.Expression;
                                    if (disposeCall.Callee.NodeType == NodeType.MemberBinding) {
                                        Expression targetObject = (disposeCall.Callee as MemberBinding).TargetObject;
                                        if (targetObject is MethodCall && assignment.Target is Local)
                                            return CodePrinter.ExpressionToString(targetObject as MethodCall) == CodePrinter.ExpressionToString(assignment.Target as Local) + ".{Microsoft.SharePoint.Portal.SiteData.Area}get_Web()";
                                        if (targetObject is MethodCall && assignment.Target is MemberBinding)
                                            return CodePrinter.ExpressionToString(targetObject as MethodCall) == CodePrinter.ExpressionToString(assignment.Target as MemberBinding) + ".{Microsoft.SharePoint.Portal.SiteData.Area}get_Web()";
                                        if (targetObject is Local && assignment.Target is Local)
                                            return CodePrinter.ExpressionToString(targetObject as Local) == CodePrinter.ExpressionToString(assignment.Target as Local);
                                    }
                                    return false;
                                });
                                StringBuilder content = new StringBuilder();
                                if (stats.Count > 0 && Debug) {
                                    foreach (ExpressionStatement stat in stats) {
                                        if (stat.SourceContext.Document != null) {
                                            content.Append("\t Dispose Explicitly Called on Area.Web\n\t ");
                                            content.Append(CodePrinter.StatementToString(stat));
                                            content.Append(" \n");
                                            content.Append("\t Source: ");
                                            content.Append(stat.SourceContext.Document.Name.ToString());
                                            content.Append(" \n");
                                            content.Append("\t Line: ");
                                            content.Append(stat.SourceContext.EndLine.ToString());
                                            content.Append(" \n");
                                        } else {
                                            content.Append("\t Dispose Implicitly Called on Area.Web\n\t ");
                                            content.Append(CodePrinter.StatementToString(stat));
                                            content.Append(" \n");
                                        }

                                    }
                                    AddProblem(SPDisposeCheckID.SPDisposeCheckID_500.ToString(), methodTrace.Module, methodTrace.Method.FullName.ToString(), CodePrinter.StatementToString(assignment), statement.SourceContext, content.ToString());
                                } else if (stats.Count == 0) {
                                    content.Append("Dispose/Close was not called on a Sharepoint 2003 Area.Web after a get_Web property call");

                                    AddProblem(SPDisposeCheckID.SPDisposeCheckID_500.ToString(), methodTrace.Module, methodTrace.Method.FullName.ToString(), CodePrinter.StatementToString(assignment), statement.SourceContext, content.ToString());
                                }
                            }
                        }
                        // Runs independently of the call checks above: the assigned target's
                        // static type decides further checks. A literal source such as null is not
                        // treated as obtaining a new object.
                        if (assignment.Target != null) {
                            // A SPLimitedWebPartManager stored anywhere needs a Dispose or Close
                            // of its Web, or of the same local, in this method; otherwise ID 160
                            // is added.
                            if (assignment.Target.Type.FullName.ToString() == "Microsoft.SharePoint.WebPartPages.SPLimitedWebPartManager" && assignment.Source.NodeType != NodeType.Literal && !ExcludeSPDisposeCheckForMethod(methodTrace.Method, SPDisposeCheckID.SPDisposeCheckID_160)) {
                                List<ExpressionStatement> stats = methodTrace.DisposeCalls.FindAll((stat) => {
                                    if (stat == null)
                                        return false;
                                    MethodCall disposeCall = (MethodCall)stat.Expression;
                                    if (disposeCall.Callee.NodeType == NodeType.MemberBinding) {
                                        Expression targetObject = (disposeCall.Callee as MemberBinding).TargetObject;
                                        if (targetObject is MethodCall && assignment.Target is Local)
                                            return CodePrinter.ExpressionToString(targetObject as MethodCall) == CodePrinter.ExpressionToString(assignment.Target as Local) + ".{Microsoft.SharePoint.WebPartPages.SPLimitedWebPartManager}get_Web()";
                                        if (targetObject is MethodCall && assignment.Target is MemberBinding)
                                            return CodePrinter.ExpressionToString(targetObject as MethodCall) == CodePrinter.ExpressionToString(assignment.Target as MemberBinding) + ".{Microsoft.SharePoint.WebPartPages.SPLimitedWebPartManager}get_Web()";
                                        if (targetObject is Local && assignment.Target is Local)
                                            return CodePrinter.ExpressionToString(targetObject as Local) == CodePrinter.ExpressionToString(assignment.Target as Local);
                                    }
                                    return false;
                                });
                                StringBuilder content = new StringBuilder();
                                if (stats.Count > 0 && Debug) {
                                    foreach (ExpressionStatement stat in stats) {
                                        if (stat.SourceContext.Document != null) {
                                            content.Append("\t Dispose Explicitly Called on SPLimitedWebPartManager.Web\n\t ");
                                            content.Append(CodePrinter.StatementToString(stat));
                                            content.Append(" \n");
                                            content.Append("\t Source: ");
                                            content.Append(stat.SourceContext.Document.Name.ToString());
                                            content.Append(" \n");
                                            content.Append("\t Line: ");
                                            content.Append(stat.SourceContext.EndLine.ToString());
                                            content.Append(" \n");
                                        } else {
                                            content.Append("\t Dispose Implicitly Called on SPLimitedWebPartManager.Web\n\t ");
                                            content.Append(CodePrinter.StatementToString(stat));
                                            content.Append(" \n");
                                        }
                                    }
                                    AddProblem(SPDisposeCheckID.SPDisposeCheckID_160.ToString(), methodTrace.Module, methodTrace.Method.FullName.ToString(), CodePrinter.StatementToString(assignment), statement.SourceContext, content.ToString());
                                } else if (stats.Count == 0) {
                                    content.Append("Dispose/Close was not called on SPLimitedWebPartManager.Web");
                                    AddProblem(SPDisposeCheckID.SPDisposeCheckID_160.ToString(), methodTrace.Module, methodTrace.Method.FullName.ToString(), CodePrinter.StatementToString(assignment), statement.SourceContext, content.ToString());
                                }
                            } else if(VersionForTypeAssemblyIs(assignment.Target.Type, 12) && assignment.Target.Type.FullName.ToString() == "Microsoft.SharePoint.Portal.SiteData.Area" && assignment.Source.NodeType != NodeType.Literal  && !ExcludeSPDisposeCheckForMethod(methodTrace.Method, SPDisposeCheckID.SPDisposeCheckID_500)) {
                                // A target of type Area from an assembly of major version 12 is
                                // checked for a dispose of its Web under ID 500.
                                List<ExpressionStatement> stats = methodTrace.DisposeCalls.FindAll((stat) => {
                                    if (stat == null)
                                        return false;
                                    MethodCall disposeCall = (MethodCall)stat.Expression;
                                    if (disposeCall.Callee.NodeType == NodeType.MemberBinding) {
                                        Expression targetObject = (disposeCall.Callee as MemberBinding).TargetObject;
                                        if (targetObject is MethodCall && assignment.Target is Local)
                                            return CodePrinter.ExpressionToString(targetObject as MethodCall) == CodePrinter.ExpressionToString(assignment.Target as Local) + ".{Microsoft.SharePoint.Portal.SiteData.Area}get_Web()";
                                        if (targetObject is MethodCall && assignment.Target is MemberBinding)
                                            return CodePrinter.ExpressionToString(targetObject as MethodCall) == CodePrinter.ExpressionToString(assignment.Target as MemberBinding) + ".{Microsoft.SharePoint.Portal.SiteData.Area}get_Web()";
                                        if (targetObject is Local && assignment.Target is Local)
                                            return CodePrinter.ExpressionToString(targetObject as Local) == CodePrinter.ExpressionToString(assignment.Target as Local);
                                    }
                                    return false;
                                });
                                StringBuilder content = new StringBuilder();
                                if (stats.Count > 0 && Debug) {
                                    foreach (ExpressionStatement stat in stats) {
                                        if (stat.SourceContext.Document != null) {
                                            content.Append("\t Dispose Explicitly Called on Area.Web\n\t ");
                                            content.Append(CodePrinter.StatementToString(stat));
                                            content.Append(" \n");
                                            content.Append("\t Source: ");
                                            content.Append(stat.SourceContext.Document.Name.ToString());
                                            content.Append(" \n");
                                            content.Append("\t Line: ");
                                            content.Append(stat.SourceContext.EndLine.ToString());
                                            content.Append(" \n");
                                        } else {
                                            content.Append("\t Dispose Implicitly Called on Area.Web\n\t ");
                                            content.Append(CodePrinter.StatementToString(stat));
                                            content.Append(" \n");
                                        }
                                    }
                                    AddProblem(SPDisposeCheckID.SPDisposeCheckID_500.ToString(), methodTrace.Module, methodTrace.Method.FullName.ToString(), CodePrinter.StatementToString(assignment), statement.SourceContext, content.ToString());
                                } else if(stats.Count == 0){
                                    content.Append("Dispose/Close was not called on Area.Web");
                                    AddProblem(SPDisposeCheckID.SPDisposeCheckID_500.ToString(), methodTrace.Module, methodTrace.Method.FullName.ToString(), CodePrinter.StatementToString(assignment), statement.SourceContext, content.ToString());
                                }
                            }
                        }
                        break;
                    case NodeType.ExpressionStatement:
                        // Handles call statements whose result is not captured:
                        // SPList.BreakRoleInheritance with V1 on, and Area.get_Web from a version
                        // 11 assembly.
                        if ((statement as ExpressionStatement).Expression as MethodCall != null) {
                            MethodCall methodCall = (statement as ExpressionStatement).Expression as MethodCall;

                            if ((methodCall.Callee as MemberBinding).BoundMember as Method != null && V1 && !ExcludeSPDisposeCheckForMethod(methodTrace.Method, SPDisposeCheckID.SPDisposeCheckID_100)) {
                                // After list.BreakRoleInheritance(b), the method must dispose
                                // list.get_ParentWeb(). The expected receiver text is the printed
                                // call receiver plus
                                // .{Microsoft.SharePoint.SPList}get_ParentWeb(), and the absence
                                // of such a dispose gives ID 100.
                                if ((((methodCall.Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.SPList.BreakRoleInheritance(System.Boolean)")) {

                                    List<ExpressionStatement> stats = methodTrace.DisposeCalls.FindAll((stat) => {
                                        if (stat == null)
                                            return false;
                                        MethodCall disposeCall = (MethodCall)stat.Expression;
                                        if (disposeCall.Callee.NodeType == NodeType.MemberBinding && (disposeCall.Callee as MemberBinding).TargetObject is MethodCall)
                                            return CodePrinter.ExpressionToString((disposeCall.Callee as MemberBinding).TargetObject as MethodCall) == CodePrinter.ExpressionToString(((methodCall.Callee as MemberBinding).TargetObject)) + ".{Microsoft.SharePoint.SPList}get_ParentWeb()";
                                        return false;
                                    });
                                    StringBuilder content = new StringBuilder();
                                    if (stats.Count > 0 && Debug) {
                                        foreach (ExpressionStatement stat in stats) {
                                            if (stat.SourceContext.Document != null) {
                                                content.Append("\t Dispose Explicitly Called \n\t ");
                                                content.Append(CodePrinter.StatementToString(stat));
                                                content.Append(" \n");
                                                content.Append("\t Source: ");
                                                content.Append(stat.SourceContext.Document.Name.ToString());
                                                content.Append(" \n");
                                                content.Append("\t Line: ");
                                                content.Append(stat.SourceContext.EndLine.ToString());
                                                content.Append(" \n");
                                            } else {
                                                content.Append("\t Dispose Implicitly Called \n\t ");
                                                content.Append(CodePrinter.StatementToString(stat));
                                                content.Append(" \n");
                                            }
                                        }

                                        AddProblem(SPDisposeCheckID.SPDisposeCheckID_100.ToString(), methodTrace.Module, methodTrace.Method.FullName.ToString(), CodePrinter.StatementToString(statement), statement.SourceContext, content.ToString());
                                    } else if (stats.Count == 0) {
                                        content.Append("Dispose/Close was not called on the ParentWeb of the SPList type after SPList.BreakRoleInheritance method call");
                                        AddProblem(SPDisposeCheckID.SPDisposeCheckID_100.ToString(), methodTrace.Module, methodTrace.Method.FullName.ToString(), CodePrinter.StatementToString(statement), statement.SourceContext, content.ToString());
                                    }
                                }

                            } else if (VersionForMethodAssemblyIs((methodCall.Callee as MemberBinding).BoundMember as Method, 11) && (((methodCall.Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.Portal.SiteData.Area.get_Web") && !ExcludeSPDisposeCheckForMethod(methodTrace.Method, SPDisposeCheckID.SPDisposeCheckID_500)) {
                                // The Web read from an Area needs a dispose on the same receiver's
                                // get_Web(); without one, ID 500 is added.
                                List<ExpressionStatement> stats = methodTrace.DisposeCalls.FindAll((stat) => {
                                    if (stat == null)
                                        return false;
                                    MethodCall disposeCall = (MethodCall)stat.Expression;
                                    if (disposeCall.Callee.NodeType == NodeType.MemberBinding && (disposeCall.Callee as MemberBinding).TargetObject is MethodCall)
                                        return CodePrinter.ExpressionToString((disposeCall.Callee as MemberBinding).TargetObject as MethodCall) == CodePrinter.ExpressionToString(((methodCall.Callee as MemberBinding).TargetObject)) + ".{Microsoft.SharePoint.Portal.SiteData.Area}get_Web()";
                                    return false;
                                });
                                StringBuilder content = new StringBuilder();
                                if (stats.Count > 0 && Debug) {
                                    foreach (ExpressionStatement stat in stats) {
                                        if (stat.SourceContext.Document != null) {
                                            content.Append("\t Dispose Explicitly Called \n\t ");
                                            content.Append(CodePrinter.StatementToString(stat));
                                            content.Append(" \n");
                                            content.Append("\t Source: ");
                                            content.Append(stat.SourceContext.Document.Name.ToString());
                                            content.Append(" \n");
                                            content.Append("\t Line: ");
                                            content.Append(stat.SourceContext.EndLine.ToString());
                                            content.Append(" \n");
                                        } else {
                                            content.Append("\t Dispose Implicitly Called \n\t ");
                                            content.Append(CodePrinter.StatementToString(stat));
                                            content.Append(" \n");
                                        }
                                    }
                                    AddProblem(SPDisposeCheckID.SPDisposeCheckID_500.ToString(), methodTrace.Module, methodTrace.Method.FullName.ToString(), CodePrinter.StatementToString(statement), statement.SourceContext, content.ToString());
                                } else if(stats.Count == 0) {
                                    content.Append("Dispose/Close was not called on the Web of a Sharepoint 2003 Area type after Area.get_Web call");
                                    AddProblem(SPDisposeCheckID.SPDisposeCheckID_500.ToString(), methodTrace.Module, methodTrace.Method.FullName.ToString(), CodePrinter.StatementToString(statement), statement.SourceContext, content.ToString());
                                }
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        private Boolean VersionForMethodAssemblyIs(Method method, int version) {
            if(method == null)
                return false;
            if (method.DeclaringType == null ||
                method.DeclaringType.DeclaringModule == null ||
                method.DeclaringType.DeclaringModule.ContainingAssembly == null)
                return false;

            return method.DeclaringType.DeclaringModule.ContainingAssembly.Version.Major == version;
        }

        /// <summary>
        /// Same exact major-version test, starting from a type's declaring module.
        /// </summary>
        private Boolean VersionForTypeAssemblyIs(TypeNode type, int version) {
            if (type == null)
                return false;

            if (type.DeclaringModule == null ||
                type.DeclaringModule.ContainingAssembly == null)
                return false;

            return type.DeclaringModule.ContainingAssembly.Version.Major == version;
        }
      
        /// <summary>
        /// Tells whether an ignore attribute on the method suppresses rule id. Attributes are
        /// matched by the type name SPDisposeCheck.SPDisposeCheckIgnoreAttribute, and the first
        /// constructor argument must be a literal naming id or SPDisposeCheckID_999, which
        /// suppresses every rule. Example: an attribute carrying 999, asked about 110, returns true
        /// and records M : SPDisposeCheckID_110. Callers often ask before anything is detected, so
        /// MethodsIgnored can list IDs the method never triggered.
        /// </summary>
        private Boolean ExcludeSPDisposeCheckForMethod(Method method, SPDisposeCheckID id) {
            for (int i = 0; i <= method.Attributes.Count - 1; i++) {
                if (method.Attributes[i].Type.FullName.ToString() == "SPDisposeCheck.SPDisposeCheckIgnoreAttribute") {
                    if ((SPDisposeCheckID)((Literal)(method.Attributes[i].Expressions[0])).Value == id || (SPDisposeCheckID)((Literal)(method.Attributes[i].Expressions[0])).Value == SPDisposeCheckID.SPDisposeCheckID_999) {
                        if (!MethodsIgnored.Contains(method.FullName.ToString() + " : " + id.ToString()))
                            MethodsIgnored.Add(method.FullName.ToString() + " : " + id.ToString());
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Any attribute of the ignore type on the module excludes the whole module, whatever its
        /// arguments. The file name goes to ModulesIgnored when excluded and to ModulesChecked
        /// otherwise; a module without a Location is not listed either way.
        /// </summary>
        private Boolean ExcludeSPDisposeCheckForModule(Module module) {
            for (int i = 0; i <= module.Attributes.Count - 1; i++) {
                if (module.Attributes[i].Type.FullName.ToString() == "SPDisposeCheck.SPDisposeCheckIgnoreAttribute") {
                    if (module.Location != null)
                        ModulesIgnored.Add(Path.GetFileName(module.Location.ToString()));
                    return true;
                }
            }
            if (module.Location != null)
                ModulesChecked.Add(Path.GetFileName(module.Location.ToString()));
            return false;
        }

        /// <summary>
        /// Breadth-first search for assignments that copy the value held by node elsewhere in the
        /// same method. Each assignment whose source is the current node joins the result, and its
        /// target is queued so copies of the copy are found. Example: when each use of a local is
        /// the same node, starting at a for a = new X(); b = a; c = b; gives b = a, then c = b.
        /// </summary>
        private static List<AssignmentStatement> GetAssignments(MethodTrace methodTrace, Node node) {
            List<AssignmentStatement> result = new List<AssignmentStatement>();
            List<AssignmentStatement> children;
            Queue<Node> nodesQueue = new Queue<Node>();

            nodesQueue.Enqueue(node);
            Node oldNode = node;
            while (nodesQueue.Count > 0) {
                node = nodesQueue.Dequeue();
                // Fields and properties are matched by the hash of their printed text, and
                // anything else by UniqueKey; assignments with a null side are ignored. The lambda
                // reads node as it stands in this iteration, because FindAll runs it immediately.
                children = methodTrace.Assignments.FindAll((assignment) => {
                    if (assignment.Source == null || assignment.Target == null)
                        return false;
                    if (node.NodeType != NodeType.MemberBinding)
                        return assignment.Source.UniqueKey == node.UniqueKey;
                    if (assignment.Source.NodeType != NodeType.MemberBinding)
                        return false;
                    return GetMemberBindingHash(assignment.Source as MemberBinding) == GetMemberBindingHash(node as MemberBinding);
                });

                foreach (AssignmentStatement child in children) {
                    bool exists;
                    // Detects an immediate copy back: an assignment whose target is this very node
                    // object and whose source is the child's target object. Such a child stays in
                    // the result, but its target is not queued, so a = b after b = a does not
                    // bounce between the two.
                    exists = methodTrace.Assignments.Exists((assignment) => {
                        if (node != assignment.Target)
                            return false;
                        return (child.Target == assignment.Source);
                    });

                    // A child already in the result is not added twice and its target is not
                    // queued again, which bounds the search.
                    if (! result.Contains(child))
                        result.Add(child);
                    else
                        exists = true;
                   
                    if (!exists) {
                        // For member bindings the queue test compares printed text with the last
                        // queued node, so a field whose text equals that node is not queued again.
                        // For other nodes the target is queued unless it is already waiting.
                        if (oldNode.NodeType == NodeType.MemberBinding && child.Target.NodeType == NodeType.MemberBinding) {
                            if (GetMemberBindingHash(oldNode as MemberBinding) != GetMemberBindingHash(child.Target as MemberBinding)) {
                                oldNode = child.Target;
                                nodesQueue.Enqueue(child.Target as MemberBinding);
                            } else
                                Trace.WriteLine("queing again loop..");
                        } else {
                            if (!nodesQueue.Contains(child.Target)) {
                                oldNode = child.Target;
                                nodesQueue.Enqueue(child.Target);
                            }
                        }
                    }

                }
            }
            return result;
        }

        /// <summary>
        /// Extends an instance's RelatedAssignments with the copies reachable from its initial
        /// target; VisitReturn calls this for every instance at each Return.
        /// </summary>
        private static void GetAssignments(ObjectInstance objectInstance) {
            objectInstance.RelatedAssignments.AddRange(Disposablizer.GetAssignments(objectInstance.MethodTrace, objectInstance.InitialAssignment.Target));
        }

        /// <summary>
        /// Starts a method: passes it through Unstacker, whose result becomes the method that is
        /// visited, then selects or creates the method's trace before the base visitor walks its
        /// statements.
        /// </summary>
        public override Method VisitMethod(Method method) {
            Unstacker unstacker = new Unstacker(); 
            try {
                // A method without a body or statements goes straight to the base visitor without
                // a trace of its own.
                if (method.Body == null || method.Body.Statements == null)
                    return base.VisitMethod(method);

                method = unstacker.VisitMethod(method);
            } catch (Exception) {
                if(Debug)
                    Trace.WriteLine("error in unstacker: possible obfuscated code");
                MethodsIgnored.Add(method.FullName);
            }


            if(Debug)
                Trace.WriteLine("Method: " + method.FullName.ToString());
            // Reuses a trace created earlier as a stub when a visited call named this method.
            if (!MethodTraces.ContainsKey(method.UniqueKey))
                MethodTraces.Add(method.UniqueKey, new MethodTrace(method));
            currentMethodTrace = MethodTraces[method.UniqueKey];
            return base.VisitMethod(method);
        }


        /// <summary>
        /// Records each assignment and turns those whose source is a construction, call or cast
        /// into an ObjectInstance. The instance is created before base.VisitAssignmentStatement, so
        /// the nested VisitMethodCall and VisitConstruct calls see this statement as
        /// currentStatement and find the instance already in the trace.
        /// </summary>
        public override Statement VisitAssignmentStatement(AssignmentStatement assignment) {

            if (Debug && assignment.Source != null && assignment.Target != null)
                Trace.WriteLine("Assignment: " + CodePrinter.StatementToString(assignment));
            currentStatement = assignment;
            // Every construction, call or cast assignment gets an instance, whatever its type;
            // ProcessMethodTraces later keeps only the SPDisposable ones.
            switch (assignment.Source.NodeType) {
                case NodeType.Construct:
                    currentMethodTrace.ObjectInstances.Add(new ObjectInstance(assignment, currentMethodTrace, V1));
                    break;

                case NodeType.Call:
                case NodeType.Calli:
                case NodeType.Callvirt:
                case NodeType.Castclass:
                    currentMethodTrace.ObjectInstances.Add(new ObjectInstance(assignment, currentMethodTrace, V1));
                    // Ensures a trace exists for the called method, even one in an assembly that
                    // is never visited. Such a trace stays without instances and is skipped by
                    // ProcessMethodTraces.
                    if (assignment.Source is MethodCall && ((MemberBinding)((MethodCall)assignment.Source).Callee).BoundMember.NodeType == NodeType.Method) {
                        Method method = (Method)((MemberBinding)((MethodCall)assignment.Source).Callee).BoundMember;
                        if(!MethodTraces.ContainsKey(method.UniqueKey))
                            MethodTraces.Add(method.UniqueKey, new MethodTrace(method));
                    }
                    break;

                default:
                    break;
            }

            // Statements keeps the order that ChaseSPCalls walks; Assignments is the list
            // GetAssignments searches.
            currentMethodTrace.Statements.Add(assignment);
            currentMethodTrace.Assignments.Add(assignment);
            return base.VisitAssignmentStatement(assignment);
        }

    
       
        /// <summary>
        /// Clears currentStatement at each block entry, so expressions met before the block's first
        /// recorded statement are not charged to a statement from another block.
        /// </summary>
        public override Block VisitBlock(Block block) {
            currentStatement = null;
            return base.VisitBlock(block);
        }

        /// <summary>
        /// Reports constructions of SPSite or SPSiteAdministration whose object is not kept by an
        /// assignment. This covers a construction nested in an assignment whose source is something
        /// else, as in x = F(new SPSite(u)), or one inside a call statement, as in F(new
        /// SPSite(u)); both give 110 or 250. GetSPType returns the bare name only for these exact
        /// types, so derived types do not match.
        /// </summary>
        public override Expression VisitConstruct(Construct cons) {
            if(Debug)
                Trace.WriteLine("Constructor: " + CodePrinter.ExpressionToString(cons));
            if (!OnlyUndocumented && !OnlyDisposed) {
                if (currentStatement as AssignmentStatement != null) {
                    // A construction that is the assignment's own source is stored and becomes an
                    // ObjectInstance, so it is left to ProcessMethodTraces.
                    if ((currentStatement as AssignmentStatement).Source.NodeType != NodeType.Construct) {
                        if (GetSPType(cons.Type) == "Microsoft.SharePoint.SPSite") {
                            if (!ExcludeSPDisposeCheckForMethod(currentMethodTrace.Method, SPDisposeCheckID.SPDisposeCheckID_110)) {
                                StringBuilder content = new StringBuilder();
                                content.Append("Constructor called for Microsoft.SharePoint.SPSite but not assigned. This type should be assigned and subsequently disposed");
                                AddProblem(SPDisposeCheckID.SPDisposeCheckID_110.ToString(), currentMethodTrace.Module, currentMethodTrace.Method.FullName.ToString(), CodePrinter.StatementToString(currentStatement), currentStatement.SourceContext, content.ToString());
                            }
                        } else if (GetSPType(cons.Type) == "Microsoft.SharePoint.Administration.SPSiteAdministration") {
                            if (!ExcludeSPDisposeCheckForMethod(currentMethodTrace.Method, SPDisposeCheckID.SPDisposeCheckID_250)) {
                                StringBuilder content = new StringBuilder();
                                content.Append("Constructor called for Microsoft.SharePoint.Administration.SPSiteAdministration but not assigned. This type should be assigned and subsequently disposed");
                                AddProblem(SPDisposeCheckID.SPDisposeCheckID_250.ToString(), currentMethodTrace.Module, currentMethodTrace.Method.FullName.ToString(), CodePrinter.StatementToString(currentStatement), currentStatement.SourceContext, content.ToString());
                            }
                        }
                    }
                } else if (currentStatement as ExpressionStatement != null && (currentStatement as ExpressionStatement).Expression as MethodCall != null) {
                    if (GetSPType(cons.Type) == "Microsoft.SharePoint.SPSite") {
                        if (!ExcludeSPDisposeCheckForMethod(currentMethodTrace.Method, SPDisposeCheckID.SPDisposeCheckID_110)) {
                            StringBuilder content = new StringBuilder();
                            content.Append("Constructor called for Microsoft.SharePoint.SPSite inside an expression but not assigned. This type should be assigned and subsequently disposed");
                            AddProblem(SPDisposeCheckID.SPDisposeCheckID_110.ToString(), currentMethodTrace.Module, currentMethodTrace.Method.FullName.ToString(), CodePrinter.StatementToString(currentStatement), currentStatement.SourceContext, content.ToString());
                        }
                    } else if (GetSPType(cons.Type) == "Microsoft.SharePoint.Administration.SPSiteAdministration") {
                        if (!ExcludeSPDisposeCheckForMethod(currentMethodTrace.Method, SPDisposeCheckID.SPDisposeCheckID_250)) {
                            StringBuilder content = new StringBuilder();
                            content.Append("Constructor called for Microsoft.SharePoint.Administration.SPSiteAdministration inside an expression but not assigned. This type should be assigned and subsequently disposed");
                            AddProblem(SPDisposeCheckID.SPDisposeCheckID_250.ToString(), currentMethodTrace.Module, currentMethodTrace.Method.FullName.ToString(), CodePrinter.StatementToString(currentStatement), currentStatement.SourceContext, content.ToString());
                        }
                    }
                }
            }
            return base.VisitConstruct(cons);
        }

     
        /// <summary>
        /// With V1 on, reports SPWeb.get_ParentWeb or SPSite.get_RootWeb calls whose result is not
        /// stored in a variable. This applies inside a branch condition, or inside an assignment
        /// whose source is a binary expression such as a cast of the call. The ID is 170 for
        /// get_ParentWeb and 140 for get_RootWeb.
        /// </summary>
        public override Expression VisitExpression(Expression expression) {

            if (V1 && currentStatement != null) {
                // For a branch, the finding's statement text is the printed expression; for an
                // assignment, it is the whole statement.
                if (currentStatement as Branch != null) {
                    if(Debug){
                        Trace.WriteLine("Branch: " + CodePrinter.StatementToString(currentStatement));
                        Trace.WriteLine("Expression: " + CodePrinter.ExpressionToString(expression) );
                    }
                    if (expression as MethodCall != null && ((expression as MethodCall).Callee as MemberBinding).BoundMember as Method != null && IsSPWebCall(expression as MethodCall)) {
                        SPDisposeCheckID id;
                        if (((((expression as MethodCall).Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPWeb.get_ParentWeb")
                            id = SPDisposeCheckID.SPDisposeCheckID_170;
                        else if (((((expression as MethodCall).Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPSite.get_RootWeb")
                            id = SPDisposeCheckID.SPDisposeCheckID_140;
                        else
                            id = SPDisposeCheckID.SPDisposeCheckID_000;
                        if (!ExcludeSPDisposeCheckForMethod(currentMethodTrace.Method, id)) {
                            String content = "Call to get_ParentWeb or get_RootWeb in branch (ie: an IF statement) and no variable to catch return value";
                            if (((int)id == 0 && ShowUndocumented) || ((int)id == 0 && OnlyUndocumented) || ((int)id != 0 && (!OnlyUndocumented) && (!OnlyDisposed)))
                                AddProblem(id.ToString(), currentMethodTrace.Module, currentMethodTrace.Method.FullName.ToString(), CodePrinter.ExpressionToString(expression), currentStatement.SourceContext, content);
                        }
                    }
                } else if (currentStatement as AssignmentStatement != null && (currentStatement as AssignmentStatement).Source as BinaryExpression != null) {
                    if (expression as MethodCall != null && ((expression as MethodCall).Callee as MemberBinding).BoundMember as Method != null && IsSPWebCall(expression as MethodCall)) {
                        SPDisposeCheckID id;
                        if (((((expression as MethodCall).Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPWeb.get_ParentWeb")
                            id = SPDisposeCheckID.SPDisposeCheckID_170;
                        else if (((((expression as MethodCall).Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPSite.get_RootWeb")
                            id = SPDisposeCheckID.SPDisposeCheckID_140;
                        else
                            id = SPDisposeCheckID.SPDisposeCheckID_000;
                        if (!ExcludeSPDisposeCheckForMethod(currentMethodTrace.Method, id)) {
                            String content = "Call to get_ParentWeb or get_RootWeb and no variable to catch return value";
                            if (((int)id == 0 && ShowUndocumented) || ((int)id == 0 && OnlyUndocumented) || ((int)id != 0 && (!OnlyUndocumented) && (!OnlyDisposed)))
                                AddProblem(id.ToString(), currentMethodTrace.Module, currentMethodTrace.Method.FullName.ToString(), CodePrinter.StatementToString(currentStatement), currentStatement.SourceContext, content);
                        }
                    }
                }
            }
            return base.VisitExpression(expression);
        }

        /// <summary>
        /// At each return, extends every instance's related assignments and marks whether this
        /// return hands back one of their targets. Returned is recomputed on each Return visited,
        /// so with several returns the last one visited decides.
        /// </summary>
        public override Statement VisitReturn(Return Return) {
            foreach (ObjectInstance objInstance in currentMethodTrace.ObjectInstances) {
                GetAssignments(objInstance);
                Node node = ((ExpressionStatement)(Return)).Expression;
                // A return without a value has a null expression and leaves Returned unchanged,
                // though RelatedAssignments has already been extended above.
                if (node != null) {
                   // The returned expression must be the same node object as a related target;
                   // equal-looking expressions that are distinct nodes do not count.
                   objInstance.Returned = objInstance.RelatedAssignments.Exists((assignment) => (node == assignment.Target));
                }
            }
            return base.VisitReturn(Return);
        }

        /// <summary>
        /// Records call statements and reports discarded results. A Dispose or Close call statement
        /// goes to the trace's DisposeCalls, and a Pop of a SPSiteCollection.Add or
        /// SPWebCollection.Add result gives 240 or 150. The statement is added to Statements before
        /// the base visitor reaches the nested call, which then sees it as currentStatement.
        /// </summary>
        public override Statement VisitExpressionStatement(ExpressionStatement statement) {
            if(Debug)
                Trace.WriteLine("ExpressionStatement: " + CodePrinter.StatementToString(statement));
            currentStatement = statement;
            // Any member named Dispose or Close counts here, whatever its declaring type.
            if (statement.Expression as MethodCall != null) {
                Member member = ((MemberBinding)((statement.Expression) as MethodCall).Callee).BoundMember;
                if (member.Name.ToString() == "Dispose" || member.Name.ToString() == "Close")
                    currentMethodTrace.DisposeCalls.Add(statement);
            }
            if (!OnlyUndocumented && !OnlyDisposed) {
                if (!ExcludeSPDisposeCheckForMethod(currentMethodTrace.Method, SPDisposeCheckID.SPDisposeCheckID_240)) {
                    // Only the three-string SPSiteCollection.Add overload is checked here for a
                    // discarded result.
                    if (statement.Expression as UnaryExpression != null && statement.Expression.NodeType == NodeType.Pop && (statement.Expression as UnaryExpression).Operand as MethodCall != null && ((((statement.Expression as UnaryExpression).Operand as MethodCall)).Callee as MemberBinding).BoundMember.FullName.ToString() == "Microsoft.SharePoint.Administration.SPSiteCollection.Add(System.String,System.String,System.String)") {
                        String content = "Call to SPSiteCollection.Add without capturing return value which should be disposed or closed";
                        AddProblem(SPDisposeCheckID.SPDisposeCheckID_240.ToString(), currentMethodTrace.Module, currentMethodTrace.Method.FullName.ToString(), CodePrinter.StatementToString(statement), statement.SourceContext, content);
                    }
                }
                // All three IDs must be free of ignore attributes for the discarded-Add check to
                // run. The chain stops at the first ignored ID, so later IDs are neither queried
                // nor recorded in MethodsIgnored.
                if ((!ExcludeSPDisposeCheckForMethod(currentMethodTrace.Method, SPDisposeCheckID.SPDisposeCheckID_150)) && (!ExcludeSPDisposeCheckForMethod(currentMethodTrace.Method, SPDisposeCheckID.SPDisposeCheckID_190)) && (!ExcludeSPDisposeCheckForMethod(currentMethodTrace.Method, SPDisposeCheckID.SPDisposeCheckID_200))) {
                    if (statement.Expression as UnaryExpression != null && statement.Expression.NodeType == NodeType.Pop && (statement.Expression as UnaryExpression).Operand as MethodCall != null) {
                        if ((((((statement.Expression as UnaryExpression).Operand as MethodCall).Callee as MemberBinding)).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPWebCollection.Add(System.String)") ||
                            (((((statement.Expression as UnaryExpression).Operand as MethodCall).Callee as MemberBinding)).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPWebCollection.Add(System.String,System.String,System.String,System.UInt32,Microsoft.SharePoint.SPWebTemplate,System.Boolean,System.Boolean)") ||
                            (((((statement.Expression as UnaryExpression).Operand as MethodCall).Callee as MemberBinding)).BoundMember.FullName.ToString() == "Microsoft.SharePoint.SPWebCollection.Add(System.String, System.String,System.String,System.UInt32,System.String,System.Boolean,System.Boolean)")) {
                            String content = "Call to SPWebCollection.Add without capturing return value which should be disposed or closed";
                            AddProblem(SPDisposeCheckID.SPDisposeCheckID_150.ToString(), currentMethodTrace.Module, currentMethodTrace.Method.FullName.ToString(), CodePrinter.StatementToString(statement), statement.SourceContext, content);
                        }
                    }
                }
            }

            currentMethodTrace.Statements.Add(statement);
            
            return base.VisitExpressionStatement(statement);
        }

        /// <summary>
        /// Makes expressions in the branch condition visible to VisitExpression as belonging to a
        /// branch.
        /// </summary>
        public override Statement VisitBranch(Branch branch) {
            currentStatement = branch;
            return base.VisitBranch(branch);
        }

        /// <summary>
        /// Reports calls to known producers whose result is used inside a larger expression instead
        /// of being stored. A call counts as nested when the current statement's own call binds a
        /// different method; example: t = site.OpenWeb().get_Title() has source get_Title, so the
        /// inner OpenWeb gives 120. It also reports SPItemEventProperties.OpenWeb from a version 14
        /// assembly and adds Dispose or Close calls to the global DisposeCalls.
        /// </summary>
        public override Expression VisitMethodCall(MethodCall call) {
            if(Debug)
                Trace.WriteLine("MethodCall: " + CodePrinter.ExpressionToString(call));
            
            String content = "";
            SPDisposeCheckID id = SPDisposeCheckID.SPDisposeCheckID_000;
            if (currentStatement != null) {
                if (currentStatement as AssignmentStatement != null) {
                    // Skips the assignment's own top-level call, because the assignment stores its
                    // result and it is handled as an ObjectInstance.
                    if ((currentStatement as AssignmentStatement).Source as MethodCall != null && (((currentStatement as AssignmentStatement).Source as MethodCall).Callee as MemberBinding).BoundMember as Method != null && (call.Callee as MemberBinding).BoundMember as Method != null && ((((currentStatement as AssignmentStatement).Source as MethodCall).Callee as MemberBinding).BoundMember as Method != (call.Callee as MemberBinding).BoundMember as Method)) {
                        // get_ParentWeb and get_RootWeb are handled here only with V1 on. With V1
                        // off they fall to the table below, which does not list them, so nothing
                        // is reported.
                        if (IsSPWebCall(call) && V1 && !OnlyDisposed) {
                            if (((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPWeb.get_ParentWeb")) {
                                content = "Call to getParentWeb type and no variable to catch return value";
                                id = SPDisposeCheckID.SPDisposeCheckID_170;
                            } else if (((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPSite.get_RootWeb")) {
                                content = "Call to GetRootWeb type and no variable to catch return value";
                                id = SPDisposeCheckID.SPDisposeCheckID_140;
                            } else {
                                content = "Call to disposable Sharepoint type and no variable to catch return value";
                                id = SPDisposeCheckID.SPDisposeCheckID_000;
                            }
                            if (!ExcludeSPDisposeCheckForMethod(currentMethodTrace.Method, id)) {
                                if (((int)id == 0 && ShowUndocumented) || ((int)id == 0 && OnlyUndocumented) || ((int)id != 0 && (!OnlyUndocumented)))
                                    AddProblem(id.ToString(), currentMethodTrace.Module, currentMethodTrace.Method.FullName.ToString(), CodePrinter.StatementToString(currentStatement), currentStatement.SourceContext, content);
                            }
                        } else {
                            // Producer table mirroring most of TryGetSPId's call entries; an
                            // unlisted callee keeps ID 000 and is not reported.
                            if (((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPSite.OpenWeb") ||
                                ((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPSite.OpenWeb(System.Guid)") ||
                                ((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPSite.OpenWeb(System.String)") ||
                                ((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPSite.OpenWeb(System.String,System.Boolean)")) {
                                content = "Call to Microsoft.SharePoint.SPSite.OpenWeb and no variable to catch return value";
                                id = SPDisposeCheckID.SPDisposeCheckID_120;
                            } else if (((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPWebCollection.get_Item(System.Int32)") ||
                                ((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPWebCollection.get_Item(System.String)") ||
                                ((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPWebCollection.get_Item(System.Guid)")) {
                                content = "Call to Microsoft.SharePoint.SPWebCollection.get_Item and no variable to catch return value";
                                id = SPDisposeCheckID.SPDisposeCheckID_130;
                            } else if (((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPWebCollection.Add(System.String)") ||
                                ((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPWebCollection.Add(System.String,System.String,System.String,System.UInt32,Microsoft.Sharepoint.SPWebTemplate,System.Boolean,System.Boolean)") ||
                                ((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPWebCollection.Add(System.String,System.String,System.String,System.UInt32,System.String,System.Boolean,System.Boolean)")) {
                                content = "Call to Microsoft.SharePoint.SPWebCollection.Add() and no variable to catch return value";
                                id = SPDisposeCheckID.SPDisposeCheckID_150;
                            } else if (((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPWeb.GetLimitedWebPartManager(System.String,System.Web.UI.WebControls.WebParts.PersonalizationScope)") ||
                                ((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPFile.GetLimitedWebPartManager(System.Web.UI.WebControls.WebParts.PersonalizationScope)")) {
                                content = "Call to Microsoft.SharePoint.SPWeb.GetLimitedWebPartManager() and no variable to catch return value";
                                id = SPDisposeCheckID.SPDisposeCheckID_160;
                            } else if (((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPWebCollection.Add(System.String)") ||
                                ((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPWebCollection.Add(System.String,System.String,System.String,System.UInt32,Microsoft.SharePoint.SPWebTemplate,System.Boolean,System.Boolean)") ||
                                ((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPWebCollection.Add(System.String, System.String,System.String,System.UInt32,System.String,System.Boolean,System.Boolean)")) {
                                content = "Call to Microsoft.SharePoint.SPWebCollection.Add() and no variable to catch return value";
                                id = SPDisposeCheckID.SPDisposeCheckID_190;
                            } else if (((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.Administration.SPSiteCollection.get_Item(System.Int32)") ||
                                ((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.Administration.SPSiteCollection.get_Item(System.String)")) {
                                content = "Call to Microsoft.SharePoint.Administration.SPSiteCollection.get_Item and no variable to catch return value";
                                id = SPDisposeCheckID.SPDisposeCheckID_230;
                            } else if (((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.Administration.SPSiteCollection.Add(System.String,System.String,System.String)") ||
                                ((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.Administration.SPSiteCollection.Add(System.String,System.String,System.String,System.UInt32,System.String,System.String,System.String,System.String)") ||
                                ((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.Administration.SPSiteCollection.Add(System.String,System.String,System.String,System.UInt32,System.String,System.String, System.String,System.String,System.String,System.String,System.String)") ||
                                ((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.Administration.SPSiteCollection.Add(System.String,System.String,System.String,System.UInt32,System.String,System.String,System.String,System.String,System.String,System.String,System.String,System.Boolean)") ||
                                ((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.Administration.SPSiteCollection.Add(System.String,System.String,System.String,System.UInt32,System.String,System.String,System.String,System.String,System.String,System.String,System.String,System.String)")) {
                                content = "Call to Microsoft.SharePoint.Administration.SPSiteCollection.Add() and no variable to catch return value";
                                id = SPDisposeCheckID.SPDisposeCheckID_240;
                            } else if (((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.Publishing.PublishingWebCollection.Add(System.String)") ||
                                ((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.Publishing.PublishingWebCollection.Add(System.String,System.UInt32,System.String)")) {
                                content = "Call to Microsoft.SharePoint.Publishing.PublishingWebCollection.Add() and no variable to catch return value";
                                id = SPDisposeCheckID.SPDisposeCheckID_310;
                            } else if (((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.Publishing.PublishingWeb.GetVariation(Microsoft.SharePoint.Publishing.VariationLabel)")) {
                                content = "Call to Microsoft.SharePoint.Publishing.PublishingWeb.GetVariation() and no variable to catch return value";
                                id = SPDisposeCheckID.SPDisposeCheckID_320;
                            } else if (((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.Office.Server.UserProfiles.UserProfile.get_PersonalSite")) {
                                content = "Call to Microsoft.Office.Server.UserProfiles.UserProfile.get_PersonalSite and no variable to catch return value";
                                id = SPDisposeCheckID.SPDisposeCheckID_400;
                            } else if (VersionForMethodAssemblyIs(((((call.Callee as MemberBinding).BoundMember) as Method)), 12) && ((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.Portal.SiteData.AreaManager.GetArea(Microsoft.SharePoint.Portal.PortalContext,System.Guid)")) {
                                content = "Call to Microsoft.SharePoint.Portal.SiteData.AreaManager.GetArea() and no variable to catch return value";
                                id = SPDisposeCheckID.SPDisposeCheckID_500;
                            }
                            // ID 000 means no producer matched, so only numbered IDs reach the
                            // ignore and flag checks.
                            if (id != SPDisposeCheckID.SPDisposeCheckID_000) {
                                if (!ExcludeSPDisposeCheckForMethod(currentMethodTrace.Method, id)) {
                                    if (((int)id == 0 && ShowUndocumented) || ((int)id == 0 && OnlyUndocumented) || ((int)id != 0 && (!OnlyUndocumented) && (!OnlyDisposed)))
                                        AddProblem(id.ToString(), currentMethodTrace.Module, currentMethodTrace.Method.FullName.ToString(), CodePrinter.StatementToString(currentStatement), currentStatement.SourceContext, content);
                                }
                            }
                        }
                    }
                } else if (currentStatement as ExpressionStatement != null && (currentStatement as ExpressionStatement).Expression as MethodCall != null && ((((currentStatement as ExpressionStatement).Expression as MethodCall).Callee as MemberBinding).BoundMember as Method != null) && ((call.Callee as MemberBinding).BoundMember as Method != null) && (((((currentStatement as ExpressionStatement).Expression as MethodCall).Callee as MemberBinding)).BoundMember as Method != (call.Callee as MemberBinding).BoundMember as Method) && call.Callee as MemberBinding != null) {
                    // Same nested-call rule for a call statement such as F(site.get_RootWeb()),
                    // where the inner call gives 140 with V1 on.
                    if (IsSPWebCall(call) && V1) {
                        if ((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPSite.get_RootWeb") {
                            content = "Call to get_RootWeb and no variable to catch return value";
                            id = SPDisposeCheckID.SPDisposeCheckID_140;
                        } else if ((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPWeb.get_ParentWeb") {
                            content = "Call to get_ParentWeb and no variable to catch return value";
                            id = SPDisposeCheckID.SPDisposeCheckID_170;
                        } else {
                            id = SPDisposeCheckID.SPDisposeCheckID_000;
                        }
                        if (!ExcludeSPDisposeCheckForMethod(currentMethodTrace.Method, id)) {
                            if (((int)id == 0 && ShowUndocumented) || ((int)id == 0 && OnlyUndocumented) || ((int)id != 0 && (!OnlyUndocumented) && (!OnlyDisposed)))
                                AddProblem(id.ToString(), currentMethodTrace.Module, currentMethodTrace.Method.FullName.ToString(), CodePrinter.StatementToString(currentStatement), currentStatement.SourceContext, content);
                        }
                    } else {
                        if ((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPSite.OpenWeb" ||
                            (((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPSite.OpenWeb(System.Guid)" ||
                            (((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPSite.OpenWeb(System.String)" ||
                            (((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPSite.OpenWeb(System.String,System.Boolean)") {
                            content = "Call to Microsoft.SharePoint.SPSite.OpenWeb and no variable to catch return value";
                            id = SPDisposeCheckID.SPDisposeCheckID_120;
                        } else if ((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPWebCollection.get_Item(System.Int32)" ||
                            (((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPWebCollection.get_Item(System.String)" ||
                            (((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPWebCollection.get_Item(System.Guid)") {
                            content = "Call to Microsoft.SharePoint.SPWebCollection.get_Item and no variable to catch return value";
                            id = SPDisposeCheckID.SPDisposeCheckID_130;
                        } else if ((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPWebCollection.Add(System.String)" ||
                            (((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPWebCollection.Add(System.String,System.String,System.String,System.UInt32,Microsoft.Sharepoint.SPWebTemplate,System.Boolean,System.Boolean)" ||
                            (((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPWebCollection.Add(System.String,System.String,System.String,System.UInt32,System.String,System.Boolean,System.Boolean)") {
                            content = "Call to Microsoft.SharePoint.SPWebCollection.Add() and no variable to catch return value";
                            id = SPDisposeCheckID.SPDisposeCheckID_150;
                        } else if ((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPWeb.GetLimitedWebPartManager(System.String,System.Web.UI.WebControls.WebParts.PersonalizationScope)" || 
                            (((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPFile.GetLimitedWebPartManager(System.Web.UI.WebControls.WebParts.PersonalizationScope)")
                        {
                            content = "Call to Microsoft.SharePoint.SPWeb.GetLimitedWebPartManager() and no variable to catch return value";
                            id = SPDisposeCheckID.SPDisposeCheckID_160;
                        } else if ((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPWebCollection.Add(System.String)" ||
                            (((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPWebCollection.Add(System.String,System.String,System.String,System.UInt32,Microsoft.SharePoint.SPWebTemplate,System.Boolean,System.Boolean)" ||
                            (((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPWebCollection.Add(System.String, System.String,System.String,System.UInt32,System.String,System.Boolean,System.Boolean)") {
                            content = "Call to Microsoft.SharePoint.SPWebCollection.Add() and no variable to catch return value";
                            id = SPDisposeCheckID.SPDisposeCheckID_190;
                        } else if ((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.Administration.SPSiteCollection.get_Item(System.Int32)" ||
                            (((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.Administration.SPSiteCollection.get_Item(System.String)") {
                            content = "Call to Microsoft.SharePoint.Administration.SPSiteCollection.get_Item and no variable to catch return value";
                            id = SPDisposeCheckID.SPDisposeCheckID_230;
                        } else if ((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.Administration.SPSiteCollection.Add(System.String,System.String,System.String)" ||
                            (((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.Administration.SPSiteCollection.Add(System.String,System.String,System.String,System.UInt32,System.String,System.String,System.String,System.String)" ||
                            (((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.Administration.SPSiteCollection.Add(System.String,System.String,System.String,System.UInt32,System.String,System.String, System.String,System.String,System.String,System.String,System.String)" ||
                            (((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.Administration.SPSiteCollection.Add(System.String,System.String,System.String,System.UInt32,System.String,System.String,System.String,System.String,System.String,System.String,System.String,System.Boolean)" ||
                            (((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.Administration.SPSiteCollection.Add(System.String,System.String,System.String,System.UInt32,System.String,System.String,System.String,System.String,System.String,System.String,System.String,System.String)") {
                            content = "Call to Microsoft.SharePoint.Administration.SPSiteCollection.Add() and no variable to catch return value";
                            id = SPDisposeCheckID.SPDisposeCheckID_240;
                        } else if ((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.Publishing.PublishingWebCollection.Add(System.String)" ||
                            (((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.Publishing.PublishingWebCollection.Add(System.String,System.UInt32,System.String)") {
                            content = "Call to Microsoft.SharePoint.Publishing.PublishingWebCollection.Add and no variable to catch return value";
                            id = SPDisposeCheckID.SPDisposeCheckID_310;
                        } else if ((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.Publishing.PublishingWeb.GetVariation(Microsoft.SharePoint.Publishing.VariationLabel)") {
                            content = "Call to Microsoft.SharePoint.Publishing.PublishingWeb.GetVariation() and no variable to catch return value";
                            id = SPDisposeCheckID.SPDisposeCheckID_320;
                        } else if ((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.Office.Server.UserProfiles.UserProfile.get_PersonalSite") {
                            content = "Call to Microsoft.Office.Server.UserProfiles.UserProfile.get_PersonalSite and no variable to catch return value";
                            id = SPDisposeCheckID.SPDisposeCheckID_400;
                        } else if (VersionForMethodAssemblyIs(((((call.Callee as MemberBinding).BoundMember) as Method)), 12) && ((((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.Portal.SiteData.AreaManager.GetArea(Microsoft.SharePoint.Portal.PortalContext,System.Guid)")) {
                            content = "Call to Microsoft.SharePoint.Portal.SiteData.AreaManager() and no variable to catch return value";
                            id = SPDisposeCheckID.SPDisposeCheckID_500;
                        }
                        if (id != SPDisposeCheckID.SPDisposeCheckID_000) {
                            if (!ExcludeSPDisposeCheckForMethod(currentMethodTrace.Method, id)) {
                                if (((int)id == 0 && ShowUndocumented) || ((int)id == 0 && OnlyUndocumented) || ((int)id != 0 && (!OnlyUndocumented) && (!OnlyDisposed)))
                                    AddProblem(id.ToString(), currentMethodTrace.Module, currentMethodTrace.Method.FullName.ToString(), CodePrinter.StatementToString(currentStatement), currentStatement.SourceContext, content);
                            }
                        }
                    }
                }

            }
            
            // Runs whatever the statement kind: calling SPItemEventProperties.OpenWeb from an
            // assembly of major version 14 is reported as 700, filtered only by OnlyUndocumented
            // and OnlyDisposed.
            if ((call.Callee as MemberBinding).BoundMember as Method != null && (VersionForMethodAssemblyIs((call.Callee as MemberBinding).BoundMember as Method, 14)) && (((call.Callee as MemberBinding).BoundMember as Method).FullName.ToString() == "Microsoft.SharePoint.SPItemEventProperties.OpenWeb")) {
                content = "Call to Microsoft.SharePoint.SPItemEventProperties.OpenWeb() on Sharepoint 2010.  Use Microsoft.SharePoint.SPItemEventProperties.get_Web Property instead.";
                id = SPDisposeCheckID.SPDisposeCheckID_700;
                if (!ExcludeSPDisposeCheckForMethod(currentMethodTrace.Method, id)) {
                    if (!OnlyUndocumented && !OnlyDisposed)
                        AddProblem(id.ToString(), currentMethodTrace.Module, currentMethodTrace.Method.FullName.ToString(), CodePrinter.StatementToString(currentStatement), currentStatement.SourceContext, content);
                }
            }
            
            // Every visited call is kept in the trace's MethodCalls.
            currentMethodTrace.MethodCalls.Add(call);

            // Adds calls to any member named Dispose or Close to the instance-wide list that
            // ProcessMethodTraces searches. Unlike the trace's DisposeCalls, this list also
            // includes calls nested inside other expressions.
            Member member = ((MemberBinding)(call.Callee)).BoundMember;
            if (member.Name.ToString() == "Dispose" || member.Name.ToString() == "Close")
                DisposeCalls.Add(call);
            
            return base.VisitMethodCall(call);
        }


        /// <summary>
        /// Prints a member access as text used to match fields and properties across different
        /// nodes. With a receiver, the text is the receiver, a dot, the declaring type in braces
        /// for methods and fields, then the member name; receiver r and field f of Ns.T give
        /// r.{Ns.T}f. Without a receiver, it is the declaring type, a dot and the name, as in
        /// Ns.T.f for a static field.
        /// </summary>
        private static String MemberBindingToString(MemberBinding memberBinding) {
            StringBuilder buffer = new StringBuilder();

            if (memberBinding.TargetObject == null) {
                if (memberBinding.BoundMember.DeclaringType != null) {
                    buffer.Append(memberBinding.BoundMember.DeclaringType.FullName);
                } else if (memberBinding.BoundMember as FunctionPointer != null) {
                    FunctionPointer fp = (FunctionPointer)(memberBinding.BoundMember);
                    return FullName(fp).ToString();
                } else {
                    return "";
                }
            } else {
                buffer.Append(CodePrinter.ExpressionToString(memberBinding.TargetObject));
            }

            buffer.Append(".");
            
            Member member = memberBinding.BoundMember;
            
            if ( (member as Method != null) || (member as Field != null))
                if (memberBinding.TargetObject != null) {
                    buffer.Append("{");
                    buffer.Append(member.DeclaringType.FullName);
                    buffer.Append("}");
                }
            
            buffer.Append(memberBinding.BoundMember.Name);

            return buffer.ToString();
        }

        /// <summary>
        /// Reduces the printed text to its string hash; callers compare hashes, so two accesses
        /// that print the same text always compare equal.
        /// </summary>
        private static int GetMemberBindingHash(MemberBinding memberBinding){
            return MemberBindingToString(memberBinding).GetHashCode();
        }


        /// <summary>
        /// Builds the function pointer's name followed by its parameter type names in parentheses,
        /// separated by commas; parameters of System.Int32 and System.String give
        /// name(System.Int32,System.String).
        /// </summary>
        private static string FullName(FunctionPointer fp) {
            StringBuilder fullname = new StringBuilder();
            fullname.Append(fp.FullName);
            fullname.Append("(");

            for (int i = 0; i < fp.ParameterTypes.Count; i++) {
                fullname.Append(fp.ParameterTypes[i].FullName);
                if (i == fp.ParameterTypes.Count - 1)
                    fullname.Append(")");
                else
                    fullname.Append(",");
            }
            return fullname.ToString();
        }
        
        private static bool IsCompilerGenerated(TypeNode t) {
            if (t.Attributes == null)
                return false;
            foreach (AttributeNode attNode in t.Attributes) {
                if (attNode.Type.FullName == "System.Runtime.CompilerServices.CompilerGeneratedAttribute")
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Walks the base type chain looking for System.EnterpriseServices.ServicedComponent; the
        /// type itself is not compared.
        /// </summary>
        private static bool IsServicedComponent(TypeNode t) {
            if (null == t || null == t.BaseType)
                return false;

            TypeNode baseType;
            for (baseType = t.BaseType; baseType != null; baseType = baseType.BaseType)
                if (baseType.FullName == "System.EnterpriseServices.ServicedComponent")
                    return true;
            return false;
        }

        /// <summary>
        /// Describes a type for reports and for the constructor checks. For one of the six listed
        /// SharePoint types it returns the full name. For a derived type it returns the chain of
        /// names joined by colons up to the first listed base, as in
        /// Ns.A:Ns.B:Microsoft.SharePoint.SPWeb, and a type with no listed base returns null.
        /// </summary>
        private string GetSPType(TypeNode t) {
            StringBuilder resultText = new StringBuilder();
            if (null == t)
                return null;

            if(t.FullName == "Microsoft.SharePoint.Publishing.PublishingWeb" ||
                t.FullName == "Microsoft.SharePoint.SPWeb" ||
                t.FullName == "Microsoft.SharePoint.SPSite" ||
                t.FullName == "Microsoft.SharePoint.SPList" ||
                t.FullName == "Microsoft.SharePoint.WebPartPages.SPLimitedWebPartManager" ||
                t.FullName == "Microsoft.SharePoint.Administration.SPSiteAdministration")
                    return t.FullName;

            if (null == t.BaseType)
                return null;

            TypeNode baseType;
            baseType = t.BaseType;
            resultText.Append(t.FullName);
            // Each base name is appended as the loop goes, so a chain that never reaches a listed
            // base is still built but discarded when null is returned.
            for (; baseType != null; baseType = baseType.BaseType) {
                if (baseType.FullName == "Microsoft.SharePoint.Publishing.PublishingWeb" ||
                    baseType.FullName == "Microsoft.SharePoint.SPWeb" ||
                    baseType.FullName == "Microsoft.SharePoint.SPSite" ||
                    baseType.FullName == "Microsoft.SharePoint.SPList" ||
                    baseType.FullName == "Microsoft.SharePoint.WebPartPages.SPLimitedWebPartManager" ||
                    t.FullName == "Microsoft.SharePoint.Administration.SPSiteAdministration") {
                    resultText.Append(":");
                    resultText.Append(baseType.FullName);
                    return resultText.ToString();
                } else {
                    resultText.Append(":");
                    resultText.Append(baseType.FullName);
                }
            }
            return null;
        }


        /// <summary>
        /// Returns true only for SPWeb.get_ParentWeb and SPSite.get_RootWeb, the two calls the V1
        /// checks single out.
        /// </summary>
        private static bool IsSPWebCall(MethodCall call) {
            if ((call.Callee as MemberBinding).BoundMember as Method != null) {
                if (
                    (((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPWeb.get_ParentWeb" ||
                    (((call.Callee as MemberBinding).BoundMember) as Method).FullName.ToString() == "Microsoft.SharePoint.SPSite.get_RootWeb")
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Accepts PublishingWeb, SPWeb, SPSite and SPSiteAdministration exactly, or a type whose
        /// base chain reaches one of the first three. Only values of these types get a rule ID and
        /// are checked for disposal.
        /// </summary>
        private static bool IsSPObject(TypeNode t) {
            if (null == t)
                return false;

            if (t.FullName == "Microsoft.SharePoint.Publishing.PublishingWeb" ||
                t.FullName == "Microsoft.SharePoint.SPWeb" ||
                t.FullName == "Microsoft.SharePoint.SPSite" ||
                t.FullName == "Microsoft.SharePoint.Administration.SPSiteAdministration")
                return true;

            if (null == t.BaseType)
                return false;

            TypeNode baseType;
            for (baseType = t.BaseType; baseType != null; baseType = baseType.BaseType)
                if (baseType.FullName == "Microsoft.SharePoint.Publishing.PublishingWeb" ||
                    baseType.FullName == "Microsoft.SharePoint.SPWeb" ||
                    baseType.FullName == "Microsoft.SharePoint.SPSite" ||
                    t.FullName == "Microsoft.SharePoint.Administration.SPSiteAdministration")
                    return true;
            return false;
        }

        /// <summary>
        /// Looks for System.IDisposable in the interface lists declared by each base type and then
        /// by the type itself.
        /// </summary>
        private static bool IsDisposable(TypeNode t) {
            if (null == t)
                return false;

            // Base types are searched before the type's own list, and the first hit in either
            // returns true.
            for (TypeNode bt = t.BaseType; bt != null; bt = bt.BaseType)
                if (bt.Interfaces != null)
                    foreach (Interface iface in bt.Interfaces) {
                        if (iface.FullName == "System.IDisposable")
                            return true;
                    }

            if (t.Interfaces != null)
                foreach (Interface iface in t.Interfaces)
                    if (iface.FullName == "System.IDisposable")
                        return true;

            return false;
        }

        /// <summary>
        /// Rule IDs. Problem.ID carries the enum member's name from ToString, such as
        /// SPDisposeCheckID_140, and the report filters compare the int value with 0.
        /// </summary>
        public enum SPDisposeCheckID : int {
            /// <summary>
            /// No rule matched; findings with this ID count as undocumented.
            /// </summary>
            SPDisposeCheckID_000 = 0,
            SPDisposeCheckID_100 = 100,
            SPDisposeCheckID_110 = 110,
            SPDisposeCheckID_120 = 120,
            SPDisposeCheckID_130 = 130,
            SPDisposeCheckID_140 = 140,
            SPDisposeCheckID_150 = 150,
            SPDisposeCheckID_160 = 160,
            SPDisposeCheckID_170 = 170,
            SPDisposeCheckID_180 = 180,
            SPDisposeCheckID_190 = 190,
            SPDisposeCheckID_200 = 200,
            SPDisposeCheckID_210 = 210,
            SPDisposeCheckID_220 = 220,
            SPDisposeCheckID_230 = 230,
            SPDisposeCheckID_240 = 240,
            SPDisposeCheckID_250 = 250,
            SPDisposeCheckID_260 = 260,
            SPDisposeCheckID_300 = 300,
            SPDisposeCheckID_310 = 310,
            SPDisposeCheckID_320 = 320,
            SPDisposeCheckID_400 = 400,
            SPDisposeCheckID_500 = 500,
            SPDisposeCheckID_600 = 600,
            SPDisposeCheckID_605 = 605,
            SPDisposeCheckID_610 = 610,
            SPDisposeCheckID_615 = 615,
            SPDisposeCheckID_620 = 620,
            SPDisposeCheckID_625 = 625,
            SPDisposeCheckID_630 = 630,
            SPDisposeCheckID_635 = 635,
            SPDisposeCheckID_640 = 640,
            SPDisposeCheckID_645 = 645,
            SPDisposeCheckID_650 = 650,
            SPDisposeCheckID_655 = 655,
            SPDisposeCheckID_660 = 660,
            SPDisposeCheckID_665 = 665,
            SPDisposeCheckID_670 = 670,
            SPDisposeCheckID_700 = 700,
            /// <summary>
            /// Used only inside an ignore attribute, where it suppresses every rule for the method.
            /// </summary>
            SPDisposeCheckID_999 = 999,
        }
    }
}
