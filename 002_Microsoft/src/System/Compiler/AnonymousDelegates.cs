using System;
using System.Collections.Generic;

namespace System.Compiler {
  /// <summary>
  /// Turns each construction of a delegate from a compiler generated method (new D(target, ldftn &lt;M&gt;b__0))
  /// into an AnonymousNestedFunction, and notes whether any of them is bound to a closure object.
  /// </summary>
  internal class DelegateConstructs2ANFs : StandardVisitor {
    public bool HasClosureObjects;

    public override Method VisitMethod(Method method) {
      HasClosureObjects = false;
      return base.VisitMethod(method);
    }

    public override Expression VisitConstruct(Construct cons) {
      base.VisitConstruct(cons);
      if (cons.Type == null || cons.Type.NodeType != NodeType.DelegateNode || cons.Operands == null || cons.Operands.Count != 2)
        return cons;
      UnaryExpression ldftn = cons.Operands[1] as UnaryExpression;
      if (ldftn == null || (ldftn.NodeType != NodeType.Ldftn && ldftn.NodeType != NodeType.Ldvirtftn))
        return cons;
      MemberBinding mb = ldftn.Operand as MemberBinding;
      Method method = mb == null ? null : mb.BoundMember as Method;
      if (method == null || !(Utils.IsCompilerGenerated(method) || (method.DeclaringType != null && Utils.IsCompilerGenerated(method.DeclaringType))))
        return cons;
      Expression target = cons.Operands[0];
      if (target != null && target.Type != null && target.NodeType != NodeType.This && Utils.IsCompilerGenerated(target.Type))
        HasClosureObjects = true;
      AnonymousNestedFunction anf = new AnonymousNestedFunction(method.Parameters, method.Body);
      anf.Method = method;
      anf.Invocation = cons;
      anf.Type = cons.Type;
      anf.SourceContext = cons.SourceContext;
      return anf;
    }
  }

  /// <summary>
  /// Replaces the reads of a delegate cache (a static field or local that holds the delegate) in a statement
  /// with the anonymous function itself.
  /// </summary>
  internal class DelegateCacheSubstitutor : StandardVisitor {
    private Expression _delegateCache;
    private AnonymousNestedFunction _anf;

    public void Substitute(Statement/*!*/ stmt, Expression/*!*/ delegateCache, AnonymousNestedFunction/*!*/ anf) {
      _delegateCache = delegateCache;
      _anf = anf;
      Visit(stmt);
      _delegateCache = null;
      _anf = null;
    }

    public override Expression VisitMemberBinding(MemberBinding memberBinding) {
      if (Utils.CompareSimpleLValues(memberBinding, _delegateCache))
        return _anf;
      return base.VisitMemberBinding(memberBinding);
    }

    public override Expression VisitLocal(Local local) {
      if (local == _delegateCache)
        return _anf;
      return local;
    }
  }

  /// <summary>
  /// Replaces the reads of closure fields in a method and in the anonymous functions it holds with the
  /// parameters and locals they capture.
  /// </summary>
  internal class ClosureFieldSubstitutor : StandardVisitor {
    private Dictionary<Field, Variable> _fields;

    public void Substitute(Method/*!*/ method, Dictionary<Field, Variable>/*!*/ fields) {
      if (fields.Count == 0)
        return;
      _fields = fields;
      VisitMethod(method);
      _fields = null;
    }

    public override Expression VisitMemberBinding(MemberBinding memberBinding) {
      Field field = memberBinding.BoundMember as Field;
      Variable variable;
      if (field != null && memberBinding.TargetObject != null && _fields.TryGetValue(field, out variable))
        return variable;
      return base.VisitMemberBinding(memberBinding);
    }
  }
}
