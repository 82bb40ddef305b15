/*
 * Finds the smallest value of a sequence, with one accumulator struct for each numeric primitive,
 * string, DateTime and the matching SqlTypes. Add keeps whichever of the stored and incoming
 * values is smaller. GetValue hands back the result and clears the state so the instance can be
 * reused. The first value is taken as is, detected by a hasValue flag or, for string, by a null
 * reference. With nothing added the result is 0 for the primitives, null for string, the default
 * DateTime, and Null for the SqlTypes variants, which also drop SQL null inputs. These are mutable
 * structs, so calls made on a copy leave the original unchanged.
 */
namespace System.Query
{
    #region Imports

    using global::System;
    using global::System.Data.SqlTypes;
    using global::System.Linq;
    using global::System.Query;

    #endregion

    /// <summary>
    /// The class is only a container for the minimum accumulators. Every piece of state is in the
    /// nested structs.
    /// </summary>
    public class Min : IAggregateGroup
    {
        public struct MinOfByte : IAggregate
        {
            /// <summary>
            /// The current minimum. It is valid only while hasValue is set, and the first Add after
            /// a reset overwrites it.
            /// </summary>
            private byte value;
            private bool hasValue;

            public void Add(byte value)
            {
                // Seeding with the first value means no sentinel such as byte.MaxValue is needed,
                // and the comparison below then finds the value equal to itself. Adding 7, 3, 5
                // stores 7, then 3, then keeps 3.
                if (!hasValue)
                {
                    this.value = value;
                    hasValue = true;
                }

                if (value < this.value)
                    this.value = value;
            }

            public byte GetValue()
            {
                // Clearing hasValue resets the accumulator. An empty accumulator returns 0, the
                // same result as a real minimum of 0.
                if (hasValue)
                {
                    hasValue = false;
                    return this.value;
                }
                else return 0;
            }
        }

        public struct MinOfInt16 : IAggregate
        {
            private short value;
            private bool hasValue;

            public void Add(short value)
            {
                if (!hasValue)
                {
                    this.value = value;
                    hasValue = true;
                }

                // The short operands are widened to int before the comparison, which does not
                // change their order.
                if (value < this.value)
                    this.value = value;
            }

            public short GetValue()
            {
                if (hasValue)
                {
                    hasValue = false;
                    return this.value;
                }
                else return 0;
            }
        }

        public struct MinOfInt32 : IAggregate
        {
            private int value;
            private bool hasValue;

            public void Add(int value)
            {
                if (!hasValue)
                {
                    this.value = value;
                    hasValue = true;
                }

                if (value < this.value)
                    this.value = value;
            }

            public int GetValue()
            {
                if (hasValue)
                {
                    hasValue = false;
                    return this.value;
                }
                else return 0;
            }
        }

        public struct MinOfInt64 : IAggregate
        {
            private long value;
            private bool hasValue;

            public void Add(long value)
            {
                if (!hasValue)
                {
                    this.value = value;
                    hasValue = true;
                }

                if (value < this.value)
                    this.value = value;
            }

            public long GetValue()
            {
                if (hasValue)
                {
                    hasValue = false;
                    return this.value;
                }
                else return 0L;
            }
        }

        public struct MinOfSingle : IAggregate
        {
            private float value;
            private bool hasValue;

            public void Add(float value)
            {
                if (!hasValue)
                {
                    this.value = value;
                    hasValue = true;
                }

                // A NaN after the first value is ignored because it never compares less. A NaN
                // added first stays, since nothing compares less than it either.
                if (value < this.value)
                    this.value = value;
            }

            public float GetValue()
            {
                if (hasValue)
                {
                    hasValue = false;
                    return this.value;
                }
                else return 0F;
            }
        }

        public struct MinOfDouble : IAggregate
        {
            private double value;
            private bool hasValue;

            public void Add(double value)
            {
                if (!hasValue)
                {
                    this.value = value;
                    hasValue = true;
                }

                // Follows the float variant's NaN rule: only a NaN added first can be returned.
                if (value < this.value)
                    this.value = value;
            }

            public double GetValue()
            {
                if (hasValue)
                {
                    hasValue = false;
                    return this.value;
                }
                else return 0D;
            }
        }

        public struct MinOfDecimal : IAggregate
        {
            private decimal value;
            private bool hasValue;

            public void Add(decimal value)
            {
                if (!hasValue)
                {
                    this.value = value;
                    hasValue = true;
                }

                // Equal decimals such as 2.0 and 2.00 do not replace each other, so GetValue
                // returns the first one with its scale.
                if (value < this.value)
                    this.value = value;
            }

            public decimal GetValue()
            {
                if (hasValue)
                {
                    hasValue = false;
                    return this.value;
                }
                else return 0;
            }
        }

        public struct MinOfString : IAggregate
        {
            /// <summary>
            /// Null doubles as the empty marker, so this variant has no hasValue field.
            /// </summary>
            private string value;

            public void Add(string value)
            {
                // Null inputs are dropped. A value becomes the new minimum when nothing is stored
                // yet, or when the culture-sensitive string.CompareTo places it before the stored
                // one.
                if (value != null)
                    if (this.value == null
                        || value.CompareTo(this.value) < 0)
                        this.value = value;
            }

            public string GetValue()
            {
                string value = this.value;
                // Resetting to null empties the accumulator. When nothing was added, the method
                // returns null.
                this.value = null;

                return value;
            }
        }

        public struct MinOfDateTime : IAggregate
        {
            private DateTime value;
            private bool hasValue;

            public void Add(DateTime value)
            {
                // The first value is taken through the !hasValue test, and a later one replaces it
                // only when it is strictly earlier.
                if (!hasValue || value < this.value)
                {
                    this.value = value;
                    hasValue = true;
                }
            }

            public DateTime GetValue()
            {
                // There is no empty check here. Without input the result is the default DateTime,
                // DateTime.MinValue, which is also the smallest possible DateTime, so it cannot be
                // told apart from a real minimum of that value.
                DateTime value = this.value;
                this.value = new DateTime();
                hasValue = false;

                return value;
            }
        }

        public struct MinOfSqlByte : IAggregate
        {
            /// <summary>
            /// The SqlByte is unwrapped to a byte for storage. The hasValue flag, not the field,
            /// records whether any non-null input arrived.
            /// </summary>
            private byte value;
            private bool hasValue;

            public void Add(SqlByte value)
            {
                // SQL nulls are skipped as in SQL MIN. So 6, NULL, 2 yields 2, and input that is
                // all null yields SqlByte.Null.
                if (!value.IsNull)
                {
                    if (!hasValue)
                    {
                        this.value = (byte)value;
                        hasValue = true;
                    }

                    // The stored byte is rewrapped as SqlByte for the SqlTypes greater-than
                    // operator. Its SqlBoolean result drives the if through the true operator.
                    if ((SqlByte)this.value > value)
                    {
                        this.value = (byte)value;
                    }
                }
            }

            public SqlByte GetValue()
            {
                if (hasValue)
                {
                    hasValue = false;
                    // The byte is implicitly converted back to SqlByte on return.
                    return this.value;
                }
                else return SqlByte.Null;
            }
        }

        public struct MinOfSqlInt16 : IAggregate
        {
            private short value;
            private bool hasValue;

            public void Add(SqlInt16 value)
            {
                if (!value.IsNull)
                {
                    if (!hasValue)
                    {
                        this.value = (short)value;
                        hasValue = true;
                    }

                    // Mirrors the SqlByte variant, with short storage and SqlInt16 comparison.
                    if ((SqlInt16)this.value > value)
                    {
                        this.value = (short)value;
                    }
                }
            }

            public SqlInt16 GetValue()
            {
                if (hasValue)
                {
                    hasValue = false;
                    return this.value;
                }
                else return SqlInt16.Null;
            }
        }

        public struct MinOfSqlInt32 : IAggregate
        {
            private int value;
            private bool hasValue;

            public void Add(SqlInt32 value)
            {
                if (!value.IsNull)
                {
                    if (!hasValue)
                    {
                        // The explicit int cast reads the value. IsNull is checked first because
                        // this cast throws SqlNullValueException on a null SqlInt32.
                        this.value = (int)value;
                        hasValue = true;
                    }

                    if ((SqlInt32)this.value > value)
                    {
                        this.value = (int)value;
                    }
                }
            }

            public SqlInt32 GetValue()
            {
                if (hasValue)
                {
                    hasValue = false;
                    return this.value;
                }
                else return SqlInt32.Null;
            }
        }

        public struct MinOfSqlInt64 : IAggregate
        {
            private long value;
            private bool hasValue;

            public void Add(SqlInt64 value)
            {
                if (!value.IsNull)
                {
                    if (!hasValue)
                    {
                        this.value = (long)value;
                        hasValue = true;
                    }

                    if ((SqlInt64)this.value > value)
                    {
                        this.value = (long)value;
                    }
                }
            }

            public SqlInt64 GetValue()
            {
                if (hasValue)
                {
                    hasValue = false;
                    return this.value;
                }
                else return SqlInt64.Null;
            }
        }

        public struct MinOfSqlSingle : IAggregate
        {
            private float value;
            private bool hasValue;

            public void Add(SqlSingle value)
            {
                if (!value.IsNull)
                {
                    if (!hasValue)
                    {
                        // Value is read only for non-null input, because reading it from a null
                        // SqlSingle throws SqlNullValueException.
                        this.value = value.Value;
                        hasValue = true;
                    }

                    if ((SqlSingle)this.value > value)
                    {
                        this.value = value.Value;
                    }
                }
            }

            public SqlSingle GetValue()
            {
                if (hasValue)
                {
                    hasValue = false;
                    return this.value;
                }
                else return SqlSingle.Null;
            }
        }

        public struct MinOfSqlDouble : IAggregate
        {
            private double value;
            private bool hasValue;

            public void Add(SqlDouble value)
            {
                if (!value.IsNull)
                {
                    if (!hasValue)
                    {
                        // The double is kept unwrapped and is rewrapped as SqlDouble for each
                        // comparison and on return.
                        this.value = (double)value;
                        hasValue = true;
                    }

                    if ((SqlDouble)this.value > value)
                    {
                        this.value = (double)value;
                    }
                }
            }

            public SqlDouble GetValue()
            {
                if (hasValue)
                {
                    hasValue = false;
                    return this.value;
                }
                else return SqlDouble.Null;
            }
        }

        public struct MinOfSqlDecimal : IAggregate
        {
            /// <summary>
            /// Stored as a SqlDecimal, so the kept minimum retains its own precision and scale.
            /// </summary>
            private SqlDecimal value;
            private bool hasValue;

            public void Add(SqlDecimal value)
            {
                if (!value.IsNull)
                {
                    if (!hasValue)
                    {
                        this.value = value;
                        hasValue = true;
                    }

                    if ((SqlDecimal)this.value > value)
                    {
                        this.value = value;
                    }
                }
            }

            public SqlDecimal GetValue()
            {
                if (hasValue)
                {
                    hasValue = false;
                    return this.value;
                }
                else return SqlDecimal.Null;
            }
        }

        public struct MinOfSqlMoney : IAggregate
        {
            /// <summary>
            /// The SqlMoney is stored directly, and the comparison uses SqlMoney's operators.
            /// </summary>
            private SqlMoney value;
            private bool hasValue;

            public void Add(SqlMoney value)
            {
                if (!value.IsNull)
                {
                    if (!hasValue)
                    {
                        this.value = value;
                        hasValue = true;
                    }

                    if ((SqlMoney)this.value > value)
                    {
                        this.value = value;
                    }
                }
            }

            public SqlMoney GetValue()
            {
                if (hasValue)
                {
                    hasValue = false;
                    return this.value;
                }
                else return SqlMoney.Null;
            }
        }

        public struct MinOfSqlString : IAggregate
        {
            private SqlString value;
            private bool hasValue;

            public void Add(SqlString value)
            {
                // Nulls are filtered out before the comparison, and the first value short-circuits
                // it. LessThan therefore always compares two non-null strings, using their own
                // locale and compare options, and the cast to bool never meets a null SqlBoolean.
                if (!value.IsNull)
                    if (!hasValue
                        || (bool)(SqlString.LessThan(value, this.value)))
                    {
                        this.value = value;
                        hasValue = true;
                    }
            }

            public SqlString GetValue()
            {
                if (hasValue)
                {
                    hasValue = false;
                    return this.value;
                }
                else return SqlString.Null;
            }
        }

        public struct MinOfSqlDateTime : IAggregate
        {
            private SqlDateTime value;
            private bool hasValue;

            public void Add(SqlDateTime value)
            {
                // Same structure as the SqlString variant, with SqlDateTime.LessThan deciding
                // whether the incoming value is earlier.
                if (!value.IsNull)
                    if (!hasValue
                        || (bool)SqlDateTime.LessThan(value, this.value))
                    {
                        this.value = value;
                        hasValue = true;
                    }
            }

            public SqlDateTime GetValue()
            {
                // Only the flag is cleared, and the stale SqlDateTime is overwritten by the next
                // first Add. An empty accumulator returns SqlDateTime.Null.
                if (hasValue)
                {
                    hasValue = false;
                    return this.value;
                }
                else return SqlDateTime.Null;
            }
        }
    }
}
