// Stands in for the IL body reader of Microsoft's CCI library (System.Compiler): it turns the IL of a method (read by
// Mono.Cecil) into Method.Body as CCI left it for the Introspector's Decompiler: a Block whose Statements are the
// method's basic blocks in IL order, each a Block of statements with full expression trees. Values still on the
// stack when a statement is completed are spilled before it as push statements (ExpressionStatement); a statement
// that needs more values than its block pushed reads bare Expression(NodeType.Pop) placeholders; dup spills the stack
// and leaves an ExpressionStatement(Expression(NodeType.Dup)); a handler block starts by reading the exception as a
// Pop. Method.ExceptionHandlers points at the same blocks. Statements and calls carry the PDB's SourceContext.
namespace System.Compiler {
  using System;
  using System.Collections.Generic;
  using Cecil = Mono.Cecil;
  using Cil = Mono.Cecil.Cil;

  internal sealed partial class BodyParser {
    private readonly Method method;
    private readonly Cecil.MethodDefinition definition;
    private readonly Cil.MethodBody body;
    private readonly SortedDictionary<int, Block> blocks = new SortedDictionary<int, Block>();
    private readonly Dictionary<Block, List<TypeNode>> entryTypes = new Dictionary<Block, List<TypeNode>>();
    private readonly List<Expression> stack = new List<Expression>();
    private readonly List<TypeNode> underflow = new List<TypeNode>();
    private readonly List<Cil.SequencePoint> sequencePoints = new List<Cil.SequencePoint>();
    private StatementList statements;
    private SourceContext sourceContext;
    private int sequencePointIndex;
    private Cil.Instruction constrained;

    private BodyParser(Method method, Cecil.MethodDefinition definition) {
      this.method = method;
      this.definition = definition;
      this.body = definition.Body;
    }

    /// <summary>Reads the body of the method from its IL; an empty Block for a method without IL or with IL that
    /// cannot be read (invalid or obfuscated code).</summary>
    internal static Block ReadBody(Method method) {
      Cecil.MethodDefinition definition = BodyParser.DefinitionOf(method);
      if (definition == null || !definition.HasBody)
        return new Block(new StatementList(0));
      try {
        return new BodyParser(method, definition).Parse();
      } catch (Exception) {
        BodyParser.SetExceptionHandlers(method, new ExceptionHandlerList());
        return new Block(new StatementList(0));
      }
    }

    private Block Parse() {
      Mono.Collections.Generic.Collection<Cil.Instruction> instructions = this.body.Instructions;
      this.FindBlocks();
      this.ReadSequencePoints();
      StatementList blockList = new StatementList(this.blocks.Count);
      foreach (Block block in this.blocks.Values)
        blockList.Add(block);
      BodyParser.SetExceptionHandlers(this.method, this.ReadExceptionHandlers());

      Block current = null;
      for (int i = 0; i < instructions.Count; i++) {
        Cil.Instruction instruction = instructions[i];
        Block block;
        if (this.blocks.TryGetValue(instruction.Offset, out block) && block != current) {
          current = block;
          this.StartBlock(block);
        }
        this.UpdateSourceContext(instruction.Offset);
        this.ParseInstruction(instruction);
        if (instruction.OpCode.OpCodeType != Cil.OpCodeType.Prefix)
          this.constrained = null;
        Cil.Instruction next = instruction.Next;
        if (next == null || this.blocks.ContainsKey(next.Offset))
          this.EndBlock(current, instruction, next);
      }
      return new Block(blockList);
    }

    #region Blocks

    /// <summary>A block starts at offset 0, at every branch target, after every branch, return or throw, and where a
    /// protected region, handler or filter starts or ends.</summary>
    private void FindBlocks() {
      SortedSet<int> starts = new SortedSet<int>();
      starts.Add(0);
      foreach (Cil.Instruction instruction in this.body.Instructions) {
        switch (instruction.OpCode.FlowControl) {
          case Cil.FlowControl.Branch:
          case Cil.FlowControl.Cond_Branch:
          case Cil.FlowControl.Return:
          case Cil.FlowControl.Throw:
            if (instruction.Next != null) starts.Add(instruction.Next.Offset);
            break;
        }
        Cil.Instruction target = instruction.Operand as Cil.Instruction;
        if (target != null && instruction.OpCode.OperandType != Cil.OperandType.InlineTok)
          starts.Add(target.Offset);
        Cil.Instruction[] targets = instruction.Operand as Cil.Instruction[];
        if (targets != null)
          foreach (Cil.Instruction t in targets) starts.Add(t.Offset);
      }
      foreach (Cil.ExceptionHandler handler in this.body.ExceptionHandlers) {
        AddStart(starts, handler.TryStart);
        AddStart(starts, handler.TryEnd);
        AddStart(starts, handler.HandlerStart);
        AddStart(starts, handler.HandlerEnd);
        AddStart(starts, handler.FilterStart);
      }
      int lastOffset = this.body.Instructions.Count == 0 ? 0 : this.body.Instructions[this.body.Instructions.Count - 1].Offset;
      foreach (int start in starts)
        if (start <= lastOffset)
          this.blocks[start] = new Block(new StatementList());
    }

    private static void AddStart(SortedSet<int> starts, Cil.Instruction instruction) {
      if (instruction != null) starts.Add(instruction.Offset);
    }

    private Block BlockAt(Cil.Instruction instruction) {
      Block block;
      if (instruction != null && this.blocks.TryGetValue(instruction.Offset, out block))
        return block;
      return null;
    }

    private ExceptionHandlerList ReadExceptionHandlers() {
      ExceptionHandlerList handlers = new ExceptionHandlerList();
      foreach (Cil.ExceptionHandler handler in this.body.ExceptionHandlers) {
        ExceptionHandler eh = new ExceptionHandler();
        switch (handler.HandlerType) {
          case Cil.ExceptionHandlerType.Catch: eh.HandlerType = NodeType.Catch; break;
          case Cil.ExceptionHandlerType.Filter: eh.HandlerType = NodeType.Filter; break;
          case Cil.ExceptionHandlerType.Finally: eh.HandlerType = NodeType.Finally; break;
          default: eh.HandlerType = NodeType.FaultHandler; break;
        }
        eh.TryStartBlock = this.BlockAt(handler.TryStart);
        eh.BlockAfterTryEnd = this.BlockAt(handler.TryEnd);
        eh.HandlerStartBlock = this.BlockAt(handler.HandlerStart);
        eh.BlockAfterHandlerEnd = this.BlockAt(handler.HandlerEnd);
        eh.FilterExpression = this.BlockAt(handler.FilterStart);
        if (handler.CatchType != null) eh.FilterType = this.TypeOf(handler.CatchType);
        handlers.Add(eh);

        // The exception object is on the stack where a catch handler or a filter begins.
        if (eh.HandlerType == NodeType.Catch && eh.HandlerStartBlock != null)
          this.entryTypes[eh.HandlerStartBlock] = new List<TypeNode> { eh.FilterType };
        if (eh.HandlerType == NodeType.Filter) {
          TypeNode exception = this.TypeOf(this.definition.Module.TypeSystem.Object);
          if (eh.FilterExpression != null) this.entryTypes[eh.FilterExpression] = new List<TypeNode> { exception };
          if (eh.HandlerStartBlock != null) this.entryTypes[eh.HandlerStartBlock] = new List<TypeNode> { exception };
        }
      }
      return handlers;
    }

    private void StartBlock(Block block) {
      this.statements = block.Statements;
      this.stack.Clear();
      this.underflow.Clear();
      List<TypeNode> types;
      if (this.entryTypes.TryGetValue(block, out types))
        this.underflow.AddRange(types);
    }

    /// <summary>Spills what the block left on the stack and hands the stack's types on to the blocks that follow.</summary>
    private void EndBlock(Block block, Cil.Instruction last, Cil.Instruction next) {
      this.Spill();
      switch (last.OpCode.FlowControl) {
        case Cil.FlowControl.Return:
        case Cil.FlowControl.Throw:
          break;
        case Cil.FlowControl.Branch:
          this.FlowTo(this.BlockAt(last.Operand as Cil.Instruction));
          break;
        default:
          Cil.Instruction[] targets = last.Operand as Cil.Instruction[];
          if (targets != null)
            foreach (Cil.Instruction target in targets) this.FlowTo(this.BlockAt(target));
          else if (last.OpCode.FlowControl == Cil.FlowControl.Cond_Branch)
            this.FlowTo(this.BlockAt(last.Operand as Cil.Instruction));
          this.FlowTo(this.BlockAt(next));
          break;
      }
      if (block.Statements.Count == 0)
        block.Statements.Add(new Statement(NodeType.Nop) { SourceContext = this.sourceContext });
    }

    private void FlowTo(Block target) {
      if (target != null && !this.entryTypes.ContainsKey(target))
        this.entryTypes[target] = new List<TypeNode>(this.underflow);
    }

    #endregion

    #region Stack and statements

    private void Push(Expression expression) {
      this.stack.Add(expression);
    }

    /// <summary>The top of the stack; a bare Pop placeholder for a value pushed before the current statement.</summary>
    private Expression PopOperand() {
      int n = this.stack.Count;
      if (n > 0) {
        Expression top = this.stack[n - 1];
        this.stack.RemoveAt(n - 1);
        return top;
      }
      TypeNode type = null;
      if (this.underflow.Count > 0) {
        type = this.underflow[this.underflow.Count - 1];
        this.underflow.RemoveAt(this.underflow.Count - 1);
      }
      return new Expression(NodeType.Pop, type);
    }

    private ExpressionList PopOperands(int count) {
      Expression[] operands = new Expression[count];
      for (int i = count - 1; i >= 0; i--)
        operands[i] = this.PopOperand();
      ExpressionList list = new ExpressionList(count);
      foreach (Expression operand in operands)
        list.Add(operand);
      return list;
    }

    /// <summary>Spills the values on the stack as push statements, oldest first.</summary>
    private void Spill() {
      foreach (Expression expression in this.stack) {
        this.statements.Add(new ExpressionStatement(expression, this.sourceContext));
        this.underflow.Add(expression.Type);
      }
      this.stack.Clear();
    }

    private void Emit(Statement statement) {
      this.Spill();
      statement.SourceContext = this.sourceContext;
      this.statements.Add(statement);
    }

    #endregion

    #region Source contexts

    private void ReadSequencePoints() {
      Cecil.Cil.MethodDebugInformation info = this.definition.DebugInformation;
      if (info == null || !info.HasSequencePoints) return;
      foreach (Cil.SequencePoint point in info.SequencePoints)
        this.sequencePoints.Add(point);
      this.sequencePoints.Sort((a, b) => a.Offset.CompareTo(b.Offset));
    }

    /// <summary>The source context of an instruction is that of the last sequence point at or before it (none after
    /// a hidden one).</summary>
    private void UpdateSourceContext(int offset) {
      while (this.sequencePointIndex < this.sequencePoints.Count && this.sequencePoints[this.sequencePointIndex].Offset <= offset)
        this.sourceContext = BodyParser.SourceContextOf(this.method, this.sequencePoints[this.sequencePointIndex++]);
    }

    #endregion
  }
}
