// Stands in for the node lists of Microsoft's CCI library (System.Compiler): growable arrays with a settable
// Count (shrinking drops the tail, growing pads with null), an indexer and a struct enumerator.
namespace System.Compiler {

  public sealed class AssemblyReferenceList {
    private AssemblyReference[] elements;
    private int count;

    public AssemblyReferenceList() {
      this.elements = new AssemblyReference[4];
    }

    public AssemblyReferenceList(int capacity) {
      this.elements = new AssemblyReference[capacity < 1 ? 1 : capacity];
    }

    internal AssemblyReferenceList(params AssemblyReference[] elements) {
      this.elements = elements == null || elements.Length == 0 ? new AssemblyReference[4] : (AssemblyReference[])elements.Clone();
      this.count = elements == null ? 0 : elements.Length;
    }

    public void Add(AssemblyReference element) {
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

    public AssemblyReference this[int index] {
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
      private readonly AssemblyReferenceList list;

      internal Enumerator(AssemblyReferenceList list) {
        this.index = -1;
        this.list = list;
      }

      public AssemblyReference Current {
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

  public sealed class AttributeList {
    private AttributeNode[] elements;
    private int count;

    public AttributeList() {
      this.elements = new AttributeNode[4];
    }

    public AttributeList(int capacity) {
      this.elements = new AttributeNode[capacity < 1 ? 1 : capacity];
    }

    internal AttributeList(params AttributeNode[] elements) {
      this.elements = elements == null || elements.Length == 0 ? new AttributeNode[4] : (AttributeNode[])elements.Clone();
      this.count = elements == null ? 0 : elements.Length;
    }

    public void Add(AttributeNode element) {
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

    public AttributeNode this[int index] {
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
      private readonly AttributeList list;

      internal Enumerator(AttributeList list) {
        this.index = -1;
        this.list = list;
      }

      public AttributeNode Current {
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

  public sealed class BlockList {
    private Block[] elements;
    private int count;

    public BlockList() {
      this.elements = new Block[4];
    }

    public BlockList(int capacity) {
      this.elements = new Block[capacity < 1 ? 1 : capacity];
    }

    internal BlockList(params Block[] elements) {
      this.elements = elements == null || elements.Length == 0 ? new Block[4] : (Block[])elements.Clone();
      this.count = elements == null ? 0 : elements.Length;
    }

    public void Add(Block element) {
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

    public Block this[int index] {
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
      private readonly BlockList list;

      internal Enumerator(BlockList list) {
        this.index = -1;
        this.list = list;
      }

      public Block Current {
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

  public sealed class CatchList {
    private Catch[] elements;
    private int count;

    public CatchList() {
      this.elements = new Catch[4];
    }

    public CatchList(int capacity) {
      this.elements = new Catch[capacity < 1 ? 1 : capacity];
    }

    internal CatchList(params Catch[] elements) {
      this.elements = elements == null || elements.Length == 0 ? new Catch[4] : (Catch[])elements.Clone();
      this.count = elements == null ? 0 : elements.Length;
    }

    public void Add(Catch element) {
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

    public Catch this[int index] {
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
      private readonly CatchList list;

      internal Enumerator(CatchList list) {
        this.index = -1;
        this.list = list;
      }

      public Catch Current {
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

  public sealed class ExceptionHandlerList {
    private ExceptionHandler[] elements;
    private int count;

    public ExceptionHandlerList() {
      this.elements = new ExceptionHandler[4];
    }

    public ExceptionHandlerList(int capacity) {
      this.elements = new ExceptionHandler[capacity < 1 ? 1 : capacity];
    }

    internal ExceptionHandlerList(params ExceptionHandler[] elements) {
      this.elements = elements == null || elements.Length == 0 ? new ExceptionHandler[4] : (ExceptionHandler[])elements.Clone();
      this.count = elements == null ? 0 : elements.Length;
    }

    public void Add(ExceptionHandler element) {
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

    public ExceptionHandler this[int index] {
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
      private readonly ExceptionHandlerList list;

      internal Enumerator(ExceptionHandlerList list) {
        this.index = -1;
        this.list = list;
      }

      public ExceptionHandler Current {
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

  public sealed class ExpressionList {
    private Expression[] elements;
    private int count;

    public ExpressionList() {
      this.elements = new Expression[4];
    }

    public ExpressionList(int capacity) {
      this.elements = new Expression[capacity < 1 ? 1 : capacity];
    }

    internal ExpressionList(params Expression[] elements) {
      this.elements = elements == null || elements.Length == 0 ? new Expression[4] : (Expression[])elements.Clone();
      this.count = elements == null ? 0 : elements.Length;
    }

    public void Add(Expression element) {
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

    public Expression this[int index] {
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
      private readonly ExpressionList list;

      internal Enumerator(ExpressionList list) {
        this.index = -1;
        this.list = list;
      }

      public Expression Current {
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

  public sealed class FaultHandlerList {
    private FaultHandler[] elements;
    private int count;

    public FaultHandlerList() {
      this.elements = new FaultHandler[4];
    }

    public FaultHandlerList(int capacity) {
      this.elements = new FaultHandler[capacity < 1 ? 1 : capacity];
    }

    internal FaultHandlerList(params FaultHandler[] elements) {
      this.elements = elements == null || elements.Length == 0 ? new FaultHandler[4] : (FaultHandler[])elements.Clone();
      this.count = elements == null ? 0 : elements.Length;
    }

    public void Add(FaultHandler element) {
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

    public FaultHandler this[int index] {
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
      private readonly FaultHandlerList list;

      internal Enumerator(FaultHandlerList list) {
        this.index = -1;
        this.list = list;
      }

      public FaultHandler Current {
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

  public sealed class FieldList {
    private Field[] elements;
    private int count;

    public FieldList() {
      this.elements = new Field[4];
    }

    public FieldList(int capacity) {
      this.elements = new Field[capacity < 1 ? 1 : capacity];
    }

    internal FieldList(params Field[] elements) {
      this.elements = elements == null || elements.Length == 0 ? new Field[4] : (Field[])elements.Clone();
      this.count = elements == null ? 0 : elements.Length;
    }

    public void Add(Field element) {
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

    public Field this[int index] {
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
      private readonly FieldList list;

      internal Enumerator(FieldList list) {
        this.index = -1;
        this.list = list;
      }

      public Field Current {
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

  public sealed class FilterList {
    private Filter[] elements;
    private int count;

    public FilterList() {
      this.elements = new Filter[4];
    }

    public FilterList(int capacity) {
      this.elements = new Filter[capacity < 1 ? 1 : capacity];
    }

    internal FilterList(params Filter[] elements) {
      this.elements = elements == null || elements.Length == 0 ? new Filter[4] : (Filter[])elements.Clone();
      this.count = elements == null ? 0 : elements.Length;
    }

    public void Add(Filter element) {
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

    public Filter this[int index] {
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
      private readonly FilterList list;

      internal Enumerator(FilterList list) {
        this.index = -1;
        this.list = list;
      }

      public Filter Current {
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

  public sealed class InstructionList {
    private Instruction[] elements;
    private int count;

    public InstructionList() {
      this.elements = new Instruction[4];
    }

    public InstructionList(int capacity) {
      this.elements = new Instruction[capacity < 1 ? 1 : capacity];
    }

    internal InstructionList(params Instruction[] elements) {
      this.elements = elements == null || elements.Length == 0 ? new Instruction[4] : (Instruction[])elements.Clone();
      this.count = elements == null ? 0 : elements.Length;
    }

    public void Add(Instruction element) {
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

    public Instruction this[int index] {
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
      private readonly InstructionList list;

      internal Enumerator(InstructionList list) {
        this.index = -1;
        this.list = list;
      }

      public Instruction Current {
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

  public sealed class InterfaceList {
    private Interface[] elements;
    private int count;

    public InterfaceList() {
      this.elements = new Interface[4];
    }

    public InterfaceList(int capacity) {
      this.elements = new Interface[capacity < 1 ? 1 : capacity];
    }

    internal InterfaceList(params Interface[] elements) {
      this.elements = elements == null || elements.Length == 0 ? new Interface[4] : (Interface[])elements.Clone();
      this.count = elements == null ? 0 : elements.Length;
    }

    public void Add(Interface element) {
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

    public Interface this[int index] {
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
      private readonly InterfaceList list;

      internal Enumerator(InterfaceList list) {
        this.index = -1;
        this.list = list;
      }

      public Interface Current {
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

  public sealed class LocalDeclarationList {
    private LocalDeclaration[] elements;
    private int count;

    public LocalDeclarationList() {
      this.elements = new LocalDeclaration[4];
    }

    public LocalDeclarationList(int capacity) {
      this.elements = new LocalDeclaration[capacity < 1 ? 1 : capacity];
    }

    internal LocalDeclarationList(params LocalDeclaration[] elements) {
      this.elements = elements == null || elements.Length == 0 ? new LocalDeclaration[4] : (LocalDeclaration[])elements.Clone();
      this.count = elements == null ? 0 : elements.Length;
    }

    public void Add(LocalDeclaration element) {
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

    public LocalDeclaration this[int index] {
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
      private readonly LocalDeclarationList list;

      internal Enumerator(LocalDeclarationList list) {
        this.index = -1;
        this.list = list;
      }

      public LocalDeclaration Current {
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

  public sealed class LocalList {
    private Local[] elements;
    private int count;

    public LocalList() {
      this.elements = new Local[4];
    }

    public LocalList(int capacity) {
      this.elements = new Local[capacity < 1 ? 1 : capacity];
    }

    internal LocalList(params Local[] elements) {
      this.elements = elements == null || elements.Length == 0 ? new Local[4] : (Local[])elements.Clone();
      this.count = elements == null ? 0 : elements.Length;
    }

    public void Add(Local element) {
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

    public Local this[int index] {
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
      private readonly LocalList list;

      internal Enumerator(LocalList list) {
        this.index = -1;
        this.list = list;
      }

      public Local Current {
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

  public sealed class MemberList {
    private Member[] elements;
    private int count;

    public MemberList() {
      this.elements = new Member[4];
    }

    public MemberList(int capacity) {
      this.elements = new Member[capacity < 1 ? 1 : capacity];
    }

    internal MemberList(params Member[] elements) {
      this.elements = elements == null || elements.Length == 0 ? new Member[4] : (Member[])elements.Clone();
      this.count = elements == null ? 0 : elements.Length;
    }

    public void Add(Member element) {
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

    public Member this[int index] {
      get {
        if (index < 0 || index >= this.count) throw new System.ArgumentOutOfRangeException("index");
        return this.elements[index];
      }
      set {
        if (index < 0 || index >= this.count) throw new System.ArgumentOutOfRangeException("index");
        this.elements[index] = value;
      }
    }

    public bool Contains(Member element) {
      for (int i = 0; i < this.count; i++) if (this.elements[i] == element) return true;
      return false;
    }

    public Enumerator GetEnumerator() {
      return new Enumerator(this);
    }

    public struct Enumerator {
      private int index;
      private readonly MemberList list;

      internal Enumerator(MemberList list) {
        this.index = -1;
        this.list = list;
      }

      public Member Current {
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

  public sealed class MethodList {
    private Method[] elements;
    private int count;

    public MethodList() {
      this.elements = new Method[4];
    }

    public MethodList(int capacity) {
      this.elements = new Method[capacity < 1 ? 1 : capacity];
    }

    internal MethodList(params Method[] elements) {
      this.elements = elements == null || elements.Length == 0 ? new Method[4] : (Method[])elements.Clone();
      this.count = elements == null ? 0 : elements.Length;
    }

    public void Add(Method element) {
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

    public Method this[int index] {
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
      private readonly MethodList list;

      internal Enumerator(MethodList list) {
        this.index = -1;
        this.list = list;
      }

      public Method Current {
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

  public sealed class NamespaceList {
    private Namespace[] elements;
    private int count;

    public NamespaceList() {
      this.elements = new Namespace[4];
    }

    public NamespaceList(int capacity) {
      this.elements = new Namespace[capacity < 1 ? 1 : capacity];
    }

    internal NamespaceList(params Namespace[] elements) {
      this.elements = elements == null || elements.Length == 0 ? new Namespace[4] : (Namespace[])elements.Clone();
      this.count = elements == null ? 0 : elements.Length;
    }

    public void Add(Namespace element) {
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

    public Namespace this[int index] {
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
      private readonly NamespaceList list;

      internal Enumerator(NamespaceList list) {
        this.index = -1;
        this.list = list;
      }

      public Namespace Current {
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

  public sealed class ParameterList {
    private Parameter[] elements;
    private int count;

    public ParameterList() {
      this.elements = new Parameter[4];
    }

    public ParameterList(int capacity) {
      this.elements = new Parameter[capacity < 1 ? 1 : capacity];
    }

    internal ParameterList(params Parameter[] elements) {
      this.elements = elements == null || elements.Length == 0 ? new Parameter[4] : (Parameter[])elements.Clone();
      this.count = elements == null ? 0 : elements.Length;
    }

    public void Add(Parameter element) {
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

    public Parameter this[int index] {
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
      private readonly ParameterList list;

      internal Enumerator(ParameterList list) {
        this.index = -1;
        this.list = list;
      }

      public Parameter Current {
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

  public sealed class StatementList {
    private Statement[] elements;
    private int count;

    public StatementList() {
      this.elements = new Statement[4];
    }

    public StatementList(int capacity) {
      this.elements = new Statement[capacity < 1 ? 1 : capacity];
    }

    internal StatementList(params Statement[] elements) {
      this.elements = elements == null || elements.Length == 0 ? new Statement[4] : (Statement[])elements.Clone();
      this.count = elements == null ? 0 : elements.Length;
    }

    public void Add(Statement element) {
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

    public Statement this[int index] {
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
      private readonly StatementList list;

      internal Enumerator(StatementList list) {
        this.index = -1;
        this.list = list;
      }

      public Statement Current {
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

  public sealed class TypeNodeList {
    private TypeNode[] elements;
    private int count;

    public TypeNodeList() {
      this.elements = new TypeNode[4];
    }

    public TypeNodeList(int capacity) {
      this.elements = new TypeNode[capacity < 1 ? 1 : capacity];
    }

    internal TypeNodeList(params TypeNode[] elements) {
      this.elements = elements == null || elements.Length == 0 ? new TypeNode[4] : (TypeNode[])elements.Clone();
      this.count = elements == null ? 0 : elements.Length;
    }

    public void Add(TypeNode element) {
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

    public TypeNode this[int index] {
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
      private readonly TypeNodeList list;

      internal Enumerator(TypeNodeList list) {
        this.index = -1;
        this.list = list;
      }

      public TypeNode Current {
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

}