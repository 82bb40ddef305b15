/*
 * Feeds numbers, strings, dates and SqlInt32 values to the System.Query aggregates through Add,
 * then reads the results with GetValue. GetValue also clears the aggregate, so the next Add begins
 * a new set. The tests pin down empty-set results: the type's default, null, SqlInt32 null, a
 * DivideByZeroException or NaN.
 */
namespace Microsoft.Introspector.Tests
{
    using System;
    using System.Data.SqlTypes;
    using System.Query;
    using Xunit;

    public class SystemQueryTests
    {
        [Fact]
        public void MinAndMaxPickTheExtremesAndStartOverAfterGetValue()
        {
            var min = new Min.MinOfInt32();
            var max = new Max.MaxOfInt32();
            foreach (int v in new[] { 5, -3, 9, 0 })
            {
                min.Add(v);
                max.Add(v);
            }

            Assert.Equal(-3, min.GetValue());
            Assert.Equal(9, max.GetValue());
            // The earlier GetValue emptied the aggregate, so an empty MinOfInt32 returns 0.
            Assert.Equal(0, min.GetValue());
            max.Add(-7);
            // Had the state survived, 9 would still be the maximum, so getting -7 proves the
            // reset.
            Assert.Equal(-7, max.GetValue());
        }

        [Fact]
        public void MinAndMaxOfStringsSkipNullAndOfDatesCompareTime()
        {
            var min = new Min.MinOfString();
            var max = new Max.MaxOfString();
            // The null entry is skipped, so the minimum is "apple" rather than null, and a later
            // read of the emptied MinOfString gives null.
            foreach (string v in new[] { "pear", null, "apple", "zebra" })
            {
                min.Add(v);
                max.Add(v);
            }

            Assert.Equal("apple", min.GetValue());
            Assert.Equal("zebra", max.GetValue());
            Assert.Null(min.GetValue());

            var first = new Min.MinOfDateTime();
            var last = new Max.MaxOfDateTime();
            foreach (var d in new[] { new DateTime(2020, 5, 1), new DateTime(2019, 1, 1), new DateTime(2021, 3, 3) })
            {
                first.Add(d);
                last.Add(d);
            }

            Assert.Equal(new DateTime(2019, 1, 1), first.GetValue());
            Assert.Equal(new DateTime(2021, 3, 3), last.GetValue());
        }

        [Fact]
        public void SqlAggregatesIgnoreNullsAndGiveNullOnAnEmptySet()
        {
            var min = new Min.MinOfSqlInt32();
            var max = new Max.MaxOfSqlInt32();
            var sum = new Sum.SumOfSqlInt32();
            var avg = new Avg.AvgOfSqlInt32();
            // All four aggregates ignore SqlInt32.Null. The values 4, 10 and -2 give min -2, max
            // 10, sum 12 and average 12 / 3 = 4; counting the null would make the average 3.
            foreach (var v in new[] { new SqlInt32(4), SqlInt32.Null, new SqlInt32(10), new SqlInt32(-2) })
            {
                min.Add(v);
                max.Add(v);
                sum.Add(v);
                avg.Add(v);
            }

            Assert.Equal(-2, min.GetValue().Value);
            Assert.Equal(10, max.GetValue().Value);
            Assert.Equal(12, sum.GetValue().Value);
            Assert.Equal(4, avg.GetValue().Value);

            // After the reads every aggregate is empty, and min then receives only a null, which
            // counts for nothing, so all four return SqlInt32 null.
            min.Add(SqlInt32.Null);
            Assert.True(min.GetValue().IsNull);
            Assert.True(max.GetValue().IsNull);
            Assert.True(sum.GetValue().IsNull);
            Assert.True(avg.GetValue().IsNull);
        }

        [Fact]
        public void SumAndAvgOfPlainNumbers()
        {
            var sum = new Sum.SumOfInt32();
            var avg = new Avg.AvgOfInt32();
            var avgD = new Avg.AvgOfDouble();
            foreach (int v in new[] { 1, 2, 4 })
            {
                sum.Add(v);
                avg.Add(v);
                avgD.Add(v);
            }

            // 1 + 2 + 4 = 7, then 0 once GetValue has cleared the sum.
            Assert.Equal(7, sum.GetValue());
            Assert.Equal(0, sum.GetValue());
            // The Int32 average truncates 7 / 3 to 2, while the Double average keeps 2.333...,
            // compared to 10 decimal places.
            Assert.Equal(2, avg.GetValue());
            Assert.Equal(7.0 / 3, avgD.GetValue(), 10);
        }

        [Fact]
        public void AvgOfAnEmptySetDividesByZeroOrIsNaN()
        {
            // Empty Int32 and Decimal averages throw, while an empty Double average returns NaN
            // instead.
            Assert.Throws<DivideByZeroException>(() => new Avg.AvgOfInt32().GetValue());
            Assert.Throws<DivideByZeroException>(() => new Avg.AvgOfDecimal().GetValue());
            Assert.True(double.IsNaN(new Avg.AvgOfDouble().GetValue()));
        }
    }
}
