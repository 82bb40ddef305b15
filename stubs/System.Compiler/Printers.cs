// Stands in for CCI's CSharpPrinter and for CodePrinter (the statement/expression printer of SPDisposeCheck):
// both write CCI nodes as C#-like text. The text is deterministic for a given tree (callers hash and compare it).
// CodePrinter writes a bound member as <target>.{<DeclaringType full name>}<name>, e.g. web.{Microsoft.SharePoint.SPSite}get_RootWeb().
namespace System.Compiler {
  using System;
  using System.Globalization;
  using System.IO;
  using System.Text;

  public class CSharpPrinter {
    private readonly TextWriter writer;
    private readonly NodeFormatter formatter = new NodeFormatter(false);

    public CSharpPrinter(TextWriter writer) {
      this.writer = writer;
    }

    /// <summary>Writes the node (statement, expression, method, type, member or module) as C#.</summary>
    public virtual Node Visit(Node node) {
      if (node == null) return null;
      StringBuilder sb = new StringBuilder();
      this.formatter.AppendNode(sb, node, 0);
      this.writer.Write(sb.ToString());
      return node;
    }

    /// <summary>Writes the assembly-level part of a module: its name and version, its custom attributes and the
    /// assemblies it references.</summary>
    public void PrintModuleManifest(Module module) {
      if (module == null) return;
      StringBuilder sb = new StringBuilder();
      AssemblyNode assembly = module as AssemblyNode;
      sb.Append("// ").Append(assembly != null ? "assembly " : "module ").Append(module.Name);
      if (assembly != null && assembly.Version != null) sb.Append(", Version=").Append(assembly.Version);
      sb.AppendLine();
      AttributeList attributes = module.Attributes;
      for (int i = 0; i < attributes.Count; i++) {
        sb.Append(assembly != null ? "[assembly: " : "[module: ");
        this.formatter.AppendAttribute(sb, attributes[i]);
        sb.AppendLine("]");
      }
      AssemblyReferenceList references = module.AssemblyReferences;
      for (int i = 0; i < references.Count; i++) sb.Append("// reference ").AppendLine(references[i].ToString());
      this.writer.Write(sb.ToString());
    }
  }

  public static class CodePrinter {
    private static readonly NodeFormatter formatter = new NodeFormatter(true);

    public static string StatementToString(Statement statement) {
      if (statement == null) return "";
      StringBuilder sb = new StringBuilder();
      formatter.AppendNode(sb, statement, 0);
      return sb.ToString().Trim();
    }

    public static string ExpressionToString(Expression expression) {
      if (expression == null) return "";
      StringBuilder sb = new StringBuilder();
      formatter.AppendExpression(sb, expression);
      return sb.ToString();
    }
  }

  /// <summary>The text of nodes shared by CSharpPrinter and CodePrinter.</summary>
  internal sealed class NodeFormatter {
    private readonly bool qualifyMembers;

    internal NodeFormatter(bool qualifyMembers) {
      this.qualifyMembers = qualifyMembers;
    }

    internal void AppendNode(StringBuilder sb, Node node, int indent) {
      Statement statement = node as Statement;
      if (statement != null) {
        this.AppendStatement(sb, statement, indent);
        return;
      }
      Expression expression = node as Expression;
      if (expression != null) {
        this.AppendExpression(sb, expression);
        return;
      }
      Method method = node as Method;
      if (method != null) {
        this.AppendMethod(sb, method, indent);
        return;
      }
      TypeNode type = node as TypeNode;
      if (type != null) {
        this.AppendType(sb, type, indent);
        return;
      }
      Module module = node as Module;
      if (module != null) {
        TypeNodeList types = module.Types;
        for (int i = 0; i < types.Count; i++) this.AppendType(sb, types[i], indent);
        return;
      }
      Field field = node as Field;
      if (field != null) {
        Indent(sb, indent).Append(field.IsStatic ? "static " : "").Append(TypeName(field.Type)).Append(' ').Append(Name(field)).AppendLine(";");
        return;
      }
      Property property = node as Property;
      if (property != null) {
        Indent(sb, indent).Append(property.IsStatic ? "static " : "").Append(TypeName(property.Type)).Append(' ').Append(Name(property))
          .Append(" {").Append(property.Getter != null ? " get;" : "").Append(property.Setter != null ? " set;" : "").AppendLine(" }");
        return;
      }
      Event e = node as Event;
      if (e != null) {
        Indent(sb, indent).Append("event ").Append(TypeName(e.HandlerType)).Append(' ').Append(Name(e)).AppendLine(";");
        return;
      }
      LocalDeclaration declaration = node as LocalDeclaration;
      if (declaration != null) {
        this.AppendDeclaration(sb, declaration);
        return;
      }
      AttributeNode attribute = node as AttributeNode;
      if (attribute != null) {
        sb.Append('[');
        this.AppendAttribute(sb, attribute);
        sb.Append(']');
      }
    }

    private static StringBuilder Indent(StringBuilder sb, int indent) {
      return sb.Append(' ', indent * 2);
    }

    private static string Name(Member member) {
      return member == null || member.Name == null ? "" : member.Name.Name;
    }

    private static string TypeName(TypeNode type) {
      return type == null ? "?" : type.FullName;
    }

    #region Members

    private void AppendType(StringBuilder sb, TypeNode type, int indent) {
      string kind = type is Interface ? "interface " : type is Struct ? "struct " : type is EnumNode ? "enum " : type is DelegateNode ? "delegate " : "class ";
      Indent(sb, indent).Append(kind).Append(type.FullName);
      TypeNode baseType = type.BaseType;
      InterfaceList interfaces = type.Interfaces;
      bool first = true;
      if (baseType != null && !(type is Struct) && !(type is EnumNode) && !(type is DelegateNode) && baseType.FullName != "System.Object") {
        sb.Append(" : ").Append(baseType.FullName);
        first = false;
      }
      for (int i = 0; i < interfaces.Count; i++) {
        sb.Append(first ? " : " : ", ").Append(interfaces[i].FullName);
        first = false;
      }
      sb.AppendLine();
      Indent(sb, indent).AppendLine("{");
      MemberList members = type.Members;
      for (int i = 0; i < members.Count; i++) this.AppendNode(sb, members[i], indent + 1);
      Indent(sb, indent).AppendLine("}");
    }

    private void AppendMethod(StringBuilder sb, Method method, int indent) {
      Indent(sb, indent).Append(method.IsStatic ? "static " : "").Append(method.IsVirtual ? "virtual " : "");
      if (!(method is InstanceInitializer)) sb.Append(TypeName(method.ReturnType)).Append(' ');
      sb.Append(Name(method)).Append('(');
      ParameterList parameters = method.Parameters;
      for (int i = 0; i < parameters.Count; i++) {
        if (i > 0) sb.Append(", ");
        sb.Append(TypeName(parameters[i].Type)).Append(' ').Append(parameters[i].Name == null ? "" : parameters[i].Name.Name);
      }
      sb.AppendLine(")");
      Block body = method.Body;
      if (body == null) {
        Indent(sb, indent).AppendLine(";");
      } else {
        this.AppendStatement(sb, body, indent);
      }
    }

    internal void AppendAttribute(StringBuilder sb, AttributeNode attribute) {
      sb.Append(TypeName(attribute.Type));
      ExpressionList expressions = attribute.Expressions;
      if (expressions == null || expressions.Count == 0) return;
      sb.Append('(');
      this.AppendList(sb, expressions);
      sb.Append(')');
    }

    #endregion

    #region Statements

    private void AppendBlockBody(StringBuilder sb, Block block, int indent) {
      Indent(sb, indent).AppendLine("{");
      if (block != null && block.Statements != null) {
        for (int i = 0; i < block.Statements.Count; i++) {
          if (block.Statements[i] != null) this.AppendStatement(sb, block.Statements[i], indent + 1);
        }
      }
      Indent(sb, indent).AppendLine("}");
    }

    internal void AppendStatement(StringBuilder sb, Statement statement, int indent) {
      switch (statement.NodeType) {
        case NodeType.Block:
          this.AppendBlockBody(sb, (Block)statement, indent);
          return;
        case NodeType.Nop:
          return;
      }
      Block block = statement as Block;
      if (block != null) {
        this.AppendBlockBody(sb, block, indent);
        return;
      }
      If ifStatement = statement as If;
      if (ifStatement != null) {
        Indent(sb, indent).Append("if (");
        this.AppendExpression(sb, ifStatement.Condition);
        sb.AppendLine(")");
        this.AppendBlockBody(sb, ifStatement.TrueBlock, indent);
        if (ifStatement.FalseBlock != null && ifStatement.FalseBlock.Statements != null && ifStatement.FalseBlock.Statements.Count > 0) {
          Indent(sb, indent).AppendLine("else");
          this.AppendBlockBody(sb, ifStatement.FalseBlock, indent);
        }
        return;
      }
      While whileStatement = statement as While;
      if (whileStatement != null) {
        Indent(sb, indent).Append("while (");
        this.AppendExpression(sb, whileStatement.Condition);
        sb.AppendLine(")");
        this.AppendBlockBody(sb, whileStatement.Body, indent);
        return;
      }
      DoWhile doWhile = statement as DoWhile;
      if (doWhile != null) {
        Indent(sb, indent).AppendLine("do");
        this.AppendBlockBody(sb, doWhile.Body, indent);
        Indent(sb, indent).Append("while (");
        this.AppendExpression(sb, doWhile.Condition);
        sb.AppendLine(");");
        return;
      }
      For forStatement = statement as For;
      if (forStatement != null) {
        Indent(sb, indent).Append("for (");
        this.AppendInline(sb, forStatement.Initializer);
        sb.Append("; ");
        this.AppendExpression(sb, forStatement.Condition);
        sb.Append("; ");
        this.AppendInline(sb, forStatement.Incrementer);
        sb.AppendLine(")");
        this.AppendBlockBody(sb, forStatement.Body, indent);
        return;
      }
      Try tryStatement = statement as Try;
      if (tryStatement != null) {
        Indent(sb, indent).AppendLine("try");
        this.AppendBlockBody(sb, tryStatement.TryBlock, indent);
        if (tryStatement.Catchers != null) {
          for (int i = 0; i < tryStatement.Catchers.Count; i++) this.AppendStatement(sb, tryStatement.Catchers[i], indent);
        }
        if (tryStatement.Filters != null) {
          for (int i = 0; i < tryStatement.Filters.Count; i++) this.AppendStatement(sb, tryStatement.Filters[i], indent);
        }
        if (tryStatement.FaultHandlers != null) {
          for (int i = 0; i < tryStatement.FaultHandlers.Count; i++) this.AppendStatement(sb, tryStatement.FaultHandlers[i], indent);
        }
        if (tryStatement.Finally != null) this.AppendStatement(sb, tryStatement.Finally, indent);
        return;
      }
      Catch catchClause = statement as Catch;
      if (catchClause != null) {
        Indent(sb, indent).Append("catch (").Append(TypeName(catchClause.Type));
        if (catchClause.Variable != null) {
          sb.Append(' ');
          this.AppendExpression(sb, catchClause.Variable);
        }
        sb.AppendLine(")");
        this.AppendBlockBody(sb, catchClause.Block, indent);
        return;
      }
      Filter filter = statement as Filter;
      if (filter != null) {
        Indent(sb, indent).Append("filter (");
        this.AppendExpression(sb, filter.Expression);
        sb.AppendLine(")");
        this.AppendBlockBody(sb, filter.Block, indent);
        return;
      }
      Finally finallyClause = statement as Finally;
      if (finallyClause != null) {
        Indent(sb, indent).AppendLine("finally");
        this.AppendBlockBody(sb, finallyClause.Block, indent);
        return;
      }
      FaultHandler fault = statement as FaultHandler;
      if (fault != null) {
        Indent(sb, indent).AppendLine("fault");
        this.AppendBlockBody(sb, fault.Block, indent);
        return;
      }
      Indent(sb, indent);
      this.AppendSimpleStatement(sb, statement);
      sb.AppendLine(";");
    }

    private void AppendInline(StringBuilder sb, StatementList statements) {
      if (statements == null) return;
      for (int i = 0; i < statements.Count; i++) {
        if (i > 0) sb.Append(", ");
        if (statements[i] != null) this.AppendSimpleStatement(sb, statements[i]);
      }
    }

    /// <summary>A statement that prints on one line (without the closing semicolon).</summary>
    private void AppendSimpleStatement(StringBuilder sb, Statement statement) {
      AssignmentStatement assignment = statement as AssignmentStatement;
      if (assignment != null) {
        this.AppendAssignment(sb, assignment);
        return;
      }
      Return returnStatement = statement as Return;
      if (returnStatement != null) {
        sb.Append("return");
        if (returnStatement.Expression != null) {
          sb.Append(' ');
          this.AppendExpression(sb, returnStatement.Expression);
        }
        return;
      }
      ExpressionStatement expressionStatement = statement as ExpressionStatement;
      if (expressionStatement != null) {
        this.AppendExpression(sb, expressionStatement.Expression);
        return;
      }
      LocalDeclarationsStatement declarations = statement as LocalDeclarationsStatement;
      if (declarations != null) {
        sb.Append(TypeName(declarations.Type)).Append(' ');
        for (int i = 0; declarations.Declarations != null && i < declarations.Declarations.Count; i++) {
          if (i > 0) sb.Append(", ");
          this.AppendDeclaration(sb, declarations.Declarations[i]);
        }
        return;
      }
      Branch branch = statement as Branch;
      if (branch != null) {
        if (branch.Condition != null) {
          sb.Append("if (");
          this.AppendExpression(sb, branch.Condition);
          sb.Append(") ");
        }
        sb.Append("goto ").Append(Label(branch.Target));
        return;
      }
      SwitchInstruction switchInstruction = statement as SwitchInstruction;
      if (switchInstruction != null) {
        sb.Append("switch (");
        this.AppendExpression(sb, switchInstruction.Expression);
        sb.Append(") goto ");
        for (int i = 0; switchInstruction.Targets != null && i < switchInstruction.Targets.Count; i++) {
          sb.Append(i > 0 ? ", " : "").Append(Label(switchInstruction.Targets[i]));
        }
        return;
      }
      Throw throwStatement = statement as Throw;
      if (throwStatement != null) {
        sb.Append("throw");
        if (throwStatement.Expression != null) {
          sb.Append(' ');
          this.AppendExpression(sb, throwStatement.Expression);
        }
        return;
      }
      if (statement is EndFinally) {
        sb.Append("endfinally");
        return;
      }
      EndFilter endFilter = statement as EndFilter;
      if (endFilter != null) {
        sb.Append("endfilter ");
        this.AppendExpression(sb, endFilter.Value);
        return;
      }
      if (statement is Continue) {
        sb.Append("continue");
        return;
      }
      if (statement is Exit) {
        sb.Append("break");
        return;
      }
      sb.Append(statement.NodeType.ToString());
    }

    private static string Label(Block target) {
      return target == null ? "?" : "block" + target.UniqueKey.ToString(CultureInfo.InvariantCulture);
    }

    private void AppendAssignment(StringBuilder sb, AssignmentStatement assignment) {
      this.AppendExpression(sb, assignment.Target);
      string op = assignment.Operator == NodeType.Nop ? "" : BinaryOperator(assignment.Operator);
      sb.Append(' ').Append(op ?? assignment.Operator.ToString()).Append("= ");
      this.AppendExpression(sb, assignment.Source);
    }

    private void AppendDeclaration(StringBuilder sb, LocalDeclaration declaration) {
      if (declaration == null) return;
      sb.Append(declaration.Name == null ? "" : declaration.Name.Name);
      if (declaration.InitialValue != null) {
        sb.Append(" = ");
        this.AppendExpression(sb, declaration.InitialValue);
      }
    }

    #endregion

    #region Expressions

    private void AppendList(StringBuilder sb, ExpressionList expressions) {
      if (expressions == null) return;
      for (int i = 0; i < expressions.Count; i++) {
        if (i > 0) sb.Append(", ");
        this.AppendExpression(sb, expressions[i]);
      }
    }

    private static string BinaryOperator(NodeType nodeType) {
      switch (nodeType) {
        case NodeType.Add: case NodeType.Add_Ovf: case NodeType.Add_Ovf_Un: return "+";
        case NodeType.Sub: case NodeType.Sub_Ovf: case NodeType.Sub_Ovf_Un: return "-";
        case NodeType.Mul: case NodeType.Mul_Ovf: case NodeType.Mul_Ovf_Un: return "*";
        case NodeType.Div: case NodeType.Div_Un: return "/";
        case NodeType.Rem: case NodeType.Rem_Un: return "%";
        case NodeType.And: return "&";
        case NodeType.Or: return "|";
        case NodeType.Xor: return "^";
        case NodeType.Shl: return "<<";
        case NodeType.Shr: case NodeType.Shr_Un: return ">>";
        case NodeType.Eq: case NodeType.Ceq: return "==";
        case NodeType.Ne: return "!=";
        case NodeType.Lt: case NodeType.Clt: case NodeType.Clt_Un: return "<";
        case NodeType.Le: return "<=";
        case NodeType.Gt: case NodeType.Cgt: case NodeType.Cgt_Un: return ">";
        case NodeType.Ge: return ">=";
        case NodeType.LogicalAnd: return "&&";
        case NodeType.LogicalOr: return "||";
        case NodeType.Add_Eq: return "+";
        case NodeType.Sub_Eq: return "-";
        case NodeType.Mul_Eq: return "*";
        case NodeType.Div_Eq: return "/";
        case NodeType.Rem_Eq: return "%";
        case NodeType.And_Eq: return "&";
        case NodeType.Or_Eq: return "|";
        case NodeType.Xor_Eq: return "^";
        case NodeType.Shl_Eq: return "<<";
        case NodeType.Shr_Eq: return ">>";
      }
      return null;
    }

    private static string TypeOperand(Expression operand) {
      Literal literal = operand as Literal;
      TypeNode type = literal == null ? null : literal.Value as TypeNode;
      return type != null ? type.FullName : null;
    }

    internal void AppendExpression(StringBuilder sb, Expression expression) {
      if (expression == null) {
        sb.Append("null");
        return;
      }
      Literal literal = expression as Literal;
      if (literal != null) {
        AppendLiteral(sb, literal);
        return;
      }
      if (expression is This) {
        sb.Append("this");
        return;
      }
      Variable variable = expression as Variable;
      if (variable != null) {
        sb.Append(variable.Name == null ? "" : variable.Name.Name);
        return;
      }
      MethodCall call = expression as MethodCall;
      if (call != null) {
        MemberBinding callee = call.Callee as MemberBinding;
        if (callee != null && callee.BoundMember is FunctionPointer) {
          sb.Append("(*");
          this.AppendExpression(sb, callee.TargetObject);
          sb.Append(')');
        } else {
          this.AppendExpression(sb, call.Callee);
        }
        sb.Append('(');
        this.AppendList(sb, call.Operands);
        sb.Append(')');
        return;
      }
      MemberBinding binding = expression as MemberBinding;
      if (binding != null) {
        this.AppendMemberBinding(sb, binding);
        return;
      }
      Construct construct = expression as Construct;
      if (construct != null) {
        sb.Append("new ");
        MemberBinding ctor = construct.Constructor as MemberBinding;
        if (this.qualifyMembers && ctor != null && ctor.BoundMember != null) {
          sb.Append('{').Append(TypeName(ctor.BoundMember.DeclaringType)).Append('}').Append(Name(ctor.BoundMember));
        } else {
          sb.Append(TypeName(construct.Type ?? (ctor != null && ctor.BoundMember != null ? ctor.BoundMember.DeclaringType : null)));
        }
        sb.Append('(');
        this.AppendList(sb, construct.Operands);
        sb.Append(')');
        return;
      }
      ConstructArray array = expression as ConstructArray;
      if (array != null) {
        sb.Append("new ").Append(TypeName(array.ElementType)).Append('[');
        this.AppendList(sb, array.Operands);
        sb.Append(']');
        if (array.Initializers != null && array.Initializers.Count > 0) {
          sb.Append(" {");
          this.AppendList(sb, array.Initializers);
          sb.Append('}');
        }
        return;
      }
      BinaryExpression binary = expression as BinaryExpression;
      if (binary != null) {
        this.AppendBinary(sb, binary);
        return;
      }
      UnaryExpression unary = expression as UnaryExpression;
      if (unary != null) {
        this.AppendUnary(sb, unary);
        return;
      }
      TernaryExpression ternary = expression as TernaryExpression;
      if (ternary != null) {
        if (ternary.NodeType == NodeType.Conditional) {
          sb.Append('(');
          this.AppendExpression(sb, ternary.Operand1);
          sb.Append(" ? ");
          this.AppendExpression(sb, ternary.Operand2);
          sb.Append(" : ");
          this.AppendExpression(sb, ternary.Operand3);
          sb.Append(')');
        } else {
          sb.Append(ternary.NodeType.ToString()).Append('(');
          this.AppendExpression(sb, ternary.Operand1);
          sb.Append(", ");
          this.AppendExpression(sb, ternary.Operand2);
          sb.Append(", ");
          this.AppendExpression(sb, ternary.Operand3);
          sb.Append(')');
        }
        return;
      }
      AddressDereference deref = expression as AddressDereference;
      if (deref != null) {
        sb.Append('*');
        this.AppendExpression(sb, deref.Address);
        return;
      }
      Indexer indexer = expression as Indexer;
      if (indexer != null) {
        this.AppendExpression(sb, indexer.Object);
        sb.Append('[');
        this.AppendList(sb, indexer.Operands);
        sb.Append(']');
        return;
      }
      AssignmentExpression assignment = expression as AssignmentExpression;
      if (assignment != null) {
        sb.Append('(');
        AssignmentStatement statement = assignment.AssignmentStatement as AssignmentStatement;
        if (statement != null) this.AppendAssignment(sb, statement);
        sb.Append(')');
        return;
      }
      PostfixExpression postfix = expression as PostfixExpression;
      if (postfix != null) {
        this.AppendExpression(sb, postfix.Expression);
        sb.Append(postfix.Operator == NodeType.Sub ? "--" : "++");
        return;
      }
      PrefixExpression prefix = expression as PrefixExpression;
      if (prefix != null) {
        sb.Append(prefix.Operator == NodeType.Sub ? "--" : "++");
        this.AppendExpression(sb, prefix.Expression);
        return;
      }
      NamedArgument named = expression as NamedArgument;
      if (named != null) {
        sb.Append(named.Name == null ? "" : named.Name.Name).Append(" = ");
        this.AppendExpression(sb, named.Value);
        return;
      }
      AnonymousNestedFunction function = expression as AnonymousNestedFunction;
      if (function != null) {
        sb.Append("delegate");
        if (function.Method != null) sb.Append(' ').Append(function.Method.FullName);
        return;
      }
      Identifier identifier = expression as Identifier;
      if (identifier != null) {
        sb.Append(identifier.Name);
        return;
      }
      switch (expression.NodeType) {
        case NodeType.Pop: sb.Append("pop"); return;
        case NodeType.Dup: sb.Append("dup"); return;
        case NodeType.Base: sb.Append("base"); return;
      }
      sb.Append(expression.NodeType.ToString());
    }

    private void AppendMemberBinding(StringBuilder sb, MemberBinding binding) {
      Member member = binding.BoundMember;
      if (this.qualifyMembers) {
        if (binding.TargetObject != null) {
          this.AppendExpression(sb, binding.TargetObject);
          sb.Append('.');
        }
        sb.Append('{').Append(member == null ? "?" : TypeName(member.DeclaringType)).Append('}').Append(Name(member));
        return;
      }
      if (binding.TargetObject != null) {
        this.AppendExpression(sb, binding.TargetObject);
      } else {
        sb.Append(member == null ? "?" : TypeName(member.DeclaringType));
      }
      sb.Append('.').Append(Name(member));
    }

    private void AppendBinary(StringBuilder sb, BinaryExpression binary) {
      string type = TypeOperand(binary.Operand2);
      switch (binary.NodeType) {
        case NodeType.Castclass:
        case NodeType.ExplicitCoercion:
          sb.Append("((").Append(type ?? TypeName(binary.Type)).Append(')');
          this.AppendExpression(sb, binary.Operand1);
          sb.Append(')');
          return;
        case NodeType.Isinst:
        case NodeType.As:
          sb.Append('(');
          this.AppendExpression(sb, binary.Operand1);
          sb.Append(" as ").Append(type ?? TypeName(binary.Type)).Append(')');
          return;
        case NodeType.Is:
          sb.Append('(');
          this.AppendExpression(sb, binary.Operand1);
          sb.Append(" is ").Append(type ?? "?").Append(')');
          return;
      }
      string op = BinaryOperator(binary.NodeType);
      if (op == null) {
        sb.Append(binary.NodeType.ToString()).Append('(');
        this.AppendExpression(sb, binary.Operand1);
        sb.Append(", ");
        this.AppendExpression(sb, binary.Operand2);
        sb.Append(')');
        return;
      }
      sb.Append('(');
      this.AppendExpression(sb, binary.Operand1);
      sb.Append(' ').Append(op).Append(' ');
      this.AppendExpression(sb, binary.Operand2);
      sb.Append(')');
    }

    private void AppendUnary(StringBuilder sb, UnaryExpression unary) {
      switch (unary.NodeType) {
        case NodeType.Neg: sb.Append('-'); break;
        case NodeType.Not: sb.Append('~'); break;
        case NodeType.LogicalNot: sb.Append('!'); break;
        case NodeType.AddressOf: sb.Append('&'); break;
        case NodeType.OutAddress: sb.Append("out "); break;
        case NodeType.RefAddress: sb.Append("ref "); break;
        case NodeType.Parentheses: break;
        case NodeType.Typeof:
        case NodeType.Sizeof:
        case NodeType.DefaultValue: {
          string name = unary.NodeType == NodeType.Typeof ? "typeof" : unary.NodeType == NodeType.Sizeof ? "sizeof" : "default";
          sb.Append(name).Append('(');
          string type = TypeOperand(unary.Operand);
          if (type != null) sb.Append(type);
          else this.AppendExpression(sb, unary.Operand);
          sb.Append(')');
          return;
        }
        default:
          if (unary.NodeType.ToString().StartsWith("Conv_", StringComparison.Ordinal) || unary.NodeType == NodeType.Unbox
            || unary.NodeType == NodeType.UnboxAny || unary.NodeType == NodeType.Box) {
            sb.Append("((").Append(TypeName(unary.Type)).Append(')');
            this.AppendExpression(sb, unary.Operand);
            sb.Append(')');
            return;
          }
          sb.Append(unary.NodeType.ToString()).Append('(');
          this.AppendExpression(sb, unary.Operand);
          sb.Append(')');
          return;
      }
      sb.Append('(');
      this.AppendExpression(sb, unary.Operand);
      sb.Append(')');
    }

    private static void AppendLiteral(StringBuilder sb, Literal literal) {
      object value = literal.Value;
      string s = value as string;
      if (s != null) {
        sb.Append('"');
        foreach (char c in s) {
          switch (c) {
            case '"': sb.Append("\\\""); break;
            case '\\': sb.Append("\\\\"); break;
            case '\n': sb.Append("\\n"); break;
            case '\r': sb.Append("\\r"); break;
            case '\t': sb.Append("\\t"); break;
            case '\0': sb.Append("\\0"); break;
            default: sb.Append(c); break;
          }
        }
        sb.Append('"');
        return;
      }
      if (value is char) {
        sb.Append('\'').Append((char)value).Append('\'');
        return;
      }
      TypeNode type = value as TypeNode;
      if (type != null) {
        sb.Append("typeof(").Append(type.FullName).Append(')');
        return;
      }
      object[] array = value as object[];
      if (array != null) {
        sb.Append('{');
        for (int i = 0; i < array.Length; i++) {
          if (i > 0) sb.Append(", ");
          AppendLiteral(sb, new Literal(array[i]));
        }
        sb.Append('}');
        return;
      }
      sb.Append(literal.ToString());
    }

    #endregion
  }
}
