/*
 * Holds one group of a report result: the grouping field id and value, an optional child group,
 * and the aggregates for that group, serialized with each aggregate's JSON in list order.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace EVREREN.Integration.SelroFen.Models
{
  public class ArcherReportGroup
  {
    private static string ObjectType = "ArcherRecord";
    public string APIErrorMessage { get; set; } = string.Empty;

    public ArcherReportGroup()
    {
      Aggregates = new List<ArcherReportAggregate>();
    }

    public int FieldId { get; set; }

    public string Value { get; set; }

    public ArcherReportGroup ChildGroup { get; set; }

    public List<ArcherReportAggregate> Aggregates { get; set; }

    public bool IsEnriched { get; set; }
    public bool APIFailure { get; set; }

    public void AddAggregate(ArcherReportAggregate aggregate)
    {
      Aggregates.Add(aggregate);
    }

    /// <summary>
    /// ChildGroup and IsEnriched are not written, so deeper grouping levels are absent from this
    /// output; ObjectType is written as "ArcherRecord".
    /// </summary>
    public JObject ToJSON()
    {
      JObject j = new JObject();
      j.Add("ObjectType", ObjectType);
      j.Add("APIFailure", APIFailure);
      j.Add("APIErrorMessage", APIErrorMessage);
      j.Add("FieldId", FieldId);
      j.Add("Value", Value);
      JArray aggregations = new JArray();
      foreach (ArcherReportAggregate r in Aggregates)
      {
        aggregations.Add(r.ToJson());
      }
      j.Add("Aggregates", aggregations);
      return j;
    }
  }
}
