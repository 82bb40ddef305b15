// Stands in for the node lists of Microsoft's CCI library (System.Compiler): growable arrays with a settable
// Count (shrinking drops the tail, growing pads with null), an indexer and a struct enumerator.
namespace System.Compiler {

  /// <summary>What every node list holds and does; each CCI list type below names its element type.</summary>
  public abstract class NodeList<T> where T : class {
    /// <summary>
    /// Every list here shares this generic base and its Enumerator. In CCI each list is its own
    /// sealed class with its own element array and enumerator, and there is no common NodeList
    /// type.
    /// </summary>
    private T[] elements;
    private int count;

    internal NodeList(int capacity) {
      this.elements = new T[capacity < 1 ? 1 : capacity];
    }

    internal NodeList(T[] elements) {
      this.elements = elements == null || elements.Length == 0 ? new T[4] : (T[])elements.Clone();
      this.count = elements == null ? 0 : elements.Length;
    }

    public void Add(T element) {
      if (this.count == this.elements.Length) System.Array.Resize(ref this.elements, this.count * 2);
      this.elements[this.count++] = element;
    }

    public int Count {
      get { return this.count; }
      set {
        if (value < 0) throw new System.ArgumentOutOfRangeException("value");
        if (value > this.elements.Length) System.Array.Resize(ref this.elements, value);
        for (int i = value; i < this.count; i++) this.elements[i] = null;
        this.count = value;
      }
    }

    public T this[int index] {
      get {
        if (index < 0 || index >= this.count) throw new System.ArgumentOutOfRangeException("index");
        return this.elements[index];
      }
      set {
        if (index < 0 || index >= this.count) throw new System.ArgumentOutOfRangeException("index");
        this.elements[index] = value;
      }
    }

    public Enumerator GetEnumerator() {
      return new Enumerator(this);
    }

    public struct Enumerator {
      private int index;
      private readonly NodeList<T> list;

      internal Enumerator(NodeList<T> list) {
        this.index = -1;
        this.list = list;
      }

      public T Current {
        get { return this.list[this.index]; }
      }

      public bool MoveNext() {
        return ++this.index < this.list.count;
      }

      public void Reset() {
        this.index = -1;
      }
    }
  }

  public sealed class AssemblyReferenceList : NodeList<AssemblyReference> {
    public AssemblyReferenceList() : base(4) {
    }

    public AssemblyReferenceList(int capacity) : base(capacity) {
    }

    internal AssemblyReferenceList(params AssemblyReference[] elements) : base(elements) {
    }
  }

  public sealed class AttributeList : NodeList<AttributeNode> {
    public AttributeList() : base(4) {
    }

    public AttributeList(int capacity) : base(capacity) {
    }

    internal AttributeList(params AttributeNode[] elements) : base(elements) {
    }
  }

  public sealed class BlockList : NodeList<Block> {
    public BlockList() : base(4) {
    }

    public BlockList(int capacity) : base(capacity) {
    }

    internal BlockList(params Block[] elements) : base(elements) {
    }
  }

  public sealed class CatchList : NodeList<Catch> {
    public CatchList() : base(4) {
    }

    public CatchList(int capacity) : base(capacity) {
    }

    internal CatchList(params Catch[] elements) : base(elements) {
    }
  }

  public sealed class ExceptionHandlerList : NodeList<ExceptionHandler> {
    public ExceptionHandlerList() : base(4) {
    }

    public ExceptionHandlerList(int capacity) : base(capacity) {
    }

    internal ExceptionHandlerList(params ExceptionHandler[] elements) : base(elements) {
    }
  }

  public sealed class ExpressionList : NodeList<Expression> {
    public ExpressionList() : base(4) {
    }

    public ExpressionList(int capacity) : base(capacity) {
    }

    internal ExpressionList(params Expression[] elements) : base(elements) {
    }
  }

  public sealed class FaultHandlerList : NodeList<FaultHandler> {
    public FaultHandlerList() : base(4) {
    }

    public FaultHandlerList(int capacity) : base(capacity) {
    }

    internal FaultHandlerList(params FaultHandler[] elements) : base(elements) {
    }
  }

  public sealed class FieldList : NodeList<Field> {
    public FieldList() : base(4) {
    }

    public FieldList(int capacity) : base(capacity) {
    }

    internal FieldList(params Field[] elements) : base(elements) {
    }
  }

  public sealed class FilterList : NodeList<Filter> {
    public FilterList() : base(4) {
    }

    public FilterList(int capacity) : base(capacity) {
    }

    internal FilterList(params Filter[] elements) : base(elements) {
    }
  }

  public sealed class InstructionList : NodeList<Instruction> {
    public InstructionList() : base(4) {
    }

    public InstructionList(int capacity) : base(capacity) {
    }

    internal InstructionList(params Instruction[] elements) : base(elements) {
    }
  }

  public sealed class InterfaceList : NodeList<Interface> {
    public InterfaceList() : base(4) {
    }

    public InterfaceList(int capacity) : base(capacity) {
    }

    internal InterfaceList(params Interface[] elements) : base(elements) {
    }
  }

  public sealed class LocalDeclarationList : NodeList<LocalDeclaration> {
    public LocalDeclarationList() : base(4) {
    }

    public LocalDeclarationList(int capacity) : base(capacity) {
    }

    internal LocalDeclarationList(params LocalDeclaration[] elements) : base(elements) {
    }
  }

  public sealed class LocalList : NodeList<Local> {
    public LocalList() : base(4) {
    }

    public LocalList(int capacity) : base(capacity) {
    }

    internal LocalList(params Local[] elements) : base(elements) {
    }
  }

  public sealed class MemberList : NodeList<Member> {
    public MemberList() : base(4) {
    }

    public MemberList(int capacity) : base(capacity) {
    }

    internal MemberList(params Member[] elements) : base(elements) {
    }

    public bool Contains(Member element) {
      for (int i = 0; i < this.Count; i++) if (this[i] == element) return true;
      return false;
    }
  }

  public sealed class MethodList : NodeList<Method> {
    public MethodList() : base(4) {
    }

    public MethodList(int capacity) : base(capacity) {
    }

    internal MethodList(params Method[] elements) : base(elements) {
    }
  }

  public sealed class NamespaceList : NodeList<Namespace> {
    public NamespaceList() : base(4) {
    }

    public NamespaceList(int capacity) : base(capacity) {
    }

    internal NamespaceList(params Namespace[] elements) : base(elements) {
    }
  }

  public sealed class ParameterList : NodeList<Parameter> {
    public ParameterList() : base(4) {
    }

    public ParameterList(int capacity) : base(capacity) {
    }

    internal ParameterList(params Parameter[] elements) : base(elements) {
    }
  }

  public sealed class StatementList : NodeList<Statement> {
    public StatementList() : base(4) {
    }

    public StatementList(int capacity) : base(capacity) {
    }

    internal StatementList(params Statement[] elements) : base(elements) {
    }
  }

  public sealed class TypeNodeList : NodeList<TypeNode> {
    public TypeNodeList() : base(4) {
    }

    public TypeNodeList(int capacity) : base(capacity) {
    }

    internal TypeNodeList(params TypeNode[] elements) : base(elements) {
    }
  }
}
