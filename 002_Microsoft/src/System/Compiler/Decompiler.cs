/*
 * Rebuilds structured statements (if, while, do-while, try/catch) from a method body held as a
 * flat list of basic blocks whose statements still use stack pushes, pops, dups and branches.
 * VisitMethod builds a ControlFlowGraph and first recovers anonymous delegates and captured
 * variables. It then repeats local rewrites (ternaries, stack removal, temporaries, inlining,
 * condition combining) until a full round changes nothing. Afterwards it structures loops, two-way
 * conditionals and exception handlers in that order, turns leftover branches into continue or
 * exit, and adds local declarations. All passes share _cfg, whose Blocks indices match the slots
 * of the body's statement list, and _containingStatement, a child-to-parent map that every
 * wrapping step updates; removed blocks become null in both lists rather than being deleted, so
 * index walks skip nulls.
 */
using System;
using System.Diagnostics;
using Microsoft.Introspector;

namespace System.Compiler {
  public partial class Decompiler : StandardVisitor {
    /// <summary>
    /// The graph of the method currently being processed; set in VisitMethod before any pass runs
    /// and reset to null after the last structuring step, so every helper that reads it is only
    /// meaningful during that call.
    /// </summary>
    ControlFlowGraph/*!*/ _cfg;
    /// <summary>
    /// Maps each statement to the statement that directly contains it, and the method body to null,
    /// which ends every upward walk. It is built only after the rewrite loop, so the structuring
    /// steps and the helpers that search upward must run after that point.
    /// </summary>
    System.Collections.Generic.Dictionary<Statement/*!*/, Statement>/*!*/ _containingStatement;
    /// <summary>
    /// Built with this instance in the constructor and run last, on the method and the leftover
    /// branch targets.
    /// </summary>
    LocalDeclarationGenerator/*!*/ _localDeclGenerator;
    /// <summary>
    /// Created on first use in RecoverAnonymousDelegates and then reused for later methods.
    /// </summary>
    DelegateCacheSubstitutor _delegateCacheSubstitutor;
    /// <summary>
    /// Created on first use in RecoverCapturedParametersAndLocals and then reused for later
    /// methods.
    /// </summary>
    ClosureFieldSubstitutor _closureFieldSubstitutor;

    /// <summary>
    /// Adapts one assignment to the LocalVisitor callback. The delegate is bound once to
    /// ReplaceLocal; the caller sets Assignment just before handing the delegate over and clears it
    /// afterwards, so the callback always reads the assignment currently being inlined.
    /// </summary>
    private class InlineAssignmentHelper {
      internal LocalVisitor.VisitLocalDelegate/*!*/ Delegate;
      internal AssignmentStatement Assignment;
      internal InlineAssignmentHelper() { this.Delegate = new LocalVisitor.VisitLocalDelegate(ReplaceLocal); }

      /// <summary>
      /// Builds a new expression on each call: a prefix ++ or -- when the assignment is an
      /// increment or decrement, otherwise an assignment expression.
      /// </summary>
      private Expression/*!*/ ReplaceLocal() {
        return MakeExpression(Assignment);
      }
    }
    /// <summary>
    /// A single shared helper, so no new delegate object is made for each candidate assignment.
    /// </summary>
    InlineAssignmentHelper/*!*/ _inlineAssignmentHelper = new InlineAssignmentHelper();

    /// <summary>
    /// Helpers and visitors reused across every method this instance visits; each pass below runs
    /// one of them over the whole method or over a single statement.
    /// </summary>
    BlockPreprocessor/*!*/ _blockPreprocessor = new BlockPreprocessor();
    PopVisitor/*!*/ _popVisitor = new PopVisitor();
    LocalVisitor/*!*/ _localVisitor = new LocalVisitor();
    TempLocalFinder/*!*/ _tempLocalFinder = new TempLocalFinder();
    TempLocalRemover/*!*/ _tempLocalRemover = new TempLocalRemover();
    UnstackPostprocessor/*!*/ _postprocessor = new UnstackPostprocessor();
    DelegateConstructs2ANFs/*!*/ _delegateConstructs2ANFs = new DelegateConstructs2ANFs();

    public Decompiler() {
      // Done here rather than in a field initializer because the generator is given this instance,
      // and a field initializer cannot refer to this.
      _localDeclGenerator = new LocalDeclarationGenerator(this);
    }

    /// <summary>
    /// Return whether some exception handler ends right before the block that follows
    /// the third-last block of the control flow graph.
    /// </summary>
    public bool EliminatingExceptionHandlerEndBlock(ExceptionHandlerList ehl) {
      // Only the third-last slot is examined: there must be at least three blocks, and that slot
      // must have an edge to the slot right after it. The block that follows it, skipping null
      // slots, is then compared with each handler's BlockAfterHandlerEnd. VisitMethod runs
      // EliminateBranchToReturnBlock only when this returns false, so that merge is skipped
      // whenever a handler ends there.
      ControlFlowGraph/*!*/ cfg = _cfg;
      int numBlocks = cfg.Blocks.Count;
      ControlFlowGraph.BlockInfo last3rd = null;
      if (numBlocks >= 3) {
        int n3 = numBlocks - 3;
        if (cfg[n3, n3 + 1]) { // block before the last block is succ of block before that
          last3rd = cfg.Blocks[n3];
          foreach (ExceptionHandler handler in ehl) {
            ControlFlowGraph.BlockInfo followingBlock = FollowingBlock(last3rd);
            if (followingBlock != null && handler.BlockAfterHandlerEnd == followingBlock.Block) {
              return true;
            }
          }
        }
      }
      return false;
    }


    public override Method VisitMethod(Method method) {
      // Bodies of more than 900 statements in types that Project.IsEFType accepts are returned
      // unchanged, as are methods whose declaring type has the named base type.
      if (method.Body != null && method.Body.Statements != null && method.Body.Statements.Count > 900 && Project.IsEFType(method.DeclaringType)) {
        Trace.WriteLine("skipping method with size > 900: " + method.FullName);
        return method;
      }
      if (method.DeclaringType.BaseType != null && method.DeclaringType.BaseType.FullName == "System.Data.Mapping.EntityViewContainer"){
        return method;
      }
      // Every step below edits the body in place. If any of them throws, the catch returns the
      // method with whatever changes were already made.
      try {
        if (method.Body == null || method.Body.Statements == null)
          return method;
        StatementList/*!*/ statements = method.Body.Statements;
        int numInstructions = statements.Count;
        if (numInstructions == 0)
          return method;
        // pointer types should be marked unsafe
        if (method.Parameters != null) {
          for (int i = method.Parameters.Count - 1; i >= 0; i--)
            if (method.Parameters[i].Type.NodeType == NodeType.Pointer) {
              method.IsUnsafe = true;
              break;
            }
        }

        // Move all embedded block endings to the end
        for (int i = numInstructions - 1; i >= 0; i--) {
          // For each top-level Block whose last non-null statement is itself a Block, the inner
          // block is spliced into the outer one: its first statement overwrites the outer block's
          // last slot and the rest are appended. Example: outer [s1, {a, b, c}] becomes [s1, a, b,
          // c].
          Statement lastStatement = null;
          Block containingBlock = null;
          if (statements[i] is Block) {
            containingBlock = (Block)statements[i];
            lastStatement = LastStatement(containingBlock);
          } else {
            lastStatement = statements[i];
          }
          if (lastStatement != null && lastStatement.NodeType == NodeType.Block) {
            Block block = lastStatement as Block;
            int last = containingBlock.Statements.Count - 1;
            containingBlock.Statements[last] = block.Statements[0];
            for (int j = 1; j < block.Statements.Count; j++) {
                containingBlock.Statements.Add(block.Statements[j]);
            }
          }
        }

        // Now decompile
        
        //construct the control flow graph for this method
        Trace.WriteLine("getting control flow graph for: " + method.FullName);
        ControlFlowGraph/*!*/ cfg = ControlFlowGraph.Build(method);
        _cfg = cfg;

        // The unconditional branch into the second-last block is removed and the blocks merged
        // only when no handler ends right after the third-last block.
        if (!EliminatingExceptionHandlerEndBlock(method.ExceptionHandlers))
          EliminateBranchToReturnBlock();

        // Runs before the rewrite loop, so the cache-test, assignment and use blocks at indices n,
        // n+1 and n+2 are matched before ternary and branch combining change block shapes.
        RecoverAnonymousDelegates();

        _blockPreprocessor.VisitMethod(method);

        char state = '\0';
        do {
          bool somethingChanged = false;
          if (state == 't') break; // Normal loop completion.
          if (DecompileTernaries()) {
            somethingChanged = true;
            state = 't';
          }
          if (state == 'u' || state == 'l') break;
          // Unstack and temporary removal alternate while temporaries keep being removed. The
          // state != 'l' test skips the temporaries pass when it made the latest change and
          // Unstack has changed nothing since, which also ends this inner loop.
          do {
            if (Unstack()) {
              somethingChanged = true;
              state = 'u';
            }
            bool eliminatedLocalTemporaries = false;
            if (state != 'l' && EliminateLocalTemporaries()) {
              somethingChanged = true;
              state = 'l';
              eliminatedLocalTemporaries = true;
            }
            if (!eliminatedLocalTemporaries) break;
          } while (true);
          if (state == 'a') break; // Normal loop completion.
          if (InlineAssignmentAfterPush()) {
            somethingChanged = true;
            state = 'a';
          }
          if (state == 'c') break; // Normal loop completion.
          if (CombineConditionalBranches(0, numInstructions-1)) {
            somethingChanged = true;
            state = 'c';
          }
          // No pass changed anything in this round, so nothing further can change.
          if (!somethingChanged) break;
        } while (true);

        _postprocessor.VisitMethod(method);

        //construct map that let's decompiler know which statement containing statement is in
        _containingStatement = new System.Collections.Generic.Dictionary<Statement, Statement>(numInstructions * 2);
        // At first every remaining basic block is a direct child of the body; null slots left by
        // merged or removed blocks get no entry.
        for (int n = 0; n < numInstructions; n++) {
          ControlFlowGraph.BlockInfo blockInfo = cfg.Blocks[n];
          if (blockInfo != null)
            _containingStatement[blockInfo.Block] = method.Body;
        }

        // The body maps to null, the stop marker for FindContainingLoop, FindContainingStatement
        // and ContainingBlock.
        _containingStatement[method.Body] = null;
        TrivialHashtable condBlockToLoopMap;
        // Each structuring step wraps statements into new blocks and records their new parents,
        // and the following steps search those parents. condBlockToLoopMap tells the later steps
        // which blocks are loop conditions, so that those blocks are not turned into if statements
        // or continue/exit.
        StructureLoops(out condBlockToLoopMap);
        Structure2WayConditionals(condBlockToLoopMap);
        StructureExceptionHandlers();
        System.Collections.Generic.List<Block> remainingBranchTargets;
        // remainingBranchTargets collects the targets of branches and switches that could not be
        // replaced; it stays null when there are none.
        EliminateRemainingBranches(condBlockToLoopMap, out remainingBranchTargets);
        AddLocalDeclarations(remainingBranchTargets);

        _cfg = null;
        _containingStatement = null;

        // The body has been rewritten, so the normalized flag is cleared on the method, and on its
        // type and module when the type was marked normalized.
        method.IsNormalized = false;


        if (method.DeclaringType.IsNormalized) {
          method.DeclaringType.IsNormalized = false;
          method.DeclaringType.DeclaringModule.IsNormalized = false;
        }
      } catch (Exception) //if it fails, just skip it, some decompiled code is better than none
      {
      }

      return method;
    }

    private void AddLocalDeclarations(System.Collections.Generic.List<Block> remainingBranchTargets) {
      // Must run before _cfg is cleared, because the method is read from the graph.
      _localDeclGenerator.VisitMethod(_cfg.Method, remainingBranchTargets);
    }

    #region misc. static helpers
    /// <summary>
    /// Index of the first set bit, or -1 when none is set; bit indices are block indices in the
    /// reachability sets.
    /// </summary>
    static int FindFirstOne(System.Collections.BitArray bitArray) {
      for (int i = 0; i < bitArray.Length; i++)
        if (bitArray[i])
          return i;
      return -1;
    }

    /// <summary>
    /// Index of the last set bit, or -1 when none is set, because the scan stops below zero.
    /// </summary>
    static int FindLastOne(System.Collections.BitArray bitArray) {
      int i = bitArray.Length - 1;
      while (i >= 0 && !bitArray[i])
        i--;
      return i;
    }

    /// <summary>
    /// Used after BitArray.CopyTo into an int array, to test a block set for emptiness 32 bits at a
    /// time.
    /// </summary>
    static bool AllZeroes(int[] array) {
      for (int i = 0; i < array.Length; i++)
        if (array[i] != 0)
          return false;
      return true;
    }

    /// <summary>
    /// Body of a While, DoWhile or For statement; null for any other statement.
    /// </summary>
    static Block GetLoopBody(Statement /*!*/ loop) {
      if (loop.NodeType == NodeType.While)
        return((While)loop).Body;
      if (loop.NodeType == NodeType.DoWhile)
        return((DoWhile)loop).Body;
      if (loop.NodeType == NodeType.For)
        return ((For)loop).Body;
      return null;
    }
    #endregion

    #region blocks and statements
    static Block GetBranchTarget(ControlFlowGraph.BlockInfo block) {
      return GetBranchTarget(block.Block);
    }

    /// <summary>
    /// Target of the trailing Branch, conditional or not; null when the last non-null statement is
    /// anything else, such as a switch, return or throw.
    /// </summary>
    static Block GetBranchTarget(Block/*!*/ basicBlock) {
      Branch branch = LastStatementAsBranch(basicBlock);
      if (branch == null)
        return null;
      return branch.Target;
    }

    /// <summary>
    /// Statement kinds that end a basic block by transferring control.
    /// </summary>
    static bool IsBranchingInstruction(Statement/*!*/ stmt) {
      switch (stmt.NodeType) {
        case NodeType.Branch:
        case NodeType.SwitchInstruction:
        case NodeType.Return:
        case NodeType.Throw:
        case NodeType.Rethrow:
          return true;
      }
      return false;
    }

    static bool IsLocal(Expression/*!*/ expr) {
      return expr.NodeType == NodeType.Local;
    }

    /// <summary>
    /// Expressions that give the same value when read again: locals, this, base, parameters and
    /// static member bindings (those with no target object). UnstackBlock relies on this to replace
    /// a dup by a second read.
    /// </summary>
    static bool IsVariableOrStatic(Expression /*!*/ expr) {
      switch (expr.NodeType) {
        case NodeType.Local:
        case NodeType.This:
        case NodeType.Base:
        case NodeType.Parameter:
          return true;

        case NodeType.MemberBinding:
          return ((MemberBinding)expr).TargetObject == null;
      }
      return false;
    }

    /// <summary>
    /// A statement counts as a push when it is an expression statement whose expression is a dup,
    /// assignment, conditional, prefix or postfix expression, or has a type that is neither null
    /// nor void; the value is then left on the stack for a later pop.
    /// </summary>
    private static Expression TryGetPushExpression(Statement /*!*/ stmt) {
      if (stmt.NodeType != NodeType.ExpressionStatement)
        return null;
      Expression/*!*/ expr = ((ExpressionStatement)stmt).Expression;
      switch (expr.NodeType) {
        case NodeType.Dup:
        case NodeType.AssignmentExpression:
        case NodeType.Conditional:
        case NodeType.PostfixExpression:
        case NodeType.PrefixExpression:
          return expr;
      }
      if (!Utils.IsNullOrVoid(expr.Type))
        return expr;
      return null;
    }

    private static bool IsPushStatement(Statement /*!*/ stmt) {
      return TryGetPushExpression(stmt) != null;
    }

    /// <summary>
    /// Requires the exact runtime class Expression, so derived node classes that happen to carry
    /// NodeType.Pop do not count as a bare stack pop.
    /// </summary>
    private static bool IsPop(Expression/*!*/ e) {
      return e.NodeType == NodeType.Pop && e.GetType() == typeof(Expression);
    }

    /// <summary>
    /// True for *pop, pop[...] through Indexer2 and pop.member. boundMember is set to the indexer's
    /// property or the bound member, so callers can check that two pop dereferences touch the same
    /// member. It stays null for an address dereference, and a static member binding (no target
    /// object) is rejected.
    /// </summary>
    private static bool IsPopDereference(Expression /*!*/ expr, out Member/*?*/ boundMember) {
      boundMember = null;
      switch (expr.NodeType) {
        case NodeType.AddressDereference:
          AddressDereference/*!*/ a = (AddressDereference)expr;
          return IsPop(a.Address);
        case NodeType.Indexer:
          Indexer2 indexer = expr as Indexer2;
          if (indexer == null || !IsPop(indexer.Object))
            return false;
          boundMember = indexer.Property;
          return true;
        case NodeType.MemberBinding:
          MemberBinding/*!*/ mBinding = (MemberBinding)expr;
          boundMember = mBinding.BoundMember;
          if (mBinding.TargetObject != null)
            return IsPop(mBinding.TargetObject);
          break;
      }
      return false;
    }

    /// <summary>
    /// Matches new T[k] with one literal length operand; only then can element stores with literal
    /// indices be folded into an initializer list.
    /// </summary>
    private static bool IsSingleDimensionFixedArrayCtor(Expression /*!*/ node, /*out notnull*/ out ConstructArray /*!*/ arrayCtor) {
      arrayCtor = null;
      if (node.NodeType != NodeType.ConstructArray)
        return false;
      arrayCtor = (ConstructArray)node;
      if (arrayCtor.Operands.Count == 1)
        return arrayCtor.Operands[0].NodeType == NodeType.Literal;
      return false;
    }

    /// <summary>
    /// Creates the initializer list with Count equal to the literal length and every slot null, so
    /// elements can be stored by literal index in any order. Example: new int[3] gets three empty
    /// slots. An existing list is kept.
    /// </summary>
    private static void EnsureFixedArrayInitializerList(ConstructArray /*!*/ arrayCtor) {
      if (arrayCtor.Initializers == null) {
        int size = (int)((Literal)arrayCtor.Operands[0]).Value;
        arrayCtor.Initializers = new ExpressionList(size);
        arrayCtor.Initializers.Count = size;
      }
    }

    /// <summary>
    /// Besides testing, rewrites a target of the form *(&amp;x) into x on the assignment itself. It
    /// then requires a plain assignment (operator Nop) to an indexer with exactly one literal
    /// index.
    /// </summary>
    private static bool IsAssignmentToFixedIndexedElement(Statement /*!*/ st, /*out notnull*/ out Indexer /*!*/ indexer) {
      indexer = null;
      if (st.NodeType != NodeType.AssignmentStatement)
        return false;
      AssignmentStatement/*!*/ assgnStmt = (AssignmentStatement)st;
      Expression/*!*/ target = assgnStmt.Target;
      if (target.NodeType == NodeType.AddressDereference) {
        AddressDereference/*!*/ ad = (AddressDereference)target;
        if (ad.Address.NodeType == NodeType.AddressOf)
          target = assgnStmt.Target = ((UnaryExpression)ad.Address).Operand;
      }
      if (target.NodeType == NodeType.Indexer && assgnStmt.Operator == NodeType.Nop) {
        if ((indexer = target as Indexer).Operands.Count == 1)
          return indexer.Operands[0].NodeType == NodeType.Literal;
      }
      return false;
    }

    /// <summary>
    /// Comparison nodes are treated as boolean whatever their Type holds; other expressions must be
    /// typed exactly as SystemTypes.Boolean.
    /// </summary>
    private static bool IsBoolType(Expression /*!*/ expr) {
      switch (expr.NodeType) {
        case NodeType.Ceq:
        case NodeType.Cgt:
        case NodeType.Cgt_Un:
        case NodeType.Clt:
        case NodeType.Clt_Un:
          return true;
        default: return Object.ReferenceEquals(expr.Type, SystemTypes.Boolean);
      }
    }

    /// <summary>
    /// An increment or decrement becomes a prefix expression, whose value is the updated target;
    /// anything else becomes an assignment expression typed as its target.
    /// </summary>
    private static Expression /*!*/ MakeExpression(AssignmentStatement /*!*/ assgnStmt) {
      NodeType oper;
      if (Utils.IsIncrementOrDecrement(assgnStmt, out oper)) {
        return new PrefixExpression() { 
          Expression = assgnStmt.Target, 
          Operator = oper, 
          Type = assgnStmt.Target.Type };
      }
      return new AssignmentExpression(assgnStmt) { Type = assgnStmt.Target.Type };
    }

    /// <summary>
    /// Returns the first non-null statement after afterStmt, skipping the null slots left by
    /// removed blocks; null when none follows.
    /// </summary>
    private static Statement NextStatement(Block/*!*/ containingBlock, Statement/*!*/ afterStmt) {
      int iStartSearch = Utils.IndexOf(afterStmt, containingBlock) + 1;
      Statement nextStmt = null;
      for (int i = iStartSearch; nextStmt == null && i < containingBlock.Statements.Count; i++)
        nextStmt = containingBlock.Statements[i];
      return nextStmt;
    }

    /// <summary>
    /// Skips trailing null slots; null for a null block, a missing list or a list holding only
    /// nulls.
    /// </summary>
    private static Statement LastStatement(/*maybe null*/Block /*whatever*/ block) {
      if (block != null && block.Statements != null) {
        for (int i = block.Statements.Count-1; i >= 0; i--) {
          Statement s = block.Statements[i];
          if (s != null) return s;
        }
      }
      return null;
    }

    private static Branch LastStatementAsBranch(Block basicBlock) {
      Statement lastStatement = LastStatement(basicBlock);
      if (lastStatement != null && lastStatement.NodeType == NodeType.Branch)
        return (Branch)lastStatement;
      return null;
    }

    private static Statement RemoveLastStatement(ControlFlowGraph.BlockInfo block) {
      return RemoveLastStatement(block.Block);
    }

    /// <summary>
    /// Drops the physical last slot even if it is null, unlike LastStatement, so callers use it
    /// only where the last slot holds the statement to remove.
    /// </summary>
    private static Statement RemoveLastStatement(Block /*!*/ block) {
      StatementList /*!*/ statements = block.Statements;
      Statement stmt = statements[statements.Count - 1];
      statements.Count -= 1;
      return stmt;
    }

    internal static void RemoveStatement(StatementList /* non-null []*/ stmtList, int iStmt) {
      RemoveStatements(stmtList, iStmt, 1);
    }

    /// <summary>
    /// Shifts the tail left over the removed range, then shrinks Count. Example: [a, b, c, d, e]
    /// with iFrom 1 and nStmts 2 becomes [a, d, e].
    /// </summary>
    private static void RemoveStatements(StatementList /*non-null []*/ stmtList, int iFrom, int nStmts) {
      int stmtListLen = stmtList.Count;
      int iLast = iFrom + nStmts - 1;
      for (int i = iLast + 1; i < stmtListLen; i++)
        stmtList[i-nStmts] = stmtList[i];
      stmtList.Count -= nStmts;
    }

    /// <summary>
    /// Overwrites the physical last slot, which callers expect to hold the block's branch.
    /// </summary>
    static void ReplaceBranch(Block/*!*/ basicBlock, Statement/*!*/ stmt) {
      int last = basicBlock.Statements.Count - 1;
      basicBlock.Statements[last] = stmt;
    }

    static void ReplaceBranch(ControlFlowGraph.BlockInfo/*!*/ basicBlock, Statement/*!*/ stmt) {
      ReplaceBranch(basicBlock.Block, stmt);
    }

    /// <summary>
    /// One-statement block, used where a syntax node needs a Block rather than a single statement.
    /// </summary>
    static Block/*!*/ WrapInBlock(Statement st) {
      StatementList/*!*/ stmts = new StatementList(1);
      stmts.Add(st);
      return new Block(stmts);
    }
    #endregion
    #region backtracking on dataflow (Unstack)
    /// <summary>
    /// Finds the branch shape of cond ? x : y and replaces it with one pushed expression. The
    /// header block ends in a conditional branch. The next block b pushes one value and branches
    /// unconditionally, and the block after it pushes the other value. Rescans every block until a
    /// full scan finds nothing, and returns whether anything changed.
    /// </summary>
    private bool DecompileTernaries() {
      ControlFlowGraph/*!*/ cfg = _cfg;
      bool changed = false;
      StatementList statements = cfg.Method.Body.Statements;
      int numBlocks = cfg.Blocks.Count;
      bool somethingChanged;
      do {
        somethingChanged = false;
        for (int n = 0; n < numBlocks; n++) {
          ControlFlowGraph.BlockInfo block = cfg.Blocks[n];
          if (block == null) continue;
          Branch br = block.LastStatementAsBranch;
          if (br == null || br.Condition == null) continue;
          Branch br2 = null;
          ControlFlowGraph.BlockInfo followingBlock = FollowingBlock(block);
          ControlFlowGraph.BlockInfo b = followingBlock;
          if (followingBlock == null || b.Statements.Count != 2) continue;
          Branch/*!*/ lastBr = b.LastStatementAsBranch;
          // b must hold exactly a push and an unconditional branch, and have the header as its
          // only predecessor.
          if (lastBr == null || lastBr.Condition != null || !IsPushStatement(b.Statements[0]) || cfg.CountPredecessors(b) != 1) continue;
          ControlFlowGraph.BlockInfo followingB;
          if ((followingB = FollowingBlock(b)) == null) continue;
          ControlFlowGraph.BlockInfo c = FollowingBlock(followingB);
          // Either followingB is only its push and b jumps to c (the block after it), or
          // followingB also ends in an unconditional branch to the same target as b; that second
          // form is kept in br2.
          if (lastBr.Target != c.Block || followingB.Statements.Count != 1) {
            Branch last2Br = followingB.LastStatementAsBranch;
            br2 = last2Br;
            if (last2Br == null || br2.Condition != null || lastBr.Target != br2.Target || followingB.Statements.Count != 2) continue;
          }
          if (!IsPushStatement(followingB.Statements[0]) || cfg.CountPredecessors(followingB) != 1) continue;
          // b is entered by falling through when the condition is false, so its value is the false
          // arm, and followingB's value is the true arm.
          Expression /*!*/ falseVal = ((ExpressionStatement)b.Statements[0]).Expression;
          Expression /*!*/ trueVal = ((ExpressionStatement)followingB.Statements[0]).Expression;

          // A boolean literal arm collapses the ternary into && or ||. cond ? true : x becomes
          // cond || x, cond ? false : x becomes !cond && x, cond ? x : true becomes !cond || x,
          // and cond ? x : false becomes cond && x, where x must be a comparison or of bool type.
          bool b1;
          Expression/*!*/ e;
          //check for the presence of identity operations
          if (Utils.IsBoolLiteral(trueVal, out b1) && IsBoolType(falseVal))
            if (b1)
              e = new BinaryExpression(br.Condition, falseVal, NodeType.LogicalOr, SystemTypes.Boolean);
            else
              e = new BinaryExpression(Utils.Negate(br.Condition), falseVal, NodeType.LogicalAnd, SystemTypes.Boolean);
          else if (Utils.IsBoolLiteral(falseVal, out b1) && IsBoolType(trueVal))
            if (b1)
              e = new BinaryExpression(Utils.Negate(br.Condition), trueVal, NodeType.LogicalOr, SystemTypes.Boolean);
            else
              e = new BinaryExpression(br.Condition, trueVal, NodeType.LogicalAnd, SystemTypes.Boolean);
          else
            e = new TernaryExpression(br.Condition, trueVal, falseVal, NodeType.Conditional, falseVal.Type);

          // The header's conditional branch becomes a push of the combined value, which a later
          // statement pops.
          ReplaceBranch(block, new ExpressionStatement(e));

          // b and followingB are nulled in both the graph and the body list, keeping the two index
          // spaces aligned.
          cfg.Blocks[b.Index] = null;
          statements[b.Index] = null;
          cfg.Blocks[followingB.Index] = null;
          statements[followingB.Index] = null;
          cfg[block, b] = false;
          cfg[block, followingB] = false;

          //let the original if-block flow into the successor of the last if-block
          //or flow into the following block, whichever has a non-zero incoming edge count
          if (br2 == null) {
            // With b and followingB gone, c loses those incoming edges. If c still has other
            // predecessors, the header gets an edge to it. Otherwise c is merged into the header,
            // and n-- rescans the merged block.
            cfg[b, c] = false;
            cfg[followingB, c] = false;
            if (cfg.CountPredecessors(c) > 0) {
              cfg[block, c] = true; //this will show up in the next BitMatrix scan
              n += 2;  // don't look at the blocks that were just touched, since we know they are not useful
            } else {
              MergeWithFollowingBlock(block);
              n--;
            }
          } else {
            // In the br2 form, both arms jumped to the same target, so the header takes over b's
            // unconditional branch and the edge to that target.
            ControlFlowGraph.BlockInfo after2Block = cfg.GetBlockInfo(br2.Target);
            cfg[b, after2Block] = false;
            cfg[followingB, after2Block] = false;
            block.Statements.Add(b.LastStatement);
            cfg[block, after2Block] = true;
          }
          somethingChanged = true;
        } //for
        if (somethingChanged) changed = true;
      } while (somethingChanged);
      return changed;
    }

    private bool Unstack() {
      // Runs UnstackBlock on each live block and reports whether any block changed.
      return ProcessAllBasicBlocks(new BlockDecompileDelegate(UnstackBlock));
    }

    /// <summary>
    /// Rewrites one block until a full scan changes nothing: pushes are folded into the statements
    /// that pop them, dup patterns become assignments or postfix expressions, and element stores
    /// become array initializers. n is moved back after removals so that the scan resumes at the
    /// right slot.
    /// </summary>
    private bool UnstackBlock(StatementList blockStmts) {
      bool changed = false;
      bool somethingChanged;
      do {
        somethingChanged = false;
        // True when the statement at n-1 pushed a dup, so the patterns below read push X at n-2,
        // dup at n-1 and the consuming statement at n.
        bool prevWasDup = false;
        for (int n = 0; n < blockStmts.Count; n++) {
          Statement pushStmt = blockStmts[n];
          bool curIsDup = false;

          Expression /*?*/ pushExpr;
          switch (pushStmt.NodeType) {
            case NodeType.AssignmentStatement:
              AssignmentStatement assgnStmt = (AssignmentStatement)pushStmt;
              //try to compress: push (local.x = e.f) | pop -> pop | local.x = (e.f = e.f op x) for an arbitrary simple lvalue e
              // and reference types for x and e.f
              if (prevWasDup && n >= 2 && (pushExpr = TryGetPushExpression(blockStmts[n - 2])) != null) {
                Expression target = assgnStmt.Target;
                // push X | dup | T = pop becomes the single expression statement (T = X), and the
                // push and dup are removed. The new statement then sits at n-2, so n -= 3 plus the
                // loop increment resumes on it.
                if (assgnStmt.Operator == NodeType.Nop && IsPop(assgnStmt.Source)) {
                  assgnStmt.Source = pushExpr;
                  blockStmts[n] = new ExpressionStatement(MakeExpression(assgnStmt));
                  RemoveStatements(blockStmts, n - 2, 2);
                  n -= 3;  // Back up 'n' to point at the replacement statement. 4-1.
                  somethingChanged = true;
                  break;
                } else if (assgnStmt.Operator == NodeType.Nop && Utils.IsAddOrSub(assgnStmt.Source, out BinaryExpression e1)
                      && IsPop(e1.Operand1) && Utils.IsLiteralOne(e1.Operand2)) {
                  PostfixExpression postFix = new PostfixExpression();
                  postFix.Expression = pushExpr;
                  postFix.Operator = Utils.ToIncrementOrDecrement(e1.NodeType);
                  postFix.Type = postFix.Expression.Type;
                  assgnStmt.Source = postFix;
                  blockStmts[n] = new ExpressionStatement(postFix);
                  RemoveStatements(blockStmts, n - 2, 2);
                  n -= 3;
                  somethingChanged = true;
                  break;
                } else {
                  // The binary operation may be the source itself, the operand of a conversion, or
                  // the source of a nested assignment; the nested case keeps that inner assignment
                  // in sourceAssgnStmt.
                  AssignmentStatement sourceAssgnStmt = null;
                  BinaryExpression /*?*/ binOpExpr;
                  if (assgnStmt.Source.NodeType == NodeType.AssignmentExpression) {
                    AssignmentExpression assgnSource = (AssignmentExpression)assgnStmt.Source;
                    // noticed that the new delegate optimization produces a double assignment
                    sourceAssgnStmt = (AssignmentStatement)assgnSource.AssignmentStatement;
                    binOpExpr = sourceAssgnStmt.Source as BinaryExpression;
                  } else {
                    binOpExpr = assgnStmt.Source as BinaryExpression;
                    if (binOpExpr == null && Utils.IsConversion(assgnStmt.Source.NodeType)) {
                      UnaryExpression convExpr = (UnaryExpression)assgnStmt.Source;
                      binOpExpr = convExpr.Operand as BinaryExpression;
                    }
                  }

                  Member /*?*/ pushExprMember;
                  // pop.f = pop.f op y, with the same bound member on both sides, becomes X.f op=
                  // y. The operator moves onto the assignment, y becomes the source, and the first
                  // pop in the target, in reverse evaluation order, is replaced by X.
                  if (assgnStmt.Operator == NodeType.Nop && binOpExpr != null && IsPopDereference(target, out pushExprMember)) {
                    Member /*?*/ leftChildMember;
                    if (IsPopDereference(binOpExpr.Operand1, out leftChildMember) && pushExprMember == leftChildMember) {
                      assgnStmt.Operator = binOpExpr.NodeType;
                      assgnStmt.Source = binOpExpr.Operand2;
                      _popVisitor.VisitFirstPopInReverseEvalOrder(target, delegate () { return pushExpr; });
                      // In the nested form the inner assignment is kept, with the compound
                      // assignment as its source, so both targets are still written.
                      if (sourceAssgnStmt != null) {
                        sourceAssgnStmt.Source = MakeExpression(assgnStmt);
                        blockStmts[n] = sourceAssgnStmt;
                      }
                      RemoveStatements(blockStmts, n - 2, 2);
                      n -= 2;  // Back up 'n' to point at the replacement statement. 4-2.
                      somethingChanged = true;
                      break;
                    } else if (Utils.IsPlusMinusOne(binOpExpr) && binOpExpr.Operand1.NodeType == NodeType.AssignmentExpression) {
                      AssignmentExpression assgnExpr = (AssignmentExpression)binOpExpr.Operand1;
                      AssignmentStatement /*?*/ innerAssgnStmt = (AssignmentStatement)assgnExpr.AssignmentStatement;
                      if (IsPopDereference(innerAssgnStmt.Source, out Member /*?*/ innerMember) && pushExprMember == innerMember) {
                        assgnStmt.Target = innerAssgnStmt.Target;
                        _popVisitor.VisitFirstPopInReverseEvalOrder(innerAssgnStmt.Source, delegate () { return pushExpr; });
                        PostfixExpression postFix = new PostfixExpression();
                        postFix.Expression = innerAssgnStmt.Source;
                        postFix.Operator = Utils.ToIncrementOrDecrement(binOpExpr.NodeType);
                        assgnStmt.Source = postFix;
                        RemoveStatements(blockStmts, n - 2, 2);
                        n -= 2; // Back up 'n' to point at the replacement statement. 3-1
                        somethingChanged = true;
                        break;
                      }
                    }
                  }
                }
              }

              ConstructArray arrayCtor;
              // After x = new T[k], each directly following x[i] = v with a literal i is stored
              // into the initializer list and removed; the loop stops at the first statement that
              // does not match.
              if (IsSingleDimensionFixedArrayCtor(assgnStmt.Source, out arrayCtor)) {
                while (n < blockStmts.Count - 1) {
                  Statement followingStmt = blockStmts[n + 1];
                  Indexer indexer;
                  if (!IsAssignmentToFixedIndexedElement(followingStmt, out indexer) ||
                       !Utils.CompareSimpleLValues(indexer.Object, assgnStmt.Target)) {
                    break;
                  }
                  EnsureFixedArrayInitializerList(arrayCtor);
                  AssignmentStatement followingAssgnStmt = (AssignmentStatement)followingStmt;
                  arrayCtor.Initializers[(int)((Literal)indexer.Operands[0]).Value] = followingAssgnStmt.Source;
                  RemoveStatement(blockStmts, n + 1);
                  somethingChanged = true;
                }
              }
              break;

            case NodeType.ExpressionStatement:
              if ((pushExpr = TryGetPushExpression(pushStmt)) != null) {
                // A dup only sets curIsDup; the statements after it decide how it is folded.
                if (pushExpr.NodeType == NodeType.Dup)
                  curIsDup = true;
                else if (n < blockStmts.Count - 1) {
                  Statement/*!*/ postpushStmt = blockStmts[n + 1];
                  Indexer elementIndexer;
                  // push (x = new T[k]) followed by pop[i] = v stores v in the initializer, and
                  // the push is replaced by the bare assignment. On the next rescan the assignment
                  // case above folds any further x[i] = v stores.
                  if (pushExpr.NodeType == NodeType.AssignmentExpression &&
                      IsSingleDimensionFixedArrayCtor(((AssignmentStatement)((AssignmentExpression)pushExpr).AssignmentStatement).Source, out arrayCtor) &&
                      IsAssignmentToFixedIndexedElement(postpushStmt, out elementIndexer) &&
                      IsPop(elementIndexer.Object)) {
                    AssignmentStatement/*!*/ pushAssgnStmt = (AssignmentStatement)((AssignmentExpression)pushExpr).AssignmentStatement;
                    EnsureFixedArrayInitializerList(arrayCtor);
                    AssignmentStatement/*!*/ postpushAssgnStmt = (AssignmentStatement)postpushStmt;
                    arrayCtor.Initializers[(int)((Literal)elementIndexer.Operands[0]).Value] = postpushAssgnStmt.Source;
                    RemoveStatement(blockStmts, n + 1);
                    blockStmts[n] = pushAssgnStmt;
                    somethingChanged = true;
                  } else if (_popVisitor.VisitFirstPopInReverseEvalOrder(postpushStmt, delegate () { return pushExpr; })) {
                    RemoveStatement(blockStmts, n);
                    n--;  // Back up 'n' to point at the next statement. 1
                    somethingChanged = true;
                  }
                }
              } else if (prevWasDup && n >= 2) {
                Expression/*!*/ exprPushed = ((ExpressionStatement)pushStmt).Expression;
                if (exprPushed.NodeType == NodeType.Call)
                  if ((pushExpr = TryGetPushExpression(blockStmts[n - 2])) != null && pushExpr.NodeType == NodeType.ConstructArray) {
                    MethodCall call = (MethodCall)exprPushed;
                    if (call.Callee.NodeType == NodeType.MemberBinding) {
                      if (((MemberBinding)call.Callee).BoundMember.ToString() == "System.Runtime.CompilerServices.RuntimeHelpers.InitializeArray") {
                        MemberBinding/*!*/ mbinding = (MemberBinding)((UnaryExpression)call.Operands[1]).Operand;
                        arrayCtor = (ConstructArray)pushExpr;
                        Field/*!*/ field = (Field)mbinding.BoundMember;
                        arrayCtor.Initializers = ReadLiteralArray(field.InitialData, arrayCtor.ElementType.GetRuntimeType());
                        // Removes the dup and the call, and leaves the array push with its filled
                        // initializer list; scanning resumes at the statement after the call.
                        RemoveStatements(blockStmts, n - 1, 2);
                        n -= 2;  // Back up 'n' to point at the next statement. 2
                        somethingChanged = true;
                      }
                    }
                  }

              }
              break;

            case NodeType.Nop:
              break;
          }
          // If a dup was not consumed by any pattern and the value under it is a variable or a
          // static member, the dup is replaced by a second read of that same expression.
          if (prevWasDup && !somethingChanged && !IsPushStatement(pushStmt))
            if (n >= 2 && blockStmts[n - 2] is ExpressionStatement) {
              Expression e = ((ExpressionStatement)blockStmts[n - 2]).Expression;
              if (IsVariableOrStatic(e)) {
                blockStmts[n - 1] = new ExpressionStatement(e);
                somethingChanged = true;
              }
            }
          prevWasDup = curIsDup;
        }
        if (somethingChanged) changed = true;
      } while (somethingChanged);
      return changed;
    }

    private delegate bool BlockDecompileDelegate(StatementList blockStatements);

    /// <summary>
    /// Applies the delegate to the statements of each non-null block and returns true when any call
    /// returned true.
    /// </summary>
    private bool ProcessAllBasicBlocks(BlockDecompileDelegate blockDecompiler) {
      bool changed = false;
      int mc = _cfg.Blocks.Count;
      for (int n = 0; n < mc; n++) {
        ControlFlowGraph.BlockInfo blockInfo = _cfg.Blocks[n];
        if (blockInfo != null && blockDecompiler(blockInfo.Statements))
          changed = true;
      }
      return changed;
    }

    private bool InlineAssignmentAfterPush() {
      return ProcessAllBasicBlocks(new BlockDecompileDelegate(InlineAssignmentAfterPush));
    }
    
    /// <summary>
    /// Inlines a local assignment that comes right after a push into the next statement. Only
    /// assignments with a statement on both sides are considered, and only when LocalVisitor finds
    /// a use of that local in the next statement before its first sequence point. That use is
    /// replaced by the assignment's expression and the assignment is removed.
    /// </summary>
    private bool InlineAssignmentAfterPush(StatementList blockStmts) {
      bool changed = false;
      for (int n = 1; n < blockStmts.Count - 1; n++) {
        Statement assgnStmt = blockStmts[n];
        if (assgnStmt.NodeType == NodeType.AssignmentStatement) {
          AssignmentStatement/*!*/ a = (AssignmentStatement)assgnStmt;
          if (a.Target.NodeType == NodeType.Local && IsPushStatement(blockStmts[n - 1])) {
            _inlineAssignmentHelper.Assignment = a;
            if (_localVisitor.TryVisitUseOfLocalBeforeFirstSequencePoint(
                  blockStmts[n + 1], (Local)a.Target, _inlineAssignmentHelper.Delegate)) {
              RemoveStatement(blockStmts, n);
              n--;  // Back up 'n' to point at the next statement.
              changed = true;
            }
            _inlineAssignmentHelper.Assignment = null;
          }
        }
      }
      return changed;
    }

    /// <summary>
    /// Repeats find-then-remove until the finder sees no temporary or the remover removes none;
    /// returns whether any round removed something.
    /// </summary>
    private bool EliminateLocalTemporaries() {
      bool changed = false;
      do {
        _tempLocalFinder.VisitMethod(_cfg.Method);
        if (!_tempLocalFinder.AnyLocal)
          break;
        _tempLocalRemover.VisitMethod(_cfg.Method);
        if (!_tempLocalRemover.AnyLocalRemoved)
          break;
        changed = true;
      } while (true);
      return changed;
    }
		#endregion
    #region structuring, aka forward data flow analysis (CALLED IN ORDER)
    /// <summary>
    /// Starts at the statement's parent and walks up to the nearest While, DoWhile or For; null at
    /// the body, whose parent is null.
    /// </summary>
    private Statement FindContainingLoop(Statement/*!*/ stmt) {
      stmt = _containingStatement[stmt];
      for (; stmt != null; stmt = _containingStatement[stmt])
        if (stmt.NodeType == NodeType.While || stmt.NodeType == NodeType.DoWhile || stmt.NodeType == NodeType.For)
          return stmt;
      return null;
    }

    /// <summary>
    /// Turns each back edge into a loop statement that wraps the loop's blocks. condBlockToLoopMap
    /// receives each loop's condition block, so later steps leave those branches alone; it stays
    /// null when there are no back edges.
    /// </summary>
    private void StructureLoops(out TrivialHashtable/*maybe null*/ condBlockToLoopMap) {
      condBlockToLoopMap = null;
      ControlFlowGraph/*!*/ cfg = _cfg;
      int numBlocks = cfg.Blocks.Count;
      System.Collections.Generic.List<ControlFlowGraph.Arc> dominatorsAndBackEdges = cfg.FindDominatorsAndBackEdges();
      if (dominatorsAndBackEdges != null && dominatorsAndBackEdges.Count > 0) {
        // Sorted by source block index and walked from the highest index down, so inner loops,
        // whose back edges come from later blocks, are wrapped first.
        dominatorsAndBackEdges.Sort((ControlFlowGraph.Arc a1, ControlFlowGraph.Arc a2) => a1.FromBlock.Index.CompareTo(a2.FromBlock.Index));
        TrivialHashtable whileLoopInfo = null;
        TrivialHashtable newCondBlockToLoopMap = null;
        for (int n = dominatorsAndBackEdges.Count - 1; n >= 0; n--) {
      		// strucuring loops from most nested to least nested
          ControlFlowGraph.Arc/*!*/ backEdge = dominatorsAndBackEdges[n];
          ControlFlowGraph.BlockInfo/*!*/ fromBlock = backEdge.FromBlock;
          ControlFlowGraph.BlockInfo/*!*/ toBlock = backEdge.ToBlock;
          //check for an existing loop structure starting at one of the possible loop bodies
          Statement loop;
          // An edge whose target is already a loop's condition block, or the first block of a
          // while(true), belongs to a loop already built and is skipped.
          if (newCondBlockToLoopMap != null) {
            loop = (Statement)condBlockToLoopMap[toBlock.Block.UniqueKey];
            if (loop == null && whileLoopInfo != null) loop = (Statement)whileLoopInfo[toBlock.Block.UniqueKey];
            if (loop != null) {
              continue;
            }
          }

          // The loop's lowest and highest block indices bound the range to be wrapped.
          System.Collections.BitArray/*!*/ loopBlocks = FindLoopBlocks(cfg, backEdge);
          int iFirstLoopBlock = 0;
          while (!loopBlocks[iFirstLoopBlock]) iFirstLoopBlock++;
          int iLastLoopBlock = numBlocks - 1;
          while(!loopBlocks[iLastLoopBlock]) iLastLoopBlock--;

          // Source before target means the condition block is laid out after the body. It is only
          // used when it is the loop's last block, holds at most its branch, and jumps back into
          // the loop, and when the first body block shares its container.
          if (fromBlock.Index < toBlock.Index) { // while loop
            if (toBlock.Index == iLastLoopBlock) { // check to ensure that the condition follows the body of the loop
              ControlFlowGraph.BlockInfo condBlock = toBlock;
              Block/*!*/ cond = condBlock.Block;
              Branch/*!*/ br = (Branch)condBlock.LastStatement;
              ControlFlowGraph.BlockInfo tbBlock = cfg.GetBlockInfo(br.Target);
              if (tbBlock.Index < iLastLoopBlock && cond.Statements.Count <= 1) {
                Block/*!*/ firstBlock = cfg.Blocks[iFirstLoopBlock].Block;
                Block/*!*/ containingBlock = (Block)_containingStatement[firstBlock];
                if (containingBlock == _containingStatement[cond]) {
                  int placeholderIndex;
                  // Wraps everything from the first loop block through the condition block, then
                  // removes the condition block from that new body again, so that
                  // GetWhileCondBlock finds it as the block just after the body.
                  Block/*!*/ loopBodyBlock = WrapInBlock(containingBlock, firstBlock, cond, true, out placeholderIndex);
                  While /*!*/ whileLoop = new While(br.Condition, loopBodyBlock);
                  containingBlock.Statements[placeholderIndex] = whileLoop;
                  _containingStatement[whileLoop] = containingBlock;
                  _containingStatement[loopBodyBlock] = whileLoop;
                  if (condBlockToLoopMap == null) {
                    condBlockToLoopMap = new TrivialHashtable(3);
                    newCondBlockToLoopMap = new TrivialHashtable(3);
                  }
                  condBlockToLoopMap[cond.UniqueKey] = whileLoop;
                  newCondBlockToLoopMap[loopBodyBlock.UniqueKey] = whileLoop;
                  RemoveLastStatement(loopBodyBlock);
                  _containingStatement[cond] = whileLoop;
                }
              }
            }
          } else { // do..while loop
            // Source at or after target means the branch at the end of the source block closes the
            // loop; the branch itself is removed once the loop statement has replaced it.
            ControlFlowGraph.BlockInfo condBlock = fromBlock;
            Branch/*!*/ br = (Branch/*!*/)condBlock.LastStatement;
            cfg.GetBlockInfo(br.Target);
            Block/*!*/ firstBlock = cfg.Blocks[iFirstLoopBlock].Block;
            if (condBlockToLoopMap == null) {
              condBlockToLoopMap = new TrivialHashtable(3);
              newCondBlockToLoopMap = new TrivialHashtable(3);
            }
            Block containingBlock = (Block)_containingStatement[firstBlock];
            int placeholderIndex;
            Block loopBodyBlock = WrapInBlock(containingBlock, firstBlock, condBlock.Block, true, out placeholderIndex);
            Statement loopStmt;
            // With a condition this becomes do-while, recorded under the condition block. An
            // unconditional back jump becomes while with a null condition, recorded under its
            // first block in whileLoopInfo.
            if (br.Condition != null) {
              loopStmt = new DoWhile(br.Condition, loopBodyBlock);
              condBlockToLoopMap[condBlock.Block.UniqueKey] = loopStmt;
            } else {
              // loop with no condition - encoded as while(true)
              loopStmt = new While(null, loopBodyBlock);
              if (whileLoopInfo == null) whileLoopInfo = new TrivialHashtable(2);
              whileLoopInfo[firstBlock.UniqueKey] = loopStmt;
            }
            containingBlock.Statements[placeholderIndex] = loopStmt;
            _containingStatement[loopBodyBlock] = loopStmt;
            _containingStatement[loopStmt] = containingBlock;
            newCondBlockToLoopMap[loopBodyBlock.UniqueKey] = loopStmt;
            RemoveLastStatement(condBlock);
          }
        } 
      } 
    }

    /// <summary>
    /// Collects the loop for one back edge: the target and the source, then every predecessor of
    /// each newly added block. The target is never expanded, so the search cannot leave through the
    /// header. Example: edge 7→3 with edges 3→4, 4→7 and 2→3 gives {3, 4, 7}. A self loop gives
    /// only the target.
    /// </summary>
    private static System.Collections.BitArray/*!*/ FindLoopBlocks(ControlFlowGraph/*!*/ cfg, ControlFlowGraph.Arc/*!*/ backEdge) {
      int numBlocks = cfg.Blocks.Count;
      System.Collections.BitArray loopBlocks = new System.Collections.BitArray(numBlocks);
      loopBlocks[backEdge.ToBlock.Index] = true;
      if (backEdge.FromBlock != backEdge.ToBlock) {
        loopBlocks[backEdge.FromBlock.Index] = true;
        System.Collections.Generic.Stack<int>/*!*/ unprocessedN = new System.Collections.Generic.Stack<int>(numBlocks);
        unprocessedN.Push(backEdge.FromBlock.Index);
        do {
          int iCurBlock = unprocessedN.Pop();
          for (int i = 0; i < numBlocks; i++)
            if (!loopBlocks[i] && cfg[i, iCurBlock]) {
              loopBlocks[i] = true;
              unprocessedN.Push(i);
            }
        } while (unprocessedN.Count > 0);
      }
      return loopBlocks;
    }

    /// <summary>
    /// Turns each forward conditional branch that is not a loop condition into if (!cond) then
    /// else. The then part is the set of blocks reached from the fall-through, and the else part is
    /// the set reached from the branch target. Both sets are checked against the nesting built so
    /// far, and the branch is skipped when the sets cannot be wrapped as contiguous runs of the
    /// header's container.
    /// </summary>
    private void Structure2WayConditionals(TrivialHashtable /*maybe null*/ condBlockToLoopMap) {
      ControlFlowGraph/*!*/ cfg = _cfg;
      int numBlocks = cfg.Blocks.Count;
      System.Collections.BitArray/*!*/ reachableThenBlocks = new System.Collections.BitArray(numBlocks);
      System.Collections.BitArray/*!*/ reachableElseBlocks = new System.Collections.BitArray(numBlocks);
      // used only for block enumeration
      int[] reachableBitsAsInt32Array = new int[(numBlocks + 31) / 32];
      for (int n = 0; n < numBlocks; n++) {
        ControlFlowGraph.BlockInfo block = cfg.Blocks[n];
        if (block == null)
          continue;
        Branch br = block.LastStatementAsBranch;
        if (br == null || br.Condition == null) continue;
        if (condBlockToLoopMap != null && condBlockToLoopMap[block.Block.UniqueKey] != null) continue;
        ControlFlowGraph.BlockInfo tbBlock = cfg.GetBlockInfo(br.Target);
        if (tbBlock == null || tbBlock.Index <= block.Index) continue;
        ControlFlowGraph.BlockInfo endBlock = FollowingBlock(block);
        System.Collections.BitArray reachableThenBlocksMinusOuterJumps = null;
        System.Collections.BitArray reachableElseBlocksMinusOuterJumps = null;
        bool sawJumpOutOfThen = false;
        // Both reachability searches only follow edges into blocks after the header, so back edges
        // cannot pull earlier blocks into either part.
        FindForwardReachableBlocks(endBlock, block, reachableThenBlocks);
        reachableThenBlocksMinusOuterJumps = reachableThenBlocks;
        Block containingBlockOfHeader = (Block)_containingStatement[block.Block];
        // True when the branch target lies inside the header's own container.
        bool tbFollowsHeader = 
          FindContainingStatement(tbBlock, containingBlockOfHeader) != null;
        // A target outside the container must be the block that follows the container, and the
        // then part must reach the container's last block; the branch is then an if with no else
        // that runs to the container's end.
        if (!tbFollowsHeader) {
          if  (FindFollowBlock(containingBlockOfHeader) != tbBlock)
            continue; // branch target is not at following block and there is nothing we can do
          if (!reachableThenBlocks[LastBasicBlock(containingBlockOfHeader).Index])
            continue; // No else (else implicit after then) but tbBlock is not reachable from end of then
        } else {
          FindForwardReachableBlocks(tbBlock, block, reachableElseBlocks);
          // The block just before the else part must lie in the then part, otherwise there is
          // nothing between header and target to wrap.
          if (!reachableThenBlocks[PreviousBlock(FindFirstOne(reachableElseBlocks)).Index])
            continue; // head <=> {} | else {}
          System.Collections.BitArray/*!*/ reachableBlocksFromBoth = (System.Collections.BitArray)reachableThenBlocks.Clone();
          reachableBlocksFromBoth.And(reachableElseBlocks);
          reachableBlocksFromBoth.CopyTo(reachableBitsAsInt32Array, 0);
          // Disjoint parts: when the then part reaches past the target, it jumps over the else
          // part, so an else exists, trimmed to blocks inside the header's container.
          if (AllZeroes(reachableBitsAsInt32Array)) {
            if (FindLastOne(reachableThenBlocks) > tbBlock.Index) {
              sawJumpOutOfThen = true;
              reachableElseBlocksMinusOuterJumps = reachableElseBlocks;
              for (int i = LastBasicBlock(containingBlockOfHeader).Index + 1; i < numBlocks; i++)
                reachableElseBlocksMinusOuterJumps[i] = false;
            }
          } else {
            // Overlapping parts: the blocks reached from both sides come after the join, so they
            // are removed from both; whatever remains of the else part is a real else.
            System.Collections.BitArray not = reachableBlocksFromBoth.Not();
            reachableThenBlocksMinusOuterJumps = reachableThenBlocks.And(not);
            reachableElseBlocksMinusOuterJumps = reachableElseBlocks.And(not);
            reachableElseBlocksMinusOuterJumps.CopyTo(reachableBitsAsInt32Array, 0);
            if (!AllZeroes(reachableBitsAsInt32Array)) {
              sawJumpOutOfThen = true;
            }
          }
        }
        // The then part is cut at the start of the else part, or at the branch target when there
        // is no else. Example: header 3, fall-through 4 and 5, target 6 and then-reach {4, 5, 6,
        // 7} gives a then part of {4, 5}.
        for (int i = sawJumpOutOfThen ? FindFirstOne(reachableElseBlocksMinusOuterJumps) : tbBlock.Index; i < numBlocks; i++)
          reachableThenBlocksMinusOuterJumps[i] = false;
        // The wrapped range must end where the target begins. The else must start at the target's
        // container statement, or the follow block of the then part's last statement must be the
        // target.
        if (tbFollowsHeader) {
          ControlFlowGraph.BlockInfo upperBoundOfWrappingBlock;
          if (sawJumpOutOfThen) {
            upperBoundOfWrappingBlock = cfg.Blocks[FindFirstOne(reachableElseBlocksMinusOuterJumps)];
            Statement/*!*/ upperBoundOfWrappingBlockContainingStatement = FindContainingStatement(upperBoundOfWrappingBlock, containingBlockOfHeader);
            if (upperBoundOfWrappingBlockContainingStatement != tbBlock.Block &&
                EntryBasicBlock(upperBoundOfWrappingBlockContainingStatement) != tbBlock)
              continue; // funky - the else part does not start at the branch target
          } else {
            upperBoundOfWrappingBlock = cfg.Blocks[FindLastOne(reachableThenBlocksMinusOuterJumps)];
            Statement/*!*/ upperBoundOfWrappingBlockContainingStatement = FindContainingStatement(upperBoundOfWrappingBlock, containingBlockOfHeader);
            ControlFlowGraph.BlockInfo followBlock = FindFollowBlock(upperBoundOfWrappingBlockContainingStatement);
            if (followBlock != tbBlock)
              continue; // funky - wrapping block does not wrap until the end of tbBlock
          }
        }
        reachableThenBlocksMinusOuterJumps.CopyTo(reachableBitsAsInt32Array, 0);
        if (!AllZeroes(reachableBitsAsInt32Array)) {
          // Inside a do-while or while(true) body, a then part that reaches the body's last block
          // would also swallow the loop's closing block, so the branch is skipped; an else that
          // reaches it is dropped.
          if (containingBlockOfHeader != _cfg.Method.Body) {
            Statement/*!*/ containingStmtOfHeader = _containingStatement[containingBlockOfHeader];
            // check if wrapping would wrap the whole header
            if (containingStmtOfHeader.NodeType == NodeType.DoWhile || containingStmtOfHeader.NodeType == NodeType.While && ((While)containingStmtOfHeader).Condition == null) {
              ControlFlowGraph.BlockInfo lastBlockOfContainingBlock = LastBasicBlock(containingBlockOfHeader);
              if (reachableThenBlocksMinusOuterJumps[lastBlockOfContainingBlock.Index])
                continue; // wrapping would be unsound
              if (sawJumpOutOfThen && reachableElseBlocksMinusOuterJumps[lastBlockOfContainingBlock.Index])
                sawJumpOutOfThen = false;
            }
          }
          int startIndexInParent = -1;
          int endIndexInParent = -1;
          int thenStartIndexInParent, thenEndIndexInParent;
          if (CanWrapInBlock(reachableThenBlocksMinusOuterJumps, containingBlockOfHeader, out thenStartIndexInParent, out thenEndIndexInParent)) {
            // An else is kept only if it can be wrapped and begins at the statement right after
            // the then part.
            if (sawJumpOutOfThen)
              if (!CanWrapInBlock(reachableElseBlocksMinusOuterJumps, containingBlockOfHeader, out startIndexInParent, out endIndexInParent) ||
                  Utils.IndexOfFollowingStatement(containingBlockOfHeader, thenEndIndexInParent) != startIndexInParent)
                sawJumpOutOfThen = false;
            Block elseBlock = null;
            int elsePlaceholderIndex;
            // The else is wrapped first and keeps null slots outside its range, so the indices
            // computed for the then part, which come earlier, stay valid.
            if (sawJumpOutOfThen)
              elseBlock = WrapInBlock(containingBlockOfHeader, startIndexInParent, endIndexInParent, true, false, out elsePlaceholderIndex);
            int indexInParent;
            Block/*!*/ thenBlock = WrapInBlock(containingBlockOfHeader, thenStartIndexInParent, thenEndIndexInParent, true, out indexInParent);
            // The fall-through runs when the branch is not taken, so the then part is guarded by
            // the negated condition.
            If/*!*/ ifStmt = new If(Utils.Negate(br.Condition), thenBlock, elseBlock);
            containingBlockOfHeader.Statements[indexInParent] = ifStmt;
            _containingStatement[ifStmt] = containingBlockOfHeader;
            _containingStatement[thenBlock] = ifStmt;
            // Without an else the header's branch is removed; in both cases the edge from header
            // to target is dropped.
            if (sawJumpOutOfThen)
              _containingStatement[elseBlock] = ifStmt;
            else
              RemoveLastStatement(block);
            cfg[block, tbBlock] = false;
          }
        } else {
          // With an empty then part, the branch is replaced by an if with neither part.
          If /*!*/ ifStmt = new If(Utils.Negate(br.Condition), null, null);
          ReplaceBranch(block, ifStmt);
        }
      }
    }

    /// <summary>
    /// Fills reachableSet with the blocks reachable from startBlock through edges into blocks after
    /// afterBlock. Exception flow has no edges, so for each handler whose try starts in a reached
    /// block, the filter and handler blocks are searched as well.
    /// </summary>
    private void FindForwardReachableBlocks(ControlFlowGraph.BlockInfo startBlock, ControlFlowGraph.BlockInfo afterBlock,
      System.Collections.BitArray/*!*/ reachableSet) {
      reachableSet.SetAll(false);
      FindForwardReachableBlocks_rec(startBlock.Index, afterBlock.Index, reachableSet);
      ExceptionHandlerList eHandlers = _cfg.Method.ExceptionHandlers;
      if (eHandlers != null) {
        for (int i = eHandlers.Count - 1; i >= 0; i--) {
          ExceptionHandler/*!*/ eh = eHandlers[i];
          if (reachableSet[(_cfg.GetBlockInfo(eh.TryStartBlock)).Index]) {
            if (eh.FilterExpression!=null)
              FindForwardReachableBlocks_rec(_cfg.GetBlockInfo(eh.FilterExpression).Index, afterBlock.Index, reachableSet);
            FindForwardReachableBlocks_rec(_cfg.GetBlockInfo(eh.HandlerStartBlock).Index, afterBlock.Index, reachableSet);
          }
        }
      }
    }

    /// <summary>
    /// Depth-first, marking before recursing, so each block is expanded once and cycles end.
    /// </summary>
    private void FindForwardReachableBlocks_rec(int iCurBlock, int iAfterBlock, System.Collections.BitArray/*!*/ reachableSet) {
      reachableSet[iCurBlock] = true;
      for (int i = iAfterBlock + 1; i < _cfg.Blocks.Count; i++)
        if (_cfg[iCurBlock, i]) {
          if (!reachableSet[i])
            FindForwardReachableBlocks_rec(i, iAfterBlock, reachableSet);
        }
    }

    /// <summary>
    /// Wraps try ranges and handler clauses into Try statements. Consecutive handlers with the same
    /// BlockAfterTryEnd share one Try. The try range runs from the try start block to the block
    /// before BlockAfterTryEnd, inside the nearest block that contains both ends.
    /// </summary>
    private void StructureExceptionHandlers() {
      ControlFlowGraph/*!*/ cfg = _cfg;
      ExceptionHandlerList eHandlers = cfg.Method.ExceptionHandlers;
      if (eHandlers != null) {
        Try try0 = null;
        Block blockAfterTryEnd = null;
        Block containingBlock = null;
        for (int i = 0; i < eHandlers.Count; i++) {
          ExceptionHandler/*!*/ eh = eHandlers[i];
          if (try0 == null || eh.BlockAfterTryEnd != blockAfterTryEnd) {
            try0 = new Try();
            blockAfterTryEnd = eh.BlockAfterTryEnd;
            Block prevBlock = (PreviousBlock(cfg.GetBlockInfo(eh.BlockAfterTryEnd))).Block;
            containingBlock = FindCommonContainingBlock(eh.TryStartBlock, prevBlock);
            int placeholderIndex;
            Block tryBlock = WrapInBlock(containingBlock, 
              FindContainingStatement(eh.TryStartBlock, containingBlock), 
              FindContainingStatement(prevBlock, containingBlock), 
              true, out placeholderIndex);
            try0.TryBlock = tryBlock;
            _containingStatement[tryBlock] = try0;
            containingBlock.Statements[placeholderIndex] = try0;
            _containingStatement[try0] = containingBlock;
          }
          // Each clause spans from its handler start block to the block before
          // BlockAfterHandlerEnd. It is removed from the container without a placeholder and
          // parented to the Try.
          ControlFlowGraph.BlockInfo lastHBlock = PreviousBlock(cfg.GetBlockInfo(eh.BlockAfterHandlerEnd));
          int hStart, hEnd;
          if (lastHBlock != null && CanWrapInBlock(_cfg.GetBlockInfo(eh.HandlerStartBlock), lastHBlock, containingBlock, out hStart, out hEnd)) {
            int placeholderIndex;
            Block clause = WrapInBlock(containingBlock, hStart, hEnd, false, false, out placeholderIndex);
            _containingStatement[clause] = try0;
            switch (eh.HandlerType) {
              case NodeType.Filter:
                break;
              case NodeType.Catch:
                if (try0.Catchers == null)
                  try0.Catchers = new CatchList(2);
                Catch/*!*/ catcher = new Catch(clause, null, eh.FilterType);
                Statement firstStmtOfClause = eh.HandlerStartBlock.Statements[0];
                bool isReturnPopStmt = false;
                // The caught exception arrives on the stack. A first statement local = pop makes
                // that local the catch variable, named ex, and a bare pop is just dropped; both
                // are removed. Otherwise the first pop in that statement is replaced by a new
                // local named ex of the catch type.
                switch (firstStmtOfClause.NodeType) {
                  case NodeType.AssignmentStatement:
                    AssignmentStatement/*!*/ assgnStmt = (AssignmentStatement)firstStmtOfClause;
                    if (assgnStmt.Target.NodeType == NodeType.Local && IsPop(assgnStmt.Source)) {
                      // Decompile statements like push | local.x = pop()
                      catcher.Variable = assgnStmt.Target;
                      ((Local)catcher.Variable).Name = new Identifier("ex");
                      isReturnPopStmt = true;
                    }
                    break;
                  case NodeType.ExpressionStatement:
                    if (((ExpressionStatement)firstStmtOfClause).Expression.NodeType == NodeType.Pop)
                      isReturnPopStmt = true;
                    break;
                }
                if (isReturnPopStmt)
                  RemoveStatement(eh.HandlerStartBlock.Statements, 0);
                else
                  _popVisitor.VisitFirstPopInReverseEvalOrder(firstStmtOfClause, () => { 
                    catcher.Variable = new Local(new Identifier("ex"), catcher.Type);
                    return catcher.Variable; });
                try0.Catchers.Add(catcher);
                _containingStatement[catcher] = try0;
                break;
              case NodeType.FaultHandler:
                if (try0.FaultHandlers == null)
                  try0.FaultHandlers = new FaultHandlerList(1);
                FaultHandler/*!*/ faultHandler = new FaultHandler(clause);
                try0.FaultHandlers.Add(faultHandler);
                _containingStatement[faultHandler] = try0;
                break;
              case NodeType.Finally:
                Finally/*!*/ finallyClause = new Finally(clause);
                try0.Finally = finallyClause;
                _containingStatement[finallyClause] = try0;
                break;
            }
          }
        }
      }
    }

    /// <summary>
    /// Moves the statements of the next live block into firstBlock, nulls that block in both lists,
    /// and moves its outgoing edges onto firstBlock. Callers remove any trailing branch of
    /// firstBlock beforehand.
    /// </summary>
    private void MergeWithFollowingBlock(ControlFlowGraph.BlockInfo firstBlock) {
      ControlFlowGraph/*!*/ cfg = _cfg;
      ControlFlowGraph.BlockInfo/*!*/ fallThroughBlock = FollowingBlock(firstBlock);
      Utils.InsertStatements(firstBlock.Statements, fallThroughBlock.Statements);
      cfg.Blocks[fallThroughBlock.Index] = null;
      cfg.Method.Body.Statements[fallThroughBlock.Index] = null;
      cfg[firstBlock, fallThroughBlock] = false;
      for (int j = cfg.Blocks.Count - 1; j >= 0 ; j--)
        if (cfg[fallThroughBlock.Index, j]) {
          cfg[firstBlock.Index, j] = true;
          cfg[fallThroughBlock.Index, j] = false;
        }
    }

    /// <summary>
    /// When the third-last block ends with an unconditional branch, has an edge to the next slot,
    /// and that slot has exactly one predecessor, the branch is dropped and the two blocks merged.
    /// </summary>
    private void EliminateBranchToReturnBlock() {
      ControlFlowGraph/*!*/ cfg = _cfg;
      int numBlocks = cfg.Blocks.Count;
      if (numBlocks >= 3) {
        int last3rd = numBlocks - 3;
        if (cfg[last3rd, last3rd + 1]) { // block before the last block is succ of block before that
          ControlFlowGraph.BlockInfo/*!*/ block = cfg.Blocks[last3rd];
          Branch br = block.LastStatementAsBranch;
          if (br != null && br.Condition == null && cfg.CountPredecessors(last3rd + 1) == 1) {
            RemoveLastStatement(block);
            MergeWithFollowingBlock(block);
          }
        }
      }
    }

    /// <summary>
    /// Handles the jumps left after structuring. An endfinally whose block already flows to the end
    /// of its try is dropped. A jump to the block that follows anyway is removed. Inside a loop, a
    /// jump to the loop entry becomes continue and a jump to the loop's follow block becomes exit,
    /// each wrapped in an if when conditional. Targets of all other branches and of every switch
    /// are collected.
    /// </summary>
    private void EliminateRemainingBranches(TrivialHashtable /*maybe null*/ condBlockToLoopMap, out System.Collections.Generic.List<Block> remainingBranchTargets) {
      remainingBranchTargets = null;
      ControlFlowGraph/*!*/ cfg = _cfg;
      int numBlocks = cfg.Blocks.Count;
      for (int n = 0; n < numBlocks; n++) {
        ControlFlowGraph.BlockInfo block = cfg.Blocks[n];
        if (block == null) continue;
        Statement lastStatement = block.LastStatement;
        if (lastStatement == null)
          continue;
        switch (lastStatement.NodeType) {
          case NodeType.EndFinally:
            Statement/*!*/ containingStmt = block.Block;
            do {
              containingStmt = _containingStatement[containingStmt];
            } while (containingStmt.NodeType != NodeType.Try);
            // Walks up to the enclosing Try; the endfinally is removed only when the finally's
            // follow block equals the Try's follow block.
            ControlFlowGraph.BlockInfo afterFinallyBlock = FindFollowBlock(block.Block);
            ControlFlowGraph.BlockInfo afterTryFinally = FindFollowBlock(containingStmt);
            if (afterFinallyBlock != afterTryFinally) { // block falls into the surround try-etc. - not sure why this happens
              continue;
            }
            // Remove the endfinally.  
            RemoveLastStatement(block);
            break;
          case NodeType.Branch:
            Branch br = (Branch)lastStatement;
            ControlFlowGraph.BlockInfo tbBlock = cfg.GetBlockInfo(br.Target);
            if (tbBlock == null) {
              continue; // funky branch instruction
            }
            if (condBlockToLoopMap != null && condBlockToLoopMap[block.Block.UniqueKey] != null) {
              continue; // this block is the condition test of a loop, nothing to do
            }
            // An unconditional jump to the block that follows its own statement anyway has no
            // effect, so it is removed.
            if (br.Condition == null && FindFollowBlock(block.Block) == tbBlock) {
              // this blocks always falls into the next block, eliminate the jump
              RemoveLastStatement(block);
              continue;
            }
            Statement/*?*/ containingLoop = FindContainingLoop(block.Block);
            if (containingLoop != null) {
              Statement/*?*/ continueExitStmt = null;
              if (tbBlock == EntryBasicBlock(containingLoop))
                if (br.Condition == null)
                  continueExitStmt = new Continue();
                else {
                  StatementList stmts = new StatementList(1);
                  stmts.Add(new Continue());
                  continueExitStmt = new If(br.Condition, new Block(stmts), null);
                }
              else if (tbBlock == FindFollowBlock(containingLoop))
                if (br.Condition == null)
                  continueExitStmt = new Exit();
                else {
                  StatementList stmts = new StatementList(1);
                  stmts.Add(new Exit());
                  continueExitStmt = new If(br.Condition, new Block(stmts), null);
                }
              if (continueExitStmt != null) {
                ReplaceBranch(block, continueExitStmt);
                continue;
              }
            }
            // A branch that could not be expressed structurally keeps its target for the
            // declaration step.
            if (remainingBranchTargets == null)
              remainingBranchTargets = new System.Collections.Generic.List<Block>(3);
            remainingBranchTargets.Add(tbBlock.Block);
            break;
          case NodeType.SwitchInstruction:
            if (remainingBranchTargets == null)
              remainingBranchTargets = new System.Collections.Generic.List<Block>(3);
            SwitchInstruction/*!*/ sInstr = (SwitchInstruction)lastStatement;
            for (int i = 0; i < sInstr.Targets.Count; i++) {
              remainingBranchTargets.Add(sInstr.Targets[i]);
            }
            break;
        }
      }
    }
		#endregion

    #region misc. helper methods
    /// <summary>
    /// Returns the direct child of containingBlock that holds the basic block, walking up the
    /// parent map; null when the body is reached without meeting containingBlock.
    /// </summary>
    private Statement/*?*/ FindContainingStatement(ControlFlowGraph.BlockInfo basicBlock, Block containingBlock) {
      Statement st = basicBlock.Block;
      while (true) {
        Statement nextSt = _containingStatement[st];
        if (nextSt == null)
          return null;
        else if (nextSt == containingBlock)
          return st;
        else
          st = nextSt;
      }
    }

    private Statement/*?*/ FindContainingStatement(Block/*!*/ basicBlock, Block containingBlock) {
      return FindContainingStatement(_cfg.GetBlockInfo(basicBlock), containingBlock);
    }

    /// <summary>
    /// Direct parent from the shared map; null for the method body.
    /// </summary>
    internal Statement ContainingStatement(Statement/*!*/ st) {
      return _containingStatement[st];
    }

    /// <summary>
    /// Nearest ancestor that is a Block; the result is null once the body's null parent is reached.
    /// </summary>
    internal Block/*!*/ ContainingBlock(Statement/*!*/ st) {
      st = _containingStatement[st];
      while (st != null && st.NodeType != NodeType.Block)
        st = _containingStatement[st];
      return (Block)st;
    }

    /// <summary>
    /// For each block enclosing st1, from the innermost outward, checks whether it is also an
    /// ancestor of st2; the first such block is returned.
    /// </summary>
    private Block/*!*/ FindCommonContainingBlock(Statement/*!*/ st1, Statement/*!*/ st2) {
      Statement/*?*/ cb1 = st1;
      while (true) {
        cb1 = ContainingBlock(cb1);
      Statement/*?*/ cb2 = st2;
      do {
        Statement/*?*/ nextSt = _containingStatement[cb2];
        if (nextSt == cb1)
          return (Block)cb1;
        cb2 = nextSt;
      } while (cb2 != null);
      }
    }

    /// <summary>
    /// Block where control goes once stmt finishes. It is the next statement's entry when stmt is
    /// not last in its container. Otherwise it comes from the owning statement: a while's condition
    /// block, or a while(true) body's entry. Do-while yields null, and if, try and handler clauses
    /// defer to their own follow block.
    /// </summary>
    private ControlFlowGraph.BlockInfo/*?*/ FindFollowBlock(Statement/*!*/ stmt) {
      Statement stCont;
      if (stmt.NodeType == NodeType.Block && _cfg.TryGetBlockInfo((Block)stmt) == null)
        stCont = _containingStatement[stmt];
      else {
        Block/*!*/ blCont = (Block)_containingStatement[stmt];
        if (LastStatement(blCont) != stmt)
          return EntryBasicBlock(NextStatement(blCont, stmt));
        stCont = _containingStatement[blCont];
      }
      switch (stCont.NodeType) {
        case NodeType.For:
        case NodeType.While:
          While/*!*/ whileStmt = (While)stCont;
          if (whileStmt.Condition != null)
            return GetWhileCondBlock(whileStmt);
          else
            return EntryBasicBlock(whileStmt.Body);
        case NodeType.DoWhile:
          return null;
        case NodeType.If:
        case NodeType.Try:
        case NodeType.Filter:
        case NodeType.Catch:
        case NodeType.FaultHandler:
        case NodeType.Finally:
          return FindFollowBlock(stCont);
      }
      throw new ArgumentException();
    }

    private ControlFlowGraph.BlockInfo FindFollowBlock(ControlFlowGraph.BlockInfo/*!*/ block) {
      return FindFollowBlock(block.Block);
    }

    /// <summary>
    /// First basic block executed by a statement, found by descending into its first statement or
    /// loop body; For yields null and unlisted kinds throw.
    /// </summary>
    private ControlFlowGraph.BlockInfo/*!*/ EntryBasicBlock(Statement/*!*/ stmt) {
      switch (stmt.NodeType) {
        case NodeType.Block:
          ControlFlowGraph.BlockInfo/*?*/ block = _cfg.TryGetBlockInfo((Block)stmt);
          if (block == null) {
            Statement/*!*/ st = ((Block)stmt).Statements[0];
            block = EntryBasicBlock(st);
          }
          return block;
        case NodeType.For:
          return null;
        case NodeType.While:
          While/*!*/ whileStmt = (While)stmt;
          if (whileStmt.Condition == null) {
            return EntryBasicBlock(whileStmt.Body);
          }
          return GetWhileCondBlock(whileStmt);
        case NodeType.DoWhile:
          return EntryBasicBlock(((DoWhile)stmt).Body);
        case NodeType.Try:
          return EntryBasicBlock(((Try)stmt).TryBlock);
      }
      throw new InvalidOperationException();
    }

    /// <summary>
    /// Last basic block laid out for a statement: the else part of an if when present, otherwise
    /// the then part. A while with a condition ends at its condition block. A Try ends at the
    /// highest-index end among its last catch, filter, fault and finally clauses, so a Try with
    /// none of these yields null.
    /// </summary>
    private ControlFlowGraph.BlockInfo/*?*/ LastBasicBlock(Statement/*!*/ stmt) {
      switch (stmt.NodeType) {
        case NodeType.Block:
          ControlFlowGraph.BlockInfo/*?*/ block;
          block = _cfg.TryGetBlockInfo((Block)stmt);
          if (block == null) {
            Statement/*!*/ st = LastStatement((Block)stmt);
            block = LastBasicBlock(st);
          }
          return block;
        case NodeType.If:
          If/*!*/ ifStmt = (If)stmt;
          return LastBasicBlock(ifStmt.FalseBlock == null ? ifStmt.TrueBlock : ifStmt.FalseBlock);
        case NodeType.For:
        case NodeType.While:
          While/*!*/ whileStmt = (While)stmt;
          if (whileStmt.Condition == null) {
            return LastBasicBlock(whileStmt.Body);
          }
          return GetWhileCondBlock(whileStmt);
        case NodeType.DoWhile:
          return LastBasicBlock(GetLoopBody(stmt));
        case NodeType.Try:
          ControlFlowGraph.BlockInfo/*?*/ endBlock = null;
          Try/*!*/ try0 = (Try)stmt;
          if (try0.Catchers != null) {
            ControlFlowGraph.BlockInfo/*?*/ eb = LastBasicBlock(try0.Catchers[try0.Catchers.Count-1].Block);
            if (endBlock == null || eb.Index > endBlock.Index) endBlock = eb;
          }
          if (try0.Filters != null) {
            ControlFlowGraph.BlockInfo/*?*/ eb = LastBasicBlock(try0.Filters[try0.Filters.Count-1].Block);
            if (endBlock == null || eb.Index > endBlock.Index) endBlock = eb;
          }
          if (try0.FaultHandlers != null) {
            ControlFlowGraph.BlockInfo/*?*/ eb = LastBasicBlock(try0.FaultHandlers[try0.FaultHandlers.Count-1].Block);
            if (endBlock == null || eb.Index > endBlock.Index) endBlock = eb;
          }
          if (try0.Finally != null) {
            ControlFlowGraph.BlockInfo/*?*/ eb = LastBasicBlock(try0.Finally.Block);
            if (endBlock == null || eb.Index > endBlock.Index) endBlock = eb;
          }
          return endBlock;
      }
      throw new InvalidOperationException();
    }

    /// <summary>
    /// StructureLoops leaves the condition block right after the while body, so it is the first
    /// live block after the body's last basic block.
    /// </summary>
    private ControlFlowGraph.BlockInfo GetWhileCondBlock(Statement whileLoop) {
      While/*!*/ whileStmt = (While)whileLoop;
      ControlFlowGraph.BlockInfo/*?*/ lastBodyBlock = LastBasicBlock(whileStmt.Body);
      return FollowingBlock(lastBodyBlock);
    }

    /// <summary>
    /// Merges a conditional branch with a following block that holds only another conditional
    /// branch and has no other predecessor. if (a) goto T; if (b) goto T becomes if (a || b) goto
    /// T. if (a) goto E; if (b) goto T; E: becomes if (!a &amp;&amp; b) goto T. The merged block is
    /// nulled and the edges moved, and the scan repeats until nothing changes.
    /// </summary>
    private bool CombineConditionalBranches(int iStartBlock, int iEndBlock) {
      ControlFlowGraph/*!*/ cfg = _cfg;
      bool anyChange = false;
      bool somethingChanged;
      do {
        somethingChanged = false;
        for (int n = iStartBlock; n < iEndBlock; n++) {
          ControlFlowGraph.BlockInfo block = cfg.Blocks[n];
          if (block == null) continue;
          Branch branch = block.LastStatementAsBranch;
          if (branch == null || branch.Condition == null) continue;
          ControlFlowGraph.BlockInfo fallthruBlock = FollowingBlock(n);
          if (fallthruBlock == null) continue;
          if (fallthruBlock.Index > iEndBlock) continue;
          if (cfg.CountPredecessors(fallthruBlock.Index) != 1) continue;
          if (fallthruBlock.Statements.Count != 1) continue;
          Branch fallthruBranch = fallthruBlock.LastStatementAsBranch;
          if (fallthruBranch == null || fallthruBranch.Condition == null) continue;
          ControlFlowGraph.BlockInfo endBlock = FollowingBlock(fallthruBlock.Index);
          ControlFlowGraph.BlockInfo tbBlock = cfg.GetBlockInfo(fallthruBranch.Target);
          bool done = false;
          if (fallthruBranch.Target == branch.Target) {
            done = true;
            branch.Condition = new BinaryExpression(branch.Condition, fallthruBranch.Condition, NodeType.LogicalOr, CoreSystemTypes.Boolean);
          } else {
            // When the first branch does not go to the block after the pair, that block must start
            // with an unconditional jump to the first branch's target, so falling into it still
            // reaches that target; the header's direct edge there is dropped.
            if (branch.Target != endBlock.Block) {
              Branch last2Br = endBlock.Statements[0] as Branch;
              if (last2Br == null || last2Br.Condition != null || branch.Target != last2Br.Target) continue;
              done = true;
              Branch endBr = (Branch)endBlock.Statements[0];
              ControlFlowGraph.BlockInfo/*!*/ destBlock = cfg.GetBlockInfo(endBr.Target);
              cfg[block, destBlock] = false;
            }
            done = true;
            branch.Condition = new BinaryExpression(Utils.Negate(branch.Condition), fallthruBranch.Condition, NodeType.LogicalAnd, CoreSystemTypes.Boolean);
            branch.Target = fallthruBranch.Target;
            cfg[block, tbBlock] = true;
          }
          // The single-statement block is removed from the graph and the body, and the header now
          // falls into endBlock and branches to the second target.
          if (done) {
            cfg[block, fallthruBlock] = false;
            cfg[fallthruBlock, endBlock] = false;
            cfg[block, endBlock] = true;
            cfg[fallthruBlock, tbBlock] = false;
            cfg.Blocks[fallthruBlock.Index] = null;
            Block body = cfg.Method.Body;
            body.Statements[Utils.IndexOf(fallthruBlock.Block, body)] = null;
            somethingChanged = true;
          }
        }
        if (somethingChanged) anyChange = true;
      } while (somethingChanged);
      return anyChange;
    }

    private ControlFlowGraph.BlockInfo/*?*/ FollowingBlock(Block afterBlock) {
    	return FollowingBlock(_cfg.GetBlockInfo(afterBlock).Index);
    }

    private ControlFlowGraph.BlockInfo/*!*/ FollowingBlock(ControlFlowGraph.BlockInfo/*!*/ afterBlock) {
      return FollowingBlock(afterBlock.Index);
    }

    /// <summary>
    /// Next live block after iAfter, skipping null slots; null at the end.
    /// </summary>
    private ControlFlowGraph.BlockInfo/*?*/ FollowingBlock(int iAfter) {
      int numBlocks = _cfg.Blocks.Count;
      ControlFlowGraph.BlockInfo/*?*/ following = null;
      int iBlock = iAfter+1;
      while (iBlock < numBlocks && (following = _cfg.Blocks[iBlock]) == null)
        iBlock++;
      return following;
    }
    
    /// <summary>
    /// Nearest live block before iBefore, skipping null slots; null at the start.
    /// </summary>
    private ControlFlowGraph.BlockInfo/*?*/ PreviousBlock(int iBefore) {
      ControlFlowGraph.BlockInfo/*?*/ last = null;
      int iBlock = iBefore-1;
      while (iBlock >= 0 && (last = _cfg.Blocks[iBlock]) == null)
        iBlock--;
      return last;
    }

    private ControlFlowGraph.BlockInfo/*?*/ PreviousBlock(ControlFlowGraph.BlockInfo/*!*/ block) {
      return PreviousBlock(block.Index);
    }

    /// <summary>
    /// The set must form one run of live blocks: a live block between the first and last set bits
    /// that is not in the set means the flow is disconnected. Example: {4, 6} fails while block 5
    /// exists and passes once slot 5 is null.
    /// </summary>
    private bool CanWrapInBlock(System.Collections.BitArray/*!*/ blocks, Block/*!*/ containingBlock, out int iStartInContainingBlock, out int iEndInContainingBlock) {
      iStartInContainingBlock = iEndInContainingBlock = -1;
      int iFirstBlock = FindFirstOne(blocks);
      int iLastBlock = FindLastOne(blocks);
      if (iFirstBlock == -1)
        return false;
      for (int i = iFirstBlock+1; i < iLastBlock; i++) {
        if (!blocks[i] && _cfg.Blocks[i] != null)
          return false; // disconnected flow
      }
      return CanWrapInBlock(_cfg.Blocks[iFirstBlock], _cfg.Blocks[iLastBlock], containingBlock, out iStartInContainingBlock, out iEndInContainingBlock);
    }

    /// <summary>
    /// Maps both blocks to their direct children in containingBlock and returns those children's
    /// indices; false when either block lies outside it.
    /// </summary>
    private bool CanWrapInBlock(ControlFlowGraph.BlockInfo/*!*/ firstBlock, ControlFlowGraph.BlockInfo/*!*/ lastBlock, Block/*!*/ containingBlock, out int iStartInContainingBlock, out int iEndInContainingBlock) {
      iStartInContainingBlock = iEndInContainingBlock = -1;
      Statement firstStatement = FindContainingStatement(firstBlock, containingBlock);
      if (firstStatement == null)
        return false;
      Statement lastStatement = FindContainingStatement(lastBlock, containingBlock);
      if (lastStatement == null)
        return false;
      iStartInContainingBlock = Utils.IndexOf(firstStatement, containingBlock);
      iEndInContainingBlock = Utils.IndexOf(lastStatement, containingBlock, iStartInContainingBlock);
      return true;
    }

    private Block/*!*/ WrapInBlock(Block/*!*/ containingBlock, Statement/*!*/ fromStatement, Statement/*!*/ toStatement, bool leavePlaceholderInContainingBlock, out int iPlaceholder) {
      return WrapInBlock(containingBlock, fromStatement, toStatement, false, leavePlaceholderInContainingBlock, out iPlaceholder);
    }

    private Block/*!*/ WrapInBlock(Block/*!*/ containingBlock, Statement/*!*/ fromStatement, Statement/*!*/ toStatement, bool leaveNullStatementsInContainingBlock, bool leavePlaceholderInContainingBlock, out int iPlaceholder) {
      int iFrom = Utils.IndexOf(fromStatement, containingBlock);
      int iTo = Utils.IndexOf(toStatement, containingBlock.Statements, iFrom);
      return WrapInBlock(containingBlock, iFrom, iTo, leaveNullStatementsInContainingBlock, leavePlaceholderInContainingBlock, out iPlaceholder);
    }

    private Block/*!*/ WrapInBlock(Block/*!*/ containingBlock, int fromStatement, int toStatement, bool leavePlaceholderInContainingBlock, out int iPlaceholder) {
      return WrapInBlock(containingBlock, fromStatement, toStatement, false, leavePlaceholderInContainingBlock, out iPlaceholder);
    }

    /// <summary>
    /// Rebuilds the container's list: statements outside the range stay, and those inside move to
    /// the new block with their parent updated. A null placeholder is left where the range began,
    /// and its index is returned for the caller to fill. Null slots are dropped unless asked to be
    /// kept. Example: [A, null, B, C, D] with range 2 to 3 gives [A, null, D] with placeholder 1,
    /// and the wrapped block [B, C].
    /// </summary>
    private Block/*!*/ WrapInBlock(Block/*!*/ containingBlock, int fromStatement, int toStatement, bool leaveNullStatementsInContainingBlock, bool leavePlaceholderInContainingBlock, out int iPlaceholder) {
      iPlaceholder = -1;
      StatementList/*!*/ oldStmts = containingBlock.Statements;
      StatementList/*!*/ newStmts = new StatementList(oldStmts.Count - (toStatement - fromStatement));
      containingBlock.Statements = newStmts;
      Block wrappedBlock = new Block(new StatementList(toStatement - fromStatement + 1));
      for (int i = 0; i < oldStmts.Count; i++) {
        if (leavePlaceholderInContainingBlock && i == fromStatement) {
          iPlaceholder = newStmts.Count;
          newStmts.Add(null);
        }
        Statement stmt = oldStmts[i];
        if (stmt != null || leaveNullStatementsInContainingBlock)
          if (i < fromStatement || i > toStatement)
            newStmts.Add(stmt);
          else {
            if (stmt != null) {
              wrappedBlock.Statements.Add(stmt);
              _containingStatement[stmt] = wrappedBlock;
            }
          }
      }
      return wrappedBlock;
    }
    #endregion
    #region recovering anonymous delegates
    /// <summary>
    /// Replaces the cached-delegate pattern with the anonymous function itself. Block n tests the
    /// cache and jumps to n+2, block n+1 stores the function into the cache, and block n+2 uses it.
    /// The use receives the function, the field cache is deleted, and blocks n and n+2 are merged.
    /// </summary>
    internal void RecoverAnonymousDelegates() {
      _delegateConstructs2ANFs.VisitMethod(_cfg.Method);
      System.Collections.Generic.List<Local>/*?*/ localDelegateCaches = null;
      if (_delegateConstructs2ANFs.HasClosureObjects)
        RecoverCapturedParametersAndLocals();
      StatementList statements = _cfg.Method.Body.Statements;
      // Walks downward, so merges at higher indices do not shift the slots still to be examined.
      for (int n = statements.Count-3; n >= 0; n--) {
        ControlFlowGraph.BlockInfo/*?*/ srcBlock = _cfg.Blocks[n];
        if (srcBlock == null)
          continue;
        Branch/*?*/ br = srcBlock.LastStatementAsBranch;
        if (br == null) continue;
        Expression/*?*/ delegateCache;
        if ((delegateCache = br.Condition) == null) continue;
        Field/*?*/ delegateCacheField = null;
        Local/*?*/ localDelegateCache = null;
        Expression/*?*/ deleagateCacheExpr = null;
        // Only a static field of delegate type accepted by Utils.IsCompilerGenerated, or a local
        // of delegate type, counts as a cache.
        if (delegateCache.NodeType == NodeType.MemberBinding) {
          MemberBinding/*!*/ mb = (MemberBinding)delegateCache;
          if (mb.TargetObject == null && mb.BoundMember.NodeType == NodeType.Field) {
            delegateCacheField = (Field)mb.BoundMember;
            if (delegateCacheField.Type.NodeType == NodeType.DelegateNode && Utils.IsCompilerGenerated(delegateCacheField))
              deleagateCacheExpr = mb;
          }
        }
        else if (delegateCache.NodeType == NodeType.Local) {
          localDelegateCache = (Local)delegateCache;
          if (localDelegateCache.Type.NodeType == NodeType.DelegateNode)
            deleagateCacheExpr = localDelegateCache;
        }
        if (deleagateCacheExpr == null) continue;

        // The branch must skip exactly the one assignment block.
        ControlFlowGraph.BlockInfo/*!*/ falsePartBlock = _cfg.GetBlockInfo(br.Target);
        if (falsePartBlock.Index != n + 2) continue;
        ControlFlowGraph.BlockInfo/*!*/ truePartBlock = _cfg.Blocks[n + 1];
        AnonymousNestedFunction/*?*/ anf = GetANF(truePartBlock, deleagateCacheExpr);
        if (anf == null) continue;

        if (_delegateCacheSubstitutor == null) _delegateCacheSubstitutor = new DelegateCacheSubstitutor();
        _delegateCacheSubstitutor.Substitute(falsePartBlock.Statements[0], deleagateCacheExpr, anf);
        if (delegateCacheField != null) Utils.DeleteMember(delegateCacheField);
        if (localDelegateCache != null) {
          if (localDelegateCaches == null) localDelegateCaches = new System.Collections.Generic.List<Local>(2);
          localDelegateCaches.Add(localDelegateCache);
        }
        // Drops the assignment block and the header's conditional branch, then merges the header
        // with the use block.
        _cfg[srcBlock, truePartBlock] = false;
        _cfg[truePartBlock, falsePartBlock] = false;
        _cfg.Blocks[n + 1] = null;
        statements[n + 1] = null;
        srcBlock.Statements.Count -= 1;
        MergeWithFollowingBlock(srcBlock);
      }

      // Assignments to the local caches are now dead, so they are removed from every block.
      if (localDelegateCaches != null)
        ProcessAllBasicBlocks(new BlockDecompileDelegate(
          delegate(StatementList blockStmts) {
            for (int i = blockStmts.Count - 1; i >= 0; i--) {
              Statement stmt = blockStmts[i];
              if (stmt.NodeType == NodeType.AssignmentStatement) {
                AssignmentStatement assignment = (AssignmentStatement)stmt;
                if (assignment.Target.NodeType == NodeType.Local && localDelegateCaches.Contains(assignment.Target as Local))
                  RemoveStatement(blockStmts, i);
              }
            }
            return true;
          }
        ));
    }

    /// <summary>
    /// Finds closure objects created into locals and the writes into their fields. Each field is
    /// mapped to the parameter it copies, or to a new CapturedLocal. Reads of those fields are then
    /// replaced through that map, and the closure types are deleted.
    /// </summary>
    private void RecoverCapturedParametersAndLocals() {
      StatementList statements = _cfg.Method.Body.Statements;
      System.Collections.Generic.List<Local>/*!*/ localsToDelete = new System.Collections.Generic.List<Local>(2);
      System.Collections.Generic.Dictionary<Field, Variable>/*!*/ fields = new System.Collections.Generic.Dictionary<Field, Variable>(8);
      for (int i = 0; i < statements.Count; i++) {
        Block block = (Block)statements[i];
        if (block == null) continue;
        for (int j = 0; j < block.Statements.Count; j++) {
          Statement/*!*/ stmt = block.Statements[j];
          if (stmt.NodeType == NodeType.AssignmentStatement) {
            AssignmentStatement assStmt = (AssignmentStatement)stmt;
            switch (assStmt.Target.NodeType) {
              case NodeType.Local:
                // track closure usage temporaries
                if (assStmt.Source.NodeType == NodeType.Construct &&
                    Utils.IsCompilerGenerated(assStmt.Source.Type) && assStmt.Source.Type.DeclaringType == _cfg.Method.DeclaringType) {
                  Local/*!*/ tempLocal = (Local)assStmt.Target;
                  localsToDelete.Add(tempLocal);
                  // j-- after the call sets j back so the loop's increment revisits the slot that
                  // now holds the next statement.
                  RemoveStatement(block.Statements, j--);  // Back up 'n' to point at the next statement.
                }
                break;
              case NodeType.MemberBinding:
                MemberBinding/*!*/ fieldBinding;
                fieldBinding = (MemberBinding)assStmt.Target;
                if (fieldBinding.BoundMember.NodeType != NodeType.Field || fieldBinding.TargetObject == null     ) break;
                // A field write counts when it goes through a recorded closure local, or through a
                // stack pop into a field whose declaring type Utils.IsCompilerGenerated accepts.
                if ((fieldBinding.TargetObject.NodeType == NodeType.Local && localsToDelete.Contains((Local)fieldBinding.TargetObject) || fieldBinding.TargetObject.NodeType == NodeType.Pop && Utils.IsCompilerGenerated(fieldBinding.BoundMember.DeclaringType))){
                  // track which closure is being written into
                  Field/*!*/ closureField = (Field)fieldBinding.BoundMember;
                  // Only the first write of each field defines its mapping. A parameter or this
                  // source maps the field to that parameter. Any other source, except another
                  // closure local, makes a CapturedLocal that becomes the assignment's target.
                  if (!fields.ContainsKey(closureField)) {
                    Variable/*?*/ capturedVar = null;
                    if (assStmt.Source.NodeType == NodeType.Parameter || assStmt.Source.NodeType == NodeType.This)
                      capturedVar = assStmt.Source as Parameter;
                    else if (assStmt.Source.NodeType != NodeType.Local || !localsToDelete.Contains((Local)assStmt.Source)) {
                      CapturedLocal cp = new CapturedLocal(closureField.Name, closureField.Type);
                      capturedVar = cp;
                      assStmt.Target = cp;
                    }
                    if (capturedVar != null)
                      fields.Add(closureField, capturedVar);
                    // The write is removed unless a variable with node type Local was made; in
                    // that case the rewritten assignment stays as its initialization.
                    if (capturedVar == null || capturedVar.NodeType != NodeType.Local)
                      // convert the assignment of the closure argument into a NOP
                      RemoveStatement(block.Statements, j--);
                  }
                }
                break;
            }
          }
        }
      }
      // Now substitute all reads of closure fields.
      if (_closureFieldSubstitutor == null) _closureFieldSubstitutor = new ClosureFieldSubstitutor();
      _closureFieldSubstitutor.Substitute(_cfg.Method, fields);
      // reclaim all temporary closure usages from the method
      foreach (Local/*!*/ tempLocal in localsToDelete) Utils.DeleteMember(tempLocal.Type);
    }

    /// <summary> Extract the ANF from a block. Return result may be null.
    /// </summary>
    private AnonymousNestedFunction/*?*/ GetANF(ControlFlowGraph.BlockInfo/*!*/ block, Expression/*!*/ delegateCache) {
      // Block must hold one or two statements, a second one being a branch to the next slot, and
      // its first statement must assign to the same simple lvalue as the cache; the assigned value
      // is returned only if it is an AnonymousNestedFunction.
      int numStmtsInBlock = block.Block.Statements.Count;
      if (numStmtsInBlock < 1 || numStmtsInBlock > 2) return null;
      if (numStmtsInBlock == 2) {
        Branch br = block.LastStatementAsBranch;
        if (br == null || (Block)br.Target != _cfg.Blocks[block.Index + 1].Block) return null;
      }
      AssignmentStatement assStmt = block.Statements[0] as AssignmentStatement;
      if (assStmt == null || !Utils.CompareSimpleLValues(assStmt.Target, delegateCache)) return null;
      return assStmt.Source as AnonymousNestedFunction;
    }
    #endregion
  }
}
