using System;

namespace System.Compiler {
  /// <summary>
  /// Cleans up what unstacking leaves: a value discarded by the IL pop instruction becomes a plain expression statement.
  /// </summary>
  internal class UnstackPostprocessor : StandardVisitor {
    public override Statement VisitExpressionStatement(ExpressionStatement statement) {
      UnaryExpression discard = statement.Expression as UnaryExpression;
      if (discard != null && discard.NodeType == NodeType.Pop && discard.Operand != null &&
          !(discard.Operand.NodeType == NodeType.Pop && discard.Operand.GetType() == typeof(Expression)))
        statement.Expression = discard.Operand;
      return base.VisitExpressionStatement(statement);
    }
  }
}
