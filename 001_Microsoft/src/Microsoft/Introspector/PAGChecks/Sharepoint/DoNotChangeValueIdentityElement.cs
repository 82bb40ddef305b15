/*
 * Reports configuration and code that set impersonation to anything other than "true". Check first
 * scans the config file, then every traced method, adds violations to the same list, and returns
 * the instance itself. The config file is the project's WebConfig or, failing that, the first
 * ConfigFiles entry named app.config in any letter case. The code scan looks only at assignment
 * statements recorded in each method trace.
 */
using System;
using Microsoft.Introspector;
using System.Compiler;
using System.IO;

namespace Microsoft.Introspector.PAGChecks.Sharepoint
{
    [CheckItemStatusAttribute(Microsoft.Introspector.CheckItemStatus.NotDone)]
    [MexEnabledAttribute(true)]
    class DoNotChangeValueIdentityElement : CheckItem
    {
        /// <summary>
        /// This name is passed to the base constructor. Because it is public and static, other code
        /// can read it without an instance.
        /// </summary>
        public static string doNotChangeValueIdentityElement = "DoNotChangeValueIdentityElement";

        public DoNotChangeValueIdentityElement()
            : base(doNotChangeValueIdentityElement)
        {
        }

        public override CheckItem Check(Project p)
        {
            Reset();

            SearchIdentityValueInConfig(p);

            SearchIdentityValueInCode(p);
            
            return this;
        }

        private void SearchIdentityValueInCode(Project p)
        { 
            foreach (Project.MethodTrace method in p.MethodTraces.Values)
            {
                foreach (AssignmentStatement assignment in method.Assignments)
                {
                    MemberBinding targetProperty = assignment.Target as MemberBinding;
                    // Any member named impersonate matches, whatever its declaring type. The
                    // printed source expression is compared to "true" case-sensitively, so any
                    // source whose text is not exactly true is reported.
                    if (targetProperty != null && targetProperty.BoundMember.Name.ToString().Equals("impersonate") && !assignment.Source.ToString().Equals("true"))
                    {
                        Violation v = new Violation();
                        // The violation names the module, not the method, so several assignments
                        // in one module give several entries with the same Source and text.
                        v.Source = method.Module.Name;
                        v.Comments = string.Format(GetViolationComments("codeIdentityValueNotTrue"), method.Module.Name);
                        Violations.Add(v);
                    }
                }
                
            }
        }

        private void SearchIdentityValueInConfig(Project p)
        {
            //Let's check the Web.config first.
            string configFile = p.WebConfig;

            //if web.config was not found look for app.config
            if (string.IsNullOrEmpty(configFile))
            {
                foreach (string file in p.ConfigFiles)
                {
                    string fileName = Path.GetFileName(file);
                    if (string.Compare(fileName, "app.config", true) == 0)
                    {
                        configFile = file;
                        break;
                    }
                }
            }

            //continue only if an application config was found or was detected in an earlier stage
            if (!string.IsNullOrEmpty(configFile) && !p.GetXmlAttributeValue(configFile, "/configuration/system.web/identity", "impersonate").Equals("true") )
            {
                // This is reached when a config file exists and the impersonate attribute of
                // /configuration/system.web/identity is not exactly "true". Without a config file,
                // nothing is reported here.
                Violation v = new Violation();
                v.Source = configFile;
                v.Comments = GetViolationComments("configIdentityValueNotTrue");
                Violations.Add(v);
            }

            
        }
    }
}
