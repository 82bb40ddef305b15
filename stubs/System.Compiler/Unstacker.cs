// Stands in for CCI's Unstacker (System.Compiler): turns the stack traffic left in a method body by the body reader
// (push statements and bare Pop/Dup placeholders where a value crosses a basic block boundary) into assignments to
// and reads of one temporary local per stack depth, so every statement reads as plain expressions.
namespace System.Compiler {
  using System;
  using System.Collections.Generic;

  /// <summary>
  /// Runs a worklist pass over the body's top-level blocks to find each block's entry depth, seeded
  /// with 0 at the first block, 1 at catch or filter handler starts and filter expressions, and 0
  /// at other handler starts. It carries exit depths (never below 0) to branch and switch targets
  /// and across fall-through, and the first depth to reach a block wins. Each block is then
  /// rewritten starting from its entry depth, or 0 if it was never reached. The temporaries list
  /// and the current depth are shared with the nested replacer through Temporary, which creates
  /// locals on first use and gives them negative indices.
  /// </summary>
  public class Unstacker : StandardVisitor {
    private LocalList temporaries;
    private int depth;

    public Unstacker() {
    }

    public override Method VisitMethod(Method method) {
      if (method == null) return null;
      Block body = method.Body;
      if (body == null || body.Statements == null || body.Statements.Count == 0) return method;
      StatementList blocks = body.Statements;
      int n = blocks.Count;

      // The stack depth at the entry of each top-level block, propagated along branches and fall-throughs.
      Dictionary<Block, int> indexOf = new Dictionary<Block, int>();
      for (int i = 0; i < n; i++) {
        Block b = blocks[i] as Block;
        if (b != null && !indexOf.ContainsKey(b)) indexOf[b] = i;
      }
      int[] entryDepth = new int[n];
      for (int i = 0; i < n; i++) entryDepth[i] = -1;
      Queue<int> work = new Queue<int>();
      entryDepth[0] = 0;
      work.Enqueue(0);
      ExceptionHandlerList handlers = method.ExceptionHandlers;
      for (int i = 0; handlers != null && i < handlers.Count; i++) {
        ExceptionHandler handler = handlers[i];
        bool catchesObject = handler.HandlerType == NodeType.Catch || handler.HandlerType == NodeType.Filter;
        Seed(indexOf, entryDepth, work, handler.HandlerStartBlock, catchesObject ? 1 : 0);
        Seed(indexOf, entryDepth, work, handler.FilterExpression, 1);
      }
      while (work.Count > 0) {
        int i = work.Dequeue();
        Statement statement = blocks[i];
        int exitDepth = entryDepth[i] + StackEffect(statement);
        if (exitDepth < 0) exitDepth = 0;
        List<Block> targets = new List<Block>();
        bool fallsThrough = CollectTargets(statement, targets);
        foreach (Block target in targets) Seed(indexOf, entryDepth, work, target, exitDepth);
        if (fallsThrough && i + 1 < n && entryDepth[i + 1] < 0) {
          entryDepth[i + 1] = exitDepth;
          work.Enqueue(i + 1);
        }
      }

      // Replace pushes by stores to the temporary of their depth and Pop/Dup placeholders by reads of it.
      this.temporaries = new LocalList();
      for (int i = 0; i < n; i++) {
        this.depth = entryDepth[i] < 0 ? 0 : entryDepth[i];
        blocks[i] = this.Unstack(blocks[i]);
      }
      return method;
    }

    private static void Seed(Dictionary<Block, int> indexOf, int[] entryDepth, Queue<int> work, Block block, int depth) {
      int index;
      if (block == null || !indexOf.TryGetValue(block, out index) || entryDepth[index] >= 0) return;
      entryDepth[index] = depth;
      work.Enqueue(index);
    }

    /// <summary>The targets a block may branch to; returns whether control may fall through to the next block.</summary>
    private static bool CollectTargets(Statement statement, List<Block> targets) {
      Block block = statement as Block;
      if (block == null || block.Statements == null) {
        Branch branch = statement as Branch;
        if (branch != null) {
          if (branch.Target != null) targets.Add(branch.Target);
          return branch.Condition != null;
        }
        SwitchInstruction switchInstruction = statement as SwitchInstruction;
        if (switchInstruction != null) {
          for (int i = 0; switchInstruction.Targets != null && i < switchInstruction.Targets.Count; i++) targets.Add(switchInstruction.Targets[i]);
          return true;
        }
        return !(statement is Return || statement is Throw || statement is EndFinally || statement is EndFilter);
      }
      bool fallsThrough = true;
      for (int i = 0; i < block.Statements.Count; i++) {
        if (block.Statements[i] != null) fallsThrough = CollectTargets(block.Statements[i], targets);
      }
      return fallsThrough;
    }

    private static bool IsPlaceholder(Expression expression, NodeType nodeType) {
      return expression != null && expression.NodeType == nodeType && expression.GetType() == typeof(Expression);
    }

    private static bool IsPush(ExpressionStatement statement) {
      if (statement is Return) return false;
      Expression e = statement.Expression;
      if (e == null || (e is UnaryExpression && e.NodeType == NodeType.Pop)) return false;
      if (IsPlaceholder(e, NodeType.Dup)) return true;
      return e.Type != null && e.Type.FullName != "System.Void";
    }

    /// <summary>Pushes minus pops of a statement (with nested blocks).</summary>
    private static int StackEffect(Statement statement) {
      Block block = statement as Block;
      if (block != null) {
        int effect = 0;
        for (int i = 0; block.Statements != null && i < block.Statements.Count; i++) {
          if (block.Statements[i] != null) effect += StackEffect(block.Statements[i]);
        }
        return effect;
      }
      PlaceholderCounter counter = new PlaceholderCounter();
      counter.Visit(statement);
      ExpressionStatement expressionStatement = statement as ExpressionStatement;
      int pushes = expressionStatement != null && IsPush(expressionStatement) ? 1 : 0;
      if (expressionStatement != null && IsPlaceholder(expressionStatement.Expression, NodeType.Dup)) return 1;
      return pushes - counter.Pops;
    }

    private Local Temporary(int index, TypeNode type) {
      while (this.temporaries.Count <= index) this.temporaries.Add(null);
      Local local = this.temporaries[index];
      if (local == null) {
        local = new Local(Identifier.For("stack" + index), type);
        local.Index = -1 - index;
        this.temporaries[index] = local;
      }
      return local;
    }

    private Statement Unstack(Statement statement) {
      if (statement == null) return null;
      Block block = statement as Block;
      if (block != null) {
        for (int i = 0; block.Statements != null && i < block.Statements.Count; i++) block.Statements[i] = this.Unstack(block.Statements[i]);
        return block;
      }
      ExpressionStatement expressionStatement = statement as ExpressionStatement;
      if (expressionStatement != null && IsPlaceholder(expressionStatement.Expression, NodeType.Dup)) {
        Local top = this.Temporary(Math.Max(this.depth - 1, 0), null);
        Local copy = this.Temporary(this.depth, top.Type);
        this.depth++;
        AssignmentStatement dup = new AssignmentStatement(copy, top);
        dup.SourceContext = statement.SourceContext;
        return dup;
      }
      PlaceholderCounter counter = new PlaceholderCounter();
      counter.Visit(statement);
      int pops = counter.Pops;
      if (pops > 0 || counter.Dups > 0) {
        int first = Math.Max(this.depth - pops, 0);
        new PlaceholderReplacer(this, first).Visit(statement);
        this.depth = first;
      }
      if (expressionStatement != null && IsPush(expressionStatement)) {
        Expression value = expressionStatement.Expression;
        AssignmentStatement store = new AssignmentStatement(this.Temporary(this.depth, value.Type), value);
        store.SourceContext = statement.SourceContext;
        this.depth++;
        return store;
      }
      return statement;
    }

    /// <summary>Counts the Pop and Dup placeholders of one statement (not of nested statements' blocks).</summary>
    private sealed class PlaceholderCounter : StandardVisitor {
      internal int Pops;
      internal int Dups;

      public override Expression VisitExpression(Expression expression) {
        if (IsPlaceholder(expression, NodeType.Pop)) this.Pops++;
        else if (IsPlaceholder(expression, NodeType.Dup)) this.Dups++;
        return base.VisitExpression(expression);
      }

      public override Block VisitBlock(Block block) {
        return block;
      }
    }

    /// <summary>Replaces the placeholders of one statement, in evaluation order, by the temporaries they read:
    /// the first Pop reads the deepest of the popped slots.</summary>
    private sealed class PlaceholderReplacer : StandardVisitor {
      private readonly Unstacker unstacker;
      private int next;

      internal PlaceholderReplacer(Unstacker unstacker, int first) {
        this.unstacker = unstacker;
        this.next = first;
      }

      public override Expression VisitExpression(Expression expression) {
        if (IsPlaceholder(expression, NodeType.Pop)) return this.unstacker.Temporary(this.next++, expression.Type);
        if (IsPlaceholder(expression, NodeType.Dup)) return this.unstacker.Temporary(Math.Max(this.next - 1, 0), expression.Type);
        return base.VisitExpression(expression);
      }

      public override Block VisitBlock(Block block) {
        return block;
      }
    }
  }
}
