/*
 * Computes arithmetic means with one accumulator struct per element type. Add folds each value
 * into a running total and count, and GetValue divides, then resets so the same instance can
 * accumulate again. Totals are kept in a wider type than the inputs (long for Int32, decimal for
 * Int64), so the sum can pass the element range before the division. The plain variants count
 * every value, while the SqlTypes variants skip SQL null inputs and return the type's Null when
 * nothing was added. These are mutable structs, so every call must reach the same variable or
 * field, because a copy accumulates separately.
 */
namespace System.Query
{
    using global::System;
    using global::System.Data.SqlTypes;
    using global::System.Linq;
    using global::System.Query;

    public class Avg : IAggregateGroup
    {
        public struct AvgOfInt32 : IAggregate
        {
            private long total;
            private long count;

            public void Add(int value)
            {
                total += (long)value;
                count += 1;
            }

            public int GetValue()
            {
                // Long division truncates toward zero: a total of 7 over 2 values gives 3, and -7
                // over 2 gives -3. With a count of 0 the division throws DivideByZeroException.
                int average = (int)(total / count);
                total = 0;
                count = 0;
                return average;
            }
        }

        public struct AvgOfInt64 : IAggregate
        {
            private decimal total;
            private long count;

            public void Add(long value)
            {
                total += (decimal)value;
                count += 1;
            }

            public long GetValue()
            {
                // The decimal quotient is truncated by the cast to long, so a total of 7 over 2
                // values gives 3.5 and then 3.
                long average = (long)(total / (decimal)count);
                total = 0;
                count = 0;
                return average;
            }
        }

        public struct AvgOfDouble : IAggregate
        {
            private double total;
            private long count;

            public void Add(double value)
            {
                total += value;
                count += 1;
            }

            public double GetValue()
            {
                // The count is converted to double here, so an empty accumulator computes 0.0 / 0,
                // which is NaN rather than an exception.
                double average = (double)(total / count);
                total = 0;
                count = 0;
                return average;
            }
        }

        public struct AvgOfDecimal : IAggregate
        {
            private decimal total;
            private long count;

            public void Add(decimal value)
            {
                total += value;
                count += 1;
            }

            public decimal GetValue()
            {
                // Decimal division by a count of 0 throws DivideByZeroException, so GetValue on an
                // empty accumulator does not return 0.
                decimal average = total / (decimal)count;
                total = 0;
                count = 0;
                return average;
            }
        }

        public struct AvgOfSqlInt32 : IAggregate
        {
            private long total;
            private long count;

            public void Add(SqlInt32 value)
            {
                if (!value.IsNull)
                {
                    // The first non-null value overwrites total. GetValue clears only count, so
                    // this step stops a stale total from leaking into the next average.
                    if (count == 0)
                        total = (int)value;
                    else
                        total = total + (long)value;

                    count += 1;
                }
            }

            public SqlInt32 GetValue()
            {
                // Checked before dividing, so input that is empty or all null gives SqlInt32.Null
                // instead of reaching a division by zero.
                if (count == 0)
                    return SqlInt32.Null;

                // Truncates like the plain Int32 variant: values 3 and 4 give a total of 7 and a
                // count of 2, so the result is 3.
                int average = (int)(total / (long)count);
                count = 0;

                return average;
            }
        }

        public struct AvgOfSqlInt64 : IAggregate
        {
            private decimal total;
            private long count;

            public void Add(SqlInt64 value)
            {
                if (!value.IsNull)
                {
                    // Same reset scheme as the SqlInt32 variant. The decimal total holds sums
                    // beyond the long range until the average is cast back to long.
                    if (count == 0)
                        total = (long)value;
                    else
                        total = total + (long)value;

                    count += 1;
                }
            }

            public SqlInt64 GetValue()
            {
                if (count == 0)
                    return SqlInt64.Null;

                long average = (long)(total / (decimal)count);
                count = 0;

                return average;
            }
        }

        public struct AvgOfSqlDouble : IAggregate
        {
            private SqlDouble total;
            private long count;

            public void Add(SqlDouble value)
            {
                if (!value.IsNull)
                {
                    if (count == 0)
                        total = value;
                    else
                        total = total + value;

                    count += 1;
                }
            }

            public SqlDouble GetValue()
            {
                if (count == 0)
                    return SqlDouble.Null;

                // Count is at least 1 on this path, so the SqlDouble divisor is never zero.
                SqlDouble average = total / (SqlDouble)count;
                count = 0;

                return average;
            }
        }

        public struct AvgOfSqlDecimal : IAggregate
        {
            private SqlDecimal total;
            private long count;

            public void Add(SqlDecimal value)
            {
                if (!value.IsNull)
                {
                    if (count == 0)
                        total = value;
                    else
                        total = total + value;

                    count += 1;
                }
            }

            public SqlDecimal GetValue()
            {
                if (count == 0)
                    return SqlDecimal.Null;

                SqlDecimal average = total / (SqlDecimal)count;
                count = 0;

                return average;
            }
        }

        public struct AvgOfSqlMoney : IAggregate
        {
            private SqlMoney total;
            private long count;

            public void Add(SqlMoney value)
            {
                if (!value.IsNull)
                {
                    if (count == 0)
                        total = value;
                    else
                        total = total + value;

                    count += 1;
                }
            }

            public SqlMoney GetValue()
            {
                if (count == 0)
                    return SqlMoney.Null;

                // The count is converted to SqlMoney so that the division stays in money
                // arithmetic. For example, a total of 10.00 over 4 values gives 2.50.
                SqlMoney average = total / (SqlMoney)count;
                count = 0;

                return average;
            }
        }

    }
}
