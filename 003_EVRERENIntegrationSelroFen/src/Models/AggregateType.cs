/*
 * Names aggregate operations; the members have no explicit values, so they are numbered from zero
 * in declaration order.
 */
namespace EVREREN.Integration.SelroFen.Models
{
    public enum AggregateType
    {
        Average,
        Count,
        MaximumDate,
        MaximumInt,
        Median,
        MinimumDate,
        MinimumInt,
        Mode,
        Sum,
    }
}
