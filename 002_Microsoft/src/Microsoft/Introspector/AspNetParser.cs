/*
 * Reads an ASP.NET page or user-control file and walks it from start to end with anchored regular
 * expressions. Each piece of the file is sorted into directives, include statements, a doctype,
 * code blocks, data-bind expressions, and start and end tags. A running line count lets tags and
 * code blocks record the line breaks up to where their match ends. AspxPage and Control subclass
 * the parser: the base constructor parses the file first, then each reads its directive attributes
 * and falls back to defaults. Typed CollectionBase wrappers hold the results. ComObject reads an
 * interop type's GUID and looks up its threading model in the registry, registering the server
 * with regsvr32 when needed, and SortedArrayList keeps sorted keys with a parallel list of paths
 * for text and HTML reports.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Diagnostics;
using System.Compiler;
using System.Web;

 #pragma warning disable 1691


namespace Microsoft.Introspector 
{
/// <summary>
/// The constructor parses at once, so every public collection is already filled when construction
/// returns and subclasses can query directives right after base().
/// </summary>
public class AspNetParser
{
 public string FilePath;
 public Member CciMember;

  /// <summary>
  /// Start tags are kept in document order with their attributes. End tags are kept in EndTags as
  /// bare names only, so the two lists are not paired.
  /// </summary>
  public HtmlTags Tags = new HtmlTags();
  public AspDirectives Directives = new AspDirectives();
  public AspCodeBlocks CodeBlocks = new AspCodeBlocks();
  /// <summary>
  /// Each entry holds the full matched text of an include statement, not just the file name.
  /// </summary>
  public ArrayList Includes = new ArrayList();
  public ArrayList DataBindExpressions = new ArrayList();
  public StringBuilder Literals = new StringBuilder();
  public ArrayList EndTags =  new ArrayList();
  /// <summary>
  /// Stays "" when no &lt;!...&gt; construct is found. Otherwise it holds the text of the last such
  /// match.
  /// </summary>
  public String Doctype = "";

  /// <summary>
  /// Any error from opening or reading the file propagates out of the constructor.
  /// </summary>
  public AspNetParser(string filePath)
  {
   FilePath = filePath;
   Parse();
  }



 public void Parse()
 {
  // read file
  int lineCount = 0;
  // Scan offset into the document. Every rule starts with \G, so a match is accepted only exactly
  // at this offset, which makes the loop a tokenizer rather than a search.
  int currPosition = 0;
  StringBuilder literalsBuilder = new StringBuilder();
  string document;
  using (StreamReader streamReader = new StreamReader(FilePath)) 
  {
   // The whole file is held in memory, and every offset below indexes this string.
   document = streamReader.ReadToEnd();
  }

  // define regular expressions to identify start tags, end tags, directives, and other asp.net specific patterns

  // regular expression rule for matching directives <%@ ..attrs.. %>

  string directiveRule = @"\G<%\s*@" +
					   @"(\s*" +
					   @"(?<attrname>\w+(?=\W))" +
					   @"(\s*(?<equal>=)" +
					   @"\s*""(?<attrval>[^""]*)""" +
					   @"|\s*(?<equal>=)" +
					   @"\s*'(?<attrval>[^']*)'" +
					   @"|\s*(?<equal>=)" +
					   @"\s*(?<attrval>[^\s%>]*)" +
					   @"|(?<equal>)(?<attrval>\s*?)))*" +
					   @"\s*?%>";

  // regular expression rule for matching start tags <tagname ...attrs...> 
  string startTagRule = @"\G<(?<tagname>[\w:\.]+)(\s+" +
					  @"(?<attrname>[-\w]+)(\s*=\s*" +
					  @"""(?<attrval>[^""]*)""" +
					  @"|\s*=\s*'(?<attrval>[^']*)'" +
					  @"|\s*=\s*(?<attrval><%#.*?%>)" +
					  @"|\s*=\s*(?<attrval>[^\s=/>]*)" +
					  @"|(?<attrval>\s*?)))*\s*(?<empty>/)?>";

  // regular expression rule for matching code blocks <%...%>
  string codeBlockRule = @"\G<%(?!@)(?<code>.*?)%>";

  // regular expression rule for matching end tags </tagname>
  string endTagRule = @"\G</(?<tagname>[\w:\.]+)\s*>";

  // regular expression rule for matching expressions <%= ... %>
  string databindRule = @"\G<%\s*?=(?<code>.*?)?%>";

  // regular expression rule for matching data bind expressions <%# ... %>
  string databindRule2 = @"\G<%#(?<code>.*?)?%>";

  // regular expression rule for matching literals (stuff inbetween)
  string literalRule = @"\G[^<]+";

 
  //regular expression rule for matching Doctype
  string doctypeRule = @"\G<!\s*(\S+)(\s[^>]*)?>";

  //regular expression rule for matching asp.net comments <%-- ... --%>
  string commentRule = @"\G<%--(([^-]*)-)*?-%>";

  //regular expression rule for matching include directives <!-- #include  ... -->
  string includeRule = @"\G<!--\s*#(?i:include)\s*(?<pathtype>[\w]+)\s*=\s*[""']?(?<filename>[^\""']*?)[""']?\s*-->";

  // start out by compiling the pattern rules
  Regex directiveRegex = new Regex(directiveRule, RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.Singleline);
  // Tag names may contain ':' and '.', as in asp:Button, and attribute names may contain '-'. A
  // value may be double-quoted, single-quoted, a <%# %> binding, or unquoted. A bare attribute
  // still captures an empty attrval, which keeps names and values paired by index for
  // ProcessAttributes.
  Regex startTagRegex = new Regex(startTagRule, RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.Singleline);
  // Singleline lets '.' cross line breaks, so code blocks, expressions and comments may span
  // several lines.
  Regex endTagRegex = new Regex(endTagRule, RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.Singleline);
  // The (?!@) lookahead leaves directives to their own rule. The lazy .*? ends the block at the
  // first "%>" that follows.
  Regex codeBlockRegex = new Regex(codeBlockRule, RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.Singleline);
  // A literal is any run of characters other than '<'.
  Regex literalRegex = new Regex(literalRule, RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.Singleline);
  // The keyword "include" is matched case-insensitively. pathtype takes a word such as file or
  // virtual, and the quotes around the file name are optional.
  Regex includeRegex = new Regex(includeRule, RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.Singleline);
  // Whitespace is allowed between "<%" and "=", so "<% = x %>" is also an expression.
  Regex dataBindExpressionRegex = new Regex(databindRule, RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.Singleline);
  Regex dataBindExpressionRegex2 = new Regex(databindRule2, RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.Singleline);
  // Consumes "<%--" and then lazily repeats chunks that end in '-' until the text "-%>" closes the
  // comment.
  Regex commentRegex = new Regex(commentRule, RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.Singleline);
  Regex dummy = new Regex(literalRule, RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.Singleline);
  // Because includes are tried first, "<!-- #include -->" never reaches this rule. Any other
  // <!...> text, including a plain HTML comment, can match it.
  Regex doctypeRegex = new Regex(doctypeRule, RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.Singleline);

  // match tags, end tags, directives, code blocks, and literals and fill structures with the results.
  do 
  {
   // Each pass skips one literal run and then tries one markup rule. match always ends up holding
   // the last rule tried.
   Match match;

   // literals
   match = literalRegex.Match(document,currPosition);
   // Text between constructs is consumed before the markup rules run, so each of those rules sees
   // '<' at currPosition.
   if(match.Success)
   {
    literalsBuilder.Append(match.ToString());
    // Line breaks inside the consumed span are added, so lineCount stays equal to the number of
    // breaks before currPosition.
    lineCount += LineCount(document,currPosition,match.Index+match.Length);
    currPosition = match.Index + match.Length;
   }
   // Trailing text that reaches the end of the file ends the scan here, without trying the markup
   // rules on an empty remainder.
   if (currPosition == document.Length)
       break;

   // directives <%@ ...attrs... %>
   match = directiveRegex.Match(document,currPosition);
   // The order of the checks matters. Comments, expressions and data-bind expressions must be
   // tried before the general code-block rule, because "<%--", "<%=" and "<%#" would all match
   // "<%(?!@).*?%>".
   if(match.Success)
   {
    lineCount += LineCount(document,currPosition,match.Index+match.Length);
    currPosition = match.Index + match.Length;
    AspDirective directive = new AspDirective();
    // With fDirective set, the first bare word becomes the name. For example, <%@ Page
    // Language="C#" %> gives name "PAGE" and LANGUAGE set to C#; a directive without a bare word
    // is treated as PAGE.
    directive.Name = ProcessAttributes(match,directive.Attributes,true);
    if(directive.Name=="")
     directive.Name = "PAGE";
    
    Directives.Add(directive);
   }
   // include statement <!-- #include ... -->
   else if((match = includeRegex.Match(document, currPosition)).Success)
   {
    lineCount += LineCount(document,currPosition,match.Index+match.Length);
    currPosition = match.Index + match.Length;
    // The file named by the include is not read, so its contents are not parsed.
    Includes.Add(match.ToString());
   }
   // page_directive <!DOCTYPE ...attrs... />
   else if((match = doctypeRegex.Match(document,currPosition)).Success)
   {
	   lineCount += LineCount(document, currPosition,match.Index+match.Length);
	   currPosition=match.Index + match.Length;
	   // A later <!...> match replaces the earlier one.
	   Doctype = match.ToString();
   }
   // comment <%-- ... --%>
   else if((match = commentRegex.Match(document,currPosition)).Success)
   {
       // Comments are dropped, but the line count still advances past them.
       lineCount += LineCount(document, currPosition,match.Index+match.Length);
       currPosition=match.Index + match.Length;
   }
   // expression <%= ... %>
   else if((match = dataBindExpressionRegex.Match(document,currPosition)).Success)
   {
    lineCount += LineCount(document,currPosition,match.Index+match.Length);
    currPosition = match.Index + match.Length;
    // Expressions go into CodeBlocks as the same type as <% %> blocks, so the two cannot be told
    // apart afterwards.
    AspCodeBlock expression = new AspCodeBlock(match.Groups["code"].ToString(),FilePath,lineCount);
    CodeBlocks.Add(expression);
   }
   // data bind expression <%# ... %>
   else if((match = dataBindExpressionRegex2.Match(document,currPosition)).Success)
   {
    lineCount += LineCount(document,currPosition,match.Index+match.Length);
    currPosition = match.Index + match.Length;
    // Data-bind code is kept as a bare string, with no file or line information.
    DataBindExpressions.Add(match.Groups["code"].ToString());
   }
   // code block <% ... %>
   else if((match = codeBlockRegex.Match(document,currPosition)).Success)
   {
    lineCount += LineCount(document,currPosition,match.Index+match.Length);
    currPosition = match.Index + match.Length;
    AspCodeBlock code = new AspCodeBlock(match.Groups["code"].ToString(),FilePath,lineCount);
    CodeBlocks.Add(code);
   }
   // html start tag <tag .. attrs ...>
   else if((match = startTagRegex.Match(document,currPosition)).Success)
   {
	lineCount += LineCount(document,currPosition,match.Index+match.Length); 
	currPosition = match.Index + match.Length;
	// The tag name keeps its original case, while ProcessAttributes uppercases the attribute keys.
	HtmlTag startTag = new HtmlTag(match.Groups["tagname"].ToString(),FilePath,lineCount);
	ProcessAttributes(match,startTag.Attributes,false);
	Tags.Add(startTag);
   }
   // html end tag </tag>
   else if((match = endTagRegex.Match(document,currPosition)).Success)
   {
	lineCount += LineCount(document,currPosition,match.Index+match.Length);
    currPosition = match.Index + match.Length;
    EndTags.Add(match.Groups["tagname"].ToString());
   }
   
   if (match==null)
	   break;

   // When nothing matches at currPosition, the rest of the file is ignored. For example, in "a <
   // b" the literal "a " is taken, then "< b" fits no rule because a tag name must follow '<'
   // directly, so parsing stops.
   if(!match.Success) break;
  } while(currPosition != document.Length);
 }

 // method returns:
 // 1. the name as string of a match value stored as a named grouping in match object
 // 2. fills an IDictionary object with a set of key, value pairs determined by 
 // the named groupings in the regular expression used to identify the tags, code blocks, etc.
 // 'fdirective' parameter determines whether the named attribute groupings
 // are just values , as in attrname = attrval or a complete expression, as in attrval equal attrval
 //(a speical case used by directives)

 private string ProcessAttributes(Match match, ListDictionary attributes, bool fDirective)
 {
  string name = "";
  // A repeated group's Captures list has one entry per attribute, in source order. Every
  // alternative of the patterns captures attrval, and equal for directives, so index i lines up
  // across the lists.
  CaptureCollection attrNames = match.Groups["attrname"].Captures;
  CaptureCollection attrVals = match.Groups["attrval"].Captures;
  CaptureCollection equals = null;

  if(fDirective)
   equals = match.Groups["equal"].Captures;

  for(int i=0;i<attrNames.Count;i++)
  {
   // Keys are uppercased. Attribute lookups therefore need uppercase names: GetDirective
   // uppercases them, but HtmlTag.GetAttribute does not.
   string key = attrNames[i].ToString().ToUpper();
   // Entities are decoded, so "a&amp;b" is stored as "a&b".
   string value = HttpUtility.HtmlDecode(attrVals[i].ToString());

   Boolean fequal = false;

   if(fDirective)
    fequal = equals[i].ToString().Length > 0;

   if(key != null)
   {
    // Only the first capture can become the name. A bare word in any later position is stored as
    // an attribute with an empty value.
    if(fDirective && !fequal && i==0)
    {
     name = key;
    }
    else
    {
	 // ListDictionary.Add throws ArgumentException for a key that is already present. Swallowing
	 // it means the first occurrence of a repeated attribute wins.
	 try
	 {
	  if(attributes != null)
	   attributes.Add(key,value);
	 }
	 catch(ArgumentException)
	 {

	 }
    }
   }
  }

  return name;
 }

 /// <summary>
 /// Counts line breaks in text[offset, newoffset). CRLF counts once: its '\r' is counted and a '\n'
 /// right after '\r' is skipped, while a lone '\r' or '\n' counts on its own. For "a\r\nb\nc" from
 /// 0 to 6 the result is 2.
 /// </summary>
 public static int LineCount(String text, int offset, int newoffset)
 {
  int count = 0;

  // When called backwards, the same rule runs from the end of the span with count decreasing, so
  // the result is the negative of the forward count.
  if(newoffset < offset)
  {
   while(newoffset < offset)
   {
    offset--;
    if (text[offset] == '\r' || (text[offset] == '\n' && (offset == 0 || text[offset-1] != '\r')))    
        count--;    
   }
   return count;
  }

  while(offset < newoffset)
  {
   if (text[offset] == '\r' || (text[offset] == '\n' && (offset == 0 || text[offset-1] != '\r')))    
       count++;    
   offset++;
  }

  return count;
 }

 /// <summary>
 /// Both the directive name and the attribute are compared case-insensitively, and the first
 /// directive that has the attribute wins. "" is returned when nothing is found, so an absent
 /// attribute and an empty value look the same.
 /// </summary>
 public string GetDirective(string directive, string attribute)
 {
  foreach(AspDirective dir in Directives)
   if(dir.Name.ToUpper() == directive.ToUpper() && dir.Attributes.Contains(attribute.ToUpper()))
    return dir.Attributes[attribute.ToUpper()].ToString();

  return "";
 }

 /// <summary>
 /// The order of Tags is kept. The break adds each tag at most once, even when the names list
 /// contains duplicates.
 /// </summary>
 public HtmlTags GetTags(string[] tags)
 {
  HtmlTags aspTags = new HtmlTags();

  foreach(HtmlTag tag in Tags)
   foreach(string mytag in tags)
    if(tag.Tag.ToUpper() == mytag.ToUpper())
    {
     aspTags.Add(tag);
     break;  // just keep with out looking through duplicates or extras
    }

  return aspTags;
 }

 /// <summary>
 /// Matches tag names without regard to case.
 /// </summary>
 public bool ContainsTag(string tag)
 {
  foreach (HtmlTag curTag in Tags)
  {
   if (curTag.Tag.ToUpper() == tag.ToUpper())
    return true;
  }

  return false;
 }

 /// <summary>
 /// Returns every tag with that name, compared without regard to case, in document order. The
 /// result is empty when none match.
 /// </summary>
 public HtmlTags GetTags(string tag)
 {
  HtmlTags tags = new HtmlTags();

  foreach(HtmlTag curTag in Tags)
   if(curTag.Tag.ToUpper() == tag.ToUpper())
    tags.Add(curTag);

  return tags;
 }

 /// <summary>
 /// Wraps the raw path in angle brackets without escaping it.
 /// </summary>
 public string GetFileUri()
 {

  return "<file://" + FilePath.ToString() + ">";
 }
}

/// <summary>
/// Typed wrapper whose hooks accept only objects whose runtime type is exactly AspDirective.
/// Subclasses are rejected, and a null value fails inside GetType() instead of raising
/// ArgumentException.
/// </summary>
public class AspDirectives : System.Collections.CollectionBase 
{
 public AspDirective this[int index] {
		get { return( (AspDirective) List[index] ); }
		set { List[index] = value; }
	}

	public int Add(AspDirective value) {
		return( List.Add( value ) );
	}

	public int IndexOf(AspDirective value) {
		return( List.IndexOf(value) );
	}

	public void Insert(int index, AspDirective value) {
		List.Insert( index, value );
	}

	public void Remove(AspDirective value) {
		List.Remove( value );
	}

	public bool Contains(AspDirective value) {
		// If value is not of type AspDirective, this will return false.
		return( List.Contains( value ) );
	}

	/// <summary>
	/// Type.GetType with an unqualified name looks in the executing assembly, so this check depends
	/// on the class keeping this full name and assembly.
	/// </summary>
	protected override void OnInsert( int index, Object value ) {
		if ( value.GetType() != System.Type.GetType("Microsoft.Introspector.AspDirective") )
			throw new ArgumentException( "value must be of type AspDirective.", "value" );
	}

	protected override void OnRemove( int index, Object value ) {
		if ( value.GetType() != System.Type.GetType("Microsoft.Introspector.AspDirective") )
			throw new ArgumentException( "value must be of type AspDirective.", "value" );
	}

	protected override void OnSet( int index, Object oldValue, Object newValue ) {
		if ( newValue.GetType() != System.Type.GetType("Microsoft.Introspector.AspDirective") )
			throw new ArgumentException( "newValue must be of type AspDirective.", "newValue" );
	}

	protected override void OnValidate( Object value ) {
		if ( value.GetType() != System.Type.GetType("Microsoft.Introspector.AspDirective") )
			throw new ArgumentException( "value must be of type AspDirective." );
	}
}

/// <summary>
/// Directives produced by Parse carry an uppercased Name and uppercased attribute keys.
/// </summary>
public class AspDirective
{
 public string Name; 
 public ListDictionary Attributes = new ListDictionary();

  public AspDirective(string directive)
  {
   Name = directive;
  }

 public AspDirective()
 {
 }
}

/// <summary>
/// Same exact-type checks as the other collections, here for Control.
/// </summary>
public class Controls : System.Collections.CollectionBase 
{
 public Control this[int index] {
		get { return( (Control) List[index] ); }
		set { List[index] = value; }
	}

	public int Add(Control value) {
		return( List.Add( value ) );
	}

	public int IndexOf(Control value) {
		return( List.IndexOf(value) );
	}

	public void Insert(int index, Control value) {
		List.Insert( index, value );
	}

	public void Remove(Control value) {
		List.Remove( value );
	}

	public bool Contains(Control value) {
		// If value is not of type Control, this will return false.
		return( List.Contains( value ) );
	}

	protected override void OnInsert( int index, Object value ) {
		if ( value.GetType() != System.Type.GetType("Microsoft.Introspector.Control") )
			throw new ArgumentException( "value must be of type Control.", "value" );
	}

	protected override void OnRemove( int index, Object value ) {
		if ( value.GetType() != System.Type.GetType("Microsoft.Introspector.Control") )
			throw new ArgumentException( "value must be of type Control.", "value" );
	}

	protected override void OnSet( int index, Object oldValue, Object newValue ) {
		if ( newValue.GetType() != System.Type.GetType("Microsoft.Introspector.Control") )
			throw new ArgumentException( "newValue must be of type Control.", "newValue" );
	}

	protected override void OnValidate( Object value ) {
		if ( value.GetType() != System.Type.GetType("Microsoft.Introspector.Control") )
			throw new ArgumentException( "value must be of type Control." );
	}
}


public class Control : AspNetParser
{
 public ProjectFile ProjFile;
 public string Language = "";
 public string Inherits = "";
 public bool EnableViewState = true;

  /// <summary>
  /// base() has already parsed the file, so the directive lookups below see its contents.
  /// </summary>
  public Control(ProjectFile f) : base(f.FilePath)
  {
   ProjFile = f;
 
   Language = GetDirective("Control","Language");
   Inherits = GetDirective("Control","Inherits");
   string evs = GetDirective("Control","EnableViewState");
   // True when the attribute reads "true" in any case or is absent. Any other value, including a
   // misspelling, gives false.
   EnableViewState = evs.ToUpper() == "TRUE" || evs=="";
  }
}


/// <summary>
/// Line holds the count of line breaks up to the end of the tag's match. Document holds the path of
/// the file it came from.
/// </summary>
public class HtmlTag
{
  public int Line;
  public string Tag = "";
  public ListDictionary Attributes = new ListDictionary();
  public string Document = "";

  public HtmlTag(string tag, string filePath, int line)
  {
   Tag = tag;
   Document = filePath;
   Line = line; 
  }

  /// <summary>
  /// Uses the key exactly as given. Parse stores keys in uppercase, so callers must pass an
  /// uppercase name, and null is returned when the key is absent.
  /// </summary>
  public string GetAttribute(string name)
  {
   if(Attributes.Contains(name))
    return Attributes[name].ToString();
   else return null;
  }

  /// <summary>
  /// Rebuilds the tag with uppercase keys, decoded values and double quotes, without re-escaping. A
  /// self-closing slash is not reproduced.
  /// </summary>
  public string Print()
  {
   StringBuilder sb = new StringBuilder();

   sb.Append("<");
   sb.Append(Tag);

   foreach(DictionaryEntry de in Attributes)
   {
    sb.Append(" ");
    sb.Append((string)de.Key);
    sb.Append("=\"");
    sb.Append((string)de.Value);
    sb.Append("\"");
   }
   sb.Append(">");

   return sb.ToString();
  }

}

/// <summary>
/// Typed list of HtmlTag, with the same exact-type checks.
/// </summary>
public class HtmlTags : System.Collections.CollectionBase 
{
 public HtmlTag this[int index] {
		get { return( (HtmlTag) List[index] ); }
		set { List[index] = value; }
	}

	public int Add(HtmlTag value) {
		return( List.Add( value ) );
	}

	public int IndexOf(HtmlTag value) {
		return( List.IndexOf(value) );
	}

	public void Insert(int index, HtmlTag value) {
		List.Insert( index, value );
	}

	public void Remove(HtmlTag value) {
		List.Remove( value );
	}

	public bool Contains(HtmlTag value) {
		// If value is not of type HtmlTag, this will return false.
		return( List.Contains( value ) );
	}

	protected override void OnInsert( int index, Object value ) {
		if ( value.GetType() != System.Type.GetType("Microsoft.Introspector.HtmlTag") )
			throw new ArgumentException( "value must be of type HtmlTag.", "value" );
	}

	protected override void OnRemove( int index, Object value ) {
		if ( value.GetType() != System.Type.GetType("Microsoft.Introspector.HtmlTag") )
			throw new ArgumentException( "value must be of type HtmlTag.", "value" );
	}

	protected override void OnSet( int index, Object oldValue, Object newValue ) {
		if ( newValue.GetType() != System.Type.GetType("Microsoft.Introspector.HtmlTag") )
			throw new ArgumentException( "newValue must be of type HtmlTag.", "newValue" );
	}

	protected override void OnValidate( Object value ) {
		if ( value.GetType() != System.Type.GetType("Microsoft.Introspector.HtmlTag") )
			throw new ArgumentException( "value must be of type HtmlTag." );
	}
}

/// <summary>
/// Line holds the count of line breaks up to the end of the block's match. Code is the text between
/// the delimiters, not trimmed.
/// </summary>
public class AspCodeBlock
{
 public int Line;
 public string Document;
 public string Code = "";

  public AspCodeBlock(string code, string filePath, int line)
  {
   Code = code;
   Document = filePath;
   Line = line;
  }
}

/// <summary>
/// Typed list of AspCodeBlock, holding both &lt;% %&gt; blocks and &lt;%= %&gt; expressions.
/// </summary>
public class AspCodeBlocks : System.Collections.CollectionBase 
{
 public AspCodeBlock this[int index] {
		get { return( (AspCodeBlock) List[index] ); }
		set { List[index] = value; }
	}

	public int Add(AspCodeBlock value) {
		return( List.Add( value ) );
	}

	public int IndexOf(AspCodeBlock value) {
		return( List.IndexOf(value) );
	}

	public void Insert(int index, AspCodeBlock value) {
		List.Insert( index, value );
	}

	public void Remove(AspCodeBlock value) {
		List.Remove( value );
	}

	public bool Contains(AspCodeBlock value) {
		// If value is not of type AspCodeBlock, this will return false.
		return( List.Contains( value ) );
	}

	protected override void OnInsert( int index, Object value ) {
		if ( value.GetType() != System.Type.GetType("Microsoft.Introspector.AspCodeBlock") )
			throw new ArgumentException( "value must be of type AspCodeBlock.", "value" );
	}

	protected override void OnRemove( int index, Object value ) {
		if ( value.GetType() != System.Type.GetType("Microsoft.Introspector.AspCodeBlock") )
			throw new ArgumentException( "value must be of type AspCodeBlock.", "value" );
	}

	protected override void OnSet( int index, Object oldValue, Object newValue ) {
		if ( newValue.GetType() != System.Type.GetType("Microsoft.Introspector.AspCodeBlock") )
			throw new ArgumentException( "newValue must be of type AspCodeBlock.", "newValue" );
	}

	protected override void OnValidate( Object value ) {
		if ( value.GetType() != System.Type.GetType("Microsoft.Introspector.AspCodeBlock") )
			throw new ArgumentException( "value must be of type AspCodeBlock." );
	}
}


public class AspxPage : AspNetParser
{
 public ProjectFile ProjFile;
 public string Language = "";
 public string CodeBehindFile = "";
 public bool EnableViewState = true;
 public bool Buffer = true;
 public string EnableSessionState = "true";
 public string Inherits = "";
 public bool AspCompat = false;


  /// <summary>
  /// Defaults are applied after parsing when a Page attribute is missing.
  /// </summary>
  public AspxPage(ProjectFile f) : base(f.FilePath)
  {
   ProjFile = f;

   Language = GetDirective("Page","Language");
   CodeBehindFile = GetDirective("Page","Codebehind");
   Inherits = GetDirective("Page","Inherits");

   // set EnableViewState to true if the attribute is not found
   string evs = GetDirective("Page","EnableViewState");
   EnableViewState = evs.ToUpper() == "TRUE" || "" == evs;

   // Kept as the raw string, not a bool, with "true" as the default when the attribute is absent.
   EnableSessionState = GetDirective("Page","EnableSessionState");

   if(EnableSessionState == "")
    EnableSessionState = "true";

   // Unlike the other flags, AspCompat defaults to false. It is true only when the attribute reads
   // "true" in any case.
   AspCompat = GetDirective("Page","AspCompat").ToUpper() == "TRUE";

   string buff = GetDirective("Page","Buffer");
   
   // set buffer to true if attribute is not found
   Buffer = buff.ToUpper() == "TRUE" || String.IsNullOrEmpty(buff);
  }
}
  
/// <summary>
/// Typed list of ComObject, with the same exact-type checks and a lookup by class name.
/// </summary>
public class ComObjects : System.Collections.CollectionBase 
{
 public ComObject this[int index] {
		get { return( (ComObject) List[index] ); }
		set { List[index] = value; }
	}

	public int Add(ComObject value) {
		return( List.Add( value ) );
	}

	public int IndexOf(ComObject value) {
		return( List.IndexOf(value) );
	}

	public void Insert(int index, ComObject value) {
		List.Insert( index, value );
	}

	public void Remove(ComObject value) {
		List.Remove( value );
	}

	public bool Contains(ComObject value) {
		// If value is not of type ComObject, this will return false.
		return( List.Contains( value ) );
	}

	protected override void OnInsert( int index, Object value ) {
		if ( value.GetType() != System.Type.GetType("Microsoft.Introspector.ComObject") )
			throw new ArgumentException( "value must be of type ComObject.", "value" );
	}

	protected override void OnRemove( int index, Object value ) {
		if ( value.GetType() != System.Type.GetType("Microsoft.Introspector.ComObject") )
			throw new ArgumentException( "value must be of type ComObject.", "value" );
	}

	protected override void OnSet( int index, Object oldValue, Object newValue ) {
		if ( newValue.GetType() != System.Type.GetType("Microsoft.Introspector.ComObject") )
			throw new ArgumentException( "newValue must be of type ComObject.", "newValue" );
	}

	protected override void OnValidate( Object value ) {
		if ( value.GetType() != System.Type.GetType("Microsoft.Introspector.ComObject") )
			throw new ArgumentException( "value must be of type ComObject." );
	}

 /// <summary>
 /// The comparison is ordinal and case-sensitive. The first match is returned, or null when none
 /// matches.
 /// </summary>
 public ComObject Find(string interopClass)
 {
  foreach(ComObject co in this)
   if(co.interopClass == interopClass)
    return co;

  return null;
   }
}


public class ComObject
{
 public Member InteropMember;
 public string FilePath = "";
 public string ClsId = "";
 public string ThreadingModel = "";
 public string ProgId = "";
	public string interopAssembly = "";
	public string interopClass = "";

	/// <summary>
	/// With a null member the object keeps its empty defaults and FilePath is not set. Otherwise
	/// the member must be a TypeNode, since it is cast to one below.
	/// </summary>
	public ComObject(string filePath, Member interopMember)
  {
	  if (interopMember == null)
		  return;
	  FilePath = filePath;
   InteropMember = interopMember;
		interopAssembly = ((TypeNode)InteropMember).DeclaringModule.Location;
   ClsId = GetGuidAttribute(interopMember);

		// Interfaces skip the threading-model lookup, so ThreadingModel stays "".
		if (interopMember.NodeType.ToString() != "Interface")
		{
		ThreadingModel = GetThreadingModel(ClsId); 

		// A null result means the class is not registered yet, so registration from FilePath is
		// tried. FilePath here is the file path passed to the constructor.
		if(ThreadingModel == null)
   ThreadingModel = GetThreadingModel(ClsId, FilePath);
			}

	interopClass = interopMember.FullName;
	ProgId = interopMember.FullName;
  }

 /// <summary>
 /// Matches on the attribute type's simple name only. The first matching attribute's first argument
 /// is returned as text, or null when there is none.
 /// </summary>
 public string GetGuidAttribute(Member m)
 {
  for (int i=0; m.Attributes.Count > i; i++)
	  if (m.Attributes[i].Type.Name.ToString() == "GuidAttribute")
    return m.Attributes[i].Expressions[0].ToString();

  return null;
 }

 /// <summary>
 /// Reads HKCR\CLSID\{clsid}\InprocServer32\ThreadingModel. The braces are added here, so clsid
 /// must be given bare, and null is returned when the key or value is missing.
 /// </summary>
 public string GetThreadingModel(string clsid)
 {
  using(Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"CLSID\{" + clsid + @"}\InprocServer32"))
  {
   if (key != null)
    return (string)key.GetValue("ThreadingModel");
  }

  return null;
 }

 /// <summary>
 /// Registers the server, reads its threading model, and unregisters in finally. Unregistration is
 /// therefore attempted even when registration failed or threw. Exceptions are traced and turned
 /// into null.
 /// </summary>
 public string GetThreadingModel(string clsid, string filePath)
 {
      if(null == filePath)  return null;

      try
      {
        if(!RegisterComServer(filePath))
          return null;

        using(Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"CLSID\{" + clsid + @"}\InprocServer32"))
        {
         if (key != null)
           return (string)key.GetValue("ThreadingModel");
        }
	   }
      catch(Exception e)
	  {
	   Trace.WriteLine(e.Message);
      return null;
	  }
	  finally
	  {
	   UnregisterComServer(filePath);
	  }

   return null;
 }

 /// <summary>
 /// regsvr32 runs silently with /s and the wait has no timeout. The result is true only for exit
 /// code 0.
 /// </summary>
 public bool RegisterComServer(string filePath)
 {
  Process process = new Process();
  
  try
  {
   process.StartInfo.FileName = "regsvr32.exe";
   process.StartInfo.Arguments = "/s \"" + filePath + "\"";
   process.StartInfo.UseShellExecute = false;   
   process.StartInfo.RedirectStandardOutput = true;
   process.Start();    
   process.WaitForExit();

	return (0 == process.ExitCode);
  }
  finally
  {
   process.Dispose();
  }
 }

 /// <summary>
 /// Same as RegisterComServer but with /u. It is used to undo the temporary registration.
 /// </summary>
 public bool UnregisterComServer(string filePath)
 {
  Process process = new Process();

  try
  {
   process.StartInfo.FileName = "regsvr32.exe";
   process.StartInfo.Arguments = "/u /s \"" + filePath + "\"";
   process.StartInfo.UseShellExecute = false;   
   process.StartInfo.RedirectStandardOutput = true;
   process.Start();    
   process.WaitForExit();

	return (0 == process.ExitCode);
    }
   finally
    {
     process.Dispose();
    }
 }
}

/// <summary>
/// Keys live in the base list and their paths in the parallel list named path. Only AddSorted keeps
/// the two aligned, so base methods such as Add or Remove would break the pairing.
/// </summary>
public class SortedArrayList:ArrayList
{
	System.Collections.ArrayList path;
	public SortedArrayList():base()
	{
		path = new ArrayList();
	}
	/// <summary>
	/// BinarySearch gives a negative insertion point for a missing key. For keys [3,7], adding 5
	/// gives ~1, so i=1 and the keys become [3,5,7]. Keys must be mutually comparable, and the path
	/// is trimmed.
	/// </summary>
	public void AddSorted(object key, string val)
	{ 
		int i = BinarySearch(key);
		if (i < 0)
			i = ~i; 
		Insert (i, key);
		path.Insert(i, val.Trim());
	}
	/// <summary>
	/// Lists the top fifth, largest first. Count 12 gives Math.Round(2.4) = 2, so indices 11 and 10
	/// are listed. Fewer than 3 entries round to 0 and yield "".
	/// </summary>
	public string DumpTop20ToString()
	{
		int index=0;
		double val_to_exeed=0;
		StringBuilder builder = new StringBuilder();
		val_to_exeed = Math.Round(Count*0.2);
		int start =  Count -  Convert.ToInt32(val_to_exeed);
		for(index = Count - 1;index>=start;index--)
		{
			builder.AppendFormat("{0}\t\t{1}\n",this[index].ToString(),path[index]);
		}
		return builder.ToString();
	}
	public string DumpAllToString()
	{
		int index;
		int size=0;
		StringBuilder builder = new StringBuilder();
		size = Count;
		for(index =0;index < size ;index++)
		{
			builder.AppendFormat("{0}\t\t{1}\n",this[index].ToString(),path[index]);
		}
		return builder.ToString();
	}

	/// <summary>
	/// largestSize is the last, and so the largest, key, converted through its string form. Keys
	/// must print as integers, and an empty list gives 0 and "".
	/// </summary>
	public string PrintTop20AsHtml(string header,out int largestSize)
	{
		if (Count == 0)
		{
			largestSize = 0;
			return "";
		}

		int index=0;
		double val_to_exeed=0;
		StringBuilder builder = new StringBuilder();
		builder.AppendFormat("<TABLE border=\"0\" cellspacing=\"0\" cellpadding=\"0\" style='border:solid #DBE5F1 1.0pt'>" +
			"<THEAD BGCOLOR=\"#DBE5F1\"><TR><TH style='border:solid #DBE5F1 1.0pt;background:#DBE5F1;padding:0in 5.4pt 0in 5.4pt'>{0}</TH>" + 
			"<TH style='border:solid #DBE5F1 1.0pt;background:#DBE5F1;padding:0in 5.4pt 0in 5.4pt'>File</TH></TR></THEAD><TBODY>",header);
		// Same top-fifth window as DumpTop20ToString. header is inserted into the HTML unescaped.
		val_to_exeed = Math.Round(Count*0.2);
		int start =  Count -  Convert.ToInt32(val_to_exeed);
		largestSize = Convert.ToInt32(this[Count - 1].ToString());
		for(index = Count - 1;index>=start;index--)
		{
			builder.AppendFormat("<TR><TD style='border:solid #DBE5F1 1.0pt;background:white;padding:0in 5.4pt 0in 5.4pt'>{0}</TD>" + 
				"<TD style='border:solid #DBE5F1 1.0pt;background:white;padding:0in 5.4pt 0in 5.4pt'>{1}</TD></TR>",this[index].ToString(),path[index]);
		}
		builder.Append("</TBODY></TABLE>");
		return builder.ToString();
	}

	/// <summary>
	/// Same table as the overload above, without reporting the largest key.
	/// </summary>
	public string PrintTop20AsHtml(string header)
	{
		if (Count == 0)
			return "";
		int index=0;
		double val_to_exeed=0;
		StringBuilder builder = new StringBuilder();
		builder.AppendFormat("<TABLE border=\"0\" cellspacing=\"0\" cellpadding=\"0\" style='border:solid #DBE5F1 1.0pt'>" +
			"<THEAD BGCOLOR=\"#DBE5F1\"><TR><TH style='border:solid #DBE5F1 1.0pt;background:#DBE5F1;padding:0in 5.4pt 0in 5.4pt'>{0}</TH>" + 
			"<TH style='border:solid #DBE5F1 1.0pt;background:#DBE5F1;padding:0in 5.4pt 0in 5.4pt'>File</TH></TR></THEAD><TBODY>",header);
		val_to_exeed = Math.Round(Count*0.2);
		int start =  Count -  Convert.ToInt32(val_to_exeed);
		for(index = Count - 1;index>=start;index--)
		{
			builder.AppendFormat("<TR><TD style='border:solid #DBE5F1 1.0pt;background:white;padding:0in 5.4pt 0in 5.4pt'>{0}</TD>" + 
				"<TD style='border:solid #DBE5F1 1.0pt;background:white;padding:0in 5.4pt 0in 5.4pt'>{1}</TD></TR>",this[index].ToString(),path[index]);
		}
		builder.Append("</TBODY></TABLE>");
		return builder.ToString();
	}
	/// <summary>
	/// Here largestSize comes from unboxing the last key, so keys must be boxed ints; other numeric
	/// types fail the cast.
	/// </summary>
	public string PrintAsHtml(string header,out int largestSize)
	{
		if (Count == 0)
		{
			largestSize = 0;
			return "";
		}
		int index=0;
		int size=0;
		StringBuilder builder = new StringBuilder();
		builder.AppendFormat("<TABLE border=\"0\" cellspacing=\"0\" cellpadding=\"0\" style='border:solid #DBE5F1 1.0pt'><THEAD BGCOLOR=\"#DBE5F1\">" +
			"<TR><TH style='border:solid #DBE5F1 1.0pt;background:#DBE5F1;padding:0in 5.4pt 0in 5.4pt'>{0}</TH>" +
			"<TH style='border:solid #DBE5F1 1.0pt;background:#DBE5F1;padding:0in 5.4pt 0in 5.4pt'>File</TH></TR></THEAD><TBODY BGCOLOR=\"white\">",header);
		size = Count;
		largestSize = (int) this[size - 1];
		for(index =0;index < size ;index++)
		{
					builder.AppendFormat("<TR><TD style='border:solid #DBE5F1 1.0pt;background:white;padding:0in 5.4pt 0in 5.4pt'>{0}</TD>" +
						"<TD style='border:solid #DBE5F1 1.0pt;background:white;padding:0in 5.4pt 0in 5.4pt'>{1}</TD></TR>",this[index].ToString(),path[index]);
		}
		builder.Append("</TBODY></TABLE>");
		return builder.ToString();
	}

	/// <summary>
	/// Lists every entry in ascending key order in the same table layout.
	/// </summary>
	public string PrintAsHtml(string header)
	{
		if (Count == 0)
			return "";
		int index=0;
		int size=0;
		StringBuilder builder = new StringBuilder();
		builder.AppendFormat("<TABLE border=\"0\" cellspacing=\"0\" cellpadding=\"0\" style='border:solid #DBE5F1 1.0pt'><THEAD BGCOLOR=\"#DBE5F1\">" +
			"<TR><TH style='border:solid #DBE5F1 1.0pt;background:#DBE5F1;padding:0in 5.4pt 0in 5.4pt'>{0}</TH>" +
			"<TH style='border:solid #DBE5F1 1.0pt;background:#DBE5F1;padding:0in 5.4pt 0in 5.4pt'>File</TH></TR></THEAD><TBODY BGCOLOR=\"white\">",header);
		size = Count;
		for(index =0;index < size ;index++)
		{
			builder.AppendFormat("<TR><TD style='border:solid #DBE5F1 1.0pt;background:white;padding:0in 5.4pt 0in 5.4pt'>{0}</TD>" +
				"<TD style='border:solid #DBE5F1 1.0pt;background:white;padding:0in 5.4pt 0in 5.4pt'>{1}</TD></TR>",this[index].ToString(),path[index]);
		}
		builder.Append("</TBODY></TABLE>");
		return builder.ToString();
	}
}


}//end namespace
