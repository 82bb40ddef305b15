// Stands in for CCI's metadata reader (System.Compiler): maps what Mono.Cecil reads to the CCI node model.
// Types and members are canonical: one object per type, generic instance, method, field, property and event, keyed
// by assembly name and metadata name and shared by every module that defines or references it, so reference
// equality and UniqueKey identity hold across modules. Reading a module again binds those objects to the new image
// and forgets their bodies, so a fresh read gives fresh (not yet decompiled) bodies.
namespace System.Compiler {
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.IO;
  using System.Text;
  using Mono.Cecil;
  using Mono.Cecil.Cil;
  using Mono.Cecil.Pdb;
  using CecilOpCode = Mono.Cecil.Cil.OpCode;

  public abstract partial class TypeNode {
    internal TypeReference cecilType;
    internal TypeDefinition definition;
    internal bool definitionResolved;
    internal string key;
    internal MemberList members;
    internal InterfaceList interfaces;
    internal TypeNode baseType;
    internal bool baseTypeRead;

    /// <summary>The Cecil definition of this type (of its template for a generic instance), null when unresolvable.</summary>
    internal TypeDefinition Definition {
      get {
        if (this.Template != null) return this.Template.Definition;
        if (!this.definitionResolved) {
          this.definitionResolved = true;
          this.definition = this.cecilType as TypeDefinition ?? Reader.SafeResolve(this.cecilType);
        }
        return this.definition;
      }
    }

    internal override ICustomAttributeProvider CecilAttributeProvider {
      get { return this.Definition; }
    }
  }

  public partial class Field {
    internal FieldReference reference;
  }

  internal static partial class Reader {
    private static readonly object sync = new object();
    private static readonly Dictionary<string, TypeNode> types = new Dictionary<string, TypeNode>();
    private static readonly Dictionary<string, Member> members = new Dictionary<string, Member>();
    private static readonly Dictionary<string, Module> globalCache = new Dictionary<string, Module>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<ModuleDefinition, Module> modules = new Dictionary<ModuleDefinition, Module>();
    private static readonly Dictionary<string, AssemblyNode> unresolvedAssemblies = new Dictionary<string, AssemblyNode>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Document> documents = new Dictionary<string, Document>();
    private static readonly Resolver resolver = new Resolver();

    /// <summary>Resolves assembly references in the folders of the modules read so far, the application folder
    /// and the framework/GAC folders Cecil knows.</summary>
    private sealed class Resolver : DefaultAssemblyResolver {
      private readonly HashSet<string> directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

      internal Resolver() {
        this.AddDirectory(AppDomain.CurrentDomain.BaseDirectory);
        this.AddDirectory(Path.GetDirectoryName(typeof(object).Assembly.Location));
      }

      internal void AddDirectory(string directory) {
        if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory) && this.directories.Add(directory)) this.AddSearchDirectory(directory);
      }

      /// <summary>
      /// Unlike Cecil's DefaultAssemblyResolver, whose Resolve throws AssemblyResolutionException
      /// when no search folder or the GAC holds the assembly, this override returns null. Callers
      /// here therefore test for null, as GetCoreType does with the mscorlib it asks for.
      /// </summary>
      public override AssemblyDefinition Resolve(AssemblyNameReference name) {
        try {
          return base.Resolve(name);
        } catch (AssemblyResolutionException) {
          return null;
        }
      }
    }

    #region Modules

    internal static Module ReadModule(byte[] image, string location, bool getDebugInfo, bool useGlobalCache) {
      lock (sync) {
        string cacheKey = location == null ? null : location + (getDebugInfo ? "|pdb" : "");
        Module cached;
        if (useGlobalCache && cacheKey != null && globalCache.TryGetValue(cacheKey, out cached)) return cached;
        if (location != null) resolver.AddDirectory(Path.GetDirectoryName(location));

        ArrayList errors = null;
        ModuleDefinition md = null;
        ReaderParameters parameters = new ReaderParameters(ReadingMode.Deferred);
        parameters.AssemblyResolver = resolver;
        if (getDebugInfo && location != null) {
          string pdb = Path.ChangeExtension(location, ".pdb");
          if (File.Exists(pdb)) {
            parameters.ReadSymbols = true;
            parameters.SymbolReaderProvider = new PdbReaderProvider();
            parameters.SymbolStream = new MemoryStream(File.ReadAllBytes(pdb));
          }
        }
        try {
          md = ModuleDefinition.ReadModule(new MemoryStream(image), parameters);
        } catch (SymbolsNotMatchingException) {
          errors = new ArrayList();
          errors.Add(new InvalidOperationException("The pdb associated with " + location + " is out of date."));
          parameters.ReadSymbols = false;
          parameters.SymbolReaderProvider = null;
          parameters.SymbolStream = null;
          md = ModuleDefinition.ReadModule(new MemoryStream(image), parameters);
        } catch (BadImageFormatException) {
          if (image.Length < 2 || image[0] != (byte)'M' || image[1] != (byte)'Z') return null;
          Module native = new Module();
          native.Name = location == null ? null : Path.GetFileNameWithoutExtension(location);
          native.Location = location;
          native.Kind = ModuleKindFlags.UnmanagedDynamicallyLinkedLibrary;
          return native;
        }

        Module module = CreateModule(md);
        module.Location = location;
        module.MetadataImportErrors = errors;
        if (md.Assembly == null && location != null) module.Name = Path.GetFileNameWithoutExtension(location);
        foreach (TypeDefinition td in md.GetTypes()) Bind(td, module);
        if (useGlobalCache && cacheKey != null) {
          module.cacheKey = cacheKey;
          globalCache[cacheKey] = module;
        }
        return module;
      }
    }

    private static Module CreateModule(ModuleDefinition md) {
      Module module;
      if (md.Assembly != null) {
        AssemblyNode assembly = new AssemblyNode();
        assembly.assembly = md.Assembly;
        assembly.Version = md.Assembly.Name.Version;
        assembly.Name = md.Assembly.Name.Name;
        module = assembly;
      } else {
        module = new Module();
        module.Name = Path.GetFileNameWithoutExtension(md.Name);
      }
      module.definition = md;
      module.Location = md.FileName;
      switch (md.Kind) {
        case ModuleKind.Console: module.Kind = ModuleKindFlags.ConsoleApplication; break;
        case ModuleKind.Windows: module.Kind = ModuleKindFlags.WindowsApplication; break;
        default: module.Kind = ModuleKindFlags.DynamicallyLinkedLibrary; break;
      }
      modules[md] = module;
      return module;
    }

    /// <summary>The module object of a Cecil module (one the resolver loaded gets its module object here).</summary>
    private static Module ModuleFor(ModuleDefinition md) {
      Module module;
      if (!modules.TryGetValue(md, out module)) module = CreateModule(md);
      return module;
    }

    /// <summary>Binds the canonical type of a definition to the module just read: later reads see the new image.</summary>
    private static void Bind(TypeDefinition td, Module module) {
      TypeNode node = GetType(td);
      if (node.definition == td) return;
      node.cecilType = td;
      node.definition = td;
      node.definitionResolved = true;
      node.DeclaringModule = module;
      node.Flags = (TypeFlags)td.Attributes;
      node.attributesRead = false;
      node.baseTypeRead = false;
      node.interfaces = null;
      if (node.members != null) {
        node.members = null;
        GetMembers(node);
      }
    }

    internal static void Forget(Module module) {
      lock (sync) {
        if (module.cacheKey != null) {
          Module cached;
          if (globalCache.TryGetValue(module.cacheKey, out cached) && cached == module) globalCache.Remove(module.cacheKey);
        }
      }
    }

    private static string AssemblyNameOf(TypeReference type) {
      while (type.DeclaringType != null) type = type.DeclaringType;
      IMetadataScope scope = type.Scope;
      AssemblyNameReference anr = scope as AssemblyNameReference;
      if (anr != null) return anr.Name;
      ModuleDefinition md = scope as ModuleDefinition;
      if (md != null) return md.Assembly != null ? md.Assembly.Name.Name : md.Name;
      if (type.Module != null && type.Module.Assembly != null && scope is ModuleReference) return type.Module.Assembly.Name.Name;
      return scope == null ? "" : scope.Name;
    }

    /// <summary>The stand-in assembly node of an assembly that could not be found: types named in it declare it.</summary>
    private static AssemblyNode UnresolvedAssembly(TypeReference type) {
      string name = AssemblyNameOf(type);
      AssemblyNode assembly;
      if (!unresolvedAssemblies.TryGetValue(name, out assembly)) {
        assembly = new AssemblyNode();
        assembly.Name = name;
        AssemblyNameReference anr = type.Scope as AssemblyNameReference;
        assembly.Version = anr != null ? anr.Version : new Version(0, 0, 0, 0);
        unresolvedAssemblies[name] = assembly;
      }
      return assembly;
    }

    #endregion

    #region Types

    internal static TypeDefinition SafeResolve(TypeReference type) {
      if (type == null) return null;
      try {
        return type.Resolve();
      } catch (AssemblyResolutionException) {
        return null;
      } catch (NotSupportedException) {
        return null;
      } catch (InvalidOperationException) {
        return null;
      }
    }

    internal static TypeNode GetCoreType(string fullName) {
      lock (sync) {
        TypeNode node;
        if (types.TryGetValue("mscorlib|" + fullName, out node)) return node;
        AssemblyDefinition corlib = resolver.Resolve(new AssemblyNameReference("mscorlib", new Version(4, 0, 0, 0)));
        TypeDefinition td = corlib == null ? null : corlib.MainModule.GetType(fullName);
        return td == null ? null : GetType(td);
      }
    }

    internal static TypeNode GetType(TypeReference type) {
      return GetType(type, null, null, false);
    }

    /// <summary>The canonical type for a Cecil type reference; generic parameters are replaced by the given type
    /// and method arguments where these are given.</summary>
    internal static TypeNode GetType(TypeReference type, TypeNodeList typeArguments, TypeNodeList methodArguments, bool isInterface) {
      if (type == null) return null;
      lock (sync) {
        GenericParameter gp = type as GenericParameter;
        if (gp != null) {
          if (gp.Type == GenericParameterType.Type && typeArguments != null && gp.Position < typeArguments.Count) return typeArguments[gp.Position];
          if (gp.Type == GenericParameterType.Method && methodArguments != null && gp.Position < methodArguments.Count) return methodArguments[gp.Position];
          return GetTypeParameter(gp);
        }
        TypeSpecification spec = type as TypeSpecification;
        if (spec != null) {
          switch (type.MetadataType) {
            case MetadataType.ByReference:
              return GetReferenceType(GetType(spec.ElementType, typeArguments, methodArguments, false));
            case MetadataType.Pointer:
              return GetPointerType(GetType(spec.ElementType, typeArguments, methodArguments, false));
            case MetadataType.Array:
              return GetArrayType(GetType(spec.ElementType, typeArguments, methodArguments, false), ((Mono.Cecil.ArrayType)type).Rank);
            case MetadataType.GenericInstance: {
              GenericInstanceType git = (GenericInstanceType)type;
              TypeNode template = GetType(git.ElementType, null, null, isInterface);
              TypeNodeList args = new TypeNodeList();
              foreach (TypeReference arg in git.GenericArguments) args.Add(GetType(arg, typeArguments, methodArguments, false));
              return GetGenericInstance(template, args);
            }
            case MetadataType.FunctionPointer: {
              FunctionPointerType fpt = (FunctionPointerType)type;
              TypeNodeList parameterTypes = new TypeNodeList();
              foreach (ParameterDefinition p in fpt.Parameters) parameterTypes.Add(GetType(p.ParameterType, typeArguments, methodArguments, false));
              FunctionPointer fp = new FunctionPointer(parameterTypes, GetType(fpt.ReturnType, typeArguments, methodArguments, false));
              TypeNode existing;
              if (types.TryGetValue("fnptr|" + fp.FullName, out existing)) return existing;
              types["fnptr|" + fp.FullName] = fp;
              fp.key = "fnptr|" + fp.FullName;
              return fp;
            }
            default:
              // modifiers, pinned, sentinel: the element type
              return GetType(spec.ElementType, typeArguments, methodArguments, isInterface);
          }
        }
        string key = AssemblyNameOf(type) + "|" + type.FullName;
        TypeNode node;
        if (types.TryGetValue(key, out node)) return node;
        TypeDefinition td = type as TypeDefinition ?? SafeResolve(type);
        if (td != null && td != type) {
          // key by the definition (a forwarded type ends up where it is defined)
          string definitionKey = AssemblyNameOf(td) + "|" + td.FullName;
          if (types.TryGetValue(definitionKey, out node)) {
            types[key] = node;
            return node;
          }
          key = definitionKey;
        }
        node = CreateTypeNode(td, type, isInterface);
        node.key = key;
        types[key] = node;
        node.cecilType = td ?? type;
        node.definition = td;
        node.definitionResolved = true;
        node.Name = Identifier.For(type.Name);
        node.Namespace = Identifier.For(type.DeclaringType == null ? type.Namespace : "");
        if (type.DeclaringType != null) node.DeclaringType = GetType(type.DeclaringType);
        if (td != null) {
          node.Flags = (TypeFlags)td.Attributes;
          node.DeclaringModule = ModuleFor(td.Module);
        } else {
          node.Flags = TypeFlags.Public;
          node.DeclaringModule = node.DeclaringType != null ? node.DeclaringType.DeclaringModule : UnresolvedAssembly(type);
        }
        return node;
      }
    }

    private static TypeNode CreateTypeNode(TypeDefinition td, TypeReference type, bool isInterface) {
      if (td == null) {
        if (isInterface) return new Interface();
        return type.IsValueType ? (TypeNode)new Struct() : new Class();
      }
      if (td.IsInterface) return new Interface();
      if (td.IsEnum) return new EnumNode();
      if (td.IsValueType) return new Struct();
      if (td.BaseType != null && td.BaseType.FullName == "System.MulticastDelegate" && td.FullName != "System.MulticastDelegate") return new DelegateNode();
      return new Class();
    }

    private static TypeNode GetTypeParameter(GenericParameter gp) {
      string owner = gp.Owner is TypeReference
        ? AssemblyNameOf((TypeReference)gp.Owner) + "|" + ((TypeReference)gp.Owner).FullName
        : gp.Owner is MethodReference ? ((MethodReference)gp.Owner).FullName : "";
      string key = owner + (gp.Type == GenericParameterType.Method ? "!!" : "!") + gp.Position;
      TypeNode node;
      if (!types.TryGetValue(key, out node)) {
        node = new TypeParameter(gp.Name, gp.Position, gp.Type == GenericParameterType.Method);
        node.key = key;
        types[key] = node;
      }
      return node;
    }

    private static TypeNode GetGenericInstance(TypeNode template, TypeNodeList args) {
      StringBuilder sb = new StringBuilder(template.key).Append('<');
      for (int i = 0; i < args.Count; i++) sb.Append(i > 0 ? "," : "").Append(args[i] == null ? "?" : args[i].key);
      string key = sb.Append('>').ToString();
      TypeNode node;
      if (types.TryGetValue(key, out node)) return node;
      TypeDefinition td = template.Definition;
      node = CreateTypeNode(td, template.cecilType, template is Interface);
      node.key = key;
      types[key] = node;
      node.Template = template;
      node.TemplateArguments = args;
      node.Name = template.Name;
      node.Namespace = template.Namespace;
      node.DeclaringType = template.DeclaringType;
      node.DeclaringModule = template.DeclaringModule;
      node.Flags = template.Flags;
      node.cecilType = template.cecilType;
      return node;
    }

    internal static ArrayType GetArrayType(TypeNode element, int rank) {
      return (ArrayType)GetConstructed(element, "[" + rank + "]", delegate { return new ArrayType(element, rank); });
    }

    internal static Reference GetReferenceType(TypeNode element) {
      return (Reference)GetConstructed(element, "&", delegate { return new Reference(element); });
    }

    internal static Pointer GetPointerType(TypeNode element) {
      return (Pointer)GetConstructed(element, "*", delegate { return new Pointer(element); });
    }

    private static TypeNode GetConstructed(TypeNode element, string suffix, Func<TypeNode> create) {
      lock (sync) {
        string key = (element == null ? "?" : element.key) + suffix;
        TypeNode node;
        if (!types.TryGetValue(key, out node)) {
          node = create();
          node.key = key;
          node.DeclaringModule = element == null ? null : element.DeclaringModule;
          types[key] = node;
        }
        return node;
      }
    }

    /// <summary>The type arguments that replace the generic parameters of a type's template in its members.</summary>
    private static TypeNodeList TypeArgumentsOf(TypeNode type) {
      return type != null && type.Template != null ? type.TemplateArguments : null;
    }

    internal static TypeNode GetBaseType(TypeNode type) {
      if (!type.baseTypeRead) {
        type.baseTypeRead = true;
        TypeDefinition td = type.Definition;
        type.baseType = td == null || td.BaseType == null ? null : GetType(td.BaseType, TypeArgumentsOf(type), null, false);
      }
      return type.baseType;
    }

    internal static InterfaceList GetInterfaces(TypeNode type) {
      if (type.interfaces == null) {
        InterfaceList list = new InterfaceList();
        TypeDefinition td = type.Definition;
        if (td != null && !(type is TypeParameter)) {
          foreach (InterfaceImplementation ii in td.Interfaces) {
            Interface i = GetType(ii.InterfaceType, TypeArgumentsOf(type), null, true) as Interface;
            if (i != null) list.Add(i);
          }
        }
        type.interfaces = list;
      }
      return type.interfaces;
    }

    /// <summary>Nested types, fields, methods, properties and events of a type (of its template, specialised, for a
    /// generic instance).</summary>
    internal static MemberList GetMembers(TypeNode type) {
      if (type.members != null) return type.members;
      lock (sync) {
        if (type.members != null) return type.members;
        MemberList list = new MemberList();
        TypeDefinition td = type.Definition;
        if (td != null && !(type is TypeParameter) && !(type is ArrayType) && !(type is Pointer) && !(type is Reference)) {
          TypeNodeList typeArgs = TypeArgumentsOf(type);
          if (type.Template == null) {
            foreach (TypeDefinition nested in td.NestedTypes) list.Add(GetType(nested));
          }
          foreach (FieldDefinition fd in td.Fields) list.Add(GetField(fd, type));
          foreach (MethodDefinition md in td.Methods) list.Add(GetMethod(md, type, null));
          foreach (PropertyDefinition pd in td.Properties) list.Add(GetProperty(pd, type, typeArgs));
          foreach (EventDefinition ed in td.Events) list.Add(GetEvent(ed, type, typeArgs));
        }
        type.members = list;
        return list;
      }
    }

    #endregion

    #region Members

    /// <summary>A signature key of a type as written in metadata (generic parameters by position).</summary>
    private static string SigKey(TypeReference type) {
      GenericParameter gp = type as GenericParameter;
      if (gp != null) return (gp.Type == GenericParameterType.Method ? "!!" : "!") + gp.Position;
      TypeSpecification spec = type as TypeSpecification;
      if (spec != null) {
        switch (type.MetadataType) {
          case MetadataType.ByReference: return SigKey(spec.ElementType) + "&";
          case MetadataType.Pointer: return SigKey(spec.ElementType) + "*";
          case MetadataType.Array: return SigKey(spec.ElementType) + "[" + ((Mono.Cecil.ArrayType)type).Rank + "]";
          case MetadataType.GenericInstance: {
            StringBuilder sb = new StringBuilder(SigKey(spec.ElementType)).Append('<');
            GenericInstanceType git = (GenericInstanceType)type;
            for (int i = 0; i < git.GenericArguments.Count; i++) sb.Append(i > 0 ? "," : "").Append(SigKey(git.GenericArguments[i]));
            return sb.Append('>').ToString();
          }
          case MetadataType.FunctionPointer: return type.FullName;
          default: return SigKey(spec.ElementType);
        }
      }
      return type.FullName;
    }

    private static string MethodKey(TypeNode declaringType, MethodReference method) {
      StringBuilder sb = new StringBuilder(declaringType == null ? "?" : declaringType.key).Append("::").Append(method.Name);
      sb.Append('`').Append(method.GenericParameters.Count).Append('(');
      for (int i = 0; i < method.Parameters.Count; i++) sb.Append(i > 0 ? "," : "").Append(SigKey(method.Parameters[i].ParameterType));
      return sb.Append(')').Append(SigKey(method.ReturnType)).ToString();
    }

    /// <summary>The canonical Method for a Cecil method reference or definition.</summary>
    internal static Method GetMethod(MethodReference method) {
      if (method == null) return null;
      lock (sync) {
        GenericInstanceMethod gim = method as GenericInstanceMethod;
        if (gim != null) {
          Method template = GetMethod(gim.ElementMethod);
          TypeNodeList args = new TypeNodeList();
          foreach (TypeReference arg in gim.GenericArguments) args.Add(GetType(arg));
          StringBuilder sb = new StringBuilder(MethodKey(template.DeclaringType, gim.ElementMethod)).Append('<');
          for (int i = 0; i < args.Count; i++) sb.Append(i > 0 ? "," : "").Append(args[i] == null ? "?" : args[i].key);
          string key = sb.Append('>').ToString();
          Member existing;
          if (members.TryGetValue(key, out existing)) return (Method)existing;
          Method instance = NewMethod(gim.ElementMethod, template.DeclaringType);
          instance.templateArguments = args;
          instance.definition = template.Definition;
          instance.definitionResolved = true;
          members[key] = instance;
          return instance;
        }
        return GetMethod(method, GetType(method.DeclaringType), null);
      }
    }

    private static Method GetMethod(MethodReference method, TypeNode declaringType, string key) {
      key = key ?? MethodKey(declaringType, method);
      Member existing;
      MethodDefinition md = method as MethodDefinition;
      if (members.TryGetValue(key, out existing)) {
        Method m = (Method)existing;
        if (md != null && declaringType != null && declaringType.Template == null && m.definition != md) {
          // the module was read again: bind to the new image
          m.reference = md;
          m.definition = md;
          m.definitionResolved = true;
          m.ResetBody();
        }
        return m;
      }
      Method result = NewMethod(method, declaringType);
      if (md != null && declaringType != null && declaringType.Template == null) {
        result.definition = md;
        result.definitionResolved = true;
      }
      members[key] = result;
      return result;
    }

    private static Method NewMethod(MethodReference method, TypeNode declaringType) {
      Method result = method.Name == ".ctor" ? new InstanceInitializer() : new Method();
      result.Name = Identifier.For(method.Name);
      result.DeclaringType = declaringType;
      result.reference = method;
      return result;
    }

    internal static MethodDefinition Resolve(Method method) {
      if (!method.definitionResolved) {
        method.definitionResolved = true;
        try {
          method.definition = method.reference == null ? null : method.reference.Resolve();
        } catch (AssemblyResolutionException) {
        } catch (NotSupportedException) {
        } catch (InvalidOperationException) {
        }
      }
      return method.definition;
    }

    internal static ParameterList GetParameters(Method method) {
      ParameterList list = new ParameterList();
      if (method.reference == null) return list;
      TypeNodeList typeArgs = TypeArgumentsOf(method.DeclaringType);
      int offset = method.reference.HasThis ? 1 : 0;
      for (int i = 0; i < method.reference.Parameters.Count; i++) {
        ParameterDefinition pd = method.reference.Parameters[i];
        string name = string.IsNullOrEmpty(pd.Name) ? "param" + i : pd.Name;
        Parameter p = new Parameter(Identifier.For(name), GetType(pd.ParameterType, typeArgs, method.templateArguments, false));
        p.DeclaringMethod = method;
        p.ParameterListIndex = i;
        p.ArgumentListIndex = i + offset;
        p.IsOut = pd.IsOut;
        list.Add(p);
      }
      return list;
    }

    internal static TypeNode GetReturnType(Method method) {
      if (method.reference == null) return null;
      return GetType(method.reference.ReturnType, TypeArgumentsOf(method.DeclaringType), method.templateArguments, false);
    }

    internal static LocalList GetLocals(Method method) {
      LocalList list = new LocalList();
      MethodDefinition md = method.Definition;
      if (md == null || !md.HasBody) return list;
      TypeNodeList typeArgs = TypeArgumentsOf(method.DeclaringType);
      foreach (VariableDefinition v in md.Body.Variables) {
        string name;
        if (!md.DebugInformation.TryGetName(v, out name) || string.IsNullOrEmpty(name)) name = "local" + v.Index;
        Local local = new Local(Identifier.For(name), GetType(v.VariableType, typeArgs, method.templateArguments, false));
        local.Index = v.Index;
        local.Pinned = v.IsPinned;
        list.Add(local);
      }
      return list;
    }

    internal static Field GetField(FieldReference field) {
      if (field == null) return null;
      lock (sync) {
        return GetField(field, GetType(field.DeclaringType));
      }
    }

    private static Field GetField(FieldReference field, TypeNode declaringType) {
      string key = (declaringType == null ? "?" : declaringType.key) + "::" + field.Name;
      Member existing;
      FieldDefinition fd = field as FieldDefinition;
      Field result;
      if (members.TryGetValue(key, out existing)) {
        result = (Field)existing;
        if (fd == null || result.definition == fd) return result;
      } else {
        result = new Field();
        result.Name = Identifier.For(field.Name);
        result.DeclaringType = declaringType;
        members[key] = result;
      }
      result.reference = field;
      result.Type = GetType(field.FieldType, TypeArgumentsOf(declaringType), null, false);
      FieldDefinition def = fd ?? Resolve(result);
      if (def != null) {
        result.definition = def;
        result.Flags = (FieldFlags)def.Attributes;
        result.attributesRead = false;
        result.initialData = null;
        result.initialDataRead = false;
      }
      return result;
    }

    internal static FieldDefinition Resolve(Field field) {
      if (field.definition == null && field.reference != null) {
        try {
          field.definition = field.reference.Resolve();
        } catch (AssemblyResolutionException) {
        } catch (NotSupportedException) {
        }
      }
      return field.definition;
    }

    private static Property GetProperty(PropertyDefinition pd, TypeNode declaringType, TypeNodeList typeArgs) {
      StringBuilder sb = new StringBuilder(declaringType.key).Append("::property ").Append(pd.Name).Append('(');
      for (int i = 0; i < pd.Parameters.Count; i++) sb.Append(i > 0 ? "," : "").Append(SigKey(pd.Parameters[i].ParameterType));
      string key = sb.Append(')').ToString();
      Member existing;
      Property result;
      if (members.TryGetValue(key, out existing)) {
        result = (Property)existing;
      } else {
        result = new Property();
        result.Name = Identifier.For(pd.Name);
        result.DeclaringType = declaringType;
        members[key] = result;
      }
      result.definition = pd;
      result.attributesRead = false;
      result.Type = GetType(pd.PropertyType, typeArgs, null, false);
      result.Getter = pd.GetMethod == null ? null : GetMethod(pd.GetMethod, declaringType, null);
      result.Setter = pd.SetMethod == null ? null : GetMethod(pd.SetMethod, declaringType, null);
      ParameterList parameters = new ParameterList();
      for (int i = 0; i < pd.Parameters.Count; i++) {
        ParameterDefinition p = pd.Parameters[i];
        Parameter parameter = new Parameter(Identifier.For(string.IsNullOrEmpty(p.Name) ? "param" + i : p.Name), GetType(p.ParameterType, typeArgs, null, false));
        parameter.ParameterListIndex = i;
        parameters.Add(parameter);
      }
      result.Parameters = parameters;
      return result;
    }

    private static Event GetEvent(EventDefinition ed, TypeNode declaringType, TypeNodeList typeArgs) {
      string key = declaringType.key + "::event " + ed.Name;
      Member existing;
      Event result;
      if (members.TryGetValue(key, out existing)) {
        result = (Event)existing;
      } else {
        result = new Event();
        result.Name = Identifier.For(ed.Name);
        result.DeclaringType = declaringType;
        members[key] = result;
      }
      result.definition = ed;
      result.attributesRead = false;
      result.HandlerType = GetType(ed.EventType, typeArgs, null, false);
      result.HandlerAdder = ed.AddMethod == null ? null : GetMethod(ed.AddMethod, declaringType, null);
      result.HandlerRemover = ed.RemoveMethod == null ? null : GetMethod(ed.RemoveMethod, declaringType, null);
      return result;
    }

    #endregion

    #region Attributes

    internal static AttributeList GetAttributes(ICustomAttributeProvider provider) {
      AttributeList list = new AttributeList();
      if (provider == null || !provider.HasCustomAttributes) return list;
      lock (sync) {
        foreach (CustomAttribute ca in provider.CustomAttributes) {
          Method constructor = GetMethod(ca.Constructor);
          ExpressionList expressions = new ExpressionList();
          try {
            foreach (CustomAttributeArgument arg in ca.ConstructorArguments) expressions.Add(ToLiteral(arg));
            foreach (Mono.Cecil.CustomAttributeNamedArgument named in ca.Fields) {
              expressions.Add(new NamedArgument(Identifier.For(named.Name), ToLiteral(named.Argument)));
            }
            foreach (Mono.Cecil.CustomAttributeNamedArgument named in ca.Properties) {
              NamedArgument na = new NamedArgument(Identifier.For(named.Name), ToLiteral(named.Argument));
              na.IsCustomAttributeProperty = true;
              expressions.Add(na);
            }
          } catch (Exception e) {
            if (!(e is AssemblyResolutionException || e is NotSupportedException || e is InvalidOperationException || e is ArgumentException)) throw;
          }
          AttributeNode node = new AttributeNode(new MemberBinding(null, constructor), expressions);
          list.Add(node);
        }
      }
      return list;
    }

    private static Literal ToLiteral(CustomAttributeArgument arg) {
      return new Literal(ToValue(arg.Value), GetType(arg.Type));
    }

    private static object ToValue(object value) {
      if (value is CustomAttributeArgument) return ToValue(((CustomAttributeArgument)value).Value);
      TypeReference type = value as TypeReference;
      if (type != null) return GetType(type);
      CustomAttributeArgument[] array = value as CustomAttributeArgument[];
      if (array != null) {
        object[] values = new object[array.Length];
        for (int i = 0; i < array.Length; i++) values[i] = ToValue(array[i].Value);
        return values;
      }
      return value;
    }

    #endregion

    #region Instructions

    private static readonly Dictionary<Code, OpCode> opCodes = BuildOpCodes();

    private static Dictionary<Code, OpCode> BuildOpCodes() {
      Dictionary<Code, OpCode> map = new Dictionary<Code, OpCode>();
      foreach (System.Reflection.FieldInfo f in typeof(Mono.Cecil.Cil.OpCodes).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)) {
        CecilOpCode op = (CecilOpCode)f.GetValue(null);
        map[op.Code] = (OpCode)(ushort)op.Value;
      }
      return map;
    }

    internal static OpCode GetOpCode(Code code) {
      return opCodes[code];
    }

    internal static Document GetDocument(string url) {
      lock (sync) {
        Document document;
        if (!documents.TryGetValue(url, out document)) {
          document = new Document(url);
          documents[url] = document;
        }
        return document;
      }
    }

    private static SourceContext ToSourceContext(SequencePoint sp) {
      if (sp == null || sp.IsHidden || sp.Document == null) return new SourceContext();
      return new SourceContext(GetDocument(sp.Document.Url), sp.StartLine, sp.StartColumn, sp.EndLine, sp.EndColumn);
    }

    /// <summary>The source context of the sequence point at or before an IL offset of the method.</summary>
    internal static SourceContext GetSourceContext(Method method, int offset) {
      MethodDefinition md = method.Definition;
      if (md == null || !md.DebugInformation.HasSequencePoints) return new SourceContext();
      SequencePoint best = null;
      foreach (SequencePoint sp in md.DebugInformation.SequencePoints) {
        if (sp.Offset <= offset && (best == null || sp.Offset >= best.Offset)) best = sp;
      }
      return ToSourceContext(best);
    }

    internal static InstructionList GetInstructions(Method method) {
      InstructionList list = new InstructionList();
      MethodDefinition md = method.Definition;
      if (md == null || !md.HasBody) return list;
      lock (sync) {
        Mono.Cecil.Cil.MethodBody body = md.Body;
        list.Add(new Instruction(OpCode._Locals, 0, method.Locals));
        Dictionary<int, SequencePoint> points = new Dictionary<int, SequencePoint>();
        foreach (SequencePoint sp in md.DebugInformation.SequencePoints) points[sp.Offset] = sp;
        SourceContext context = new SourceContext();
        TypeNodeList typeArgs = TypeArgumentsOf(method.DeclaringType);
        foreach (Mono.Cecil.Cil.Instruction il in body.Instructions) {
          AddHandlerPseudoOps(list, body, il.Offset, typeArgs, method.templateArguments);
          SequencePoint point;
          if (points.TryGetValue(il.Offset, out point)) context = ToSourceContext(point);
          Instruction instruction = new Instruction(GetOpCode(il.OpCode.Code), il.Offset, GetValue(method, il, typeArgs));
          instruction.SourceContext = context;
          list.Add(instruction);
        }
        AddHandlerPseudoOps(list, body, body.CodeSize, typeArgs, method.templateArguments);
      }
      return list;
    }

    private static void AddHandlerPseudoOps(InstructionList list, Mono.Cecil.Cil.MethodBody body, int offset, TypeNodeList typeArgs, TypeNodeList methodArgs) {
      if (!body.HasExceptionHandlers) return;
      HashSet<string> trysEnded = new HashSet<string>();
      foreach (Mono.Cecil.Cil.ExceptionHandler eh in body.ExceptionHandlers) {
        if (OffsetOf(eh.TryEnd, body) == offset && trysEnded.Add(eh.TryStart.Offset + "-" + offset)) list.Add(new Instruction(OpCode._EndTry, offset));
        if (OffsetOf(eh.HandlerEnd, body) == offset) list.Add(new Instruction(OpCode._EndHandler, offset));
      }
      HashSet<string> trysStarted = new HashSet<string>();
      foreach (Mono.Cecil.Cil.ExceptionHandler eh in body.ExceptionHandlers) {
        if (eh.TryStart.Offset == offset && trysStarted.Add(offset + "-" + OffsetOf(eh.TryEnd, body))) list.Add(new Instruction(OpCode._Try, offset));
      }
      foreach (Mono.Cecil.Cil.ExceptionHandler eh in body.ExceptionHandlers) {
        if (eh.FilterStart != null && eh.FilterStart.Offset == offset) list.Add(new Instruction(OpCode._Filter, offset));
        if (eh.HandlerStart.Offset != offset) continue;
        switch (eh.HandlerType) {
          case ExceptionHandlerType.Catch: list.Add(new Instruction(OpCode._Catch, offset, GetType(eh.CatchType, typeArgs, methodArgs, false))); break;
          case ExceptionHandlerType.Filter: list.Add(new Instruction(OpCode._EndFilter, offset)); break;
          case ExceptionHandlerType.Finally: list.Add(new Instruction(OpCode._Finally, offset)); break;
          case ExceptionHandlerType.Fault: list.Add(new Instruction(OpCode._Fault, offset)); break;
        }
      }
    }

    private static int OffsetOf(Mono.Cecil.Cil.Instruction instruction, Mono.Cecil.Cil.MethodBody body) {
      return instruction == null ? body.CodeSize : instruction.Offset;
    }

    /// <summary>The Value of an instruction: the Method, Field, TypeNode, string, boxed number, Local, Parameter or
    /// branch target offset(s) it names.</summary>
    private static object GetValue(Method method, Mono.Cecil.Cil.Instruction il, TypeNodeList typeArgs) {
      object operand = il.Operand;
      switch (il.OpCode.Code) {
        case Code.Ldarg_0: return GetArgument(method, 0);
        case Code.Ldarg_1: return GetArgument(method, 1);
        case Code.Ldarg_2: return GetArgument(method, 2);
        case Code.Ldarg_3: return GetArgument(method, 3);
        case Code.Ldloc_0: case Code.Stloc_0: return method.GetLocal(0);
        case Code.Ldloc_1: case Code.Stloc_1: return method.GetLocal(1);
        case Code.Ldloc_2: case Code.Stloc_2: return method.GetLocal(2);
        case Code.Ldloc_3: case Code.Stloc_3: return method.GetLocal(3);
        case Code.Ldc_I4_M1: return -1;
        case Code.Ldc_I4_0: return 0;
        case Code.Ldc_I4_1: return 1;
        case Code.Ldc_I4_2: return 2;
        case Code.Ldc_I4_3: return 3;
        case Code.Ldc_I4_4: return 4;
        case Code.Ldc_I4_5: return 5;
        case Code.Ldc_I4_6: return 6;
        case Code.Ldc_I4_7: return 7;
        case Code.Ldc_I4_8: return 8;
        case Code.Ldc_I4_S: return (int)(sbyte)operand;
        case Code.Unaligned: return (int)(byte)operand;
      }
      if (operand == null) return null;
      if (operand is MethodReference) return GetMethod((MethodReference)operand);
      if (operand is FieldReference) return GetField((FieldReference)operand);
      if (operand is TypeReference) return GetType((TypeReference)operand, typeArgs, method.templateArguments, false);
      if (operand is VariableDefinition) return method.GetLocal(((VariableDefinition)operand).Index);
      if (operand is ParameterDefinition) return method.GetParameter((ParameterDefinition)operand);
      if (operand is Mono.Cecil.Cil.Instruction) return ((Mono.Cecil.Cil.Instruction)operand).Offset;
      Mono.Cecil.Cil.Instruction[] targets = operand as Mono.Cecil.Cil.Instruction[];
      if (targets != null) {
        int[] offsets = new int[targets.Length];
        for (int i = 0; i < targets.Length; i++) offsets[i] = targets[i].Offset;
        return offsets;
      }
      CallSite site = operand as CallSite;
      if (site != null) {
        TypeNodeList parameterTypes = new TypeNodeList();
        foreach (ParameterDefinition p in site.Parameters) parameterTypes.Add(GetType(p.ParameterType, typeArgs, method.templateArguments, false));
        return new FunctionPointer(parameterTypes, GetType(site.ReturnType, typeArgs, method.templateArguments, false));
      }
      return operand;
    }

    private static Parameter GetArgument(Method method, int index) {
      if (!method.IsStatic) {
        if (index == 0) return method.ThisParameter;
        index--;
      }
      ParameterList parameters = method.Parameters;
      return index < parameters.Count ? parameters[index] : null;
    }

    #endregion
  }
}
