namespace System.Query
{
    /// <summary>
    /// Marks a struct that accumulates values with Add and returns the result with GetValue.
    /// </summary>
    public interface IAggregate
    {
    }

    /// <summary>
    /// Marks a class that groups the aggregates of one kind (Min, Max, Sum, Avg) for each value type.
    /// </summary>
    public interface IAggregateGroup
    {
    }
}
