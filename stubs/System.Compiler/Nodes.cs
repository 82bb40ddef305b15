// Stands in for the node model of Microsoft's CCI library (System.Compiler): the base Node, source contexts,
// statements and expressions that the Introspector's decompiler, visitors and checks build and read.
namespace System.Compiler {
  using System;
  using System.IO;
  using System.Threading;

  public abstract class Node {
    private static int uniqueKeyCounter;
    private int uniqueKey;
    public NodeType NodeType;
    public SourceContext SourceContext;

    protected Node(NodeType nodeType) {
      this.NodeType = nodeType;
    }

    /// <summary>A number that identifies this node object for the life of the process.</summary>
    public int UniqueKey {
      get {
        if (this.uniqueKey == 0) {
          int key = Interlocked.Increment(ref Node.uniqueKeyCounter);
          Interlocked.CompareExchange(ref this.uniqueKey, key, 0);
        }
        return this.uniqueKey;
      }
    }
  }

  /// <summary>A source file named by a PDB; its text is read on demand to give source text of a context.</summary>
  public class Document {
    public string Name;
    private string[] lines;
    private bool linesRead;

    internal Document(string name) {
      this.Name = name;
    }

    internal string GetText(int startLine, int startColumn, int endLine, int endColumn) {
      if (!this.linesRead) {
        this.linesRead = true;
        try {
          if (this.Name != null && File.Exists(this.Name)) this.lines = File.ReadAllLines(this.Name);
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
      }
      if (this.lines == null || startLine < 1 || startLine > this.lines.Length) return null;
      if (endLine < startLine || endLine > this.lines.Length) endLine = startLine;
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      for (int line = startLine; line <= endLine; line++) {
        string text = this.lines[line - 1];
        int from = line == startLine && startColumn > 0 ? Math.Min(startColumn - 1, text.Length) : 0;
        int to = line == endLine && endColumn > 0 ? Math.Min(endColumn - 1, text.Length) : text.Length;
        if (to < from) to = text.Length;
        if (line > startLine) sb.Append(Environment.NewLine);
        sb.Append(text, from, to - from);
      }
      return sb.ToString();
    }

    public override string ToString() {
      return this.Name;
    }
  }

  /// <summary>Where a node comes from in the source: a document and a line/column range (from the PDB).</summary>
  public struct SourceContext {
    public Document Document;
    public int StartLine;
    internal int StartColumn;
    public int EndLine;
    internal int EndColumn;

    internal SourceContext(Document document, int startLine, int startColumn, int endLine, int endColumn) {
      this.Document = document;
      this.StartLine = startLine;
      this.StartColumn = startColumn;
      this.EndLine = endLine;
      this.EndColumn = endColumn;
    }

    public string SourceText {
      get {
        if (this.Document == null) return null;
        return this.Document.GetText(this.StartLine, this.StartColumn, this.EndLine, this.EndColumn);
      }
    }
  }

  #region Statements

  public class Statement : Node {
    public Statement(NodeType nodeType)
      : base(nodeType) {
    }
  }

  public class Block : Statement {
    public StatementList Statements;

    internal Block()
      : base(NodeType.Block) {
    }

    public Block(StatementList statements)
      : base(NodeType.Block) {
      this.Statements = statements;
    }
  }

  public class ExpressionStatement : Statement {
    public Expression Expression;

    internal ExpressionStatement()
      : base(NodeType.ExpressionStatement) {
    }

    public ExpressionStatement(Expression expression)
      : base(NodeType.ExpressionStatement) {
      this.Expression = expression;
    }

    internal ExpressionStatement(Expression expression, SourceContext sourceContext)
      : this(expression) {
      this.SourceContext = sourceContext;
    }
  }

  public class Return : ExpressionStatement {
    internal Return() {
      this.NodeType = NodeType.Return;
    }

    internal Return(Expression expression)
      : base(expression) {
      this.NodeType = NodeType.Return;
    }
  }

  public class AssignmentStatement : Statement {
    public NodeType Operator = NodeType.Nop;
    public Expression Target;
    public Expression Source;

    internal AssignmentStatement()
      : base(NodeType.AssignmentStatement) {
    }

    public AssignmentStatement(Expression target, Expression source)
      : base(NodeType.AssignmentStatement) {
      this.Target = target;
      this.Source = source;
    }

    internal AssignmentStatement(Expression target, Expression source, SourceContext sourceContext)
      : this(target, source) {
      this.SourceContext = sourceContext;
    }
  }

  public class LocalDeclaration : Node {
    public Identifier Name;
    public Expression InitialValue;

    internal LocalDeclaration()
      : base(NodeType.LocalDeclaration) {
    }

    public LocalDeclaration(Identifier name, Expression initialValue)
      : base(NodeType.LocalDeclaration) {
      this.Name = name;
      this.InitialValue = initialValue;
    }
  }

  public class LocalDeclarationsStatement : Statement {
    public LocalDeclarationList Declarations;
    public TypeNode Type;

    internal LocalDeclarationsStatement()
      : base(NodeType.LocalDeclarationsStatement) {
    }

    public LocalDeclarationsStatement(LocalDeclaration ldecl, TypeNode type)
      : base(NodeType.LocalDeclarationsStatement) {
      this.Declarations = new LocalDeclarationList();
      this.Declarations.Add(ldecl);
      this.Type = type;
    }
  }

  public class Branch : Statement {
    public Expression Condition;
    public Block Target;
    internal bool ShortOffset;
    internal bool BranchIfUnordered;
    internal bool LeavesExceptionBlock;

    internal Branch()
      : base(NodeType.Branch) {
    }

    internal Branch(Expression condition, Block target)
      : base(NodeType.Branch) {
      this.Condition = condition;
      this.Target = target;
    }
  }

  public class SwitchInstruction : Statement {
    public Expression Expression;
    public BlockList Targets;

    internal SwitchInstruction()
      : base(NodeType.SwitchInstruction) {
    }

    internal SwitchInstruction(Expression expression, BlockList targets)
      : base(NodeType.SwitchInstruction) {
      this.Expression = expression;
      this.Targets = targets;
    }
  }

  /// <summary>throw (NodeType Throw) or rethrow (NodeType Rethrow).</summary>
  public class Throw : Statement {
    public Expression Expression;

    internal Throw()
      : base(NodeType.Throw) {
    }

    internal Throw(Expression expression)
      : base(NodeType.Throw) {
      this.Expression = expression;
    }
  }

  public class EndFinally : Statement {
    internal EndFinally()
      : base(NodeType.EndFinally) {
    }
  }

  public class EndFilter : Statement {
    internal Expression Value;

    internal EndFilter()
      : base(NodeType.EndFilter) {
    }

    internal EndFilter(Expression value)
      : base(NodeType.EndFilter) {
      this.Value = value;
    }
  }

  public class If : Statement {
    public Expression Condition;
    public Block TrueBlock;
    public Block FalseBlock;

    internal If()
      : base(NodeType.If) {
    }

    public If(Expression condition, Block trueBlock, Block falseBlock)
      : base(NodeType.If) {
      this.Condition = condition;
      this.TrueBlock = trueBlock;
      this.FalseBlock = falseBlock;
    }
  }

  public class While : Statement {
    public Expression Condition;
    public Block Body;

    internal While()
      : base(NodeType.While) {
    }

    public While(Expression condition, Block body)
      : base(NodeType.While) {
      this.Condition = condition;
      this.Body = body;
    }
  }

  public class DoWhile : Statement {
    public Expression Condition;
    public Block Body;

    internal DoWhile()
      : base(NodeType.DoWhile) {
    }

    public DoWhile(Expression condition, Block body)
      : base(NodeType.DoWhile) {
      this.Condition = condition;
      this.Body = body;
    }
  }

  public class For : Statement {
    internal StatementList Initializer;
    internal Expression Condition;
    internal StatementList Incrementer;
    public Block Body;

    internal For()
      : base(NodeType.For) {
    }
  }

  public class Try : Statement {
    public Block TryBlock;
    public CatchList Catchers;
    public FilterList Filters;
    public FaultHandlerList FaultHandlers;
    public Finally Finally;

    public Try()
      : base(NodeType.Try) {
    }
  }

  public class Catch : Statement {
    public Block Block;
    public Expression Variable;
    public TypeNode Type;

    internal Catch()
      : base(NodeType.Catch) {
    }

    public Catch(Block block, Expression variable, TypeNode type)
      : base(NodeType.Catch) {
      this.Block = block;
      this.Variable = variable;
      this.Type = type;
    }
  }

  public class Filter : Statement {
    public Block Block;
    internal Expression Expression;

    internal Filter()
      : base(NodeType.Filter) {
    }

    internal Filter(Block block, Expression expression)
      : base(NodeType.Filter) {
      this.Block = block;
      this.Expression = expression;
    }
  }

  public class Finally : Statement {
    public Block Block;

    internal Finally()
      : base(NodeType.Finally) {
    }

    public Finally(Block block)
      : base(NodeType.Finally) {
      this.Block = block;
    }
  }

  public class FaultHandler : Statement {
    public Block Block;

    internal FaultHandler()
      : base(NodeType.FaultHandler) {
    }

    public FaultHandler(Block block)
      : base(NodeType.FaultHandler) {
      this.Block = block;
    }
  }

  public class Continue : Statement {
    public Continue()
      : base(NodeType.Continue) {
    }
  }

  public class Exit : Statement {
    public Exit()
      : base(NodeType.Exit) {
    }
  }

  #endregion

  #region Expressions

  /// <summary>An expression; a bare Expression with NodeType Pop or Dup stands for a value taken from the IL stack.</summary>
  public class Expression : Node {
    public TypeNode Type;

    public Expression(NodeType nodeType)
      : base(nodeType) {
    }

    public Expression(NodeType nodeType, TypeNode type)
      : base(nodeType) {
      this.Type = type;
    }
  }

  public class Identifier : Expression {
    private static readonly System.Collections.Generic.Dictionary<string, Identifier> identifiers = new System.Collections.Generic.Dictionary<string, Identifier>();
    public string Name;

    public Identifier(string name)
      : base(NodeType.Identifier) {
      this.Name = name;
    }

    /// <summary>The one shared Identifier of the given name.</summary>
    public static Identifier For(string name) {
      lock (identifiers) {
        Identifier id;
        if (!identifiers.TryGetValue(name, out id)) {
          id = new Identifier(name);
          identifiers[name] = id;
        }
        return id;
      }
    }

    public override string ToString() {
      return this.Name;
    }
  }

  public class Literal : Expression {
    public object Value;

    internal Literal()
      : base(NodeType.Literal) {
    }

    public Literal(object value)
      : base(NodeType.Literal) {
      this.Value = value;
    }

    public Literal(object value, TypeNode type)
      : base(NodeType.Literal, type) {
      this.Value = value;
    }

    /// <summary>The value as C# writes it: true/false, null, numbers in invariant culture.</summary>
    public override string ToString() {
      object value = this.Value;
      if (value == null) return "null";
      if (value is bool) return (bool)value ? "true" : "false";
      if (this.Type != null && this.Type == CoreSystemTypes.Boolean && value is IConvertible && !(value is string))
        return Convert.ToInt64(value) != 0 ? "true" : "false";
      IFormattable formattable = value as IFormattable;
      if (formattable != null) return formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture);
      return value.ToString();
    }
  }

  public class MemberBinding : Expression {
    public Expression TargetObject;
    public Member BoundMember;

    internal MemberBinding()
      : base(NodeType.MemberBinding) {
    }

    public MemberBinding(Expression targetObject, Member boundMember)
      : base(NodeType.MemberBinding) {
      this.TargetObject = targetObject;
      this.BoundMember = boundMember;
      if (boundMember is Field) this.Type = ((Field)boundMember).Type;
      else if (boundMember is Property) this.Type = ((Property)boundMember).Type;
      else if (boundMember is Event) this.Type = ((Event)boundMember).HandlerType;
    }
  }

  /// <summary>A call; NodeType is Call, Callvirt or Calli, Callee a MemberBinding of the called Method.</summary>
  public class MethodCall : Expression {
    public Expression Callee;
    public ExpressionList Operands;
    internal bool IsTailCall;
    internal TypeNode Constraint;

    internal MethodCall()
      : base(NodeType.MethodCall) {
    }

    public MethodCall(Expression callee, ExpressionList operands, NodeType typeOfCall, TypeNode resultType)
      : base(typeOfCall, resultType) {
      this.Callee = callee;
      this.Operands = operands;
    }
  }

  public class Construct : Expression {
    public Expression Constructor;
    public ExpressionList Operands;

    internal Construct()
      : base(NodeType.Construct) {
    }

    public Construct(Expression constructor, ExpressionList operands, TypeNode type)
      : base(NodeType.Construct, type) {
      this.Constructor = constructor;
      this.Operands = operands;
    }
  }

  public class ConstructArray : Expression {
    public TypeNode ElementType;
    public ExpressionList Operands;
    public ExpressionList Initializers;
    internal int Rank = 1;

    internal ConstructArray()
      : base(NodeType.ConstructArray) {
    }

    public ConstructArray(TypeNode elementType, ExpressionList sizes, ExpressionList initializers)
      : base(NodeType.ConstructArray) {
      this.ElementType = elementType;
      this.Operands = sizes;
      this.Initializers = initializers;
      if (elementType != null) this.Type = elementType.GetArrayType(1);
    }
  }

  public class BinaryExpression : Expression {
    public Expression Operand1;
    public Expression Operand2;

    public BinaryExpression(Expression operand1, Expression operand2, NodeType nodeType)
      : base(nodeType) {
      this.Operand1 = operand1;
      this.Operand2 = operand2;
    }

    public BinaryExpression(Expression operand1, Expression operand2, NodeType nodeType, TypeNode resultType)
      : base(nodeType, resultType) {
      this.Operand1 = operand1;
      this.Operand2 = operand2;
    }
  }

  public class UnaryExpression : Expression {
    public Expression Operand;

    internal UnaryExpression(Expression operand, NodeType nodeType)
      : base(nodeType) {
      this.Operand = operand;
    }

    public UnaryExpression(Expression operand, NodeType nodeType, TypeNode type)
      : base(nodeType, type) {
      this.Operand = operand;
    }
  }

  public class TernaryExpression : Expression {
    public Expression Operand1;
    public Expression Operand2;
    public Expression Operand3;

    public TernaryExpression(Expression operand1, Expression operand2, Expression operand3, NodeType nodeType, TypeNode resultType)
      : base(nodeType, resultType) {
      this.Operand1 = operand1;
      this.Operand2 = operand2;
      this.Operand3 = operand3;
    }
  }

  public class AddressDereference : Expression {
    public Expression Address;

    internal AddressDereference()
      : base(NodeType.AddressDereference) {
    }

    public AddressDereference(Expression address, TypeNode type)
      : base(NodeType.AddressDereference, type) {
      this.Address = address;
    }
  }

  /// <summary>An array element access (ldelem/stelem): Object[Operands].</summary>
  public class Indexer : Expression {
    public Expression Object;
    public ExpressionList Operands;
    internal TypeNode ElementType;

    internal Indexer()
      : base(NodeType.Indexer) {
    }

    public Indexer(Expression obj, ExpressionList operands, TypeNode elementType)
      : base(NodeType.Indexer, elementType) {
      this.Object = obj;
      this.Operands = operands;
      this.ElementType = elementType;
    }
  }

  public class AssignmentExpression : Expression {
    public Statement AssignmentStatement;

    internal AssignmentExpression()
      : base(NodeType.AssignmentExpression) {
    }

    public AssignmentExpression(AssignmentStatement assignment)
      : base(NodeType.AssignmentExpression) {
      this.AssignmentStatement = assignment;
      if (assignment != null && assignment.Target != null) this.Type = assignment.Target.Type;
    }
  }

  public class PostfixExpression : Expression {
    public Expression Expression;
    public NodeType Operator;

    public PostfixExpression()
      : base(NodeType.PostfixExpression) {
    }
  }

  public class PrefixExpression : Expression {
    public Expression Expression;
    public NodeType Operator;

    public PrefixExpression()
      : base(NodeType.PrefixExpression) {
    }
  }

  public class NamedArgument : Expression {
    public Identifier Name;
    public Expression Value;
    internal bool IsCustomAttributeProperty;

    internal NamedArgument()
      : base(NodeType.NamedArgument) {
    }

    internal NamedArgument(Identifier name, Expression value)
      : base(NodeType.NamedArgument) {
      this.Name = name;
      this.Value = value;
      if (value != null) this.Type = value.Type;
    }
  }

  /// <summary>An anonymous method recovered from a delegate construction: its Method and the delegate Invocation.</summary>
  public class AnonymousNestedFunction : Expression {
    public ParameterList Parameters;
    public Block Body;
    public Method Method;
    public Expression Invocation;

    public AnonymousNestedFunction()
      : base(NodeType.AnonymousNestedFunction) {
    }

    public AnonymousNestedFunction(ParameterList parameters, Block body)
      : base(NodeType.AnonymousNestedFunction) {
      this.Parameters = parameters;
      this.Body = body;
    }
  }

  public class Variable : Expression {
    public Identifier Name;

    public Variable(NodeType nodeType)
      : base(nodeType) {
    }

    public override string ToString() {
      return this.Name == null ? "" : this.Name.Name;
    }
  }

  /// <summary>A local variable; the metadata reader keeps one Local object per slot of a method body.</summary>
  public class Local : Variable {
    public Block DeclaringBlock;
    public int Index;
    internal bool Pinned;

    public Local()
      : base(NodeType.Local) {
    }

    internal Local(TypeNode type)
      : base(NodeType.Local) {
      this.Type = type;
    }

    public Local(Identifier name, TypeNode type)
      : base(NodeType.Local) {
      this.Name = name;
      this.Type = type;
    }
  }

  public class Parameter : Variable {
    internal Method DeclaringMethod;
    internal int ParameterListIndex;
    internal int ArgumentListIndex;
    internal bool IsOut;

    internal Parameter()
      : base(NodeType.Parameter) {
    }

    internal Parameter(Identifier name, TypeNode type)
      : base(NodeType.Parameter) {
      this.Name = name;
      this.Type = type;
    }
  }

  public class This : Parameter {
    internal This() {
      this.NodeType = NodeType.This;
      this.Name = Identifier.For("this");
    }

    internal This(TypeNode type)
      : this() {
      this.Type = type;
    }
  }

  #endregion

  /// <summary>A custom attribute: Constructor is a MemberBinding of the attribute constructor; Expressions hold
  /// the positional arguments as Literals, then the named ones as NamedArguments.</summary>
  public class AttributeNode : Node {
    internal Expression Constructor;
    public ExpressionList Expressions;

    internal AttributeNode()
      : base(NodeType.Attribute) {
    }

    internal AttributeNode(Expression constructor, ExpressionList expressions)
      : base(NodeType.Attribute) {
      this.Constructor = constructor;
      this.Expressions = expressions;
    }

    public TypeNode Type {
      get {
        MemberBinding mb = this.Constructor as MemberBinding;
        if (mb != null && mb.BoundMember != null) return mb.BoundMember.DeclaringType;
        Literal lit = this.Constructor as Literal;
        return lit == null ? null : lit.Value as TypeNode;
      }
    }
  }

  /// <summary>An exception handler of a method body: the blocks of Method.Body where its parts start and end.</summary>
  public class ExceptionHandler : Node {
    public NodeType HandlerType;
    public Block TryStartBlock;
    public Block BlockAfterTryEnd;
    public Block HandlerStartBlock;
    public Block BlockAfterHandlerEnd;
    public Block FilterExpression;
    public TypeNode FilterType;

    internal ExceptionHandler()
      : base(NodeType.ExceptionHandler) {
    }
  }

  /// <summary>One IL instruction of Method.Instructions (or a pseudo-op such as _Locals or _Try).</summary>
  public class Instruction : Node {
    public OpCode OpCode;
    public int Offset;
    public object Value;

    internal Instruction()
      : base(NodeType.Instruction) {
    }

    internal Instruction(OpCode opCode, int offset)
      : base(NodeType.Instruction) {
      this.OpCode = opCode;
      this.Offset = offset;
    }

    internal Instruction(OpCode opCode, int offset, object value)
      : this(opCode, offset) {
      this.Value = value;
    }

    public override string ToString() {
      return this.Offset.ToString("x4") + ": " + this.OpCode + (this.Value == null ? "" : " " + this.Value);
    }
  }

  /// <summary>A hashtable keyed by int (node UniqueKeys).</summary>
  public sealed class TrivialHashtable {
    private readonly System.Collections.Generic.Dictionary<int, object> table;

    internal TrivialHashtable() {
      this.table = new System.Collections.Generic.Dictionary<int, object>();
    }

    public TrivialHashtable(int expectedEntries) {
      this.table = new System.Collections.Generic.Dictionary<int, object>(expectedEntries);
    }

    public object this[int key] {
      get {
        object value;
        this.table.TryGetValue(key, out value);
        return value;
      }
      set {
        if (value == null) this.table.Remove(key);
        else this.table[key] = value;
      }
    }

    internal int Count {
      get { return this.table.Count; }
    }
  }
}
