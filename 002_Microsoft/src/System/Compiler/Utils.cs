/*
 * Statement-list editing, literal and operator recognition, condition negation, and member lookups
 * over the compiler's node tree, all in static methods with no shared state. The increment test
 * combines the add/sub test, the literal-one test, the lvalue comparison and the
 * increment/decrement mapping: it accepts x = x + 1 or x += 1 and reports which of the two
 * operators it is. Negate recurses through && and || to push the negation down to comparisons and
 * literals. The remaining helpers map op_ method names to node types, recognize property accessors
 * and compiler-made members, and delete a member from its declaring type.
 */
using System;

namespace System.Compiler {
  /// <summary>
  /// Static helpers of the decompiler: statement list editing and the recognition of literals,
  /// operators, accessors and compiler generated members.
  /// </summary>
  internal static class Utils {
    #region statement lists
    /// <summary>
    /// Searches the whole block from position 0 and returns the first position of stmt, or -1.
    /// </summary>
    public static int IndexOf(Statement/*!*/ stmt, Block/*!*/ block) {
      return IndexOf(stmt, block.Statements, 0);
    }

    public static int IndexOf(Statement/*!*/ stmt, Block/*!*/ block, int startIndex) {
      return IndexOf(stmt, block.Statements, startIndex);
    }

    /// <summary>
    /// A negative startIndex is clamped to 0, and a startIndex at or past Count simply returns -1.
    /// For example, with [a, b, a], stmt a and startIndex 1, the result is 2.
    /// </summary>
    public static int IndexOf(Statement/*!*/ stmt, StatementList/*!*/ statements, int startIndex) {
      for (int i = Math.Max(startIndex, 0); i < statements.Count; i++)
        if (statements[i] == stmt)
          return i;
      return -1;
    }

    /// <summary>Index of the first non-null statement after index, or -1.</summary>
    public static int IndexOfFollowingStatement(Block/*!*/ block, int index) {
      StatementList statements = block.Statements;
      // The search starts at index + 1, so the statement at index itself is skipped, and null
      // slots are stepped over. An index of -1 searches from the start.
      for (int i = index + 1; i < statements.Count; i++)
        if (statements[i] != null)
          return i;
      return -1;
    }

    /// <summary>Appends the statements of source to target.</summary>
    public static void InsertStatements(StatementList/*!*/ target, StatementList/*!*/ source) {
      // Passing target.Count as the index means no existing statement is shifted, so source lands
      // at the end.
      InsertStatements(target, target.Count, source);
    }

    /// <summary>Inserts the statements of source into target before the statement at index.</summary>
    public static void InsertStatements(StatementList/*!*/ target, int index, StatementList/*!*/ source) {
      int n = source.Count;
      int oldCount = target.Count;
      // Count is raised first so that the slots up to oldCount + n - 1 can be written by index.
      target.Count = oldCount + n;
      // Copying runs from the end backwards so that no statement is overwritten before it has
      // moved. For example, target [a, b, c], index 1 and source [x, y] give Count 5; c moves to 4
      // and b to 3, then x goes to 1 and y to 2, giving [a, x, y, b, c].
      for (int i = oldCount - 1; i >= index; i--)
        target[i + n] = target[i];
      for (int j = 0; j < n; j++)
        target[index + j] = source[j];
    }
    #endregion

    #region literals and types
    public static bool IsNullOrVoid(TypeNode type) {
      // A missing type counts as void, and the test compares the full name as a string.
      return type == null || type.FullName == "System.Void";
    }

    public static bool IsBoolean(TypeNode type) {
      // The reference check is the quick path; a different TypeNode instance with the full name
      // System.Boolean also counts.
      return type != null && (object.ReferenceEquals(type, SystemTypes.Boolean) || type.FullName == "System.Boolean");
    }

    public static bool IsLiteralNull(Expression/*!*/ expr) {
      Literal lit = expr as Literal;
      // Only a Literal node whose Value is null qualifies; any other expression gives false.
      return lit != null && lit.Value == null;
    }

    public static bool IsLiteralZero(Expression/*!*/ expr) {
      long value;
      // Because this goes through IsIntegralLiteral, the literals false and '\0' also count as
      // zero, and true counts as one.
      return IsIntegralLiteral(expr, out value) && value == 0;
    }

    public static bool IsLiteralOne(Expression/*!*/ expr) {
      long value;
      return IsIntegralLiteral(expr, out value) && value == 1;
    }

    public static bool IsBoolLiteral(Expression/*!*/ expr, out bool value) {
      value = false;
      Literal lit = expr as Literal;
      if (lit == null || !(lit.Value is bool))
        return false;
      value = (bool)lit.Value;
      return true;
    }

    /// <summary>
    /// Turns any boolean, character or integer literal into a long; floating-point, decimal, string
    /// and null literals give false with value 0.
    /// </summary>
    private static bool IsIntegralLiteral(Expression/*!*/ expr, out long value) {
      value = 0;
      Literal lit = expr as Literal;
      if (lit == null || lit.Value == null)
        return false;
      switch (Type.GetTypeCode(lit.Value.GetType())) {
        case TypeCode.Boolean: value = (bool)lit.Value ? 1 : 0; return true;
        case TypeCode.Char: case TypeCode.SByte: case TypeCode.Byte: case TypeCode.Int16: case TypeCode.UInt16:
        case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64:
          value = Convert.ToInt64(lit.Value); return true;
        case TypeCode.UInt64:
          // Convert.ToInt64 throws OverflowException for a ulong above long.MaxValue, so the bits
          // are reinterpreted instead; ulong.MaxValue becomes -1.
          value = unchecked((long)(ulong)lit.Value); return true;
      }
      return false;
    }
    #endregion

    #region operators
    public static bool IsConversion(NodeType nodeType) {
      // Relies on the enum member names: every NodeType whose name begins with Conv_ counts as a
      // conversion.
      return nodeType.ToString().StartsWith("Conv_");
    }

    public static bool IsAddOrSub(Expression/*!*/ expr, out BinaryExpression binaryExpr) {
      binaryExpr = expr as BinaryExpression;
      if (binaryExpr == null)
        return false;
      // The checked forms (_Ovf) and the unsigned checked forms (_Ovf_Un) are accepted alongside
      // plain Add and Sub.
      switch (binaryExpr.NodeType) {
        case NodeType.Add: case NodeType.Add_Ovf: case NodeType.Add_Ovf_Un:
        case NodeType.Sub: case NodeType.Sub_Ovf: case NodeType.Sub_Ovf_Un:
          return true;
      }
      // On failure the out value is reset to null, so a caller never receives a binary expression
      // that is neither an addition nor a subtraction.
      binaryExpr = null;
      return false;
    }

    /// <summary>Whether the expression is x + 1 or x - 1.</summary>
    public static bool IsPlusMinusOne(BinaryExpression/*!*/ binaryExpr) {
      BinaryExpression addOrSub;
      // Only Operand2 is tested, so x + 1 matches but 1 + x does not.
      return IsAddOrSub(binaryExpr, out addOrSub) && IsLiteralOne(binaryExpr.Operand2);
    }

    /// <summary>Increment for an addition, Decrement for a subtraction.</summary>
    public static NodeType ToIncrementOrDecrement(NodeType nodeType) {
      // Every node type that is not a subtraction form maps to Increment; the callers here pass
      // only addition or subtraction forms.
      switch (nodeType) {
        case NodeType.Sub: case NodeType.Sub_Ovf: case NodeType.Sub_Ovf_Un: case NodeType.Sub_Eq:
          return NodeType.Decrement;
      }
      return NodeType.Increment;
    }

    /// <summary>Whether the assignment is x = x + 1, x = x - 1, x += 1 or x -= 1.</summary>
    public static bool IsIncrementOrDecrement(AssignmentStatement/*!*/ assignment, out NodeType oper) {
      oper = NodeType.Nop;
      BinaryExpression binaryExpr;
      // The operator Nop marks a plain assignment whose Source holds the whole right-hand side.
      // Add, Add_Eq, Sub and Sub_Eq mark a compound assignment whose Source is just the operand.
      switch (assignment.Operator) {
        case NodeType.Nop:
          if (!IsAddOrSub(assignment.Source, out binaryExpr) || !IsLiteralOne(binaryExpr.Operand2) ||
              !CompareSimpleLValues(binaryExpr.Operand1, assignment.Target))
            return false;
          oper = ToIncrementOrDecrement(binaryExpr.NodeType);
          return true;
        case NodeType.Add: case NodeType.Add_Eq:
        case NodeType.Sub: case NodeType.Sub_Eq:
          if (!IsLiteralOne(assignment.Source))
            return false;
          // For example, x += 1 has Operator Add_Eq and Source 1, which yields Increment.
          oper = ToIncrementOrDecrement(assignment.Operator);
          return true;
      }
      return false;
    }

    /// <summary>The logical negation of a condition, with comparisons inverted and !!x = x.</summary>
    public static Expression/*!*/ Negate(Expression/*!*/ expr) {
      // result stays null for node types without a dedicated rule, and the fallback below wraps
      // those in a LogicalNot.
      Expression result = null;
      BinaryExpression b = expr as BinaryExpression;
      switch (expr.NodeType) {
        case NodeType.LogicalNot:
          // This early return hands back the inner operand itself, without a new node or a
          // SourceContext copy.
          return ((UnaryExpression)expr).Operand;
        case NodeType.Literal:
          bool value;
          // A literal that is not a bool falls through to the LogicalNot wrapper.
          if (IsBoolLiteral(expr, out value))
            result = new Literal(!value, SystemTypes.Boolean);
          break;
        case NodeType.Eq: case NodeType.Ceq: result = Compare(b, NodeType.Ne); break;
        case NodeType.Ne: result = Compare(b, NodeType.Eq); break;
        // The C-prefixed and _Un variants map to the same plain inverted operator. For example,
        // !(a < b) becomes a >= b.
        case NodeType.Lt: case NodeType.Clt: case NodeType.Clt_Un: result = Compare(b, NodeType.Ge); break;
        case NodeType.Gt: case NodeType.Cgt: case NodeType.Cgt_Un: result = Compare(b, NodeType.Le); break;
        case NodeType.Le: result = Compare(b, NodeType.Gt); break;
        case NodeType.Ge: result = Compare(b, NodeType.Lt); break;
        case NodeType.LogicalAnd:
          // De Morgan's law: !(a && b) becomes !a || !b, and the recursion negates nested
          // conditions too. For example, !(x < 1 && y) becomes x >= 1 || !y.
          result = new BinaryExpression(Negate(b.Operand1), Negate(b.Operand2), NodeType.LogicalOr, SystemTypes.Boolean);
          break;
        case NodeType.LogicalOr:
          result = new BinaryExpression(Negate(b.Operand1), Negate(b.Operand2), NodeType.LogicalAnd, SystemTypes.Boolean);
          break;
      }
      if (result == null)
        result = new UnaryExpression(expr, NodeType.LogicalNot, SystemTypes.Boolean);
      // The new node keeps the source location of the expression it replaces.
      result.SourceContext = expr.SourceContext;
      return result;
    }

    /// <summary>
    /// Builds a boolean comparison of the same operand nodes with the given operator.
    /// </summary>
    private static Expression Compare(BinaryExpression/*!*/ b, NodeType nodeType) {
      return new BinaryExpression(b.Operand1, b.Operand2, nodeType, SystemTypes.Boolean);
    }

    /// <summary>The operator an op_* method overloads, or default(NodeType) for other methods.</summary>
    public static NodeType TryGetOverloadedOperator(Method/*!*/ method) {
      // Only static special-name methods with a name qualify; every other method, and any unknown
      // op_ name, yields the zero value of NodeType.
      if (!method.IsSpecialName || !method.IsStatic || method.Name == null)
        return default(NodeType);
      switch (method.Name.Name) {
        case "op_Addition": return NodeType.Add;
        case "op_Subtraction": return NodeType.Sub;
        case "op_Multiply": return NodeType.Mul;
        case "op_Division": return NodeType.Div;
        case "op_Modulus": return NodeType.Rem;
        case "op_BitwiseAnd": return NodeType.And;
        case "op_BitwiseOr": return NodeType.Or;
        case "op_ExclusiveOr": return NodeType.Xor;
        case "op_LeftShift": return NodeType.Shl;
        case "op_RightShift": return NodeType.Shr;
        case "op_Equality": return NodeType.Eq;
        case "op_Inequality": return NodeType.Ne;
        case "op_LessThan": return NodeType.Lt;
        case "op_GreaterThan": return NodeType.Gt;
        case "op_LessThanOrEqual": return NodeType.Le;
        case "op_GreaterThanOrEqual": return NodeType.Ge;
        case "op_UnaryNegation": return NodeType.Neg;
        case "op_LogicalNot": return NodeType.LogicalNot;
        case "op_OnesComplement": return NodeType.Not;
        case "op_Explicit": return NodeType.ExplicitCoercion;
        // Both conversion operators are mapped: op_Explicit to ExplicitCoercion and op_Implicit to
        // Nop.
        case "op_Implicit": return NodeType.Nop;
      }
      return default(NodeType);
    }
    #endregion

    #region members
    /// <summary>Whether call is a call of a method that returns nothing.</summary>
    public static bool IsVoidCall(Expression/*!*/ expr, out MethodCall call) {
      call = expr as MethodCall;
      if (call == null)
        return false;
      MemberBinding mb = call.Callee as MemberBinding;
      Method method = mb == null ? null : mb.BoundMember as Method;
      // The callee must be a MemberBinding. The bound method's ReturnType decides when the binding
      // holds a Method; otherwise the call node's own Type decides. On failure call is reset to
      // null.
      if (mb != null && IsNullOrVoid(method != null ? method.ReturnType : call.Type))
        return true;
      call = null;
      return false;
    }

    public static bool IsPropertyGetter(Method/*!*/ method, out Property property) {
      return IsAccessor(method, "get_", out property);
    }

    public static bool IsPropertySetter(Method/*!*/ method, out Property property) {
      return IsAccessor(method, "set_", out property);
    }

    private static bool IsAccessor(Method/*!*/ method, string prefix, out Property property) {
      property = null;
      // Both the special-name flag and the name prefix are needed, and even then the method must
      // belong to a Property, or the result is false.
      if (!method.IsSpecialName || method.Name == null || !method.Name.Name.StartsWith(prefix))
        return false;
      property = method.DeclaringMember as Property;
      return property != null;
    }

    /// <summary>Whether two expressions denote the same local, parameter, this or field (of the same object).</summary>
    public static bool CompareSimpleLValues(Expression e1, Expression e2) {
      // Two nulls are equal, while a null and a non-null are not; this is also what ends the
      // TargetObject recursion for static fields.
      if (e1 == null || e2 == null)
        return e1 == e2;
      if (e1 == e2)
        return true;
      if (e1.NodeType != e2.NodeType)
        return false;
      switch (e1.NodeType) {
        // Any two This nodes, or any two Base nodes, are taken to denote the same object.
        case NodeType.This:
        case NodeType.Base:
          return true;
        case NodeType.MemberBinding:
          MemberBinding mb1 = (MemberBinding)e1, mb2 = (MemberBinding)e2;
          // Both sides need the same bound member on matching targets, so a.f and b.f differ
          // unless a and b match. Every other node kind matches only through the reference check
          // above.
          return mb1.BoundMember == mb2.BoundMember && CompareSimpleLValues(mb1.TargetObject, mb2.TargetObject);
      }
      return false;
    }

    /// <summary>Whether the compiler made up the member: a name with '&lt;' in it or [CompilerGenerated].</summary>
    public static bool IsCompilerGenerated(Member/*!*/ member) {
      // C# compilers put '<' in the names they invent, which source identifiers cannot contain.
      if (member.Name != null && member.Name.Name != null && member.Name.Name.IndexOf('<') >= 0)
        return true;
      AttributeList attributes = member.Attributes;
      if (attributes != null)
        for (int i = 0; i < attributes.Count; i++)
          if (attributes[i] != null && attributes[i].Type != null &&
              attributes[i].Type.FullName == "System.Runtime.CompilerServices.CompilerGeneratedAttribute")
            return true;
      return false;
    }

    /// <summary>Removes the member from the members of its declaring type.</summary>
    public static void DeleteMember(Member/*!*/ member) {
      // A member with no declaring type is left untouched.
      if (member.DeclaringType == null)
        return;
      MemberList members = member.DeclaringType.Members;
      for (int i = 0; i < members.Count; i++) {
        if (members[i] != member)
          continue;
        // Later members shift down one slot to keep their order, then Count drops by one. Only the
        // first occurrence is removed. For example, [a, b, c] without b becomes [a, c, c] and then
        // [a, c].
        for (int j = i + 1; j < members.Count; j++)
          members[j - 1] = members[j];
        members.Count -= 1;
        return;
      }
    }
    #endregion
  }
}
