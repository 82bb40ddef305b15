// Stands in for the member and type nodes of Microsoft's CCI library (System.Compiler): Member, TypeNode and its
// kinds, Field, Property, Event, Namespace. Objects are canonical (one per type or member, shared by every module
// that names it, see Reader.cs); what comes from metadata is read lazily through Mono.Cecil.
namespace System.Compiler {
  using System;
  using System.Text;
  using Mono.Cecil;

  public abstract partial class Member : Node {
    public Identifier Name;
    public TypeNode DeclaringType;
    protected AttributeList attributes;
    internal bool attributesRead;

    protected Member(NodeType nodeType)
      : base(nodeType) {
    }

    /// <summary>The custom attributes of this member, read from metadata on first use.</summary>
    public virtual AttributeList Attributes {
      get {
        if (!this.attributesRead) {
          this.attributesRead = true;
          ICustomAttributeProvider provider = this.CecilAttributeProvider;
          this.attributes = provider == null ? new AttributeList() : Reader.GetAttributes(provider);
        }
        return this.attributes;
      }
    }

    internal virtual ICustomAttributeProvider CecilAttributeProvider {
      get { return null; }
    }

    /// <summary>CCI full name: Ns.Type for types (Outer+Inner for nested ones), Ns.Type.Name for fields and
    /// properties, Ns.Type.Name(ParamType,...) for methods (no parentheses without parameters, #ctor for constructors).</summary>
    public abstract string FullName { get; }

    public abstract bool IsStatic { get; }

    public override string ToString() {
      return this.FullName;
    }
  }

  public abstract partial class TypeNode : Member {
    public Module DeclaringModule;
    internal Identifier Namespace;
    public TypeFlags Flags;
    public bool IsNormalized;
    internal TypeNode Template;
    public TypeNodeList TemplateArguments;
    private string fullName;

    protected TypeNode(NodeType nodeType)
      : base(nodeType) {
    }

    public override string FullName {
      get {
        if (this.fullName == null) this.fullName = this.ComputeFullName();
        return this.fullName;
      }
    }

    internal virtual string ComputeFullName() {
      StringBuilder sb = new StringBuilder();
      if (this.DeclaringType != null) {
        sb.Append(this.DeclaringType.FullName).Append('+');
      } else if (this.Namespace != null && this.Namespace.Name.Length > 0) {
        sb.Append(this.Namespace.Name).Append('.');
      }
      if (this.Template != null) {
        sb.Append(this.Template.Name == null ? "" : this.Template.Name.Name);
      } else {
        sb.Append(this.Name == null ? "" : this.Name.Name);
      }
      if (this.Template != null && this.TemplateArguments != null && this.TemplateArguments.Count > 0) {
        sb.Append('<');
        for (int i = 0; i < this.TemplateArguments.Count; i++) {
          if (i > 0) sb.Append(',');
          TypeNode arg = this.TemplateArguments[i];
          sb.Append(arg == null ? "" : arg.FullName);
        }
        sb.Append('>');
      }
      return sb.ToString();
    }

    public override bool IsStatic {
      get { return (this.Flags & (TypeFlags.Abstract | TypeFlags.Sealed)) == (TypeFlags.Abstract | TypeFlags.Sealed); }
    }

    public virtual bool IsValueType {
      get { return false; }
    }

    /// <summary>True for generic type definitions and their instances.</summary>
    public bool IsGeneric {
      get {
        if (this.Template != null) return true;
        TypeDefinition def = this.Definition;
        return def != null && def.HasGenericParameters;
      }
    }

    public virtual TypeNode BaseType {
      get { return Reader.GetBaseType(this); }
    }

    public InterfaceList Interfaces {
      get { return Reader.GetInterfaces(this); }
    }

    public MemberList Members {
      get { return Reader.GetMembers(this); }
    }

    public TypeNodeList NestedTypes {
      get {
        TypeNodeList result = new TypeNodeList();
        MemberList members = this.Members;
        for (int i = 0; i < members.Count; i++) {
          TypeNode nested = members[i] as TypeNode;
          if (nested != null) result.Add(nested);
        }
        return result;
      }
    }

    /// <summary>The template arguments of the enclosing types followed by this type's own.</summary>
    public TypeNodeList ConsolidatedTemplateArguments {
      get {
        TypeNodeList result = this.DeclaringType == null ? new TypeNodeList() : this.DeclaringType.ConsolidatedTemplateArguments;
        if (this.TemplateArguments != null) {
          for (int i = 0; i < this.TemplateArguments.Count; i++) result.Add(this.TemplateArguments[i]);
        }
        return result;
      }
    }

    /// <summary>The members named by the type's DefaultMemberAttribute (the indexer properties).</summary>
    public MemberList DefaultMembers {
      get {
        MemberList result = new MemberList();
        for (TypeNode t = this; t != null; t = t.BaseType) {
          AttributeList attrs = t.Attributes;
          for (int i = 0; i < attrs.Count; i++) {
            AttributeNode attr = attrs[i];
            if (attr == null || attr.Type == null || attr.Type.FullName != "System.Reflection.DefaultMemberAttribute") continue;
            if (attr.Expressions == null || attr.Expressions.Count == 0) continue;
            Literal lit = attr.Expressions[0] as Literal;
            string name = lit == null ? null : lit.Value as string;
            if (name == null) continue;
            MemberList members = t.Members;
            for (int j = 0; j < members.Count; j++) {
              if (members[j].Name != null && members[j].Name.Name == name) result.Add(members[j]);
            }
            return result;
          }
        }
        return result;
      }
    }

    public Event GetEvent(Identifier name) {
      MemberList members = this.Members;
      for (int i = 0; i < members.Count; i++) {
        Event e = members[i] as Event;
        if (e != null && e.Name != null && name != null && e.Name.Name == name.Name) return e;
      }
      return null;
    }

    /// <summary>The reflection Type of the same name, where the running process can load it.</summary>
    public Type GetRuntimeType() {
      string name = this.FullName;
      Type t = Type.GetType(name, false);
      if (t != null) return t;
      foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
        t = assembly.GetType(name, false);
        if (t != null) return t;
      }
      return null;
    }

    /// <summary>The type without its custom modifiers; the reader drops modopt/modreq when it reads a type, so
    /// this is the type itself.</summary>
    public static TypeNode StripModifiers(TypeNode type) {
      return type;
    }

    internal ArrayType GetArrayType(int rank) {
      return Reader.GetArrayType(this, rank);
    }

    internal Reference GetReferenceType() {
      return Reader.GetReferenceType(this);
    }

    internal Pointer GetPointerType() {
      return Reader.GetPointerType(this);
    }
  }

  public class Class : TypeNode {
    internal Class()
      : base(NodeType.Class) {
    }

    public Class BaseClass {
      get { return this.BaseType as Class; }
    }
  }

  public class Struct : TypeNode {
    internal Struct()
      : base(NodeType.Struct) {
    }

    public override bool IsValueType {
      get { return true; }
    }
  }

  public class EnumNode : TypeNode {
    internal EnumNode()
      : base(NodeType.EnumNode) {
    }

    public override bool IsValueType {
      get { return true; }
    }
  }

  public class Interface : TypeNode {
    internal Interface()
      : base(NodeType.Interface) {
    }
  }

  public class DelegateNode : TypeNode {
    internal DelegateNode()
      : base(NodeType.DelegateNode) {
    }
  }

  /// <summary>A generic parameter of a type (!n) or method (!!n); its full name is its declared name.</summary>
  internal sealed class TypeParameter : TypeNode {
    internal int Position;
    internal bool IsMethodParameter;

    internal TypeParameter(string name, int position, bool isMethodParameter)
      : base(NodeType.TypeParameter) {
      this.Name = Identifier.For(name);
      this.Position = position;
      this.IsMethodParameter = isMethodParameter;
    }

    internal override string ComputeFullName() {
      return this.Name.Name;
    }

    /// <summary>
    /// Every type parameter here reports Object as its base type, whatever its constraints. In CCI,
    /// a parameter with a class constraint is a ClassParameter whose base class is that constraint.
    /// </summary>
    public override TypeNode BaseType {
      get { return CoreSystemTypes.Object; }
    }
  }

  public class ArrayType : TypeNode {
    public TypeNode ElementType;
    internal int Rank;

    internal ArrayType(TypeNode elementType, int rank)
      : base(NodeType.ArrayType) {
      this.ElementType = elementType;
      this.Rank = rank;
      this.Name = Identifier.For((elementType == null || elementType.Name == null ? "" : elementType.Name.Name) + RankSuffix(rank));
    }

    private static string RankSuffix(int rank) {
      return rank <= 1 ? "[]" : "[" + new string(',', rank - 1) + "]";
    }

    internal override string ComputeFullName() {
      return (this.ElementType == null ? "" : this.ElementType.FullName) + RankSuffix(this.Rank);
    }

    public override TypeNode BaseType {
      get { return CoreSystemTypes.Array; }
    }
  }

  public class Pointer : TypeNode {
    public TypeNode ElementType;

    internal Pointer(TypeNode elementType)
      : base(NodeType.Pointer) {
      this.ElementType = elementType;
      this.Name = Identifier.For((elementType == null || elementType.Name == null ? "" : elementType.Name.Name) + "*");
    }

    internal override string ComputeFullName() {
      return (this.ElementType == null ? "" : this.ElementType.FullName) + "*";
    }

    public override TypeNode BaseType {
      get { return null; }
    }
  }

  /// <summary>A managed reference (by-ref) type; its full name ends in @ as CCI writes it.</summary>
  public class Reference : TypeNode {
    public TypeNode ElementType;

    internal Reference(TypeNode elementType)
      : base(NodeType.Reference) {
      this.ElementType = elementType;
      this.Name = Identifier.For((elementType == null || elementType.Name == null ? "" : elementType.Name.Name) + "@");
    }

    internal override string ComputeFullName() {
      return (this.ElementType == null ? "" : this.ElementType.FullName) + "@";
    }

    public override TypeNode BaseType {
      get { return null; }
    }
  }

  public class FunctionPointer : TypeNode {
    public TypeNodeList ParameterTypes;
    internal TypeNode ReturnType;

    internal FunctionPointer(TypeNodeList parameterTypes, TypeNode returnType)
      : base(NodeType.FunctionPointer) {
      this.ParameterTypes = parameterTypes ?? new TypeNodeList();
      this.ReturnType = returnType;
      this.Name = Identifier.For("function pointer");
    }

    internal override string ComputeFullName() {
      StringBuilder sb = new StringBuilder("function pointer ");
      sb.Append(this.ReturnType == null ? "" : this.ReturnType.FullName).Append('(');
      for (int i = 0; i < this.ParameterTypes.Count; i++) {
        if (i > 0) sb.Append(',');
        sb.Append(this.ParameterTypes[i] == null ? "" : this.ParameterTypes[i].FullName);
      }
      return sb.Append(')').ToString();
    }

    public override TypeNode BaseType {
      get { return null; }
    }
  }

  public partial class Field : Member {
    public TypeNode Type;
    public FieldFlags Flags;
    internal FieldDefinition definition;
    internal byte[] initialData;
    internal bool initialDataRead;

    internal Field()
      : base(NodeType.Field) {
    }

    public override string FullName {
      get { return (this.DeclaringType == null ? "" : this.DeclaringType.FullName + ".") + (this.Name == null ? "" : this.Name.Name); }
    }

    public override bool IsStatic {
      get { return (this.Flags & FieldFlags.Static) != 0; }
    }

    /// <summary>The bytes a field with an RVA (array initialiser data) is mapped to.</summary>
    public byte[] InitialData {
      get {
        if (!this.initialDataRead) {
          this.initialDataRead = true;
          FieldDefinition def = Reader.Resolve(this);
          if (def != null && def.InitialValue != null && def.InitialValue.Length > 0) this.initialData = def.InitialValue;
        }
        return this.initialData;
      }
    }

    internal override ICustomAttributeProvider CecilAttributeProvider {
      get { return Reader.Resolve(this); }
    }
  }

  public class Property : Member {
    public Method Getter;
    public Method Setter;
    public TypeNode Type;
    public ParameterList Parameters;
    internal PropertyDefinition definition;

    internal Property()
      : base(NodeType.Property) {
    }

    public override string FullName {
      get {
        StringBuilder sb = new StringBuilder();
        sb.Append(this.DeclaringType == null ? "" : this.DeclaringType.FullName + ".").Append(this.Name == null ? "" : this.Name.Name);
        Method.AppendParameters(sb, this.Parameters);
        return sb.ToString();
      }
    }

    public override bool IsStatic {
      get {
        Method accessor = this.Getter ?? this.Setter;
        return accessor != null && accessor.IsStatic;
      }
    }

    internal override ICustomAttributeProvider CecilAttributeProvider {
      get { return this.definition; }
    }
  }

  public class Event : Member {
    public Method HandlerAdder;
    public Method HandlerRemover;
    public TypeNode HandlerType;
    internal EventDefinition definition;

    internal Event()
      : base(NodeType.Event) {
    }

    public override string FullName {
      get { return (this.DeclaringType == null ? "" : this.DeclaringType.FullName + ".") + (this.Name == null ? "" : this.Name.Name); }
    }

    public override bool IsStatic {
      get {
        Method accessor = this.HandlerAdder ?? this.HandlerRemover;
        return accessor != null && accessor.IsStatic;
      }
    }

    internal override ICustomAttributeProvider CecilAttributeProvider {
      get { return this.definition; }
    }
  }

  /// <summary>A namespace of a module, as listed by Module.GetNamespaceList.</summary>
  public class Namespace : Member {
    internal TypeNodeList Types;

    internal Namespace(Identifier name)
      : base(NodeType.Namespace) {
      this.Name = name;
      this.Types = new TypeNodeList();
    }

    public override string FullName {
      get { return this.Name == null ? "" : this.Name.Name; }
    }

    public override bool IsStatic {
      get { return false; }
    }
  }
}
