/*
 * Scans the files of a project on disk and reports text, XML and export findings about them.
 * ProjectFile wraps one path and classifies it by extension when it is built. It offers
 * line-by-line substring searches, attribute lookups in XML, a whitespace count and a check of a
 * binary's exports. ProjectFiles is a typed, capacity-limited collection of ProjectFile that
 * filters members by Type or path suffix, runs the per-file searches, and turns the results into
 * plain-text or HTML reports, several of them ranked through SortedArrayList. Each text search
 * opens the file again, so results reflect the file at call time rather than at Add. AspxPages is
 * a separate typed collection of AspxPage objects that can be filtered by tag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.UI;
using System.Xml;


namespace Microsoft.Introspector
    {
    // Project File Class
    public class ProjectFile
    {

        /// <summary>
        /// Path exactly as given to the constructor; every search and extension test uses it
        /// untouched, so its casing decides the case-sensitive suffix tests.
        /// </summary>
        public string FilePath;
        public string FileSize;
        /// <summary>
        /// Byte size read from FileInfo when the object is built; it is not refreshed if the file
        /// later changes.
        /// </summary>
        public long Length;
        /// <summary>
        /// Category chosen by GetFileType from the path's extension; most ProjectFiles reports
        /// filter members on it.
        /// </summary>
        public FileType Type;
        public enum FileType
            { Code, Page, Control, JavaScript, VBScript, Binary, Config, Image, SPSolution, Other };

        /// <summary>
        /// Reads the export names through CorPEHeader.PEHeader; any exception is reported on the
        /// console and turns into a null result, which callers must handle and which IsComObject
        /// treats as not COM.
        /// </summary>
        public ArrayList GetExports()
        {
            try
            {
                CorPEHeader.PEHeader pe = new CorPEHeader.PEHeader(FilePath);
                return pe.GetExports();
            }
            catch
            {
                Console.WriteLine("Error getting exports for: " + FilePath);
            }
            return null;
        }

        /// <summary>
        /// Returns a new empty list on every call; no file is read.
        /// </summary>
        public ArrayList GetImports()
        {
            return new ArrayList();

        }

        public String GetFileUri()
        {
            return ("<file://" + FilePath.ToString() + ">");
        }

        /// <summary>
        /// Reports whether any line of the file contains strToFind, reading the whole file even
        /// after a hit. A path that File.Exists rejects prints a console message and gives false
        /// rather than throwing.
        /// </summary>
        public bool Search(String strToFind)
        {
            long lineCount = 0;
            int found = 0;
            bool bFound = false;
            long tokenCount = 0;

            if (!File.Exists(FilePath))
            {
                Console.WriteLine(FilePath + " does not exist or you do not have permissions to access the file");
                return false;
            }

            using (var reader = new StreamReader(FilePath))
            {
                // Peek returns -1 at end of stream, so the loop reads one line per pass until the
                // file is exhausted; an empty file gives false.
                while (reader.Peek() >= 0)
                {
                    found = 0;
                    lineCount++;

                    string line = reader.ReadLine();
                    found = line.IndexOf(strToFind);
                    // At most one hit per line: a line that holds the text twice still counts
                    // once.
                    if (found > 0)
                    {
                        tokenCount++;
                        bFound = true;
                    }
                }
            }
            return bFound;
        }

        /// <summary>
        /// Counts lines containing strToFind, so the result is a number of matching lines rather
        /// than of occurrences. Missing files and empty search text are logged through Trace and
        /// give 0; a null strToFind throws at the Length check. ProjectFiles builds all its token
        /// totals and rankings from this method.
        /// </summary>
        public long SearchWithTokenCount(String strToFind)
        {
            long lineCount = 0;
            int found = 0;
            long tokenCount = 0;
            if (!File.Exists(FilePath))
            {
                Trace.WriteLine(FilePath + " does not exist or you do not have permissions to access the file");
                return tokenCount;
            }

            // Rejects an empty pattern before the file is opened, so an empty string never reaches
            // IndexOf.
            if (strToFind.Length <= 0)
            {
                Trace.WriteLine("Bad Parameter:  strToFind was not set on call to public long SearchWithTokenCount(string FilePath,string strToFind.  Unable to Search for blank or malformed string.");
                return tokenCount;
            }

            using (var reader = new StreamReader(FilePath))
            {
                while (reader.Peek() >= 0)
                {
                    found = 0;
                    lineCount++;

                    string line = reader.ReadLine();

                    found = line.IndexOf(strToFind);
                    // Example: searching for b in the lines "a = b", "c = b + b" and "d" returns
                    // 2, since the second line adds only one.
                    if (found > 0)
                        tokenCount++;
                }
            }
            return tokenCount;
        }

        /// <summary>
        /// Builds a listing of matching lines: each hit adds the trimmed line, then a second line
        /// with the trimmed path, " : " and the 1-based line number. Returns null when the file
        /// does not exist but an empty string when it exists and nothing matches;
        /// GetASPXCodeBehindFilesWhereStringNotFound relies on the empty-string case.
        /// </summary>
        public String SearchWithCodeLocations(String strToFind)
        {
            StringBuilder builder = new StringBuilder();
            long lineCount = 0;
            int found = 0;
            long tokenCount = 0;
            if (!File.Exists(FilePath))
            {
                return null;
            }

            using (var reader = new StreamReader(FilePath))
            {
                while (reader.Peek() >= 0)
                {
                    found = 0;
                    lineCount++;

                    string line = reader.ReadLine();

                    found = line.IndexOf(strToFind);
                    if (found > 0)
                    {
                        builder.AppendFormat("{0}\n{1} : {2}\n", line.Trim(),FilePath.Trim(),lineCount);
                        tokenCount++;
                    }

                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Concatenates the single-term listing for each term in order, rereading the file once per
        /// term, so a line matching two terms appears twice. A missing file contributes nothing
        /// because appending a null string adds no text; items that are not strings make the
        /// foreach cast throw.
        /// </summary>
        public String SearchWithCodeLocations(ArrayList al)
        {
            StringBuilder builder = new StringBuilder();

            foreach (string s in al)
            {
                builder.Append(SearchWithCodeLocations(s));
            }
            return builder.ToString();
        }

        /// <summary>
        /// True when any term is found; |= does not short-circuit, so every term still triggers its
        /// own full read of the file, and an empty list gives false.
        /// </summary>
        public bool Search(ArrayList itemsToFind)
        {
            bool bFound = false;

            foreach (string item in itemsToFind)
            {
                bFound |= Search(item);
            }

            return bFound;
        }

        /// <summary>
        /// Loads xmlFile with XmlResolver set to null so no external resources are fetched, then
        /// looks up every element named sElement. No such element gives false; once one exists the
        /// result starts as true, and each attribute named sAttribute then overwrites it with
        /// whether its value equals sDesiredValue, so the last such attribute in document order
        /// decides. Load or parse errors are written to Trace and return the value reached so far.
        /// </summary>
        public bool Search(String xmlFile, String sElement, String sAttribute, String sDesiredValue)
        {
            bool bFound = false;
            try
            {
                XmlDocument myXml = new XmlDocument();
                myXml.XmlResolver = null;
                myXml.Load(xmlFile);

                XmlNodeList nl = myXml.GetElementsByTagName(sElement);

                if (nl.Count <= 0)
                    return false;
                else
                    bFound = true;

                foreach (XmlNode n in nl)
                {
                    foreach (XmlAttribute att in n.Attributes)
                    {
                        if (att.Name == sAttribute)
                        {
                            if (att.Value == sDesiredValue)
                                bFound = true;
                            else
                                bFound = false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message);
            }
            return bFound;
        }

        /// <summary>
        /// Counts spaces, tabs and line feeds by reading the file one character at a time; carriage
        /// returns and other whitespace are not counted. Example: the text "a b\n\tc" gives 1 + 1 +
        /// 1 = 3. Any exception, including a missing file, gives 0, so 0 does not tell an error
        /// apart from a file with no whitespace.
        /// </summary>
        public long whiteSpaceCount()
        {
            long spaceCount = 0, tabCount = 0, lineFeedCount = 0;


            try
            {
                char[] iRead;
                using (var reader = new StreamReader(FilePath))
                {

                    iRead = null;
                    iRead = new char[1];
                    // Each pass reads a single char into the one-element buffer; the Peek check
                    // ensures a character remains before Read is called.
                    while (reader.Peek() >= 0)
                    {
                        reader.Read(iRead, 0, iRead.Length);

                        switch (iRead[0])
                        {
                            case '\t':
                                tabCount++;
                                break;
                            case ' ':
                                spaceCount++;
                                break;
                            case '\n':
                                lineFeedCount++;
                                break;
                        }
                    }

                }
                long newCount = spaceCount + lineFeedCount + tabCount;

                return newCount;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Starts from the number of elements named sElement and adds one for each attribute named
        /// sAttribute whose value equals sDesiredValue. Example: three such elements with one
        /// attribute of the desired value return 3 + 1 = 4; no such element returns 0. Errors print
        /// to the console and return whatever was counted before the failure.
        /// </summary>
        public long SearchWithTokenCount(String xmlFile, String sElement, String sAttribute, String sDesiredValue)
        {
            long lineCount = 0;

            try
            {
                XmlDocument myXml = new XmlDocument();
                myXml.XmlResolver = null;
                myXml.Load(xmlFile);

                XmlNodeList nl = myXml.GetElementsByTagName(sElement);

                if (nl.Count <= 0)
                    return lineCount;

                else
                    lineCount = nl.Count;

                foreach (XmlNode n in nl)
                {
                    foreach (XmlAttribute att in n.Attributes)
                    {

                        if ((att.Name == sAttribute) && (att.Value == sDesiredValue))
                            lineCount++;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            return lineCount;
        }

        /// <summary>
        /// Treats the binary as an in-process COM server only when its export list holds both
        /// DllGetClassObject and DllCanUnloadNow by exact, case-sensitive name; an unreadable
        /// export table gives false.
        /// </summary>
        public bool IsComObject()
        {
            ArrayList al = GetExports();
            if (al == null)
                return false;

            bool getClassObject = false;
            bool canUnloadNow = false;
            foreach (string st in al)
            {
                if (st == "DllGetClassObject")
                    getClassObject = true;
                else if (st == "DllCanUnloadNow")
                    canUnloadNow = true;
            }

            return (getClassObject && canUnloadNow);
        }

        /// <summary>
        /// Maps a path to a FileType by extension. The tests run in sequence with no else-branches,
        /// so each later match overwrites an earlier one and the last matching test wins; a null
        /// path or an unknown extension gives Other.
        /// </summary>
        static private FileType GetFileType(string filePath)
        {
            FileType type = FileType.Other;

            // The first seven tests upper-case the path, so "page.Aspx" and "PAGE.ASPX" both
            // become Page; "x.aspx.cs" ends in .CS and becomes Code, not Page.
            if (filePath != null)
            {
                // detect code: csharp vb
                if (filePath.ToUpper().EndsWith(".CS") || filePath.ToUpper().EndsWith(".VB"))
                    type = FileType.Code;

                // detect page: maybe aspx
                if (filePath.ToUpper().EndsWith(".ASPX"))
                    type = FileType.Page;

                // detect control: maybe ascx
                if (filePath.ToUpper().EndsWith(".ASCX"))
                    type = FileType.Control;

                // detect javascript: javascript
                if (filePath.ToUpper().EndsWith(".JS"))
                    type = FileType.JavaScript;

                // .VBS is tested on its own because "x.vbs" does not end with ".VB".
                if (filePath.ToUpper().EndsWith(".VBS"))
                    type = FileType.VBScript;

                // detect Config: config
                if (filePath.ToUpper().EndsWith(".CONFIG"))
                    type = FileType.Config;

                if (filePath.ToUpper().EndsWith(".WSP"))
                    type = FileType.SPSolution;

                // The binary and image tests compare the path as written and accept only all-lower
                // or all-upper suffixes, so "lib.Dll" or "pic.Png" stay Other. The exe and jpg
                // tests include no dot, so any path ending in those three letters matches.
                if ((filePath.EndsWith(".dll")) || (filePath.EndsWith(".DLL")) ||
                    (filePath.EndsWith("exe")) || (filePath.EndsWith("EXE")))
                    type = FileType.Binary;

                if ((filePath.EndsWith(".gif")) || (filePath.EndsWith(".GIF")) ||
                    (filePath.EndsWith(".png")) || (filePath.EndsWith(".PNG")) ||
                    (filePath.EndsWith(".bmp")) || (filePath.EndsWith(".BMP")) ||
                    (filePath.EndsWith(".tiff")) || (filePath.EndsWith(".TIFF")) ||
                    (filePath.EndsWith("jpg")) || (filePath.EndsWith("JPG")))
                    type = FileType.Image;
            }

            return type;
        }

        /// <summary>
        /// Reads the size through FileInfo at once, so building an object for a path that does not
        /// exist throws FileNotFoundException; Type is derived from the same path.
        /// </summary>
        public ProjectFile(String path)
        {
            FilePath = path;
            this.Length = new FileInfo(path).Length;
            FileSize = Length.ToString();
            Type = GetFileType(FilePath);
        }
    }

    // Project Files
    public class ProjectFiles : CollectionBase
    {
        /// <summary>
        /// Capacity checked by Add: once Count equals MaxFiles further adds throw. A value of 0
        /// rejects the first file, and a negative value never equals Count, so it sets no limit;
        /// Insert does not consult it.
        /// </summary>
        public int MaxFiles;
        /// <summary>
        /// The three counters are raised by Add from the path suffix and are never lowered by
        /// Remove, so they count files added, not files currently held.
        /// </summary>
        public long ServerControlCount    = 0;
        public long AspNetPageCount       = 0;
        public long AspNetCodeBehindCount = 0;
        public ProjectFiles(int maxFileCount) { MaxFiles = maxFileCount; }

        /// <summary>
        /// Casts on read; writes pass through OnValidate and OnSet, which check the type.
        /// </summary>
        public ProjectFile this[int index] { get => (ProjectFile)List[index]; set => List[index] = value; }

        /// <summary>
        /// The suffix tests are upper-cased and independent: "Default.aspx" adds to
        /// AspNetPageCount, while "Default.aspx.cs" adds only to AspNetCodeBehindCount because it
        /// does not end with .ASPX.
        /// </summary>
        private void IncrementFileTypeCounts(ProjectFile f)
        {
            if (f.FilePath.ToUpper().EndsWith(".ASCX"))
                ServerControlCount++;

            if (f.FilePath.ToUpper().EndsWith(".ASPX"))
                AspNetPageCount++;

            if (f.FilePath.ToUpper().EndsWith(".ASPX.CS") || f.FilePath.ToUpper().EndsWith(".ASPX.VB"))
                AspNetCodeBehindCount++;
        }

        /// <summary>
        /// The limit check comes before the counters, so a file rejected for capacity leaves them
        /// unchanged. List.Add then runs OnValidate and OnInsert, which accept only an object whose
        /// runtime type is exactly ProjectFile.
        /// </summary>
        public int Add(ProjectFile value)
        {
            if (MaxFiles == Count)
                throw new Exception("You have exceeded the maximum file count.");

            IncrementFileTypeCounts(value);

            return List.Add(value);
        }

        public int IndexOf(ProjectFile value)
        { return List.IndexOf(value); }

        public void Insert(int index, ProjectFile value)
        { List.Insert(index, value); }

        public void Remove(ProjectFile value)
        { List.Remove(value); }

        public bool Contains(ProjectFile value)
        // If value is not of type ProjectFile, this will return false.
        { return (List.Contains(value)); }

        protected override void OnInsert(int index, Object value)
        // Use to verify values going into the List.
        {
            // The comparison is by exact type, so a subclass of ProjectFile is rejected here, as
            // it is in OnRemove, OnSet and OnValidate.
            if (value.GetType() != Type.GetType("Microsoft.Introspector.ProjectFile"))
                throw new ArgumentException("value must be of type ProjectFile.", "value");
        }

        protected override void OnRemove(int index, Object value)
        // Use to verify values being removed from the List.
        {
            if (value.GetType() != Type.GetType("Microsoft.Introspector.ProjectFile"))
                throw new ArgumentException("value must be of type ProjectFile.", "value");
        }

        protected override void OnSet(int index, Object oldValue, Object newValue)
        // Use to verify values being changed.
        {
            if (newValue.GetType() != Type.GetType("Microsoft.Introspector.ProjectFile"))
                throw new ArgumentException("newValue must be of type ProjectFile.", "newValue");
        }

        protected override void OnValidate(Object value)
        {
            if (value.GetType() != Type.GetType("Microsoft.Introspector.ProjectFile"))
                throw new ArgumentException("value must be of type ProjectFile.");
        }

        /// <summary>
        /// For each term, appends SearchInCodeFiles, which emits the collection-wide Search result
        /// once per Code file. Example: with two Code files and the terms a and b, where only a is
        /// found anywhere, the result is "TrueTrueFalseFalse".
        /// </summary>
        public string Search(ArrayList itemsToFind)
        {
            StringBuilder sb = new StringBuilder();

            foreach (string item in itemsToFind)
            {
                sb.Append(SearchInCodeFiles(item));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Runs ProjectFile.Search over every member regardless of Type; |= keeps scanning all
        /// files after a hit, and an empty collection gives false.
        /// </summary>
        public bool Search(String sFind)
        {
            bool bFound = false;

            foreach (ProjectFile pf in this)
            {
                bFound |= pf.Search(sFind);
            }

            return bFound;
        }

        /// <summary>
        /// Sums matching-line counts over members of Type Code only; pages, scripts, config and
        /// binaries are skipped.
        /// </summary>
        public long SearchWithTokenCount(String sFind)
        {
            long tokenCount = 0;

            foreach (ProjectFile pf in this)
            {
                if (pf.Type == ProjectFile.FileType.Code)
                    tokenCount += pf.SearchWithTokenCount(sFind);
            }

            return tokenCount;
        }

        /// <summary>
        /// Lists each Code file with at least one matching line as its file URI, a tab and the
        /// count in brackets, then a dashed separator with the grand total. Example: counts of 2
        /// and 3 give two rows and a footer showing [ 5 ]; with no hits only the footer with [ 0 ]
        /// is returned.
        /// </summary>
        public string SearchWithFileTokenCount(String sFind)
        {
            long cnt = 0;
            StringBuilder sb = new StringBuilder();

            foreach (ProjectFile pf in this)
            {
                if (pf.Type == ProjectFile.FileType.Code)
                {
                    long tmpCnt = pf.SearchWithTokenCount(sFind);
                    if (tmpCnt != 0)
                    {
                        sb.Append(pf.GetFileUri());
                        sb.Append("\t[ " );
                        sb.Append(tmpCnt.ToString());
                        sb.Append(" ] \n");
                        cnt += tmpCnt;
                    }
                }
            }

            sb.Append("-------------------------------------");
            sb.Append("\t\t[ ");
            sb.Append(cnt.ToString());
            sb.Append(" ]\n");

            return sb.ToString();
        }


        /// <summary>
        /// Counts the same way as SearchWithFileTokenCount but writes sentences naming sFind; the
        /// total line is added only when some file matched, so no hits returns an empty string.
        /// </summary>
        public string SearchWithTokenCountPerFile(String sFind)
        {
            long Total = 0;
            long lCount = 0;

            StringBuilder sb = new StringBuilder();

            foreach (ProjectFile pf in this)
            {
                lCount = 0;

                if (pf.Type == ProjectFile.FileType.Code)
                {
                    lCount = pf.SearchWithTokenCount(sFind);
                    if (lCount > 0)
                    {
                        sb.AppendFormat("File: {0}\nNumber of {1} keywords:  {2}\n", pf.FilePath, sFind, lCount);
                        Total += lCount;
                    }
                    lCount = 0;
                }
            }

            if (Total > 0)
                sb.AppendFormat("The total '{0}' count:  {1}\n", sFind, Total);

            return sb.ToString();
        }

        /// <summary>
        /// Concatenates the line listings of every Code file; a missing file yields null, which
        /// appends nothing, so files that no longer exist drop out.
        /// </summary>
        public string SearchWithCodeLocations(String sFind)
        {
            StringBuilder sb = new StringBuilder();

            foreach (ProjectFile pf in this)
            {
                if (pf.Type == ProjectFile.FileType.Code)
                {
                    sb.Append(pf.SearchWithCodeLocations(sFind));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Passes pages, controls and script files with their whiteSpaceCount to SortedArrayList
        /// and returns its PrintTop20AsHtml output under the heading Count; Code, Config, Binary
        /// and Image files are left out.
        /// </summary>
        public string WhiteSpaceCountAllFiles()
        {
            StringBuilder sb = new StringBuilder();
            SortedArrayList sal = new SortedArrayList();

            foreach (ProjectFile pf in this)
            {
                if (pf.Type == ProjectFile.FileType.Page ||
                    pf.Type == ProjectFile.FileType.Control ||
                    pf.Type == ProjectFile.FileType.JavaScript ||
                    pf.Type == ProjectFile.FileType.VBScript)
                {
                    sal.AddSorted(pf.whiteSpaceCount(), pf.FilePath.Trim());
                }
            }
            sb.Append(sal.PrintTop20AsHtml("Count"));
            return sb.ToString();
        }

        /// <summary>
        /// Ranks Code files by matching-line count for tok and keeps only files with at least one
        /// hit; a header row precedes DumpTop20ToString, and no hits returns an empty string.
        /// </summary>
        public string SearchTokenRelevant(String tok)
        {
            StringBuilder sb = new StringBuilder();
            SortedArrayList newsal = new SortedArrayList();
            long lCount = 0;

            foreach (ProjectFile pf in this)
            {
                if (pf.Type == ProjectFile.FileType.Code)
                {
                    lCount = pf.SearchWithTokenCount(tok);
                    if (lCount > 0)
                    {
                        newsal.AddSorted(lCount, pf.FilePath.Trim());
                    }
                }
            }

            if (newsal.Count > 0)
            {
                sb.Append("COUNT \t\t\tFILE\n");
                sb.Append(newsal.DumpTop20ToString());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Scores each Code file by the sum of its matching-line counts over all terms, rereading
        /// the file once per term. Example: terms a and b with 2 and 1 matching lines score 3, and
        /// a line holding both terms adds to each term's count. Files scoring 0 are not ranked.
        /// </summary>
        public string SearchTokenRelevant(ArrayList al)
        {
            StringBuilder sb = new StringBuilder();
            SortedArrayList newsal = new SortedArrayList();
            long lCount = 0;
            long lTmpCount = 0;

            foreach (ProjectFile pf in this)
            {
                // Reset for each file so a score does not carry over from the previous file.
                lTmpCount = 0;

                if (pf.Type == ProjectFile.FileType.Code)
                {
                    foreach (string s in al)
                    {
                        lCount = pf.SearchWithTokenCount(s);
                        lTmpCount += lCount;
                    }

                    if (lTmpCount > 0)
                    {
                        newsal.AddSorted(lTmpCount, pf.FilePath.Trim());
                    }

                }
            }


            if (newsal.Count > 0)
            {
                sb.Append("COUNT \t\t\tFILE\n");
                sb.Append(newsal.DumpTop20ToString());
            }

            return sb.ToString();
        }

        /// <summary>
        /// For each page whose path ends in lowercase ".aspx", estimates what share of the listed
        /// server-control tags have EnableViewState set to false. ControlCount is the sum of
        /// matching-line counts for every tag string in the list, and the disabled count is the
        /// matching-line count of the exact attribute text. Pages with no listed controls are not
        /// reported, and every reported page is returned through DumpAllToString.
        /// </summary>
        public string SearchPercentageControlsViewStateEnabled()
        {
            SortedArrayList s = new SortedArrayList();
            long ControlCount = 0;
            long ViewStateDisabledCount = 0;
            long Per = 0;

            // Camel- and Pascal-cased forms of each tag are both listed because the per-line
            // search is case-sensitive.
            ArrayList ControlsAlwaysUseViewState = new ArrayList();
            ControlsAlwaysUseViewState.Add("asp:label"); ControlsAlwaysUseViewState.Add("asp:Label");
            ControlsAlwaysUseViewState.Add("asp:button"); ControlsAlwaysUseViewState.Add("asp:Button");
            ControlsAlwaysUseViewState.Add("asp:linkButton"); ControlsAlwaysUseViewState.Add("asp:LinkButton");
            ControlsAlwaysUseViewState.Add("asp:imageButton"); ControlsAlwaysUseViewState.Add("asp:ImageButton");
            ControlsAlwaysUseViewState.Add("asp:hyperLink"); ControlsAlwaysUseViewState.Add("asp:HyperLink");
            ControlsAlwaysUseViewState.Add("asp:dropDownList"); ControlsAlwaysUseViewState.Add("asp:DropDownList");
            ControlsAlwaysUseViewState.Add("asp:listBox"); ControlsAlwaysUseViewState.Add("asp:ListBox");
            ControlsAlwaysUseViewState.Add("asp:dataGrid"); ControlsAlwaysUseViewState.Add("asp:DataGrid");
            ControlsAlwaysUseViewState.Add("asp:dataList"); ControlsAlwaysUseViewState.Add("asp:DataList");
            ControlsAlwaysUseViewState.Add("asp:repeater"); ControlsAlwaysUseViewState.Add("asp:Repeater");
            ControlsAlwaysUseViewState.Add("asp:radioButton"); ControlsAlwaysUseViewState.Add("asp:RadioButton");
            ControlsAlwaysUseViewState.Add("asp:checkBox"); ControlsAlwaysUseViewState.Add("asp:CheckBox");
            ControlsAlwaysUseViewState.Add("asp:checkBoxList"); ControlsAlwaysUseViewState.Add("asp:CheckBoxList");
            ControlsAlwaysUseViewState.Add("asp:radioButtonList"); ControlsAlwaysUseViewState.Add("asp:RadioButtonList");
            ControlsAlwaysUseViewState.Add("asp:image"); ControlsAlwaysUseViewState.Add("asp:Image");
            ControlsAlwaysUseViewState.Add("asp:panel"); ControlsAlwaysUseViewState.Add("asp:Panel");
            ControlsAlwaysUseViewState.Add("asp:placeHolder"); ControlsAlwaysUseViewState.Add("asp:PlaceHolder");
            ControlsAlwaysUseViewState.Add("asp:calendar"); ControlsAlwaysUseViewState.Add("asp:Calendar");
            ControlsAlwaysUseViewState.Add("asp:radioButton"); ControlsAlwaysUseViewState.Add("asp:RadioButton");

            foreach (ProjectFile pf in this)
            {
                if (pf.FilePath.EndsWith(".aspx"))
                {
                    foreach (string str in ControlsAlwaysUseViewState)
                    {
                        ControlCount += pf.SearchWithTokenCount(str);
                    }

                    // Only the exact text EnableViewState="false" counts; another casing of false
                    // or single quotes do not match.
                    ViewStateDisabledCount = pf.SearchWithTokenCount("EnableViewState=\"false\"");

                    // The percentage is rounded up: 3 disabled lines against 8 control lines give
                    // 37.5, reported as 38. When the disabled count exceeds ControlCount the
                    // formula is skipped and the page is ranked at 0.
                    if (ViewStateDisabledCount >= 0 && ControlCount > 0 && ViewStateDisabledCount <= ControlCount)
                        Per = (long)Math.Ceiling((decimal)ViewStateDisabledCount / ControlCount * 100);

                    if (ControlCount > 0)
                        s.AddSorted(Per, pf.FilePath.Trim());

                }

                // Reset after every file, including non-pages, so each page's numbers start from
                // zero.
                ControlCount = 0;
                ViewStateDisabledCount = 0;
                Per = 0;
            }
            return s.DumpAllToString();
        }

        /// <summary>
        /// Appends, for each Code file, the listings for every term in al in term order.
        /// </summary>
        public string SearchWithCodeLocations(ArrayList al)
        {
            StringBuilder sb = new StringBuilder();

            foreach (ProjectFile pf in this)
            {
                if (pf.Type == ProjectFile.FileType.Code)
                {
                    sb.Append(pf.SearchWithCodeLocations(al));
                }
            }

            return sb.ToString();
        }   

        /// <summary>
        /// Lists code-behind files with the exact lowercase suffix .aspx.cs that have no line
        /// matching s, one path per line, relying on SearchWithCodeLocations returning an empty
        /// string when nothing matches.
        /// </summary>
        public string GetASPXCodeBehindFilesWhereStringNotFound(String s)
        {
            StringBuilder sb = new StringBuilder();

            foreach (ProjectFile pf in this)
            {
                if (pf.FilePath.EndsWith(".aspx.cs"))
                {
                    string str = pf.SearchWithCodeLocations(s);
                    if (str.Length == 0)
                    {
                        //"0" is the only way to know if the code file doesn't contain an element.
                        sb.Append(pf.FilePath.Trim());
                        sb.Append("\n");
                    }
                }
            }

            return sb.ToString();
        }

        public long SearchWithTokenCount(ArrayList sFind)
        {
            long tokenCount = 0;

            foreach (string s in sFind)
            {
                tokenCount += this.SearchWithTokenCount(s);
            }

            return tokenCount;
        }

        public string SearchConfigFiles(String strToFind, String strAttr, String strDesired)
        {
            StringBuilder sb = new StringBuilder();

            foreach (ProjectFile pf in this)
            {
                if (pf.Type == ProjectFile.FileType.Config)
                    sb.AppendFormat("{0}\n", pf.Search(pf.FilePath, strToFind, strAttr, strDesired));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Appends the collection-wide Search(sFind) result once per Code file, so the output is
        /// "True" or "False" repeated per Code file, and empty when there are no Code files.
        /// </summary>
        public string SearchInCodeFiles(String sFind)
        {
            StringBuilder sb = new StringBuilder();

            foreach (ProjectFile pf in this)
            {
                if (pf.Type == ProjectFile.FileType.Code)
                    sb.Append(Search(sFind));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reports .aspx pages with no EnableViewState text whose code-behind has none of the
        /// view-state markers in ViewStateNames. The code-behind is looked up as the page path plus
        /// ".cs" and must be a member with exactly that path; if it is not in the collection,
        /// SearchInSpecificFile returns false and the page is listed.
        /// </summary>
        public string PagesWhereViewStateNotSet()
        {
            StringBuilder sb = new StringBuilder();
            ArrayList ViewStateNames = new ArrayList();

            ViewStateNames.Add("RegisterRequiresControlState");
            ViewStateNames.Add("ViewState[");
            ViewStateNames.Add("LoadControlState");
            ViewStateNames.Add("SaveControlState");
            ViewStateNames.Add(".EnableViewState=true");

            foreach (ProjectFile pf in this)
            {
                if (pf.FilePath.EndsWith(".aspx"))
                {
                    bool bFoundInAspx = pf.Search("EnableViewState");
                    if (bFoundInAspx == false)
                    {
                        if (!SearchInSpecificFile(pf.FilePath.Trim() + ".cs", ViewStateNames))
                        {
                            sb.Append(pf.FilePath);
                            sb.Append("\n");
                        }
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Ranks Image files by FileSize, passed as its decimal string, and renders them as HTML
        /// under the heading Size; largestSize is whatever PrintTop20AsHtml reports through its out
        /// parameter.
        /// </summary>
        public string GetGraphicFileSizes(out int largestSize)
        {
            StringBuilder sb = new StringBuilder();
            SortedArrayList sal = new SortedArrayList();

            foreach (ProjectFile pf in this)
            {
                if (pf.Type == ProjectFile.FileType.Image)
                {
                    sal.AddSorted(pf.FileSize, pf.FilePath.Trim());
                }
            }

            sb.Append(sal.PrintTop20AsHtml("Size", out largestSize));
            return sb.ToString();
        }


        /// <summary>
        /// Counts how many 31744-byte chunks, matching the 31K label, each page, control or script
        /// file spans, and lists only files that need more than one. Example: a 70000-byte file
        /// gives 70000 / 31744 = 2.2, rounded up to 3, and is listed; a file of 31744 bytes or less
        /// gives at most 1 and is omitted.
        /// </summary>
        public string GetFileBuffChunks()
        {
            double fileSize = 0;
            StringBuilder sb = new StringBuilder();
            SortedArrayList sal = new SortedArrayList();

            foreach (ProjectFile pf in this)
            {
                if (pf.Type == ProjectFile.FileType.Page ||
                    pf.Type == ProjectFile.FileType.Control ||
                    pf.Type == ProjectFile.FileType.JavaScript ||
                    pf.Type == ProjectFile.FileType.VBScript)
                {
                    fileSize = (System.Convert.ToDouble(pf.FileSize)) / 31744;
                    fileSize = Math.Ceiling(fileSize);
                    if (fileSize > 1)
                    {
                        sal.AddSorted(fileSize, pf.FilePath.Trim());
                    }
                }
            }

            sb.Append(sal.PrintAsHtml("31K Chunks"));
            return sb.ToString();
        }

        /// <summary>
        /// Collects SearchXMLFile output for every Config file, concatenated with no separator
        /// between files.
        /// </summary>
        public string SearchInConfigFiles(String sElement, String sAttribute, String sDesiredValue)
        {
            StringBuilder sb = new StringBuilder();

            foreach (ProjectFile pf in this)
            {
                if (pf.Type == ProjectFile.FileType.Config)
                    sb.Append(SearchXMLFile(pf.FilePath, sElement, sAttribute, sDesiredValue));
            }

            return sb.ToString();
        }

        /// <summary>
        /// For each element named strElement, each attribute named strattribute is written as
        /// "file: element name=value", followed by " *" when the value differs from desiredvalue.
        /// Example: &lt;add key="debug"&gt; in web.config searched for key=true gives "web.config:
        /// add key=debug *". Entries are not separated, and load or parse errors go to Trace and
        /// return what was built so far.
        /// </summary>
        public String SearchXMLFile(String fileToSearch, String strElement, String strattribute, String desiredvalue)
        {
            StringBuilder sb = new StringBuilder();

            try
            {
                XmlDocument myXml = new XmlDocument();
                myXml.XmlResolver = null;
                myXml.Load(fileToSearch);

                XmlNodeList nl = myXml.GetElementsByTagName(strElement);
                if (nl.Count <= 0)
                    return sb.ToString();

                else
                {
                    foreach (XmlNode n in nl)
                    {
                        foreach (XmlAttribute att in n.Attributes)
                        {
                            if (att.Name == strattribute)
                            {
                                if (att.Value == desiredvalue)
                                    sb.AppendFormat("{0}: {1} {2}={3}", fileToSearch, strElement, att.Name, att.Value);
                                else
                                    sb.AppendFormat("{0}: {1} {2}={3} *", fileToSearch, strElement, att.Name, att.Value);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
            }
            return sb.ToString();
        }

        //Violations
        public List<Violation> SearchForMixOfVBAndCSharp(string ViolationComment)
        {
            // Finds directories that hold both a file ending in lowercase .vb and one ending in
            // lowercase .cs, and returns one Violation per such directory, with Source set to the
            // directory and Comments to ViolationComment. Directory names are de-duplicated by
            // exact string comparison before matching. Example: /w/a.vb and /w/b.aspx.cs yield one
            // Violation for /w.
            ArrayList ListofFoldersWithVBFiles = new ArrayList();
            ArrayList ListofFoldersWithCSharpFiles = new ArrayList();
            List<Violation> l = new List<Violation>();
            bool bFound = false;

            //Collect the directory names that have VB files
            foreach (ProjectFile pf in this)
            {
                bFound = false;
                if (pf.FilePath.EndsWith(".vb"))
                {
                    string s = Path.GetDirectoryName(pf.FilePath);
                    foreach (string str in ListofFoldersWithVBFiles)
                    {
                        if (str.Equals(s.Trim()))
                        {
                            bFound = true;
                            break;
                        }
                    }

                    if (bFound == false)
                        ListofFoldersWithVBFiles.Add(s.Trim());
                }
            }

            //Collect the directory names that have CSharp files
            foreach (ProjectFile pf in this)
            {
                bFound = false;
                if (pf.FilePath.EndsWith(".cs"))
                {
                    string s = Path.GetDirectoryName(pf.FilePath);
                    foreach (string str in ListofFoldersWithCSharpFiles)
                    {
                        if (str.Equals(s.Trim()))
                        {
                            bFound = true;
                            break;
                        }
                    }

                    if (bFound == false)
                        ListofFoldersWithCSharpFiles.Add(s.Trim());
                }
            }

            //Try tod find the same folder in both lists
            foreach (string s in ListofFoldersWithVBFiles)
            {
                foreach (string ss in ListofFoldersWithCSharpFiles)
                {
                    // The break stops at the first match, so each VB folder yields at most one
                    // Violation.
                    if (s.Equals(ss))
                    {
                        Violation v = new Violation();
                        v.Source = s.Trim();
                        v.Comments = ViolationComment;
                        l.Add(v);
                        break;
                    }
                }
            }


            return l;
        }

        /// <summary>
        /// Line-level listing of sFind across Config files, in the SearchWithCodeLocations format.
        /// </summary>
        public string SearchInConfigFiles(String sFind)
        {
            StringBuilder sb = new StringBuilder();

            foreach (ProjectFile pf in this)
            {
                if (pf.Type == ProjectFile.FileType.Config)
                    sb.Append(pf.SearchWithCodeLocations(sFind));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Sums ProjectFile.SearchWithTokenCount over Config files, so each file adds its count of
        /// sElement elements plus its matching attributes.
        /// </summary>
        public long SearchInConfigFilesWithTokenCount(String sElement, String sAttribute, String sDesiredValue)
        {
            long tokenCount = 0;

            foreach (ProjectFile pf in this)
            {
                if (pf.Type == ProjectFile.FileType.Config)
                    tokenCount += pf.SearchWithTokenCount(pf.FilePath, sElement, sAttribute, sDesiredValue);
            }

            return tokenCount;
        }

        /// <summary>
        /// Filters by a case-sensitive path suffix, so ".aspx" skips "x.ASPX"; a member of any Type
        /// qualifies, and |= keeps reading files after the first hit.
        /// </summary>
        public bool SearchInFileTypes(String sFileExtension, String sFind)
        {
            bool bFound = false;

            foreach (ProjectFile pf in this)
            {
                if (pf.FilePath.EndsWith(sFileExtension))
                    bFound |= pf.Search(sFind);
            }

            return bFound;
        }

        /// <summary>
        /// Searches only the first member whose path equals sFile exactly and returns at once; when
        /// no member has that path the result is false, the same as not found.
        /// </summary>
        public bool SearchInSpecificFile(String sFile, String sFind)
        {
            bool bFound = false;

            foreach (ProjectFile pf in this)
            {
                if (pf.FilePath.Equals(sFile))
                {
                    bFound = pf.Search(sFind);
                    return bFound;
                }
            }

            return bFound;
        }

        /// <summary>
        /// Works like the single-term overload but is true if any term matches, with each term
        /// rereading the file.
        /// </summary>
        public bool SearchInSpecificFile(String sFile, ArrayList ar)
        {
            bool bFound = false;

            foreach (ProjectFile pf in this)
            {
                if (pf.FilePath.Equals(sFile))
                {
                    foreach (string s in ar)
                    {
                        bFound |= pf.Search(s);
                    }
                    return bFound;
                }
            }

            return bFound;
        }

        /// <summary>
        /// Sums matching-line counts over every member whose path ends with sFileExtension,
        /// case-sensitively and regardless of Type.
        /// </summary>
        public long SearchInFileTypesWithTokenCount(String sFileExtension, String sFind)
        {
            long tokenCount = 0;

            foreach (ProjectFile pf in this)
            {
                if (pf.FilePath.EndsWith(sFileExtension))
                    tokenCount += pf.SearchWithTokenCount(sFind);
            }

            return tokenCount;
        }
    }
   
    //  Aspx Pages
    public class AspxPages : CollectionBase
    {
        /// <summary>
        /// Typed wrapper over CollectionBase for AspxPage; the indexer casts on read, and the hooks
        /// below reject any object whose runtime type is not exactly AspxPage.
        /// </summary>
        public AspxPage this[int index]
        {
            get { return ((AspxPage)List[index]); }
            set { List[index] = value; }
        }

        public int Add(AspxPage value)
        { return (List.Add(value)); }

        public int IndexOf(AspxPage value)
        { return (List.IndexOf(value)); }

        public void Insert(int index, AspxPage value)
        { List.Insert(index, value); }

        public void Remove(AspxPage value)
        { List.Remove(value); }

        public bool Contains(AspxPage value)
        { return (List.Contains(value)); }

        protected override void OnInsert(int index, Object value)
        // Use to verify values going into the List.
        {
            if (value.GetType() != Type.GetType("Microsoft.Introspector.AspxPage"))
                throw new ArgumentException("value must be of type AspxPage.", "value");
        }

        protected override void OnRemove(int index, Object value)
        // Use to verify values being removed from the List.
        {
            if (value.GetType() != Type.GetType("Microsoft.Introspector.AspxPage"))
                throw new ArgumentException("value must be of type AspxPage.", "value");
        }

        protected override void OnSet(int index, Object oldValue, Object newValue)
        // Use to verify values being changed.
        {
            if (newValue.GetType() != Type.GetType("Microsoft.Introspector.AspxPage"))
                throw new ArgumentException("newValue must be of type AspxPage.", "newValue");
        }

        protected override void OnValidate(Object value)
        {
            if (value.GetType() != Type.GetType("Microsoft.Introspector.AspxPage"))
                throw new ArgumentException("value must be of type AspxPage.");
        }

        /// <summary>
        /// Returns a new AspxPages holding, in their original order, the members for which
        /// AspxPage.ContainsTag(tag) is true; this collection is left unchanged.
        /// </summary>
        public AspxPages GetPagesWithTag(string tag)
        {
            AspxPages Pages = new AspxPages();
            foreach (AspxPage that in this)
            {
                if (that.ContainsTag(tag))
                    Pages.Add(that);
            }

            return Pages;
        }

    }   
}
