/*
 * TempLocalFinder counts, for one method, each local's plain assignments and reads, and notes
 * every local whose address is taken. TempLocalRemover uses the resulting set to inline each
 * qualifying local into the statement that directly follows its assignment in the same block. The
 * finder clears its state on each VisitMethod, so its results describe only the last method
 * visited. The remover expects the body's top-level statements to be Blocks and skips any entry
 * that is not.
 */
using System;
using System.Collections.Generic;

namespace System.Compiler {
  /// <summary>
  /// Finds the temporary locals of a method: locals without a source name (the reader names them local&lt;index&gt;)
  /// whose address is never taken and that are assigned once and read once.
  /// </summary>
  internal class TempLocalFinder : StandardVisitor {
    /// <summary>
    /// Counts are keyed by Local node identity.
    /// </summary>
    private Dictionary<Local, int> _writes = new Dictionary<Local, int>();
    private Dictionary<Local, int> _reads = new Dictionary<Local, int>();
    private HashSet<Local> _addressTaken = new HashSet<Local>();
    internal HashSet<Local> TempLocals = new HashSet<Local>();

    public bool AnyLocal {
      get { return TempLocals.Count > 0; }
    }

    public override Method VisitMethod(Method method) {
      _writes.Clear();
      _reads.Clear();
      _addressTaken.Clear();
      TempLocals.Clear();
      if (method.Body == null)
        return method;
      VisitBlock(method.Body);
      foreach (KeyValuePair<Local, int> write in _writes) {
        Local local = write.Key;
        int reads;
        // A local qualifies only with exactly one write and one read, no address taken, and a
        // reader-generated name. A local assigned in two branches has 2 writes and stays.
        if (write.Value == 1 && _reads.TryGetValue(local, out reads) && reads == 1 && !_addressTaken.Contains(local) && IsTemporary(local))
          TempLocals.Add(local);
      }
      return method;
    }

    private static bool IsTemporary(Local local) {
      // The exact-type test excludes subclasses such as CapturedLocal. The name must equal "local"
      // plus the index, for example "local3" for index 3.
      return local.GetType() == typeof(Local) && local.Name != null && local.Name.Name == "local" + local.Index;
    }

    public override Statement VisitAssignmentStatement(AssignmentStatement assignment) {
      Local target = assignment.Target as Local;
      // Compound assignments such as += go to the base visitor and are not counted as writes here.
      if (target == null || assignment.Operator != NodeType.Nop)
        return base.VisitAssignmentStatement(assignment);
      int count;
      _writes.TryGetValue(target, out count);
      _writes[target] = count + 1;
      // The target is not visited, so the store itself is not counted as a read.
      assignment.Source = VisitExpression(assignment.Source);
      return assignment;
    }

    public override Expression VisitLocal(Local local) {
      int count;
      _reads.TryGetValue(local, out count);
      _reads[local] = count + 1;
      return local;
    }

    /// <summary>
    /// Address-taken locals are excluded, because stores through the address are not counted as
    /// writes.
    /// </summary>
    public override Expression VisitUnaryExpression(UnaryExpression unaryExpression) {
      if (unaryExpression.NodeType == NodeType.AddressOf && unaryExpression.Operand is Local)
        _addressTaken.Add((Local)unaryExpression.Operand);
      return base.VisitUnaryExpression(unaryExpression);
    }
  }

  /// <summary>
  /// Removes the temporary locals TempLocalFinder finds where the only read is in the statement right after the
  /// assignment and comes first: "t = e; f(t)" becomes "f(e)".
  /// </summary>
  internal class TempLocalRemover {
    private TempLocalFinder _finder = new TempLocalFinder();
    private LocalVisitor _localVisitor = new LocalVisitor();
    private Expression _source;

    public bool AnyLocalRemoved;

    public Method VisitMethod(Method method) {
      AnyLocalRemoved = false;
      _finder.VisitMethod(method);
      if (!_finder.AnyLocal)
        return method;
      StatementList blocks = method.Body.Statements;
      for (int b = 0; b < blocks.Count; b++) {
        Block block = blocks[b] as Block;
        if (block == null || block.Statements == null)
          continue;
        StatementList statements = block.Statements;
        // The loop stops before the last statement, because an assignment needs a following
        // statement to inline into.
        for (int i = 0; i < statements.Count - 1; i++) {
          AssignmentStatement assignment = statements[i] as AssignmentStatement;
          if (assignment == null || assignment.Operator != NodeType.Nop || statements[i + 1] == null)
            continue;
          Local local = assignment.Target as Local;
          if (local == null || !_finder.TempLocals.Contains(local))
            continue;
          // The value is kept in a field because the replacement delegate takes no arguments.
          _source = assignment.Source;
          // This fails, and the temp stays, when the local's read is not first in evaluation order
          // or is preceded by a call, an assignment or a node with its own sequence point.
          if (_localVisitor.TryVisitUseOfLocalBeforeFirstSequencePoint(statements[i + 1], local, GetSource)) {
            Decompiler.RemoveStatement(statements, i);
            // The index is stepped back after the assignment is removed so the statement now at i
            // is checked again. For "t1 = a; t2 = t1; f(t2)", the first pass gives "t2 = a; f(t2)"
            // at i = 0, and rechecking i = 0 yields "f(a)".
            i--;
            AnyLocalRemoved = true;
          }
          _source = null;
        }
      }
      return method;
    }

    private Expression GetSource() {
      return _source;
    }
  }
}
