/*
 * Totals sequences with one accumulator struct per element type. Add adds each value to a running
 * total, and GetValue returns the total and resets it so the instance can sum again. The plain
 * int, long, double and decimal variants start from zero, so empty input sums to 0. The SqlTypes
 * variants skip SQL nulls, take the first non-null value as the total through a hasValue flag, and
 * return the type's Null when no non-null value arrived, as SQL SUM does. These are mutable
 * structs, so every call must go through the same variable or field.
 */
namespace System.Query
{
    #region Imports

    using global::System;
    using global::System.Data.SqlTypes;
    using global::System.Linq;
    using global::System.Query;

    #endregion

    public class Sum : IAggregateGroup
    {
        public struct SumOfInt32 : IAggregate
        {
            private int total;

            /// <summary>
            /// The total is held as an int, so passing int.MaxValue wraps around unless the build
            /// uses checked arithmetic. For example, int.MaxValue plus 1 becomes int.MinValue.
            /// </summary>
            public void Add(int value) => total += value;

            /// <summary>
            /// Reads the total, then zeroes it, so the next sum starts from 0.
            /// </summary>
            public int GetValue() { int sum = total; total = 0; return sum; }
        }

        public struct SumOfInt64 : IAggregate
        {
            private long total;

            public void Add(long value) => total += value;

            public long GetValue() { long sum = total; total = 0; return sum; }
        }

        public struct SumOfDouble : IAggregate
        {
            private double total;

            /// <summary>
            /// Double addition rounds at each step, so the result can depend on the order in which
            /// values are added.
            /// </summary>
            public void Add(double value) => total += value;

            public double GetValue() { double sum = total; total = 0; return sum; }
        }

        public struct SumOfDecimal : IAggregate
        {
            private decimal total;

            /// <summary>
            /// Decimal addition throws OverflowException when the total leaves the decimal range.
            /// </summary>
            public void Add(decimal value) => total += value;

            public decimal GetValue() { decimal sum = total; total = 0; return sum; }
        }

        public struct SumOfSqlInt32 : IAggregate
        {
            private int total;
            private bool hasValue;

            public void Add(SqlInt32 value)
            {
                if (!value.IsNull)
                {
                    // Once a value is held, each later non-null value is added to the running
                    // total, and the return skips the first-value branch below.
                    if (hasValue)
                    {
                        this.total = total + (int)value;
                        return;
                    }
                    // The first non-null value replaces whatever total is left over, which is why
                    // GetValue clears only hasValue.
                    this.total = (int)value;
                    hasValue = true;
                }
            }

            public SqlInt32 GetValue()
            {
                // Input that is empty or all null gives SqlInt32.Null, not 0. Adding NULL, NULL
                // returns Null, while adding 0, NULL returns 0.
                if (!hasValue)
                    return SqlInt32.Null;

                hasValue = false;
                // The int total converts implicitly to SqlInt32 on return.
                return total;
            }
        }

        public struct SumOfSqlInt64 : IAggregate
        {
            private long total;
            private bool hasValue;

            public void Add(SqlInt64 value)
            {
                if (!value.IsNull)
                {
                    if (hasValue)
                    {
                        this.total = total + (long)value;
                        return;
                    }
                    this.total = (long)value;
                    hasValue = true;
                }
            }

            public SqlInt64 GetValue()
            {
                if (!hasValue)
                    return SqlInt64.Null;

                hasValue = false;
                return total;
            }
        }

        public struct SumOfSqlDouble : IAggregate
        {
            private SqlDouble total;
            private bool hasValue;

            public void Add(SqlDouble value)
            {
                if (!value.IsNull)
                {
                    if (hasValue)
                    {
                        // The sum stays in SqlDouble arithmetic. Operands are never null here
                        // because null inputs are filtered above.
                        this.total = total + value;
                        return;
                    }
                    this.total = value;
                    hasValue = true;
                }
            }

            public SqlDouble GetValue()
            {
                if (!hasValue)
                    return SqlDouble.Null;

                hasValue = false;
                return total;
            }
        }

        public struct SumOfSqlDecimal : IAggregate
        {
            private SqlDecimal total;
            private bool hasValue;

            public void Add(SqlDecimal value)
            {
                if (!value.IsNull)
                {
                    if (hasValue)
                    {
                        // Addition in SqlDecimal arithmetic, which works out the precision and
                        // scale of the running total.
                        this.total = total + value;
                        return;
                    }
                    this.total = value;
                    hasValue = true;
                }
            }

            public SqlDecimal GetValue()
            {
                if (!hasValue)
                    return SqlDecimal.Null;

                hasValue = false;
                return total;
            }
        }

        public struct SumOfSqlMoney : IAggregate
        {
            private SqlMoney total;
            private bool hasValue;

            public void Add(SqlMoney value)
            {
                if (!value.IsNull)
                {
                    if (hasValue)
                    {
                        // Adds in SqlMoney arithmetic, using the same first-value and reset scheme
                        // as the other SqlTypes variants.
                        this.total = total + value;
                        return;
                    }
                    this.total = value;
                    hasValue = true;
                }
            }

            public SqlMoney GetValue()
            {
                if (!hasValue)
                    return SqlMoney.Null;

                hasValue = false;
                return total;
            }
        }
    }
}
