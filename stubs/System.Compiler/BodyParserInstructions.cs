// Stands in for the IL body reader of Microsoft's CCI library (System.Compiler): the translation of each IL opcode
// into CCI expressions and statements (see BodyParser.cs).
namespace System.Compiler {
  using System;
  using Cecil = Mono.Cecil;
  using Cil = Mono.Cecil.Cil;

  internal sealed partial class BodyParser {
    /// <summary>
    /// Takes each opcode and its operand already decoded by Mono.Cecil, so the only work here is
    /// building CCI expressions and statements from them. In this stub, unlike CCI's own reader,
    /// which reads and decodes the raw IL byte stream of the method body itself, there is no
    /// byte-level parsing.
    /// </summary>
    private void ParseInstruction(Cil.Instruction instruction) {
      Cil.Code code = instruction.OpCode.Code;
      object operand = instruction.Operand;
      Expression e1, e2, e3;
      switch (code) {
        case Cil.Code.Nop:
        case Cil.Code.Break:
        case Cil.Code.Volatile:
        case Cil.Code.Unaligned:
        case Cil.Code.Tail:
        case Cil.Code.Readonly:
        case Cil.Code.No:
          return;
        case Cil.Code.Constrained:
          this.constrained = instruction;
          return;

        // arguments and locals
        case Cil.Code.Ldarg_0: this.Push(this.Argument(0)); return;
        case Cil.Code.Ldarg_1: this.Push(this.Argument(1)); return;
        case Cil.Code.Ldarg_2: this.Push(this.Argument(2)); return;
        case Cil.Code.Ldarg_3: this.Push(this.Argument(3)); return;
        case Cil.Code.Ldarg_S:
        case Cil.Code.Ldarg: this.Push(this.Argument((Cecil.ParameterDefinition)operand)); return;
        case Cil.Code.Ldarga_S:
        case Cil.Code.Ldarga: this.Push(this.AddressOf(this.Argument((Cecil.ParameterDefinition)operand))); return;
        case Cil.Code.Starg_S:
        case Cil.Code.Starg:
          e2 = this.Argument((Cecil.ParameterDefinition)operand);
          this.Emit(new AssignmentStatement(e2, this.Typed(this.PopOperand(), e2.Type)));
          return;
        case Cil.Code.Ldloc_0: this.Push(this.LocalOf(0)); return;
        case Cil.Code.Ldloc_1: this.Push(this.LocalOf(1)); return;
        case Cil.Code.Ldloc_2: this.Push(this.LocalOf(2)); return;
        case Cil.Code.Ldloc_3: this.Push(this.LocalOf(3)); return;
        case Cil.Code.Ldloc_S:
        case Cil.Code.Ldloc: this.Push(this.LocalOf(((Cil.VariableDefinition)operand).Index)); return;
        case Cil.Code.Ldloca_S:
        case Cil.Code.Ldloca: this.Push(this.AddressOf(this.LocalOf(((Cil.VariableDefinition)operand).Index))); return;
        case Cil.Code.Stloc_0: this.StoreLocal(0); return;
        case Cil.Code.Stloc_1: this.StoreLocal(1); return;
        case Cil.Code.Stloc_2: this.StoreLocal(2); return;
        case Cil.Code.Stloc_3: this.StoreLocal(3); return;
        case Cil.Code.Stloc_S:
        case Cil.Code.Stloc: this.StoreLocal(((Cil.VariableDefinition)operand).Index); return;

        // constants
        case Cil.Code.Ldnull: this.Push(new Literal(null, this.SystemType(t => t.Object))); return;
        case Cil.Code.Ldc_I4_M1: this.PushInt(-1); return;
        case Cil.Code.Ldc_I4_0: this.PushInt(0); return;
        case Cil.Code.Ldc_I4_1: this.PushInt(1); return;
        case Cil.Code.Ldc_I4_2: this.PushInt(2); return;
        case Cil.Code.Ldc_I4_3: this.PushInt(3); return;
        case Cil.Code.Ldc_I4_4: this.PushInt(4); return;
        case Cil.Code.Ldc_I4_5: this.PushInt(5); return;
        case Cil.Code.Ldc_I4_6: this.PushInt(6); return;
        case Cil.Code.Ldc_I4_7: this.PushInt(7); return;
        case Cil.Code.Ldc_I4_8: this.PushInt(8); return;
        case Cil.Code.Ldc_I4_S: this.PushInt((sbyte)operand); return;
        case Cil.Code.Ldc_I4: this.PushInt((int)operand); return;
        case Cil.Code.Ldc_I8: this.Push(new Literal((long)operand, this.SystemType(t => t.Int64))); return;
        case Cil.Code.Ldc_R4: this.Push(new Literal((float)operand, this.SystemType(t => t.Single))); return;
        case Cil.Code.Ldc_R8: this.Push(new Literal((double)operand, this.SystemType(t => t.Double))); return;
        case Cil.Code.Ldstr: this.Push(new Literal((string)operand, this.SystemType(t => t.String))); return;

        // stack
        case Cil.Code.Dup: {
            // The value to duplicate is pushed (unless an earlier statement pushed it), then read twice as Pop.
            TypeNode type = this.stack.Count > 0 ? this.stack[this.stack.Count - 1].Type : this.underflow.Count > 0 ? this.underflow[this.underflow.Count - 1] : null;
            if (this.stack.Count == 0 && this.underflow.Count == 0) this.underflow.Add(null);
            this.Emit(new ExpressionStatement(new Expression(NodeType.Dup, type)));
            this.underflow.Add(type);
            return;
          }
        case Cil.Code.Pop:
          e1 = this.PopOperand();
          this.Emit(new ExpressionStatement(new UnaryExpression(e1, NodeType.Pop, this.SystemType(t => t.Void))));
          return;

        // calls
        case Cil.Code.Call:
        case Cil.Code.Callvirt:
          this.ParseCall((Cecil.MethodReference)operand, code == Cil.Code.Call ? NodeType.Call : NodeType.Callvirt, instruction);
          return;
        case Cil.Code.Calli:
          this.ParseCalli((Cecil.CallSite)operand);
          return;
        case Cil.Code.Jmp:
          this.Emit(new Return());
          return;
        case Cil.Code.Newobj:
          this.ParseNewObject((Cecil.MethodReference)operand);
          return;
        case Cil.Code.Ret:
          if (this.definition.ReturnType.MetadataType == Cecil.MetadataType.Void)
            this.Emit(new Return());
          else
            this.Emit(new Return(this.Typed(this.PopOperand(), this.method.ReturnType)));
          return;

        // branches
        case Cil.Code.Br:
        case Cil.Code.Br_S:
          this.Emit(new Branch(null, this.BlockAt((Cil.Instruction)operand)) { ShortOffset = code == Cil.Code.Br_S });
          return;
        case Cil.Code.Leave:
        case Cil.Code.Leave_S:
          this.stack.Clear();
          this.underflow.Clear();
          this.Emit(new Branch(null, this.BlockAt((Cil.Instruction)operand)) { ShortOffset = code == Cil.Code.Leave_S, LeavesExceptionBlock = true });
          return;
        case Cil.Code.Brtrue:
        case Cil.Code.Brtrue_S:
          this.ParseBranch(instruction, this.PopOperand());
          return;
        case Cil.Code.Brfalse:
        case Cil.Code.Brfalse_S:
          this.ParseBranch(instruction, new UnaryExpression(this.PopOperand(), NodeType.LogicalNot, this.Boolean));
          return;
        case Cil.Code.Beq: case Cil.Code.Beq_S: this.ParseBranch(instruction, NodeType.Eq, false); return;
        case Cil.Code.Bne_Un: case Cil.Code.Bne_Un_S: this.ParseBranch(instruction, NodeType.Ne, true); return;
        case Cil.Code.Bge: case Cil.Code.Bge_S: this.ParseBranch(instruction, NodeType.Ge, false); return;
        case Cil.Code.Bge_Un: case Cil.Code.Bge_Un_S: this.ParseBranch(instruction, NodeType.Ge, true); return;
        case Cil.Code.Bgt: case Cil.Code.Bgt_S: this.ParseBranch(instruction, NodeType.Gt, false); return;
        case Cil.Code.Bgt_Un: case Cil.Code.Bgt_Un_S: this.ParseBranch(instruction, NodeType.Gt, true); return;
        case Cil.Code.Ble: case Cil.Code.Ble_S: this.ParseBranch(instruction, NodeType.Le, false); return;
        case Cil.Code.Ble_Un: case Cil.Code.Ble_Un_S: this.ParseBranch(instruction, NodeType.Le, true); return;
        case Cil.Code.Blt: case Cil.Code.Blt_S: this.ParseBranch(instruction, NodeType.Lt, false); return;
        case Cil.Code.Blt_Un: case Cil.Code.Blt_Un_S: this.ParseBranch(instruction, NodeType.Lt, true); return;
        case Cil.Code.Switch: {
            Cil.Instruction[] targets = (Cil.Instruction[])operand;
            BlockList blockList = new BlockList();
            foreach (Cil.Instruction target in targets)
              blockList.Add(this.BlockAt(target));
            this.Emit(new SwitchInstruction(this.PopOperand(), blockList));
            return;
          }
        case Cil.Code.Throw:
          this.Emit(new Throw(this.PopOperand()));
          return;
        case Cil.Code.Rethrow:
          this.Emit(new Throw() { NodeType = NodeType.Rethrow });
          return;
        case Cil.Code.Endfinally:
          this.stack.Clear();
          this.Emit(new EndFinally());
          return;
        case Cil.Code.Endfilter:
          this.Emit(new EndFilter(this.PopOperand()));
          return;

        // arithmetic, logic and comparisons
        case Cil.Code.Add: this.Binary(NodeType.Add); return;
        case Cil.Code.Add_Ovf: this.Binary(NodeType.Add_Ovf); return;
        case Cil.Code.Add_Ovf_Un: this.Binary(NodeType.Add_Ovf_Un); return;
        case Cil.Code.Sub: this.Binary(NodeType.Sub); return;
        case Cil.Code.Sub_Ovf: this.Binary(NodeType.Sub_Ovf); return;
        case Cil.Code.Sub_Ovf_Un: this.Binary(NodeType.Sub_Ovf_Un); return;
        case Cil.Code.Mul: this.Binary(NodeType.Mul); return;
        case Cil.Code.Mul_Ovf: this.Binary(NodeType.Mul_Ovf); return;
        case Cil.Code.Mul_Ovf_Un: this.Binary(NodeType.Mul_Ovf_Un); return;
        case Cil.Code.Div: this.Binary(NodeType.Div); return;
        case Cil.Code.Div_Un: this.Binary(NodeType.Div_Un); return;
        case Cil.Code.Rem: this.Binary(NodeType.Rem); return;
        case Cil.Code.Rem_Un: this.Binary(NodeType.Rem_Un); return;
        case Cil.Code.And: this.Binary(NodeType.And); return;
        case Cil.Code.Or: this.Binary(NodeType.Or); return;
        case Cil.Code.Xor: this.Binary(NodeType.Xor); return;
        case Cil.Code.Shl: this.Binary(NodeType.Shl); return;
        case Cil.Code.Shr: this.Binary(NodeType.Shr); return;
        case Cil.Code.Shr_Un: this.Binary(NodeType.Shr_Un); return;
        case Cil.Code.Ceq: this.Compare(NodeType.Ceq); return;
        case Cil.Code.Cgt: this.Compare(NodeType.Cgt); return;
        case Cil.Code.Cgt_Un: this.Compare(NodeType.Cgt_Un); return;
        case Cil.Code.Clt: this.Compare(NodeType.Clt); return;
        case Cil.Code.Clt_Un: this.Compare(NodeType.Clt_Un); return;
        case Cil.Code.Neg:
          e1 = this.PopOperand();
          this.Push(new UnaryExpression(e1, NodeType.Neg, e1.Type));
          return;
        case Cil.Code.Not:
          e1 = this.PopOperand();
          this.Push(new UnaryExpression(e1, NodeType.Not, e1.Type));
          return;
        case Cil.Code.Ckfinite:
          e1 = this.PopOperand();
          this.Push(new UnaryExpression(e1, NodeType.Ckfinite, e1.Type));
          return;

        // conversions
        case Cil.Code.Conv_I1: this.Convert(NodeType.Conv_I1, t => t.SByte); return;
        case Cil.Code.Conv_I2: this.Convert(NodeType.Conv_I2, t => t.Int16); return;
        case Cil.Code.Conv_I4: this.Convert(NodeType.Conv_I4, t => t.Int32); return;
        case Cil.Code.Conv_I8: this.Convert(NodeType.Conv_I8, t => t.Int64); return;
        case Cil.Code.Conv_I: this.Convert(NodeType.Conv_I, t => t.IntPtr); return;
        case Cil.Code.Conv_U1: this.Convert(NodeType.Conv_U1, t => t.Byte); return;
        case Cil.Code.Conv_U2: this.Convert(NodeType.Conv_U2, t => t.UInt16); return;
        case Cil.Code.Conv_U4: this.Convert(NodeType.Conv_U4, t => t.UInt32); return;
        case Cil.Code.Conv_U8: this.Convert(NodeType.Conv_U8, t => t.UInt64); return;
        case Cil.Code.Conv_U: this.Convert(NodeType.Conv_U, t => t.UIntPtr); return;
        case Cil.Code.Conv_R4: this.Convert(NodeType.Conv_R4, t => t.Single); return;
        case Cil.Code.Conv_R8: this.Convert(NodeType.Conv_R8, t => t.Double); return;
        case Cil.Code.Conv_R_Un: this.Convert(NodeType.Conv_R_Un, t => t.Double); return;
        case Cil.Code.Conv_Ovf_I1: this.Convert(NodeType.Conv_Ovf_I1, t => t.SByte); return;
        case Cil.Code.Conv_Ovf_I2: this.Convert(NodeType.Conv_Ovf_I2, t => t.Int16); return;
        case Cil.Code.Conv_Ovf_I4: this.Convert(NodeType.Conv_Ovf_I4, t => t.Int32); return;
        case Cil.Code.Conv_Ovf_I8: this.Convert(NodeType.Conv_Ovf_I8, t => t.Int64); return;
        case Cil.Code.Conv_Ovf_I: this.Convert(NodeType.Conv_Ovf_I, t => t.IntPtr); return;
        case Cil.Code.Conv_Ovf_U1: this.Convert(NodeType.Conv_Ovf_U1, t => t.Byte); return;
        case Cil.Code.Conv_Ovf_U2: this.Convert(NodeType.Conv_Ovf_U2, t => t.UInt16); return;
        case Cil.Code.Conv_Ovf_U4: this.Convert(NodeType.Conv_Ovf_U4, t => t.UInt32); return;
        case Cil.Code.Conv_Ovf_U8: this.Convert(NodeType.Conv_Ovf_U8, t => t.UInt64); return;
        case Cil.Code.Conv_Ovf_U: this.Convert(NodeType.Conv_Ovf_U, t => t.UIntPtr); return;
        case Cil.Code.Conv_Ovf_I1_Un: this.Convert(NodeType.Conv_Ovf_I1_Un, t => t.SByte); return;
        case Cil.Code.Conv_Ovf_I2_Un: this.Convert(NodeType.Conv_Ovf_I2_Un, t => t.Int16); return;
        case Cil.Code.Conv_Ovf_I4_Un: this.Convert(NodeType.Conv_Ovf_I4_Un, t => t.Int32); return;
        case Cil.Code.Conv_Ovf_I8_Un: this.Convert(NodeType.Conv_Ovf_I8_Un, t => t.Int64); return;
        case Cil.Code.Conv_Ovf_I_Un: this.Convert(NodeType.Conv_Ovf_I_Un, t => t.IntPtr); return;
        case Cil.Code.Conv_Ovf_U1_Un: this.Convert(NodeType.Conv_Ovf_U1_Un, t => t.Byte); return;
        case Cil.Code.Conv_Ovf_U2_Un: this.Convert(NodeType.Conv_Ovf_U2_Un, t => t.UInt16); return;
        case Cil.Code.Conv_Ovf_U4_Un: this.Convert(NodeType.Conv_Ovf_U4_Un, t => t.UInt32); return;
        case Cil.Code.Conv_Ovf_U8_Un: this.Convert(NodeType.Conv_Ovf_U8_Un, t => t.UInt64); return;
        case Cil.Code.Conv_Ovf_U_Un: this.Convert(NodeType.Conv_Ovf_U_Un, t => t.UIntPtr); return;

        // types
        case Cil.Code.Castclass: this.TypeTest(NodeType.Castclass, (Cecil.TypeReference)operand); return;
        case Cil.Code.Isinst: this.TypeTest(NodeType.Isinst, (Cecil.TypeReference)operand); return;
        case Cil.Code.Box:
          e1 = this.PopOperand();
          this.Push(new BinaryExpression(e1, this.TypeLiteral((Cecil.TypeReference)operand), NodeType.Box, this.SystemType(t => t.Object)));
          return;
        case Cil.Code.Unbox:
          e1 = this.PopOperand();
          this.Push(new BinaryExpression(e1, this.TypeLiteral((Cecil.TypeReference)operand), NodeType.Unbox,
            this.TypeOf(new Cecil.ByReferenceType((Cecil.TypeReference)operand))));
          return;
        case Cil.Code.Unbox_Any: this.TypeTest(NodeType.UnboxAny, (Cecil.TypeReference)operand); return;
        case Cil.Code.Refanyval:
          e1 = this.PopOperand();
          this.Push(new BinaryExpression(e1, this.TypeLiteral((Cecil.TypeReference)operand), NodeType.Refanyval,
            this.TypeOf(new Cecil.ByReferenceType((Cecil.TypeReference)operand))));
          return;
        case Cil.Code.Mkrefany:
          e1 = this.PopOperand();
          this.Push(new BinaryExpression(e1, this.TypeLiteral((Cecil.TypeReference)operand), NodeType.Mkrefany, this.SystemType(t => t.TypedReference)));
          return;
        case Cil.Code.Refanytype:
          e1 = this.PopOperand();
          this.Push(new UnaryExpression(e1, NodeType.Refanytype, this.SystemType(t => t.IntPtr)));
          return;
        case Cil.Code.Sizeof:
          this.Push(new UnaryExpression(this.TypeLiteral((Cecil.TypeReference)operand), NodeType.Sizeof, this.SystemType(t => t.Int32)));
          return;
        case Cil.Code.Ldtoken:
          this.Push(new UnaryExpression(new MemberBinding(null, this.TokenMember(operand)), NodeType.Ldtoken, this.TokenHandleType(operand)));
          return;
        case Cil.Code.Ldftn:
          this.Push(new UnaryExpression(new MemberBinding(null, this.MethodOf((Cecil.MethodReference)operand)), NodeType.Ldftn, this.SystemType(t => t.IntPtr)));
          return;
        case Cil.Code.Ldvirtftn:
          e1 = this.PopOperand();
          this.Push(new UnaryExpression(new MemberBinding(e1, this.MethodOf((Cecil.MethodReference)operand)), NodeType.Ldvirtftn, this.SystemType(t => t.IntPtr)));
          return;
        case Cil.Code.Arglist:
          this.Push(new Expression(NodeType.Arglist, this.SystemType(t => t.IntPtr)));
          return;
        case Cil.Code.Localloc:
          e1 = this.PopOperand();
          this.Push(new UnaryExpression(e1, NodeType.Localloc, this.TypeOf(new Cecil.PointerType(this.definition.Module.TypeSystem.Void))));
          return;

        // fields
        case Cil.Code.Ldfld:
          e1 = this.PopOperand();
          this.Push(this.FieldBinding(e1, (Cecil.FieldReference)operand));
          return;
        case Cil.Code.Ldsfld:
          this.Push(this.FieldBinding(null, (Cecil.FieldReference)operand));
          return;
        case Cil.Code.Ldflda:
          e1 = this.PopOperand();
          this.Push(this.AddressOf(this.FieldBinding(e1, (Cecil.FieldReference)operand)));
          return;
        case Cil.Code.Ldsflda:
          this.Push(this.AddressOf(this.FieldBinding(null, (Cecil.FieldReference)operand)));
          return;
        case Cil.Code.Stfld:
          e2 = this.PopOperand();
          e1 = this.FieldBinding(this.PopOperand(), (Cecil.FieldReference)operand);
          this.Emit(new AssignmentStatement(e1, this.Typed(e2, e1.Type)));
          return;
        case Cil.Code.Stsfld:
          e2 = this.PopOperand();
          e1 = this.FieldBinding(null, (Cecil.FieldReference)operand);
          this.Emit(new AssignmentStatement(e1, this.Typed(e2, e1.Type)));
          return;

        // arrays
        case Cil.Code.Newarr: {
            TypeNode elementType = this.TypeOf((Cecil.TypeReference)operand);
            ExpressionList sizes = new ExpressionList(1);
            sizes.Add(this.PopOperand());
            ConstructArray array = new ConstructArray(elementType, sizes, null);
            array.Type = this.TypeOf(new Cecil.ArrayType((Cecil.TypeReference)operand));
            array.SourceContext = this.sourceContext;
            this.Push(array);
            return;
          }
        case Cil.Code.Ldlen:
          e1 = this.PopOperand();
          this.Push(new UnaryExpression(e1, NodeType.Ldlen, this.SystemType(t => t.Int32)));
          return;
        case Cil.Code.Ldelema:
          e2 = this.PopOperand();
          e1 = this.PopOperand();
          this.Push(this.AddressOf(this.Element(e1, e2, this.TypeOf((Cecil.TypeReference)operand))));
          return;
        case Cil.Code.Ldelem_I1: this.LoadElement(t => t.SByte); return;
        case Cil.Code.Ldelem_U1: this.LoadElement(t => t.Byte); return;
        case Cil.Code.Ldelem_I2: this.LoadElement(t => t.Int16); return;
        case Cil.Code.Ldelem_U2: this.LoadElement(t => t.UInt16); return;
        case Cil.Code.Ldelem_I4: this.LoadElement(t => t.Int32); return;
        case Cil.Code.Ldelem_U4: this.LoadElement(t => t.UInt32); return;
        case Cil.Code.Ldelem_I8: this.LoadElement(t => t.Int64); return;
        case Cil.Code.Ldelem_I: this.LoadElement(t => t.IntPtr); return;
        case Cil.Code.Ldelem_R4: this.LoadElement(t => t.Single); return;
        case Cil.Code.Ldelem_R8: this.LoadElement(t => t.Double); return;
        case Cil.Code.Ldelem_Ref: this.LoadElement(null); return;
        case Cil.Code.Ldelem_Any:
          e2 = this.PopOperand();
          e1 = this.PopOperand();
          this.Push(this.Element(e1, e2, this.TypeOf((Cecil.TypeReference)operand)));
          return;
        case Cil.Code.Stelem_I1: this.StoreElement(t => t.SByte); return;
        case Cil.Code.Stelem_I2: this.StoreElement(t => t.Int16); return;
        case Cil.Code.Stelem_I4: this.StoreElement(t => t.Int32); return;
        case Cil.Code.Stelem_I8: this.StoreElement(t => t.Int64); return;
        case Cil.Code.Stelem_I: this.StoreElement(t => t.IntPtr); return;
        case Cil.Code.Stelem_R4: this.StoreElement(t => t.Single); return;
        case Cil.Code.Stelem_R8: this.StoreElement(t => t.Double); return;
        case Cil.Code.Stelem_Ref: this.StoreElement(null); return;
        case Cil.Code.Stelem_Any:
          e3 = this.PopOperand();
          e2 = this.PopOperand();
          e1 = this.PopOperand();
          this.Emit(new AssignmentStatement(this.Element(e1, e2, this.TypeOf((Cecil.TypeReference)operand)), e3));
          return;

        // indirection
        case Cil.Code.Ldind_I1: this.LoadIndirect(t => t.SByte); return;
        case Cil.Code.Ldind_U1: this.LoadIndirect(t => t.Byte); return;
        case Cil.Code.Ldind_I2: this.LoadIndirect(t => t.Int16); return;
        case Cil.Code.Ldind_U2: this.LoadIndirect(t => t.UInt16); return;
        case Cil.Code.Ldind_I4: this.LoadIndirect(t => t.Int32); return;
        case Cil.Code.Ldind_U4: this.LoadIndirect(t => t.UInt32); return;
        case Cil.Code.Ldind_I8: this.LoadIndirect(t => t.Int64); return;
        case Cil.Code.Ldind_I: this.LoadIndirect(t => t.IntPtr); return;
        case Cil.Code.Ldind_R4: this.LoadIndirect(t => t.Single); return;
        case Cil.Code.Ldind_R8: this.LoadIndirect(t => t.Double); return;
        case Cil.Code.Ldind_Ref: this.LoadIndirect(null); return;
        case Cil.Code.Ldobj:
          e1 = this.PopOperand();
          this.Push(new AddressDereference(e1, this.TypeOf((Cecil.TypeReference)operand)));
          return;
        case Cil.Code.Stind_I1: this.StoreIndirect(t => t.SByte); return;
        case Cil.Code.Stind_I2: this.StoreIndirect(t => t.Int16); return;
        case Cil.Code.Stind_I4: this.StoreIndirect(t => t.Int32); return;
        case Cil.Code.Stind_I8: this.StoreIndirect(t => t.Int64); return;
        case Cil.Code.Stind_I: this.StoreIndirect(t => t.IntPtr); return;
        case Cil.Code.Stind_R4: this.StoreIndirect(t => t.Single); return;
        case Cil.Code.Stind_R8: this.StoreIndirect(t => t.Double); return;
        case Cil.Code.Stind_Ref: this.StoreIndirect(null); return;
        case Cil.Code.Stobj:
          e2 = this.PopOperand();
          e1 = this.PopOperand();
          this.Emit(new AssignmentStatement(new AddressDereference(e1, this.TypeOf((Cecil.TypeReference)operand)), e2));
          return;
        case Cil.Code.Cpobj: {
            TypeNode type = this.TypeOf((Cecil.TypeReference)operand);
            e2 = this.PopOperand();
            e1 = this.PopOperand();
            this.Emit(new AssignmentStatement(new AddressDereference(e1, type), new AddressDereference(e2, type)));
            return;
          }
        case Cil.Code.Initobj: {
            TypeNode type = this.TypeOf((Cecil.TypeReference)operand);
            e1 = this.PopOperand();
            this.Emit(new AssignmentStatement(new AddressDereference(e1, type), new Literal(null, this.SystemType(t => t.Object))));
            return;
          }
        case Cil.Code.Cpblk:
        case Cil.Code.Initblk:
          e3 = this.PopOperand();
          e2 = this.PopOperand();
          e1 = this.PopOperand();
          this.Emit(new ExpressionStatement(new TernaryExpression(e1, e2, e3, code == Cil.Code.Cpblk ? NodeType.Cpblk : NodeType.Initblk, this.SystemType(t => t.Void))));
          return;
      }
      throw new InvalidOperationException("Unknown IL opcode " + instruction.OpCode.Name + " at IL_" + instruction.Offset.ToString("x4") + " in " + this.definition.FullName);
    }

    #region Helpers of the opcode translation

    private TypeNode Boolean {
      get { return this.SystemType(t => t.Boolean); }
    }

    private void PushInt(int value) {
      this.Push(new Literal(value, this.SystemType(t => t.Int32)));
    }

    private Expression Argument(int index) {
      if (this.definition.HasThis) {
        if (index == 0) return this.ThisParameter();
        index--;
      }
      return this.ParameterOf(index);
    }

    private Expression Argument(Cecil.ParameterDefinition parameter) {
      if (parameter.Index < 0 || parameter == this.body.ThisParameter) return this.ThisParameter();
      return this.ParameterOf(parameter.Index);
    }

    private void StoreLocal(int index) {
      Expression value = this.PopOperand();
      Expression local = this.LocalOf(index);
      this.Emit(new AssignmentStatement(local, this.Typed(value, local.Type)));
    }

    /// <summary>IL has no boolean constants: an integer literal stored, passed or returned as a Boolean is read as
    /// the boolean literal it stands for.</summary>
    private Expression Typed(Expression value, TypeNode type) {
      Literal literal = value as Literal;
      if (literal != null && literal.Value is int && type != null && type == this.Boolean)
        return new Literal((int)literal.Value != 0, type);
      return value;
    }

    private void TypeOperands(ExpressionList operands, Method callee) {
      ParameterList parameters = callee.Parameters;
      for (int i = 0; i < operands.Count && i < parameters.Count; i++)
        operands[i] = this.Typed(operands[i], parameters[i].Type);
    }

    private UnaryExpression AddressOf(Expression expression) {
      TypeNode type = null;
      if (expression.Type != null) type = BodyParser.ReferenceTo(expression.Type);
      return new UnaryExpression(expression, NodeType.AddressOf, type);
    }

    private void Binary(NodeType nodeType) {
      Expression e2 = this.PopOperand();
      Expression e1 = this.PopOperand();
      TypeNode type = e1.Type ?? e2.Type;
      if (nodeType == NodeType.Shl || nodeType == NodeType.Shr || nodeType == NodeType.Shr_Un) type = e1.Type;
      this.Push(new BinaryExpression(e1, e2, nodeType, type));
    }

    private void Compare(NodeType nodeType) {
      Expression e2 = this.PopOperand();
      Expression e1 = this.PopOperand();
      this.Push(new BinaryExpression(e1, e2, nodeType, this.Boolean));
    }

    private void Convert(NodeType nodeType, Func<Cecil.TypeSystem, Cecil.TypeReference> type) {
      Expression e1 = this.PopOperand();
      this.Push(new UnaryExpression(e1, nodeType, this.SystemType(type)));
    }

    private Literal TypeLiteral(Cecil.TypeReference type) {
      return new Literal(this.TypeOf(type), SystemTypes.Type);
    }

    private void TypeTest(NodeType nodeType, Cecil.TypeReference type) {
      Expression e1 = this.PopOperand();
      this.Push(new BinaryExpression(e1, this.TypeLiteral(type), nodeType, this.TypeOf(type)));
    }

    private MemberBinding FieldBinding(Expression target, Cecil.FieldReference field) {
      MemberBinding binding = new MemberBinding(target, this.FieldOf(field));
      if (binding.Type == null) binding.Type = this.TypeOf(field.FieldType);
      binding.SourceContext = this.sourceContext;
      return binding;
    }

    private Indexer Element(Expression array, Expression index, TypeNode elementType) {
      ExpressionList operands = new ExpressionList(1);
      operands.Add(index);
      if (elementType == null) {
        ArrayType arrayType = array.Type as ArrayType;
        elementType = arrayType != null ? arrayType.ElementType : this.SystemType(t => t.Object);
      }
      return new Indexer(array, operands, elementType);
    }

    private void LoadElement(Func<Cecil.TypeSystem, Cecil.TypeReference> type) {
      Expression e2 = this.PopOperand();
      Expression e1 = this.PopOperand();
      this.Push(this.Element(e1, e2, type == null ? null : this.SystemType(type)));
    }

    private void StoreElement(Func<Cecil.TypeSystem, Cecil.TypeReference> type) {
      Expression e3 = this.PopOperand();
      Expression e2 = this.PopOperand();
      Expression e1 = this.PopOperand();
      this.Emit(new AssignmentStatement(this.Element(e1, e2, type == null ? null : this.SystemType(type)), e3));
    }

    private TypeNode Dereferenced(Expression address, Func<Cecil.TypeSystem, Cecil.TypeReference> type) {
      if (type != null) return this.SystemType(type);
      Reference reference = address.Type as Reference;
      if (reference != null) return reference.ElementType;
      Pointer pointer = address.Type as Pointer;
      if (pointer != null) return pointer.ElementType;
      return this.SystemType(t => t.Object);
    }

    private void LoadIndirect(Func<Cecil.TypeSystem, Cecil.TypeReference> type) {
      Expression e1 = this.PopOperand();
      this.Push(new AddressDereference(e1, this.Dereferenced(e1, type)));
    }

    private void StoreIndirect(Func<Cecil.TypeSystem, Cecil.TypeReference> type) {
      Expression e2 = this.PopOperand();
      Expression e1 = this.PopOperand();
      this.Emit(new AssignmentStatement(new AddressDereference(e1, this.Dereferenced(e1, type)), e2));
    }

    private void ParseBranch(Cil.Instruction instruction, NodeType nodeType, bool unordered) {
      Expression e2 = this.PopOperand();
      Expression e1 = this.PopOperand();
      Branch branch = this.ParseBranch(instruction, new BinaryExpression(e1, e2, nodeType, this.Boolean));
      branch.BranchIfUnordered = unordered;
    }

    private Branch ParseBranch(Cil.Instruction instruction, Expression condition) {
      Branch branch = new Branch(condition, this.BlockAt((Cil.Instruction)instruction.Operand));
      branch.ShortOffset = instruction.OpCode.OperandType == Cil.OperandType.ShortInlineBrTarget;
      this.Emit(branch);
      return branch;
    }

    private void ParseCall(Cecil.MethodReference reference, NodeType nodeType, Cil.Instruction instruction) {
      Method callee = this.MethodOf(reference);
      ExpressionList operands = this.PopOperands(reference.Parameters.Count);
      this.TypeOperands(operands, callee);
      Expression target = reference.HasThis && !reference.ExplicitThis ? this.PopOperand() : null;
      MemberBinding binding = new MemberBinding(target, callee);
      binding.Type = callee.ReturnType;
      binding.SourceContext = this.sourceContext;
      MethodCall call = new MethodCall(binding, operands, nodeType, callee.ReturnType ?? this.TypeOf(reference.ReturnType));
      call.SourceContext = this.sourceContext;
      if (this.constrained != null) call.Constraint = this.TypeOf((Cecil.TypeReference)this.constrained.Operand);
      if (instruction.Previous != null && instruction.Previous.OpCode.Code == Cil.Code.Tail) call.IsTailCall = true;
      if (reference.ReturnType.MetadataType == Cecil.MetadataType.Void)
        this.Emit(new ExpressionStatement(call));
      else
        this.Push(call);
    }

    private void ParseCalli(Cecil.CallSite site) {
      Expression pointer = this.PopOperand();
      ExpressionList operands = this.PopOperands(site.Parameters.Count);
      Expression target = site.HasThis && !site.ExplicitThis ? this.PopOperand() : null;
      MemberBinding binding = new MemberBinding(target, this.FunctionPointerOf(site));
      binding.Type = this.TypeOf(site.ReturnType);
      ExpressionList all = new ExpressionList(operands.Count + 1);
      foreach (Expression operand in operands) all.Add(operand);
      all.Add(pointer);
      MethodCall call = new MethodCall(binding, all, NodeType.Calli, this.TypeOf(site.ReturnType));
      call.SourceContext = this.sourceContext;
      if (site.ReturnType.MetadataType == Cecil.MetadataType.Void)
        this.Emit(new ExpressionStatement(call));
      else
        this.Push(call);
    }

    private void ParseNewObject(Cecil.MethodReference reference) {
      Method constructor = this.MethodOf(reference);
      ExpressionList operands = this.PopOperands(reference.Parameters.Count);
      this.TypeOperands(operands, constructor);
      MemberBinding binding = new MemberBinding(null, constructor);
      binding.SourceContext = this.sourceContext;
      Construct construct = new Construct(binding, operands, this.TypeOf(reference.DeclaringType));
      construct.SourceContext = this.sourceContext;
      this.Push(construct);
    }

    private TypeNode TokenHandleType(object operand) {
      string name = operand is Cecil.TypeReference ? "RuntimeTypeHandle" : operand is Cecil.FieldReference ? "RuntimeFieldHandle" : "RuntimeMethodHandle";
      Cecil.ModuleDefinition module = this.definition.Module;
      return this.TypeOf(new Cecil.TypeReference("System", name, module, module.TypeSystem.CoreLibrary, true));
    }

    private Member TokenMember(object operand) {
      Cecil.TypeReference type = operand as Cecil.TypeReference;
      if (type != null) return this.TypeOf(type);
      Cecil.FieldReference field = operand as Cecil.FieldReference;
      if (field != null) return this.FieldOf(field);
      return this.MethodOf((Cecil.MethodReference)operand);
    }

    #endregion
  }
}
