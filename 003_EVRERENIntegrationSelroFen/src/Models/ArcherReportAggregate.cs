/*
 * Holds one aggregate result for a report field: count, average, median, mode, sum, and integer
 * and date minimum and maximum, with an API failure flag and message.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace EVREREN.Integration.SelroFen.Models
{
  public class ArcherReportAggregate
  {
    /// <summary>
    /// The JSON ObjectType is written as "ArcherRecord", not as the class name.
    /// </summary>
    private static string ObjectType = "ArcherRecord";
    public List<ArcherReportAggregate> Aggregates = new List<ArcherReportAggregate>();
    public string APIErrorMessage { get; set; } = string.Empty;
    public int FieldId { get; set; }
    public int Count { get; set; }
    public decimal Average { get; set; }
    public decimal Median { get; set; }
    public int Mode { get; set; }
    public int Sum { get; set; }
    public int MinimumInt { get; set; }
    public int MaximumInt { get; set; }
    public DateTime MinimumDate { get; set; }
    public DateTime MaximumDate { get; set; }
    public AggregateType AggregateType { get; set; }

    public bool IsEnriched { get; set; }
    public bool APIFailure { get; set; }

    public ArcherReportAggregate()
    {
    }

    /// <summary>
    /// Writes every statistic whatever the AggregateType, so unset ones appear as zero or
    /// DateTime.MinValue. AggregateType, IsEnriched and the nested Aggregates list are not written.
    /// </summary>
    public JObject ToJson()
    {
      JObject j = new JObject();
      j.Add("ObjectType", ObjectType);
      j.Add("APIFailure", APIFailure);
      j.Add("APIErrorMessage", APIErrorMessage);
      j.Add("FieldId", FieldId);

      j.Add("Count", Count);
      j.Add("Average", Average);
      j.Add("Median", Median);
      j.Add("Mode", Mode);
      j.Add("Sum", Sum);
      j.Add("MinimumInt", MinimumInt);
      j.Add("MaximumInt", MaximumInt);
      j.Add("MinimumDate", MinimumDate);
      j.Add("MaximumDate", MaximumDate);

      return j;
    }
  }
}
