/*
 * Finds methods that look up the same SPWeb list by the same string name more than once. For each
 * method it walks the IL, and each callvirt to SPWeb.get_Lists directly followed by a string load
 * counts as one lookup of that name. Two per-method dictionaries track the counts and the position
 * of the first lookup. A second loop then turns each repeated name into one violation at that
 * first position, and Check returns the instance itself.
 */
using System;
using System.Collections.Generic;
using Microsoft.Introspector;
using System.Compiler;


namespace Microsoft.Introspector.PAGChecks.Sharepoint
{
    [MexEnabledAttribute(true)]
    [CheckItemStatusAttribute(Microsoft.Introspector.CheckItemStatus.MoreBetaTesting)]

    class SPListCollectionCallCheck : CheckItem
    {
        private const string keyMethod = "Microsoft.SharePoint.SPWeb.get_Lists";
        private const string SuccessorMethod1 = "Microsoft.SharePoint.SPListCollection.get_Item(System.String)";

        public SPListCollectionCallCheck() : base("DoNotUseSPListCollectionDirectly") { ;}

        public override CheckItem Check(Project project)
        {
            Reset();

            foreach (Method method in project.Methods)
            {
                if (method.Instructions != null)
                {

                    //Find out the number of times a 'Lists[string]' collection is called on a web object
                    Dictionary<string, int> collectionUsedCount = new Dictionary<string, int>();

                    //Find out which list picked up is indexed by string literals 
                    Dictionary<string, int> collectionNameIndex = new Dictionary<string, int>();


                    // After a name's first lookup, collectionNameIndex holds the negated index of
                    // that get_Lists call; from the second lookup on, it holds a positive count.
                    // collectionUsedCount gets an entry, the first call's index, only for names
                    // seen at least twice. Both dictionaries are created again for each method, so
                    // lookups in different methods are never combined.
                    for (int i = 0; i < method.Instructions.Count; i++)
                    {
                        //Say this Lists property is called on a SPWeb object
                        if (method.Instructions[i].OpCode == OpCode.Callvirt)
                        {
                            Method methodInvoked = method.Instructions[i].Value as Method;
                            if (methodInvoked != null && methodInvoked.FullName == keyMethod)
                            {
                                //Say an indexer is used to lookup the lists collection.
                                if (method.Instructions.Count - 1 != i && method.Instructions[i + 1].OpCode == OpCode.Ldstr)
                                {
                                    // The name is the operand of the ldstr directly after
                                    // get_Lists, so a name passed through a variable is not
                                    // counted.
                                    string collectioNameString = method.Instructions[i + 1].Value.ToString();

                                    //Say the indexer used in lists is non-null
                                    if (!String.IsNullOrEmpty(collectioNameString))
                                    {
                                        //Increment the count if entry already exists.
                                        if (collectionNameIndex.ContainsKey(collectioNameString))
                                        {
                                            int count = collectionNameIndex[collectioNameString];

                                            //Say an entry already exists and a violation was previously pushed
                                            if (count < 0)
                                            {
                                                // For example, take get_Lists with "Tasks" at 4, 12
                                                // and 20. At 4 the entry becomes -4. At 12 the count
                                                // is -4, so collectionUsedCount["Tasks"] becomes 4,
                                                // and the count goes to 1 and then 2. At 20 it goes
                                                // to 3. The name is reported once, at instruction 4,
                                                // with count 3.
                                                int prevInvalidListIndex = count * -1;
                                                count = 1;
                                                collectionUsedCount[collectioNameString] = prevInvalidListIndex;

                                            }

                                            count++;
                                            collectionNameIndex[collectioNameString] = count;
                                        }
                                        else
                                            collectionNameIndex.Add(collectioNameString, i * -1);
                                    }
                                }
                            }
                        }
                    }


                    //Report the first lookup of each list name that is looked up more than once.

                    foreach (string listName in collectionUsedCount.Keys)
                    {
                        // For a repeated name, this index points at the first get_Lists call. So
                        // listIndexer is that getter, and Statement carries its name rather than
                        // the indexer's.
                        int lstCollectionIndex = collectionUsedCount[listName];

                        Method listIndexer = method.Instructions[lstCollectionIndex].Value as Method;

                        if (listIndexer != null)
                        {
                            Violation v = new Violation();
                            v.Module = method.DeclaringType.DeclaringModule.Name;
                            v.Type = method.DeclaringType.FullName;
                            v.Member = method.FullName;
                            v.Statement = listIndexer.FullName;
                            v.Source = project.GetSourceDocument(method.Instructions[lstCollectionIndex]);
                            v.Line = project.GetSourceLine(method.Instructions[lstCollectionIndex]);
                            // Argument 0 of the Comment1 template is the total lookup count, and
                            // argument 1 is the list name.
                            v.Comments = string.Format(GetViolationComments("Comment1"), collectionNameIndex[listName], listName);
                            Violations.Add(v);
                        }
                    }
                }
            }
            return this;
        }
    }
}
