/*
 * Turns an array initializer's raw bytes into Literal nodes. It picks an element width from the
 * element's type code and reads each slot with BitConverter. Enums are read as their underlying
 * integral type, so the literals hold plain numbers rather than enum values. Element types outside
 * the listed primitives, such as string or decimal, give null instead of a list.
 */
using System;

namespace System.Compiler {
  public partial class Decompiler {
    /// <summary>
    /// Reads the elements of an array initializer (the data RuntimeHelpers.InitializeArray copies) as literals.
    /// </summary>
    internal static ExpressionList ReadLiteralArray(byte[] data, Type elementType) {
      // Null input gives null, not an empty list.
      if (data == null || elementType == null)
        return null;
      TypeCode typeCode = Type.GetTypeCode(elementType.IsEnum ? Enum.GetUnderlyingType(elementType) : elementType);
      int size;
      switch (typeCode) {
        case TypeCode.Boolean: case TypeCode.SByte: case TypeCode.Byte: size = 1; break;
        case TypeCode.Char: case TypeCode.Int16: case TypeCode.UInt16: size = 2; break;
        case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Single: size = 4; break;
        case TypeCode.Int64: case TypeCode.UInt64: case TypeCode.Double: size = 8; break;
        default: return null;
      }
      // Trailing bytes that do not fill a whole element are ignored. For example, 10 bytes of
      // Int32 give 2 literals, and the last 2 bytes are dropped.
      int count = data.Length / size;
      ExpressionList literals = new ExpressionList(count);
      for (int i = 0; i < count; i++) {
        int offset = i * size;
        object value;
        switch (typeCode) {
          // Any nonzero byte reads as true.
          case TypeCode.Boolean: value = data[offset] != 0; break;
          case TypeCode.SByte: value = unchecked((sbyte)data[offset]); break;
          case TypeCode.Byte: value = data[offset]; break;
          case TypeCode.Char: value = BitConverter.ToChar(data, offset); break;
          case TypeCode.Int16: value = BitConverter.ToInt16(data, offset); break;
          case TypeCode.UInt16: value = BitConverter.ToUInt16(data, offset); break;
          case TypeCode.Int32: value = BitConverter.ToInt32(data, offset); break;
          case TypeCode.UInt32: value = BitConverter.ToUInt32(data, offset); break;
          case TypeCode.Single: value = BitConverter.ToSingle(data, offset); break;
          case TypeCode.Int64: value = BitConverter.ToInt64(data, offset); break;
          case TypeCode.UInt64: value = BitConverter.ToUInt64(data, offset); break;
          // Only Double can reach this case, since every other type code that passed the width
          // switch has its own case above.
          default: value = BitConverter.ToDouble(data, offset); break;
        }
        literals.Add(new Literal(value));
      }
      return literals;
    }
  }
}
