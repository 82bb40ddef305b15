// Stands in for the fusion COM interface IAssemblyName that CCI's GAC enumeration interop (CompilerTypes.cs:
// IApplicationContext, IAssemblyEnum) names; nothing calls through it here.
namespace System.Compiler {
  using System.Runtime.InteropServices;

  [ComImport]
  [Guid("CD193BC0-B4BC-11D2-9833-00C04FC31D2E")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  internal interface IAssemblyName {
  }
}
