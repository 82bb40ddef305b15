/*
 * Reports removal of site administrators through SPWeb.SiteAdministrators. Methods whose module
 * SPHelper.IsSharePoint2010 rejects are skipped, and each remaining method's IL is walked with
 * every callvirt tested against two patterns. The first pattern needs get_SiteAdministrators
 * followed by an Ldc_I4 load, then looks a computed number of instructions ahead for
 * RemoveCollection(String[]). The second matches Remove(String) or RemoveByID(Int32) when
 * SPHelper.CheckPredeccessor links the call to get_SiteAdministrators. Check returns the instance
 * itself.
 */
using System;
using System.Collections.Generic;
using Microsoft.Introspector;
using System.Compiler;
using SharepointChecklist;


namespace Microsoft.Introspector.PAGChecks.Sharepoint
{
    [CheckItemStatusAttribute(Microsoft.Introspector.CheckItemStatus.NotDone)]
    [MexEnabledAttribute(true)]
    class SPWebSiteAdministratorsRemoveCallCheck : CheckItem
    {
        public SPWebSiteAdministratorsRemoveCallCheck()
            : base("SPWebSiteAdministratorsRemoveCallCheck") { }

        public override CheckItem Check(Project project)
        {
            Reset();

            foreach (Method method in project.Methods)
            {
                // Only analyze solutions for SharePoint 2010
                if (!SPHelper.IsSharePoint2010(method.DeclaringType.DeclaringModule))
                    continue;

                if (method.Instructions != null)
                {
                    for (int i = 0; i < method.Instructions.Count; i++)
                    {
                        if (method.Instructions[i].OpCode == OpCode.Callvirt)
                        {
                            Method methodInvoked = method.Instructions[i].Value as Method;

                            if (methodInvoked != null)
                            {
                                // (1) Checks if the Admins being deleted via SPWeb object i.e: SPWeb.SiteAdministrators.RemoveCollection(admins);
                                if (methodInvoked.FullName.Equals("Microsoft.SharePoint.SPWeb.get_SiteAdministrators") && method.Instructions[i + 1].OpCode.ToString().Contains("Ldc_I4"))
                                {

                                    // The opcode is tested by name, so any opcode whose name
                                    // contains Ldc_I4 qualifies, and its operand is cast directly
                                    // to int.
                                    int ldStrOffset = (int)method.Instructions[i + 1].Value;

                                    // The target index is i, plus four instructions per unit of
                                    // the loaded value, plus five. For example,
                                    // get_SiteAdministrators at 10 followed by a load of 2 gives
                                    // 10 + 8 + 5 = 23.
                                    ldStrOffset = (i + (ldStrOffset * 4)) + 5;

                                    //Ensure the runtime does not crash.
                                    if (ldStrOffset < method.Instructions.Count)
                                    {
                                        // Only the instruction at the computed index is examined,
                                        // so a RemoveCollection call anywhere else is not found by
                                        // this pattern.
                                        Method removeAllMethod = method.Instructions[ldStrOffset].Value as Method;

                                        if (removeAllMethod != null && removeAllMethod.FullName == "Microsoft.SharePoint.SPUserCollection.RemoveCollection(System.String[])")
                                        {
                                            Violation v = new Violation
                                            {
                                                Module = method.DeclaringType.DeclaringModule.Name,
                                                Type = method.DeclaringType.FullName,
                                                Member = method.FullName,
                                                Statement = methodInvoked.FullName,
                                                Source = project.GetSourceDocument(method.Instructions[ldStrOffset]),
                                                Line = project.GetSourceLine(method.Instructions[ldStrOffset]),
                                                Comments = GetViolationComments("DoNotUseSPAdminRemoveCollComment")
                                            };

                                            Violations.Add(v);

                                            // This exits the instruction loop, so once this
                                            // pattern reports, neither pattern examines any more
                                            // instructions of this method.
                                            break;
                                        }
                                    }
                                }

                                //(2) Checks if only one admin is being removed
                                if (((methodInvoked.FullName == "Microsoft.SharePoint.SPUserCollection.Remove(System.String)" && SPHelper.CheckPredeccessor(method.Instructions, i, "Microsoft.SharePoint.SPWeb.get_SiteAdministrators", 1)) || (methodInvoked.FullName == "Microsoft.SharePoint.SPUserCollection.RemoveByID(System.Int32)" && SPHelper.CheckPredeccessor(method.Instructions, i, "Microsoft.SharePoint.SPWeb.get_SiteAdministrators", 1))))
                                {
                                    // Both alternatives use the same predecessor test. The
                                    // violation is placed at the Remove or RemoveByID call itself,
                                    // and its message key depends on whether the name contains
                                    // RemoveByID.
                                    Violation v = new Violation
                                    {
                                        Module = method.DeclaringType.DeclaringModule.Name,
                                        Type = method.DeclaringType.FullName,
                                        Member = method.FullName,
                                        Statement = methodInvoked.FullName,
                                        Source = project.GetSourceDocument(method.Instructions[i]),
                                        Line = project.GetSourceLine(method.Instructions[i]),
                                        Comments = GetViolationComments(methodInvoked.FullName.Contains("RemoveByID") ? "DoNotUseSPAdminRemoveByIdComment" : "DoNotUseSPAdminRemoveComment")
                                    };

                                    Violations.Add(v);
                                }
                            }
                        }
                    }
                }
            }

            return this;
        }
    }
}
