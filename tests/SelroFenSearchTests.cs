/*
 * Exercises the API client's search side: saved reports run page by page and turned into records,
 * keyword search, grouped statistics, mail merge and values list lookups, each test on a fresh
 * StandInFixture. CreateIncidents fills the fixture first, and the assertions rest on its choices:
 * the numeric field holds the title's length and the status follows whether the title contains
 * closed. For the titles used here that gives 15 for Printer on fire, 16 for Disk full closed, 11
 * for Printer jam and 14 for Printer jammed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using EVREREN.Integration.SelroFen;
using EVREREN.Integration.SelroFen.Models;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Search, reports, statistics, values lists and mail merge: the SOAP part, each test against a
    /// stand-in of its own.
    /// </summary>
    public class SelroFenSearchTests
    {
        /// <summary>
        /// The saved report that also has id 301, with a page size of 2.
        /// </summary>
        private const string ReportGuid = "3F1E2D3C-4B5A-4978-8A6B-000000000301";
        /// <summary>
        /// GUID of values list value 601, the Open status.
        /// </summary>
        private const string OpenGuid = "5e2d7c1b-3a4f-4e6d-9b8a-000000000601";

        private static List<ArcherRecord> CreateIncidents(ArcherAPI api, params string[] titles)
        {
            var records = new List<ArcherRecord>();
            foreach (var title in titles)
            {
                // The file starts with id -1 and is created before the record that refers to it in
                // its attachment field.
                var evidence = new ArcherFile(-1) { Name = title + ".txt", Bytes = Encoding.UTF8.GetBytes(title) };
                api.CreateFiles(new List<ArcherFile> { evidence });
                // The note is saved on its own first, so its ContentId is known when the
                // incident's subform field 108 points to it.
                var note = new ArcherRecord { LevelId = 81 };
                note.AddField(SelroFenTests.Field(ArcherFieldType.Text, 202, "Note on " + title));
                api.CreateUpdateContentRecords(new List<ArcherRecord> { note }, 108);

                var record = new ArcherRecord { LevelId = 71 };
                record.AddField(SelroFenTests.Field(ArcherFieldType.Text, 102, title));
                record.AddField(SelroFenTests.Field(ArcherFieldType.Numeric, 103, title.Length.ToString()));
                record.AddField(SelroFenTests.Field(ArcherFieldType.Date, 104, "2026-12-14T00:00:00"));
                // 601 is Open and 602 Closed; only a title containing lower-case closed gets 602.
                record.AddField(SelroFenTests.Field(ArcherFieldType.ValuesList, 105, "", new ArcherValuesListValue(title.Contains("closed") ? 602 : 601)));
                record.AddField(SelroFenTests.Field(ArcherFieldType.Attachement, 109, "", evidence));
                record.AddField(SelroFenTests.Field(ArcherFieldType.SubForm, 108, "", new ArcherSubFormRecord(note.ContentId)));
                // One at a time, so that the ids, and with them the search order, follow the titles.
                api.CreateUpdateContentRecords(new List<ArcherRecord> { record });
                records.Add(record);
            }
            // Failures are reported on each record's APIFailure flag rather than thrown, so they
            // are checked here, with the error message shown.
            Assert.All(records, r => Assert.False(r.APIFailure, r.APIErrorMessage));
            return records;
        }

        [Fact]
        public void SavedSearchReportIsRunPageByPageAndHydrated()
        {
            using (var standIn = StandInFixture.Fresh())
            {
                var api = standIn.SignIn();
                var created = CreateIncidents(api, "Printer on fire", "Disk full closed", "Printer jam");

                var options = api.GetSearchOptionsByGuid(ReportGuid);
                // Looking the report up by GUID or by id gives identical options XML.
                Assert.Equal(options.ToString(), api.GetSearchOptionsById(301).ToString());
                Assert.Equal("2", options.Element("PageSize").Value);

                var first = api.ExecuteSearch(options, 1);
                // count holds the total of all matches, 3, while a page holds at most PageSize
                // records: 2 on page 1 and none on page 3.
                Assert.Equal("3", first.Attribute("count").Value);
                Assert.Equal(2, first.Elements("Record").Count());
                Assert.Empty(api.ExecuteSearch(options, 3).Elements("Record"));
                // The second argument changes how many records come back: 0 gives all three, 1
                // gives one, and GetAllSearchReportRecords with 2 gives two.
                Assert.Equal(3, api.ExecuteSearchAll(options, 0).Elements("Record").Count());
                Assert.Single(api.ExecuteSearchAll(options, 1).Elements("Record"));
                Assert.Equal(2, api.GetAllSearchReportRecords(options, 2).Count);

                var records = api.GetAllReportRecords(ReportGuid, 0);
                // Records come back sorted by content id, which is also their creation order.
                Assert.Equal(created.Select(r => r.ContentId).OrderBy(id => id), records.Select(r => r.ContentId));
                var record = records.Single(r => r.ContentId == created[0].ContentId);
                Assert.Equal(70, record.ApplicationId);
                // Field 101 holds the record's own content id; the values list, attachment and
                // subform fields are resolved to the value, the file and the nested note record.
                Assert.Equal(created[0].ContentId.ToString(), record.GetFieldById(101).Value);
                Assert.Equal("Printer on fire", record.GetFieldById(102).Value);
                Assert.Equal("15", record.GetFieldById(103).Value);
                Assert.Equal("2026-12-14T00:00:00", record.GetFieldById(104).Value);
                var status = (ArcherValuesListValue)record.GetFieldById(105).GetSelectedItems().Single();
                Assert.Equal("Open", status.Name);
                Assert.Equal(OpenGuid, status.Guid);
                Assert.Equal("Printer on fire.txt", ((ArcherFile)record.GetFieldById(109).GetSelectedItems().Single()).Name);
                var note = (ArcherSubFormRecord)record.GetFieldById(108).GetSelectedItems().Single();
                Assert.Equal(81, note.LevelId);
                Assert.Equal("Note on Printer on fire", note.Record.GetFieldById(202).Value);

                var documents = api.ExportReportRecordsAsDocuments("301", "Csv", -1, 0, 2);
                // Only the first two records are exported; the tracking values are sorted because
                // the order of the dictionary's values is not relied on.
                Assert.Equal(records.Take(2).Select(r => r.ContentId.ToString()), documents.Values.Select(f => f.TrackingValue).OrderBy(t => t));
            }
        }

        [Fact]
        public void KeywordSearchStatisticsAndMailMerge()
        {
            using (var standIn = StandInFixture.Fresh())
            {
                var api = standIn.SignIn();
                var created = CreateIncidents(api, "Printer on fire", "Disk full closed", "Printer jammed");

                var found = api.ApplicationKeywordSearch("6c8e3d2a-1f4b-4b8e-9a51-0d7f2e3c4a01", new List<string> { StandInFixture.TitleGuid }, "printer", 0);
                // The search ignores case, finds printer in two titles, leaves out Disk full
                // closed and returns the matches in creation order.
                Assert.Equal(new[] { "Printer on fire", "Printer jammed" }, found.Select(r => r.GetFieldByGuid(StandInFixture.TitleGuid).Value));
                Assert.Throws<Exception>(() => api.ApplicationKeywordSearch("00000000-0000-0000-0000-000000000000", new List<string>(), "printer", 0));

                var groups = api.GetAllReportGroups("302", 0);
                // Closed, with one record, comes before Open with two, and the count is taken on
                // field 101; Closed's average is its single score, 16.
                Assert.Equal(new[] { "Closed 1", "Open 2" }, groups.Select(g => g.Value + " " + g.Aggregates.First().Count));
                // The Open scores are 15 and 14, so their average has a fraction.
                Assert.Equal(new[] { "16", "14.5" }, groups.Select(g => g.Aggregates.Single(a => a.FieldId == 103).Average.ToString(CultureInfo.InvariantCulture)));
                Assert.All(groups, g => Assert.Equal(105, g.FieldId));
                Assert.Equal(101, groups[0].Aggregates[0].FieldId);
                Assert.Equal(AggregateType.Count, groups[0].Aggregates[0].AggregateType);

                var letter = Encoding.UTF8.GetString(api.PerformMailMerge(created[1].ContentId, 401));
                // Template 401 fills in the content id, title, status name and score, here 16 for
                // Disk full closed.
                Assert.Equal("Incident " + created[1].ContentId + ": Disk full closed, status Closed, score 16.", letter);
                var fault = Assert.Throws<Exception>(() => api.PerformMailMerge(987654, 401));
                // A missing record surfaces as an exception carrying the fault text.
                Assert.Contains("Fault: Content record 987654 does not exist", fault.Message);

                Assert.Equal(2, api.StringToXML("<a><b/><b/></a>").Elements("b").Count());
                // Malformed XML throws rather than returning null.
                Assert.Throws<Exception>(() => api.StringToXML("<a>"));
            }
        }

        [Fact]
        public void ValuesListValuesAreLookedUpWhenNotCached()
        {
            using (var standIn = StandInFixture.Fresh())
            {
                var api = standIn.SignIn();
                // GUID lookup ignores case: the upper-case form finds 602, and the reverse lookup
                // returns the lower-case form.
                Assert.Equal(602, api.GetValuesListValueIdByGuid("5E2D7C1B-3A4F-4E6D-9B8A-000000000602"));
                Assert.Equal(OpenGuid, api.GetValuesListValueGuidById(601));
                // An unknown GUID gives -1 rather than an exception, while an unknown search id
                // throws with the fault text.
                Assert.Equal(-1, api.GetValuesListValueIdByGuid("00000000-0000-0000-0000-000000000000"));
                Assert.Contains("Fault: No such item in SearchReports: 999", Assert.Throws<Exception>(() => api.GetSearchOptionsById(999)).Message);
            }
        }
    }
}
