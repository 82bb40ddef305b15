using System;

namespace System.Compiler {
  /// <summary>
  /// A call of an indexed property (get_Item/set_Item of a default member) shown as obj[operands].
  /// </summary>
  internal class Indexer2 : Indexer {
    public Property Property;

    public Indexer2(Expression obj, Property property, ExpressionList operands, TypeNode type)
      : base(obj, operands, type) {
      this.Property = property;
    }
  }

  /// <summary>
  /// A local of a method that the compiler moved into a closure object: it stands for the closure field.
  /// </summary>
  internal class CapturedLocal : Local {
    public CapturedLocal(Identifier name, TypeNode type)
      : base(name, type) {
    }
  }
}
