/*
 * EvaluationOrder flattens a statement or expression into slots in post-order, with operands
 * before the node that uses them. Each slot carries a closure that writes a replacement back into
 * the parent field or list index it came from. PopVisitor walks the list backwards to fill the
 * placeholder for the value pushed last, and LocalVisitor walks it forwards. Set mutates the tree
 * in place but does not rebuild the list, and both visitors stop after one replacement per Slots
 * call.
 */
using System;
using System.Collections.Generic;

namespace System.Compiler {
  /// <summary>
  /// Replaces the stack placeholder (a bare Pop expression) that takes the value pushed last: the first Pop met
  /// when the node is walked in reverse evaluation order.
  /// </summary>
  internal class PopVisitor {
    /// <summary>
    /// A bare placeholder is a node whose exact runtime type is Expression with NodeType Pop;
    /// Pop-typed UnaryExpression discards are skipped. For f(pop1, pop2), the last slot found is
    /// pop2, which takes the value pushed last. Returns false and changes nothing when there is no
    /// placeholder.
    /// </summary>
    public bool VisitFirstPopInReverseEvalOrder(Node/*!*/ node, Func<Expression>/*!*/ getReplacement) {
      List<EvaluationOrder.Slot> slots = EvaluationOrder.Slots(node);
      for (int i = slots.Count - 1; i >= 0; i--) {
        Expression e = slots[i].Expression;
        if (e.NodeType == NodeType.Pop && e.GetType() == typeof(Expression)) {
          slots[i].Set(getReplacement());
          return true;
        }
      }
      return false;
    }
  }

  /// <summary>
  /// The expressions of a statement or expression in the order they are evaluated (operands before the
  /// operation), each with a setter that writes a replacement into its parent. Operands that are evaluated only
  /// on some paths (the right side of &amp;&amp; and ||, the arms of ?:) are left out.
  /// </summary>
  internal static class EvaluationOrder {
    internal struct Slot {
      public Expression Expression;
      public Action<Expression> Set;
    }

    /// <summary>
    /// For an expression root the setter does nothing, so only the root's inner slots can really be
    /// replaced. A node that is neither an Expression nor a Statement gives an empty list.
    /// </summary>
    public static List<Slot> Slots(Node/*!*/ node) {
      List<Slot> slots = new List<Slot>();
      Expression expr = node as Expression;
      if (expr != null)
        Add(slots, expr, delegate(Expression e) { });
      else
        AddStatement(slots, node as Statement);
      return slots;
    }

    /// <summary>
    /// Statement kinds not listed contribute no slots. For a.b[i] = f(), the slots are a, a.b, i,
    /// f(): the indexer is written, so it gets no slot of its own.
    /// </summary>
    private static void AddStatement(List<Slot> slots, Statement stmt) {
      if (stmt == null) return;
      switch (stmt.NodeType) {
        case NodeType.AssignmentStatement:
          AssignmentStatement a = (AssignmentStatement)stmt;
          AddTargetOperands(slots, a.Target);
          Add(slots, a.Source, delegate(Expression e) { a.Source = e; });
          break;
        case NodeType.ExpressionStatement:
        case NodeType.Return:
          ExpressionStatement es = (ExpressionStatement)stmt;
          Add(slots, es.Expression, delegate(Expression e) { es.Expression = e; });
          break;
        case NodeType.Throw:
          Throw t = (Throw)stmt;
          Add(slots, t.Expression, delegate(Expression e) { t.Expression = e; });
          break;
        case NodeType.Branch:
          Branch br = (Branch)stmt;
          Add(slots, br.Condition, delegate(Expression e) { br.Condition = e; });
          break;
        case NodeType.SwitchInstruction:
          SwitchInstruction sw = (SwitchInstruction)stmt;
          Add(slots, sw.Expression, delegate(Expression e) { sw.Expression = e; });
          break;
      }
    }

    // the operands an assignment target evaluates before the source; the target itself is written, not read
    private static void AddTargetOperands(List<Slot> slots, Expression target) {
      if (target != null && (target.NodeType == NodeType.MemberBinding || target.NodeType == NodeType.Indexer || target.NodeType == NodeType.AddressDereference))
        AddOperands(slots, target);
    }

    private static void AddList(List<Slot> slots, ExpressionList list) {
      if (list == null) return;
      for (int i = 0; i < list.Count; i++) {
        // A for-loop variable is shared across iterations, so each closure needs its own copy.
        // Capturing i directly would make every setter write at list.Count.
        int index = i;
        Add(slots, list[i], delegate(Expression e) { list[index] = e; });
      }
    }

    /// <summary>
    /// Post-order: the operands' slots are added first, then the slot of expr itself.
    /// </summary>
    private static void Add(List<Slot> slots, Expression expr, Action<Expression> set) {
      if (expr == null) return;
      AddOperands(slots, expr);
      slots.Add(new Slot { Expression = expr, Set = set });
    }

    private static void AddOperands(List<Slot> slots, Expression expr) {
      switch (expr.NodeType) {
        case NodeType.Call:
        case NodeType.Callvirt:
        case NodeType.Calli:
        case NodeType.MethodCall:
          MethodCall call = expr as MethodCall;
          if (call == null) break;
          // When the callee is a member binding, only its target object is a slot, so the bound
          // method cannot be replaced. Any other callee expression is itself a slot.
          MemberBinding callee = call.Callee as MemberBinding;
          if (callee != null)
            Add(slots, callee.TargetObject, delegate(Expression e) { callee.TargetObject = e; });
          else
            Add(slots, call.Callee, delegate(Expression e) { call.Callee = e; });
          AddList(slots, call.Operands);
          break;
        case NodeType.Construct:
          AddList(slots, ((Construct)expr).Operands);
          break;
        case NodeType.ConstructArray:
          ConstructArray ca = (ConstructArray)expr;
          AddList(slots, ca.Operands);
          AddList(slots, ca.Initializers);
          break;
        case NodeType.MemberBinding:
          MemberBinding mb = (MemberBinding)expr;
          Add(slots, mb.TargetObject, delegate(Expression e) { mb.TargetObject = e; });
          break;
        case NodeType.Indexer:
          Indexer ix = (Indexer)expr;
          Add(slots, ix.Object, delegate(Expression e) { ix.Object = e; });
          AddList(slots, ix.Operands);
          break;
        case NodeType.AddressDereference:
          AddressDereference ad = (AddressDereference)expr;
          Add(slots, ad.Address, delegate(Expression e) { ad.Address = e; });
          break;
        // An assignment used as a value contributes its target operands and source here, then gets
        // its own slot from Add.
        case NodeType.AssignmentExpression:
          AddStatement(slots, ((AssignmentExpression)expr).AssignmentStatement);
          break;
        // x++ and ++x read and write their target, so only the target's operands become slots. A
        // local being incremented is never offered as a read.
        case NodeType.PostfixExpression:
          PostfixExpression post = (PostfixExpression)expr;
          AddTargetOperands(slots, post.Expression);
          break;
        case NodeType.PrefixExpression:
          PrefixExpression pre = (PrefixExpression)expr;
          AddTargetOperands(slots, pre.Expression);
          break;
        // Only the condition is added, because the arms run on one path each.
        case NodeType.Conditional:
          TernaryExpression te = expr as TernaryExpression;
          if (te != null)
            Add(slots, te.Operand1, delegate(Expression e) { te.Operand1 = e; });
          break;
        default:
          BinaryExpression be = expr as BinaryExpression;
          if (be != null) {
            Add(slots, be.Operand1, delegate(Expression e) { be.Operand1 = e; });
            // The right side of && and || is left out because it runs only when the left side does
            // not decide the result.
            if (be.NodeType != NodeType.LogicalAnd && be.NodeType != NodeType.LogicalOr)
              Add(slots, be.Operand2, delegate(Expression e) { be.Operand2 = e; });
            break;
          }
          // Nodes with no case here and that are neither binary nor unary, such as literals and
          // locals, add no operand slots.
          UnaryExpression ue = expr as UnaryExpression;
          if (ue != null)
            Add(slots, ue.Operand, delegate(Expression e) { ue.Operand = e; });
          break;
      }
    }
  }
}
