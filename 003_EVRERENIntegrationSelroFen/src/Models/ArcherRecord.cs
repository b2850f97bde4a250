/*
 * Models one record: ids for its content, level, application, parent and sequence, a version,
 * update stamps, an API failure flag with a message, a list of fields and a list of nested
 * records. Fields and nested records are appended without any duplicate check. They are found by
 * linear search, which returns the first match or null. ToJSON walks both lists, so the fields and
 * nested records inside each nested record are written too.
 */
using Newtonsoft.Json.Linq;
using EVREREN.Integration.Common.Models;
using System.Collections.Generic;

namespace EVREREN.Integration.SelroFen.Models
{
  public class ArcherRecord : RecordBase
  {
    private static string ObjectType = "ArcherRecord";
    /// <summary>
    /// Both lists are public, so callers can also change them directly without the add methods; the
    /// read-only getters wrap the same list rather than copying it.
    /// </summary>
    public List<ArcherField> Fields = new List<ArcherField>();
    public List<ArcherRecord> ReportRelatedRecords = new List<ArcherRecord>();
    public string APIErrorMessage { get; set; } = string.Empty;
    public int Version { get; set; } = -1;
    public int ContentId { get; set; } = -1;
    public int LevelId { get; set; } = -1;
    public string LevelGuid { get; set; } = string.Empty;
    public int ApplicationId { get; set; } = -1;
    public string ApplicationGuid { get; set; } = string.Empty;
    public int ParentId { get; set; } = -1;
    public int SequentialId { get; set; } = -1;
    public string LastUpdated { get; set; } = string.Empty;
    public ArcherUpdateInformation UpdateInformation { get; set; } = new ArcherUpdateInformation();
    public bool IsEnriched { get; set; }
    public bool APIFailure { get; set; }

    public ArcherRecord()
    {
    }

    /// <summary>
    /// Each constructor sets only what it is given and leaves the other ids at -1 and the strings
    /// empty.
    /// </summary>
    public ArcherRecord(int ContentId)
    {
      this.ContentId = ContentId;
    }

    public ArcherRecord(string ApplicationGuid)
    {
      this.ApplicationGuid = ApplicationGuid;
    }

    public ArcherRecord(string ApplicationGuid, int ContentId)
    {
      this.ContentId = ContentId;
      this.ApplicationGuid = ApplicationGuid;
    }

    /// <summary>
    /// Returns all fields as readonly list
    /// </summary>
    /// <returns></returns>
    public IReadOnlyCollection<ArcherField> GetFields()
    {
      return Fields.AsReadOnly();
    }

    /// <summary>
    /// Returns all related records as readonly list
    /// </summary>
    /// <returns></returns>
    public IReadOnlyCollection<ArcherRecord> GetReportRelatedRecords()
    {
      return ReportRelatedRecords.AsReadOnly();
    }

    public void AddReportRelatedRecord(ArcherRecord record)
    {
      ReportRelatedRecords.Add(record);
    }

    /// <summary>
    /// Returns the first nested record with this ContentId, or null; a record added later with the
    /// same ContentId is never returned.
    /// </summary>
    public ArcherRecord GetReportRelatedRecordByContentId(int ContentId)
    {
      foreach (ArcherRecord record in ReportRelatedRecords)
      {
        if (record.ContentId == ContentId)
        {
          return record;
        }
      }

      return null;
    }

    public void AddField(ArcherField field)
    {
      Fields.Add(field);
    }

    /// <summary>
    /// Returns an object reference to a field with the correct Id.
    /// </summary>
    /// <param name="Id"></param>
    /// <returns></returns>
    public ArcherField GetFieldById(int Id)
    {
      foreach (ArcherField f in Fields)
      {
        if (f.Id == Id)
        {
          return f;
        }
      }
      return null;
    }

    /// <summary>
    /// Returns an object reference to a field with the correct guid.
    /// </summary>
    /// <param name="Guid"></param>
    /// <returns></returns>
    public ArcherField GetFieldByGuid(string Guid)
    {
      foreach (ArcherField f in Fields)
      {
        // Compares lower-cased guids, so "ABC" matches a field guid "abc"; a null argument throws
        // on ToLower.
        if (f.Guid.ToLower().Equals(Guid.ToLower()))
        {
          return f;
        }
      }
      return null;
    }

    public JObject ToJSON()
    {
      JObject j = new JObject();
      j.Add("ObjectType", ObjectType);
      j.Add("UpdateInformation", UpdateInformation.ToJSON());
      j.Add("ContentId", ContentId);
      j.Add("LevelId", LevelId);
      j.Add("ParentId", ParentId);
      j.Add("SequentialId", SequentialId);
      j.Add("LevelGuid", LevelGuid);
      j.Add("Version", Version);
      j.Add("LastUpdated", LastUpdated);
      j.Add("APIFailure", APIFailure);
      j.Add("APIErrorMessage", APIErrorMessage);

      JArray fields = new JArray();
      // Each field writes its own selections, so a field that holds related records nests whole
      // records inside this JSON.
      foreach (ArcherField f in Fields)
      {
        fields.Add(f.ToJSON());
      }
      j.Add("Fields", fields);

      // Each nested record is written with its own fields and nested records, by the same method.
      JArray related = new JArray();
      foreach (ArcherRecord r in ReportRelatedRecords)
      {
        related.Add(r.ToJSON());
      }
      j.Add("ReportRelatedRecords", related);

      return j;
    }
  }
}
