namespace System.Compiler {
  using System.Collections;
  using System.Collections.Generic;
  using System.Diagnostics.CodeAnalysis;

  /// <summary>
  /// Graph over the top-level blocks of a method body, indexed by position. AdjMatrix[from, to]
  /// marks an arc, and DfsTree marks the arcs that first reached their target.
  /// </summary>
  internal class ControlFlowGraph {
    internal Method Method;

    internal List<BlockInfo> Blocks;
    internal bool[,] AdjMatrix; // Square matrix
    internal bool[,] DfsTree; // Square matrix

    internal class BlockInfo {
      internal Block Block;
      internal int Index;

      // For finding natural loops.
      internal int StartVisitTime;
      internal int EndVisitTime;
      internal BitArray Dominators;

      internal BlockInfo(Block block) {
        this.Block = block;
      }

      public override string ToString() {
        return "B" + Index + "/" + (this.Block != null ?  this.Block.UniqueKey.ToString() : "null");
      }

      internal StatementList Statements {
        get { return this.Block.Statements; }
      }

      internal Statement LastStatement {
        get {
          StatementList sl = this.Block.Statements;
          if (sl == null || sl.Count == 0) return null;
          return sl[sl.Count - 1];
        }
      }

      internal Branch LastStatementAsBranch {
        get {
          Statement s = LastStatement;
          if (s != null && s.NodeType == NodeType.Branch)
            return (Branch)s;
          else
            return null;
        }
      }
    }

    #region Constructing the CFG

    private class CfgBuilder : StandardVisitor {
      List<BlockInfo> _blocks;
      bool[,] _adjMatrix;
      bool[,] _dfsTree;
      BlockInfo _curBlock;
      bool _lastBranchWasUnconditional;
      int _visitTime;

      private BlockInfo GetBlockInfo(Block block) {
        foreach (BlockInfo blockInfo in _blocks) {
          if (blockInfo.Block == block) return blockInfo;
        }
        return null;
      }

      internal ControlFlowGraph Build(Method method) {
        VisitMethod(method);

        return new ControlFlowGraph {
          Method = method,
          Blocks = _blocks,
          AdjMatrix = _adjMatrix,
          DfsTree = _dfsTree
        };
      }

      // Even visited blocks may not have been processed yet.
      private static bool IsVisited(BlockInfo block) {
        // A StartVisitTime of 0 means unvisited, because _visitTime is pre-incremented and the
        // first block gets 1.
        return block.StartVisitTime > 0;
      }
      
      public override Method VisitMethod(Method method) {
        StatementList blockList = method.Body.Statements;
        int n = blockList.Count;
        // An empty body leaves every field null, so Build returns a graph with null Blocks and
        // matrices.
        if (n == 0) return method;

        // Create the BlockInfo array.
        _blocks = new List<BlockInfo>(n);
        for (int i = 0; i < n; i++) {
          BlockInfo block = new BlockInfo((Block)blockList[i]);
          block.Index = i;
          _blocks.Add(block);
        }

        // Initialize the adjacency matrix.
        _adjMatrix = new bool[n,n];
        _dfsTree = new bool[n,n];

        // Go!
        _visitTime = 0;
        // Block 0 is the entry. Exception handler and filter blocks have no incoming arcs, so they
        // are visited below as extra roots.
        VisitBlock(_blocks[0]); // method body

        if (method.ExceptionHandlers != null) {
          for (int i = 0; i < method.ExceptionHandlers.Count; i++) {
            ExceptionHandler handler = method.ExceptionHandlers[i];
            if (handler.HandlerType == NodeType.Filter)
              VisitBlock(GetBlockInfo(handler.FilterExpression));
            VisitBlock(GetBlockInfo(handler.HandlerStartBlock));
          }
        }
        return method;
      }

      public override Block VisitBlock(Block block) {
        throw new Exception("Basic blocks cannot be nested.");
      }

      private void VisitBlock(BlockInfo blockInfo) {
        // Don't re-visit the same block. This also prevents infinite loops.
        if (IsVisited(blockInfo)) return;
        
        // "Color" the block before visiting its statements because recursion could cause us to visit us this block again.
        blockInfo.StartVisitTime = ++_visitTime;

        // Always keep track of whether the last branch we visited was unconditional.
        _lastBranchWasUnconditional = false;

        StatementList slist = (StatementList)blockInfo.Statements;
        if (slist.Count > 0) {
          _curBlock = blockInfo;
          // Only the last statement is visited, so each block must be basic, with any branch at
          // its end.
          Statement s = slist[slist.Count - 1];
          Visit(s);
        }

        // Visit the fallthrough unless _lastBranchWasUnconditional says not to.
        if (!_lastBranchWasUnconditional) {
          // The fallthrough goes to the next index. The last block must end in an unconditional
          // transfer, or the index runs past the list.
          VisitArcAndTargetBlock(blockInfo, _blocks[blockInfo.Index+1]);
        }

        blockInfo.EndVisitTime = ++_visitTime;
      }

      public override Statement VisitBranch(Branch branch) {
        // _curBlock is read before the recursive visit overwrites it.
        VisitArcAndTargetBlock(_curBlock, GetBlockInfo((Block)branch.Target));

        // This is set after the recursion on purpose: visiting the target resets the flag for its
        // own block.
        _lastBranchWasUnconditional = (branch.Condition == null);

        return branch;
      }

      public override Statement VisitSwitchInstruction(SwitchInstruction switchInstruction) {
        // A copy is kept because each recursive VisitBlock replaces _curBlock.
        BlockInfo curBlock = _curBlock;
        for (int i = 0; i < switchInstruction.Targets.Count; i++) {
          Block target = switchInstruction.Targets[i];
          VisitArcAndTargetBlock(curBlock, GetBlockInfo(target));
        }

        // A switch with no matching case continues to the next block.
        _lastBranchWasUnconditional = false;
        
        return switchInstruction;
      }

      public override Statement VisitReturn(Return Return) {
        _lastBranchWasUnconditional = true;

        return Return;
      }

      public override Statement VisitThrow(Throw Throw) {
        _lastBranchWasUnconditional = true;

        return Throw;
      }

      public override Statement VisitEndFinally(EndFinally endFinally) {
        _lastBranchWasUnconditional = true;
        return endFinally;
      }
      
      public override Statement VisitEndFilter(EndFilter endFilter) {
        _lastBranchWasUnconditional = true; // Don't let fall off the end when visiting a filter.
        return endFilter;
      }

      private void VisitArcAndTargetBlock(BlockInfo from, BlockInfo to) {
        _adjMatrix[from.Index, to.Index] = true;
        if (!IsVisited(to)) {
          // Only the arc that first reaches a block becomes a DFS tree edge. Later arcs to it
          // appear only in AdjMatrix.
          _dfsTree[from.Index, to.Index] = true;
          VisitBlock(to);
        }
      }
    }
    #endregion

    internal static ControlFlowGraph Build(Method method) {
      return new CfgBuilder().Build(method);
    }

    internal BlockInfo GetBlockInfo(Block basicBlock) {
      // Don't implicitly create a new BlockInfo for a dummy basic block. The callers can deal.
      return TryGetBlockInfo(basicBlock);
    }

    internal BlockInfo TryGetBlockInfo(Block block) {
      foreach (BlockInfo blockInfo in Blocks) {
        if (blockInfo != null && blockInfo.Block == block) return blockInfo;
      }
      return null;
    }

    internal bool this[BlockInfo b1, BlockInfo b2] {
      get { return AdjMatrix[b1.Index, b2.Index]; }
      set { AdjMatrix[b1.Index, b2.Index] = value; }
    }

    internal bool this[int b1, int b2] {
      get { return AdjMatrix[b1, b2]; }
      set { AdjMatrix[b1, b2] = value; }
    }

    // A block that branches to itself has itself as a predecessor.
    internal int CountPredecessors(int iBlock) {
      int predecessorCount = 0;
      for (int i = Blocks.Count-1; i >= 0; i--) {
        if (AdjMatrix[i, iBlock])
          predecessorCount++;
      }
      return predecessorCount;
    }

    internal int CountPredecessors(BlockInfo block) {
      return CountPredecessors(block.Index);
    }

    // Can't avoid the lookup here.
    internal int CountPredecessors(Block block) {
      // This throws if the block is not part of the graph.
      return CountPredecessors(GetBlockInfo(block).Index);
    }

    /// <summary>
    /// Returns back edges in the blocks. These are statements that when we taking them we go to a visited block.
    /// </summary>
    /// <returns></returns>
    internal List<Arc> FindDominatorsAndBackEdges() {
      int n;
      if (this.Blocks == null || (n = this.Blocks.Count) == 0) return null;

      // Initialize each dominator list. The first block is only dominated by itself. The others are dominated by every block.
      this.Blocks[0].Dominators = new BitArray(n);
      this.Blocks[0].Dominators[0] = true;
      for (int i = 1; i < n; i++) {
        BlockInfo blockInfo = this.Blocks[i];
        if (blockInfo != null)
          blockInfo.Dominators = new BitArray(n, true);
      }

      for (bool changed = true; changed; ) { // Repeat until fixpoint
        changed = false;
        for (int b1 = 1; b1 < n; b1++) { // Loop over all blocks except the first block 
          BlockInfo b1Info = this.Blocks[b1];
          if (b1Info == null) continue; // Unreachable block so skip it
          BitArray doms = b1Info.Dominators;
          bool allPredecessorsDone = false;
          for (int p = 0; p < n; p++) { // Loop over predecessors
            // Self-loops are ignored, because a block always dominates itself.
            if (this[p,b1] && p != b1) {
              allPredecessorsDone = true;
              BitArray pDoms = this.Blocks[p].Dominators;
              for (int d = 0; d < n; d++) { // Loop over potential dominators
                if (doms[d] && !pDoms[d] && d != b1) {
                  doms[d] = false;
                  changed = true;
                }
              }
            }
          }
          if (!allPredecessorsDone && doms[0]) { // The only allPredecessorsDone when they are all back edges.
            // We have at least one back edge. We need to special case this because the first time around we have the if
            // above will not change the dominator set because the initializer is a conservative over approximation.
            // Checking the first bit means that this hasn't been done yet.
            doms.SetAll(false);
            doms[b1] = true;
            changed = true;
          }
        }
      }
      List<Arc> retList = new List<Arc>(n / 2);
      for (int from = 0; from < n; from++) {
        for (int to = 0; to < n; to++) {
          // An arc is a back edge when its target dominates its source. With header 1 and body 2
          // branching back to 1, block 2's dominators include 1, so 2 -> 1 is returned, as is any
          // self-loop.
          if (this.AdjMatrix[from, to] && this.Blocks[from].Dominators[to]) {
            retList.Add(new Arc(this.Blocks[from], this.Blocks[to]));
          }
        }
      }
      return retList;
    }

    internal struct Arc {
      public BlockInfo FromBlock;
      public BlockInfo ToBlock;
      public Arc(BlockInfo from, BlockInfo to) {
        FromBlock = from;
        ToBlock = to;
      }
      public override string ToString() {
        return FromBlock + " -> " + ToBlock;
      }
    }
  } // ControlFlowGraph

} // namespace System.Compiler
