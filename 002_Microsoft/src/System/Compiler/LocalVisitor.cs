using System;
using System.Collections.Generic;

namespace System.Compiler {
  /// <summary>
  /// Replaces the first read of a local in a statement, provided nothing with a side effect or a sequence
  /// point of its own is evaluated before it.
  /// </summary>
  internal class LocalVisitor {
    public delegate Expression VisitLocalDelegate();

    public bool TryVisitUseOfLocalBeforeFirstSequencePoint(Statement/*!*/ stmt, Local/*!*/ local, VisitLocalDelegate/*!*/ getReplacement) {
      foreach (EvaluationOrder.Slot slot in EvaluationOrder.Slots(stmt)) {
        Expression e = slot.Expression;
        if (e == local) {
          slot.Set(getReplacement());
          return true;
        }
        if (e.SourceContext.Document != null)
          return false;
        switch (e.NodeType) {
          case NodeType.Call:
          case NodeType.Callvirt:
          case NodeType.Calli:
          case NodeType.MethodCall:
          case NodeType.Construct:
          case NodeType.ConstructArray:
          case NodeType.AssignmentExpression:
          case NodeType.PostfixExpression:
          case NodeType.PrefixExpression:
          case NodeType.Conditional:
          case NodeType.LogicalAnd:
          case NodeType.LogicalOr:
            return false;
        }
      }
      return false;
    }
  }
}
