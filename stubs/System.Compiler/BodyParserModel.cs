// Stands in for the IL body reader of Microsoft's CCI library (System.Compiler): how the body parser (BodyParser.cs)
// is installed as Method.Body's reader and how it reaches the shared CCI objects of the metadata reader.
namespace System.Compiler {
  using System;
  using Cecil = Mono.Cecil;
  using Cil = Mono.Cecil.Cil;

  public partial class Method {
    static partial void InstallBodyReader() {
      BodyReader = BodyParser.ReadBody;
    }
  }

  internal sealed partial class BodyParser {
    /// <summary>
    /// Unlike CCI, which reads the method's metadata and IL with its own reader, this stub reads
    /// the definition through Mono.Cecil, so the body parser's input comes from Cecil objects.
    /// </summary>
    private static Cecil.MethodDefinition DefinitionOf(Method method) {
      return method.Definition;
    }

    private static void SetExceptionHandlers(Method method, ExceptionHandlerList handlers) {
      method.ExceptionHandlers = handlers;
    }

    private static SourceContext SourceContextOf(Method method, Cil.SequencePoint point) {
      if (point.IsHidden || point.Document == null) return new SourceContext();
      return new SourceContext(Reader.GetDocument(point.Document.Url), point.StartLine, point.StartColumn, point.EndLine, point.EndColumn);
    }

    private static TypeNode ReferenceTo(TypeNode type) {
      return type.GetReferenceType();
    }

    private TypeNode FunctionPointerOf(Cecil.CallSite site) {
      TypeNodeList parameterTypes = new TypeNodeList();
      foreach (Cecil.ParameterDefinition parameter in site.Parameters)
        parameterTypes.Add(this.TypeOf(parameter.ParameterType));
      return new FunctionPointer(parameterTypes, this.TypeOf(site.ReturnType));
    }

    private TypeNode TypeOf(Cecil.TypeReference type) {
      return Reader.GetType(type);
    }

    private TypeNode SystemType(Func<Cecil.TypeSystem, Cecil.TypeReference> type) {
      return Reader.GetType(type(this.definition.Module.TypeSystem));
    }

    private Method MethodOf(Cecil.MethodReference method) {
      return Reader.GetMethod(method);
    }

    private Field FieldOf(Cecil.FieldReference field) {
      return Reader.GetField(field);
    }

    private Expression LocalOf(int index) {
      return this.method.GetLocal(index);
    }

    private Expression ParameterOf(int index) {
      return this.method.Parameters[index];
    }

    private Expression ThisParameter() {
      return this.method.ThisParameter;
    }
  }
}
