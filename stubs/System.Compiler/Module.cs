// Stands in for CCI's Module, AssemblyNode, AssemblyReference, SystemTypes and CoreSystemTypes (System.Compiler):
// modules and assemblies are read from a file or a byte array by Mono.Cecil (with the PDB when debug info is asked for).
namespace System.Compiler {
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.IO;
  using Mono.Cecil;

  public partial class Module : Node, IDisposable {
    public string Name;
    public string Location;
    public ModuleKindFlags Kind;
    public bool IsNormalized;
    /// <summary>The errors met while reading (null when there were none), e.g. a PDB that does not match.</summary>
    public ArrayList MetadataImportErrors;
    internal ModuleDefinition definition;
    internal string cacheKey;
    private TypeNodeList types;
    private AttributeList attributes;
    private AssemblyReferenceList assemblyReferences;

    internal Module()
      : base(NodeType.Module) {
    }

    protected Module(NodeType nodeType)
      : base(nodeType) {
    }

    /// <summary>Reads the module (an AssemblyNode when the file holds an assembly manifest) in the file at the given path.
    /// A file that is no managed module gives null, or a module of kind UnmanagedDynamicallyLinkedLibrary for a native PE file.</summary>
    public static Module GetModule(string filePath, IDictionary cache, bool doNotLockFile, bool getDebugInfo, bool useGlobalCache, bool preserveShortBranches) {
      if (filePath == null) return null;
      filePath = Path.GetFullPath(filePath);
      if (!File.Exists(filePath)) return null;
      return Reader.ReadModule(File.ReadAllBytes(filePath), filePath, getDebugInfo, useGlobalCache);
    }

    public static Module GetModule(byte[] buffer, IDictionary cache, bool doNotLockFile, bool getDebugInfo, bool useGlobalCache, bool preserveShortBranches) {
      if (buffer == null) return null;
      return Reader.ReadModule(buffer, null, getDebugInfo, useGlobalCache);
    }

    /// <summary>The top-level types of the module, &lt;Module&gt; first as in metadata.</summary>
    public TypeNodeList Types {
      get {
        if (this.types == null) {
          TypeNodeList list = new TypeNodeList();
          if (this.definition != null) {
            foreach (TypeDefinition td in this.definition.Types) list.Add(Reader.GetType(td));
          }
          this.types = list;
        }
        return this.types;
      }
    }

    public virtual AttributeList Attributes {
      get {
        if (this.attributes == null) {
          this.attributes = this.definition == null ? new AttributeList() : Reader.GetAttributes(this.definition);
        }
        return this.attributes;
      }
    }

    public AssemblyReferenceList AssemblyReferences {
      get {
        if (this.assemblyReferences == null) {
          AssemblyReferenceList list = new AssemblyReferenceList();
          if (this.definition != null) {
            foreach (AssemblyNameReference reference in this.definition.AssemblyReferences) list.Add(new AssemblyReference(reference));
          }
          this.assemblyReferences = list;
        }
        return this.assemblyReferences;
      }
    }

    /// <summary>The assembly this module belongs to (an assembly is its own containing assembly).</summary>
    public virtual AssemblyNode ContainingAssembly {
      get { return this as AssemblyNode; }
    }

    /// <summary>The namespaces of the module's top-level types, in the order they first appear.</summary>
    public NamespaceList GetNamespaceList() {
      NamespaceList list = new NamespaceList();
      Dictionary<string, Namespace> byName = new Dictionary<string, Namespace>();
      TypeNodeList types = this.Types;
      for (int i = 0; i < types.Count; i++) {
        TypeNode t = types[i];
        string name = t.Namespace == null ? "" : t.Namespace.Name;
        Namespace ns;
        if (!byName.TryGetValue(name, out ns)) {
          ns = new Namespace(Identifier.For(name));
          byName[name] = ns;
          list.Add(ns);
        }
        ns.Types.Add(t);
      }
      return list;
    }

    /// <summary>Drops the module from the global cache. What was read stays usable (the image was read into memory).</summary>
    public virtual void Dispose() {
      Reader.Forget(this);
    }

    public override string ToString() {
      return this.Name;
    }
  }

  public class AssemblyNode : Module {
    public Version Version;
    internal AssemblyDefinition assembly;
    private AttributeList assemblyAttributes;

    internal AssemblyNode()
      : base(NodeType.Assembly) {
    }

    public static AssemblyNode GetAssembly(string filePath, IDictionary cache, bool doNotLockFile, bool getDebugInfo, bool useGlobalCache) {
      return Module.GetModule(filePath, cache, doNotLockFile, getDebugInfo, useGlobalCache, false) as AssemblyNode;
    }

    /// <summary>The assembly's custom attributes followed by those of its manifest module.</summary>
    public override AttributeList Attributes {
      get {
        if (this.assemblyAttributes == null) {
          AttributeList list = Reader.GetAttributes(this.assembly);
          AttributeList moduleAttributes = base.Attributes;
          for (int i = 0; i < moduleAttributes.Count; i++) list.Add(moduleAttributes[i]);
          this.assemblyAttributes = list;
        }
        return this.assemblyAttributes;
      }
    }
  }

  public class AssemblyReference : Node {
    public string Name;
    public Version Version;
    internal AssemblyNameReference reference;

    internal AssemblyReference()
      : base(NodeType.AssemblyReference) {
    }

    internal AssemblyReference(AssemblyNameReference reference)
      : base(NodeType.AssemblyReference) {
      this.reference = reference;
      this.Name = reference.Name;
      this.Version = reference.Version;
    }

    public override string ToString() {
      return this.reference == null ? this.Name : this.reference.FullName;
    }
  }

  /// <summary>The types of mscorlib that the code names directly, shared by every module that references them.</summary>
  public static class CoreSystemTypes {
    internal static TypeNode Array {
      get { return Reader.GetCoreType("System.Array"); }
    }

    public static TypeNode Boolean {
      get { return Reader.GetCoreType("System.Boolean"); }
    }

    internal static TypeNode Object {
      get { return Reader.GetCoreType("System.Object"); }
    }

    public static TypeNode Type {
      get { return Reader.GetCoreType("System.Type"); }
    }
  }

  public static class SystemTypes {
    private static bool initialized;

    /// <summary>Reads the core library the system types come from.</summary>
    public static void Initialize(bool doNotLockFile, bool getDebugInfo) {
      if (initialized) return;
      Reader.GetCoreType("System.Object");
      initialized = true;
    }

    public static TypeNode Boolean {
      get { return CoreSystemTypes.Boolean; }
    }

    public static TypeNode Type {
      get { return CoreSystemTypes.Type; }
    }
  }
}
