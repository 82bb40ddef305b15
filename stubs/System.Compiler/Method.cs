// Stands in for CCI's Method and InstanceInitializer (System.Compiler), read through Mono.Cecil.
//
// Body hook contract (for the IL-to-statement body parser, file BodyParser.cs of this project, written apart):
//   * Method.Body is built lazily on first read: `BodyReader(this)` if the static field
//     `internal static Func<Method, Block> BodyReader` is set, else an empty `new Block(new StatementList())`.
//   * The parser installs itself without this file naming it: Method's static constructor calls the partial method
//     `static partial void InstallBodyReader();`. BodyParser.cs implements it:
//         public partial class Method { static partial void InstallBodyReader() { BodyReader = BodyParser.Parse; } }
//     (when BodyParser.cs is absent, the call compiles away and bodies stay empty).
//   * The parser fills `method.ExceptionHandlers` (settable; an empty list until then) with handlers whose blocks are
//     the top-level blocks of the Block it returns.
//   * What the parser can use (all internal, same assembly):
//       - `method.Definition` (Mono.Cecil MethodDefinition, or null: abstract/extern/unresolvable);
//       - `method.GetLocal(int index)` / `method.Locals` (one shared Local per slot, the same objects as the
//         Values of Method.Instructions), `method.GetParameter(ParameterDefinition)` / `method.ThisParameter`;
//       - `Reader.GetMethod(MethodReference)`, `Reader.GetField(FieldReference)`, `Reader.GetType(TypeReference)`:
//         the canonical CCI objects for a Cecil reference (generic instances substituted as the caller sees them);
//       - `Reader.GetSourceContext(Method, int ilOffset)`: the SourceContext of the sequence point at or before an
//         IL offset (default when none), and `Reader.GetOpCode(Mono.Cecil.Cil.Code)` for the OpCode enum.
//       - `method.Instructions`: the flat instruction list (pseudo-op _Locals first).
namespace System.Compiler {
  using System;
  using System.Text;
  using Mono.Cecil;

  public partial class Method : Member {
    internal static Func<Method, Block> BodyReader;

    internal MethodReference reference;
    internal MethodDefinition definition;
    internal bool definitionResolved;
    internal TypeNodeList templateArguments;
    private Block body;
    private InstructionList instructions;
    private ExceptionHandlerList exceptionHandlers;
    private ParameterList parameters;
    private TypeNode returnType;
    private LocalList locals;
    private This thisParameter;
    private Member declaringMember;
    private bool declaringMemberRead;
    public bool IsUnsafe;
    public bool IsNormalized;

    static Method() {
      InstallBodyReader();
    }

    static partial void InstallBodyReader();

    internal Method()
      : base(NodeType.Method) {
    }

    protected Method(NodeType nodeType)
      : base(nodeType) {
    }

    /// <summary>The method body as CCI statements (basic blocks); empty until the body parser is installed.</summary>
    public Block Body {
      get {
        if (this.body == null) this.body = BodyReader != null ? BodyReader(this) : new Block(new StatementList());
        return this.body;
      }
      set { this.body = value; }
    }

    /// <summary>The IL of the method as a flat list: the pseudo-op _Locals (Value: the LocalList) first, then
    /// _Try/_Catch/... pseudo-ops and the instructions in IL order.</summary>
    public InstructionList Instructions {
      get {
        if (this.instructions == null) this.instructions = Reader.GetInstructions(this);
        return this.instructions;
      }
      internal set { this.instructions = value; }
    }

    public ExceptionHandlerList ExceptionHandlers {
      get {
        if (this.exceptionHandlers == null) {
          Block b = this.Body;
          if (this.exceptionHandlers == null) this.exceptionHandlers = new ExceptionHandlerList();
        }
        return this.exceptionHandlers;
      }
      internal set { this.exceptionHandlers = value; }
    }

    public ParameterList Parameters {
      get {
        if (this.parameters == null) this.parameters = Reader.GetParameters(this);
        return this.parameters;
      }
      internal set { this.parameters = value; }
    }

    public TypeNode ReturnType {
      get {
        if (this.returnType == null) this.returnType = Reader.GetReturnType(this);
        return this.returnType;
      }
      internal set { this.returnType = value; }
    }

    /// <summary>The property or event this method is an accessor of.</summary>
    public Member DeclaringMember {
      get {
        if (!this.declaringMemberRead) {
          this.declaringMemberRead = true;
          if (this.DeclaringType != null) {
            MemberList members = this.DeclaringType.Members;
            for (int i = 0; i < members.Count && this.declaringMember == null; i++) {
              Property p = members[i] as Property;
              if (p != null && (p.Getter == this || p.Setter == this)) this.declaringMember = p;
              Event e = members[i] as Event;
              if (e != null && (e.HandlerAdder == this || e.HandlerRemover == this)) this.declaringMember = e;
            }
          }
        }
        return this.declaringMember;
      }
    }

    internal MethodDefinition Definition {
      get { return Reader.Resolve(this); }
    }

    public bool IsSpecialName {
      get {
        MethodDefinition def = this.Definition;
        if (def != null) return def.IsSpecialName;
        return this.Name != null && (this.Name.Name.StartsWith("get_") || this.Name.Name.StartsWith("set_")
          || this.Name.Name.StartsWith("add_") || this.Name.Name.StartsWith("remove_") || this.Name.Name.StartsWith("op_")
          || this.Name.Name == ".ctor" || this.Name.Name == ".cctor");
      }
    }

    public override bool IsStatic {
      get {
        MethodDefinition def = this.Definition;
        if (def != null) return def.IsStatic;
        return this.reference != null && !this.reference.HasThis;
      }
    }

    internal bool IsVirtual {
      get {
        MethodDefinition def = this.Definition;
        return def != null && def.IsVirtual;
      }
    }

    /// <summary>The "this" parameter of an instance method (null for a static one).</summary>
    internal This ThisParameter {
      get {
        if (this.thisParameter == null && !this.IsStatic) {
          TypeNode type = this.DeclaringType;
          if (type != null && type.IsValueType) type = type.GetReferenceType();
          this.thisParameter = new This(type);
          this.thisParameter.DeclaringMethod = this;
        }
        return this.thisParameter;
      }
    }

    /// <summary>One Local per slot of the body, shared by the instruction list and the body parser.</summary>
    internal LocalList Locals {
      get {
        if (this.locals == null) this.locals = Reader.GetLocals(this);
        return this.locals;
      }
    }

    internal Local GetLocal(int index) {
      LocalList list = this.Locals;
      return index >= 0 && index < list.Count ? list[index] : null;
    }

    internal Parameter GetParameter(ParameterDefinition parameter) {
      if (parameter == null) return null;
      if (parameter.Index < 0) return this.ThisParameter;
      ParameterList list = this.Parameters;
      return parameter.Index < list.Count ? list[parameter.Index] : null;
    }

    /// <summary>Forgets what was read from an earlier copy of the module (the module was read again).</summary>
    internal void ResetBody() {
      this.body = null;
      this.instructions = null;
      this.exceptionHandlers = null;
      this.locals = null;
      this.parameters = null;
      this.returnType = null;
      this.thisParameter = null;
      this.declaringMemberRead = false;
      this.declaringMember = null;
      this.attributesRead = false;
      this.IsNormalized = false;
      this.IsUnsafe = false;
    }

    /// <summary>The declaring type's full name and the method's name, without parameters (the Decompiler compares
    /// it with "System.Runtime.CompilerServices.RuntimeHelpers.InitializeArray").</summary>
    public override string ToString() {
      return (this.DeclaringType == null ? "" : this.DeclaringType.FullName + ".") + (this.Name == null ? "" : this.Name.Name);
    }

    public override string FullName {
      get {
        StringBuilder sb = new StringBuilder();
        if (this.DeclaringType != null) sb.Append(this.DeclaringType.FullName).Append('.');
        string name = this.Name == null ? "" : this.Name.Name;
        if (name == ".ctor") name = "#ctor";
        else if (name == ".cctor") name = "#cctor";
        sb.Append(name);
        if (this.templateArguments != null && this.templateArguments.Count > 0) {
          sb.Append('<');
          for (int i = 0; i < this.templateArguments.Count; i++) {
            if (i > 0) sb.Append(',');
            sb.Append(this.templateArguments[i] == null ? "" : this.templateArguments[i].FullName);
          }
          sb.Append('>');
        }
        AppendParameters(sb, this.Parameters);
        return sb.ToString();
      }
    }

    internal static void AppendParameters(StringBuilder sb, ParameterList parameters) {
      if (parameters == null || parameters.Count == 0) return;
      sb.Append('(');
      for (int i = 0; i < parameters.Count; i++) {
        if (i > 0) sb.Append(',');
        Parameter p = parameters[i];
        sb.Append(p == null || p.Type == null ? "" : p.Type.FullName);
      }
      sb.Append(')');
    }

    internal override ICustomAttributeProvider CecilAttributeProvider {
      get { return this.Definition; }
    }
  }

  public class InstanceInitializer : Method {
    internal InstanceInitializer()
      : base(NodeType.InstanceInitializer) {
      this.Name = Identifier.For(".ctor");
    }
  }
}
