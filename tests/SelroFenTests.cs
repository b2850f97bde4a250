/*
 * Runs the SelroFen integration library end to end against a StandIn server that StandInFixture
 * starts in-process on a loopback port. xUnit builds one fixture for the "StandIn" collection, so
 * every test here talks to the same server and can see records that other tests created. The
 * fixture constructor also writes an appSettings file into a temp folder and loads it through
 * ConfigHelper, which the config test and StandInTool's base class then read. Tests build records
 * with the Field and Incident helpers, send them through ArcherAPI, read them back and compare
 * values.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Text;
using EVREREN.Integration.SelroFen;
using EVREREN.Integration.SelroFen.Models;
using Newtonsoft.Json.Linq;
using Xunit;
using StandIn = ArcherStandIn.ArcherStandIn;

namespace BackEnd.Tests
{
    /// <summary>
    /// Starts the Archer stand-in in-process on a free loopback port and points ConfigHelper at a
    /// settings file of the tests' own.
    /// </summary>
    public class StandInFixture : IDisposable
    {
        /// <summary>
        /// Every sign-in in these tests pairs this password with user "apiuser";
        /// WrongPasswordIsRefused shows that another password fails.
        /// </summary>
        public const string Password = "StandIn-Pass1";
        /// <summary>
        /// MetadataAndLookups asserts that this GUID belongs to the "Title" field, id 102; Incident
        /// sets the title by this GUID instead of by id.
        /// </summary>
        public const string TitleGuid = "0a4f6f3e-2d1c-4a5b-8c7d-000000000102";
        /// <summary>
        /// Owned by the fixture and stopped in Dispose.
        /// </summary>
        public readonly StandIn Server;
        /// <summary>
        /// Has no trailing slash; Start receives it with "/" appended, and tests append their own
        /// paths or swap the scheme.
        /// </summary>
        public readonly string BaseUrl;
        /// <summary>
        /// Holds the written settings file and is also given as cacheFilePath.
        /// </summary>
        public readonly string Folder;

        public StandInFixture() : this(true)
        {
        }

        /// <summary>
        /// With loadSettings false, no settings file is written or loaded, so ConfigHelper keeps
        /// whatever settings it already holds.
        /// </summary>
        private StandInFixture(bool loadSettings)
        {
            // FreePort only reports a port that was free a moment ago; the server binds it on the
            // next lines.
            BaseUrl = "http://127.0.0.1:" + TestSupport.FreePort();
            // instance.json is read from the test output directory.
            Server = new StandIn(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "instance.json"));
            Server.Start(BaseUrl + "/");
            Folder = NewFolder();
            if (!loadSettings)
            {
                return;
            }
            // Values are pasted into XML attributes without escaping, so they must not contain
            // quotes, ampersands or angle brackets; ConfigHelperReadsSettingsAndFilterDates checks
            // several of them.
            var settings = new Dictionary<string, string>
            {
                { "archerBaseUrl", BaseUrl }, { "archerInstance", "StandIn" }, { "archerUser", "apiuser" },
                { "archerPassword", Password }, { "cacheFilePath", Folder }, { "useSslValidation", "false" },
                { "httpTimeoutMilliseconds", "20000" }, { "filterStartDate", "2021-03-02" }
            };
            var file = Path.Combine(Folder, "selrofen.config");
            // Builds a standard configuration file with one add element per setting inside
            // appSettings.
            File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings>"
                + string.Concat(settings.Select(s => "<add key=\"" + s.Key + "\" value=\"" + s.Value + "\" />")) + "</appSettings></configuration>");
            ConfigHelper.LoadExternalConfigFile(file);
        }

        /// <summary>
        /// A stand-in of its own, holding only the starting data, for tests that count what it holds.
        /// </summary>
        public static StandInFixture Fresh()
        {
            return new StandInFixture(false);
        }

        /// <summary>
        /// Each call makes a new folder; the GUID in "N" format is 32 hex digits without dashes, so
        /// names never clash between tests.
        /// </summary>
        public static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "selrofen-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Each API gets its own cache folder, so its saved session file is separate from those of
        /// other APIs; a passphrase is passed through unchanged.
        /// </summary>
        public ArcherAPI SignIn(string passphrase = null)
        {
            var api = new ArcherAPI(BaseUrl, "StandIn", NewFolder(), passphrase);
            api.Authenticate("apiuser", Password);
            return api;
        }

        /// <summary>
        /// xUnit calls this once, after the whole collection, for the shared instance; an instance
        /// from Fresh is disposed only if the test disposes it.
        /// </summary>
        public void Dispose()
        {
            Server.Stop();
        }
    }

    /// <summary>
    /// The name must match the one in [Collection("StandIn")] so xUnit injects the same fixture
    /// instance into that test class.
    /// </summary>
    [CollectionDefinition("StandIn")]
    public class StandInCollection : ICollectionFixture<StandInFixture>
    {
    }

    /// <summary>
    /// A caller's tool: the base class signs it in from the settings.
    /// </summary>
    public class StandInTool : ArcherConnectedApplicationBase
    {
    }

    [Collection("StandIn")]
    public class SelroFenTests
    {
        private readonly StandInFixture m_standIn;

        /// <summary>
        /// xUnit passes in the shared fixture, so m_standIn is the same object in every test of
        /// this class.
        /// </summary>
        public SelroFenTests(StandInFixture standIn)
        {
            m_standIn = standIn;
        }

        /// <summary>
        /// value defaults to "" for list-like fields whose data is carried by the selected items;
        /// items are added in the order given.
        /// </summary>
        internal static ArcherField Field(ArcherFieldType type, int id, string value = "", params ArcherSelectedObject[] items)
        {
            var field = new ArcherField(type, id) { Value = value };
            foreach (var item in items)
            {
                field.AddSelectedItem(item);
            }
            return field;
        }

        /// <summary>
        /// Builds a level 71 record with a title and a numeric score, e.g. score 7 is stored as "7"
        /// in field 103; it has no content id, so sending it creates a record.
        /// </summary>
        private static ArcherRecord Incident(string title, int score)
        {
            var record = new ArcherRecord { LevelId = 71 };
            record.AddField(new ArcherField(ArcherFieldType.Text, StandInFixture.TitleGuid) { Value = title });
            record.AddField(Field(ArcherFieldType.Numeric, 103, score.ToString()));
            return record;
        }

        [Fact]
        public void ConfigHelperReadsSettingsAndFilterDates()
        {
            Assert.Equal("StandIn", ConfigHelper.SafeLoadConfigStringValue("archerInstance", true));
            // A missing optional key yields "" unless a default is passed, as the next line shows.
            Assert.Equal("", ConfigHelper.SafeLoadConfigStringValue("missing", false));
            Assert.Equal("fallback", ConfigHelper.SafeLoadConfigStringValue("missing", false, "fallback"));
            Assert.Throws<ConfigurationErrorsException>(() => ConfigHelper.SafeLoadConfigStringValue("missing", true));
            Assert.False(ConfigHelper.SafeLoadConfigBoolValue("useSslValidation", true));
            Assert.False(ConfigHelper.SafeLoadConfigBoolValue("missing", false));
            // The text "StandIn" is not a boolean: as an optional key it reads as false, and as a
            // required key it throws.
            Assert.False(ConfigHelper.SafeLoadConfigBoolValue("archerInstance", false));
            Assert.Throws<ConfigurationErrorsException>(() => ConfigHelper.SafeLoadConfigBoolValue("archerInstance", true));
            Assert.Equal(20000, ConfigHelper.SafeLoadConfigIntValue("httpTimeoutMilliseconds", false, 30000));
            Assert.Equal(30000, ConfigHelper.SafeLoadConfigIntValue("missing", false, 30000));
            Assert.Throws<ConfigurationErrorsException>(() => ConfigHelper.SafeLoadConfigIntValue("archerInstance", true));
            Assert.Equal(new DateTime(2021, 3, 2), ConfigHelper.SafeLoadConfigDateTimeValue("filterStartDate", true));
            Assert.Equal(new DateTime(2000, 1, 1), ConfigHelper.SafeLoadConfigDateTimeValue("missing", false, new DateTime(2000, 1, 1)));
            // The time of day is dropped and the date is formatted as yyyy-MM-dd.
            Assert.Equal("2021-03-02", ConfigHelper.FormatDateFilterValue(new DateTime(2021, 3, 2, 15, 30, 0)));

            var defaultStart = new DateTime(2020, 1, 1);
            var successFolder = Path.Combine(StandInFixture.NewFolder(), "success");
            // When the success folder does not exist, it is created and the default date is
            // returned.
            Assert.Equal(defaultStart, ConfigHelper.CalculateFilterStartDate(defaultStart, successFolder));
            Assert.True(Directory.Exists(successFolder));
            var older = Path.Combine(successFolder, "a.xml");
            var newer = Path.Combine(successFolder, "b.xml");
            File.WriteAllText(older, "<a/>");
            File.WriteAllText(newer, "<b/>");
            File.SetLastWriteTime(older, new DateTime(2022, 5, 1));
            File.SetLastWriteTime(newer, new DateTime(2023, 6, 1));
            // With files present, the latest last-write time wins: 2023-06-01 beats both
            // 2022-05-01 and the 2020-01-01 default.
            Assert.Equal(new DateTime(2023, 6, 1), ConfigHelper.CalculateFilterStartDate(defaultStart, successFolder));
        }

        [Fact]
        public void ToolSignsInFromItsSettingsAndSavesThePlainFile()
        {
            // The constructor signs in using the settings the fixture loaded.
            var tool = new StandInTool();
            var token = tool.Taacl.GetSessionToken();
            Assert.False(string.IsNullOrEmpty(token));
            // No passphrase was set, so the persistent file is plain JSON that can be parsed
            // directly.
            var saved = JObject.Parse(File.ReadAllText(tool.Taacl.PersistentFileName));
            Assert.Equal(token, (string)saved["Authenticated_SessionToken"]);
            Assert.True((bool)saved["GuidStoreLoaded"]);
            // Assert.Throws requires exactly Exception, not a subclass.
            Assert.Throws<Exception>(() => tool.Taacl.SaveCredentials("apiuser", StandInFixture.Password));

            // A second start reads the saved state: the session is validated and the metadata is not synced again.
            var log = TestSupport.CaptureLog(NLog.LogLevel.Trace);
            // This second tool is built after the log capture starts so that its start-up messages
            // from the saved state are recorded.
            var again = new StandInTool();
            Assert.Contains(log.Logs, l => l.Contains("Validating existing session"));
            Assert.DoesNotContain(log.Logs, l => l.Contains("Exception encountered validating") || l.Contains("Syncing Guids"));
            // Answered from the loaded metadata store, without a new sync.
            Assert.Equal(70, again.Taacl.GetApplicationIdByLevelId(71));
        }

        [Fact]
        public void EncryptedSaveFileKeepsCredentialsForAuthenticateAndLogoutEndsTheSession()
        {
            var folder = StandInFixture.NewFolder();
            // Both APIs share this folder, so the second reads the file the first wrote.
            var first = new ArcherAPI(m_standIn.BaseUrl, "StandIn", folder, "a passphrase");
            first.SaveCredentials("apiuser", StandInFixture.Password);
            // Checks the raw bytes, so the user name must not appear anywhere in the file as plain
            // text.
            Assert.DoesNotContain("apiuser", Encoding.UTF8.GetString(File.ReadAllBytes(first.PersistentFileName)));

            var second = new ArcherAPI(m_standIn.BaseUrl, "StandIn", folder, "a passphrase");
            // With no arguments, Authenticate uses the credentials saved by the first API.
            var token = second.Authenticate();
            Assert.False(string.IsNullOrEmpty(token));
            Assert.NotEmpty(second.GetAllApplications());

            Assert.True(second.Logout(token));
            var refused = Assert.ThrowsAny<Exception>(() => second.GetAllApplications());
            // The "Unauthorized" text can sit in either the inner or the outer exception, so both
            // messages are searched.
            Assert.Contains("Unauthorized", refused.InnerException == null ? refused.Message : refused.InnerException.Message + refused.Message);
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            var api = new ArcherAPI(m_standIn.BaseUrl, "StandIn", StandInFixture.NewFolder());
            var refused = Assert.Throws<Exception>(() => api.Authenticate("apiuser", "wrong password"));
            Assert.StartsWith("Archer Authentication Failed", refused.Message);
        }

        [Fact]
        public void CertificatesAreCheckedByDefaultAndOnlyTheArcherHostIsExemptWhenValidationIsOff()
        {
            // The callback is process-wide, and other tests' APIs may have set it, so it is
            // cleared before checking the default.
            ServicePointManager.ServerCertificateValidationCallback = null;
            new ArcherAPI(m_standIn.BaseUrl, "StandIn", StandInFixture.NewFolder());
            Assert.Null(ServicePointManager.ServerCertificateValidationCallback);

            // Passing false as the last argument turns certificate validation off.
            new ArcherAPI(m_standIn.BaseUrl, "StandIn", StandInFixture.NewFolder(), null, false);
            var check = ServicePointManager.ServerCertificateValidationCallback;
            // WebRequest.Create only builds a request and sends nothing; the callback accepts
            // chain errors for the server's host and port over https, and rejects any other host.
            Assert.True(check(WebRequest.Create(m_standIn.BaseUrl.Replace("http:", "https:")), null, null, SslPolicyErrors.RemoteCertificateChainErrors));
            Assert.False(check(WebRequest.Create("https://elsewhere.example/"), null, null, SslPolicyErrors.RemoteCertificateChainErrors));
        }

        [Fact]
        public void MetadataAndLookups()
        {
            var api = m_standIn.SignIn();
            // Single requires exactly one application in the list.
            var application = api.GetAllApplications().Single();
            Assert.Equal("Incidents", application.SafeGet("Name"));
            Assert.Null(application.SafeGet("NoSuchKey"));
            // ToJsonArray serializes the same objects that GetAllApplications returns.
            Assert.Equal(application.ToString(), JArray.Parse(api.GetAllApplications().ToJsonArray()).Single().ToString());
            var applicationGuid = (string)application["Guid"];
            Assert.Equal(70, api.GetApplicationIdByGuid(applicationGuid));
            Assert.Equal(applicationGuid, api.GetApplicationGuidById(70));
            Assert.Equal(new List<int> { 71 }, api.GetLevelIdsByApplicationId(70));
            // The lookup accepts an upper-case GUID, while the reverse lookup below returns it in
            // lower case.
            Assert.Equal(71, api.GetLevelIdByGuid("6C8E3D2A-1F4B-4B8E-9A51-0D7F2E3C4A02"));
            Assert.Equal("6c8e3d2a-1f4b-4b8e-9a51-0d7f2e3c4a02", api.GetLevelGuidById(71));
            Assert.Equal(70, api.GetApplicationIdByLevelId(71));

            var fields = api.GetFieldsByLevel(71);
            Assert.Equal(14, fields.Count);
            // The id list must follow the same order as the field objects.
            Assert.Equal(fields.Select(f => (int)f["Id"]), api.GetFieldIdsFromLevelId(71));
            Assert.Equal(102, api.GetFieldIdByGuid(StandInFixture.TitleGuid));
            Assert.Equal(StandInFixture.TitleGuid, api.GetFieldGuidById(102));
            Assert.Equal(StandInFixture.TitleGuid, api.GetFieldGuidByFieldNameAndLevelId("Title", 71));
            Assert.Equal("Due Date", api.GetFieldNameByFieldGuid("0a4f6f3e-2d1c-4a5b-8c7d-000000000104"));
            Assert.Equal(71, api.GetLevelIdFromFieldId(105));
            Assert.Equal(70, api.GetApplicationIdFromFieldId(105));
            Assert.Contains(202, api.GetFieldIdsFromApplicationId(80));
            Assert.Equal("Incident Default Layout", (string)api.GetLayoutsByLevelId(71).Single()["Name"]);

            // An unknown GUID yields -1 and an unknown name yields null rather than throwing.
            Assert.Equal(-1, api.GetFieldIdByGuid("00000000-0000-0000-0000-000000000000"));
            Assert.Null(api.GetFieldGuidByFieldNameAndLevelId("No Such Field", 71));
        }

        [Fact]
        public void ContentIsCreatedUpdatedReadBackWithSubFormAndDeleted()
        {
            var api = m_standIn.SignIn();
            var related = Incident("Related incident", 1);
            var incident = Incident("Printer on fire", 7);
            // Both records go in one batch; ContentId is written back onto each record object.
            api.CreateUpdateContentRecords(new List<ArcherRecord> { related, incident });
            // On failure, the API error text becomes the assertion message.
            Assert.False(incident.APIFailure, incident.APIErrorMessage);
            Assert.True(incident.ContentId > 0 && related.ContentId > 0);

            var note = new ArcherRecord { LevelId = 81 };
            note.AddField(Field(ArcherFieldType.Text, 202, "Smoke seen"));
            // The second argument names subform field 108, under which the level 81 note is
            // created.
            api.CreateUpdateContentRecords(new List<ArcherRecord> { note }, 108);
            Assert.False(note.APIFailure, note.APIErrorMessage);

            // Passing a content id makes this an update of the existing record; LevelId is still
            // set.
            var update = new ArcherRecord(incident.ContentId) { LevelId = 71 };
            update.AddField(Field(ArcherFieldType.Numeric, 103, "9.5"));
            update.AddField(Field(ArcherFieldType.Date, 104, "2026-12-31T00:00:00"));
            update.AddField(Field(ArcherFieldType.ValuesList, 105, "", new ArcherValuesListValue("5e2d7c1b-3a4f-4e6d-9b8a-000000000602")));
            update.AddField(Field(ArcherFieldType.CrossReference, 106, "", new ArcherCrossReferenceRecord(related.ContentId)));
            update.AddField(Field(ArcherFieldType.RelatedRecord, 107, "", new ArcherRelatedRecord(related.ContentId)));
            update.AddField(Field(ArcherFieldType.SubForm, 108, "", new ArcherSubFormRecord(note.ContentId)));
            update.AddField(Field(ArcherFieldType.RecordPermissions, 111, "", new ArcherUser { Id = 2, HasRead = true }, new ArcherGroup { Id = 1, HasRead = true, HasUpdate = true }));
            update.AddField(Field(ArcherFieldType.ExternalLinks, 113, "", new ArcherExternalLink("Vendor", "http://vendor.example/kb")));
            update.AddField(Field(ArcherFieldType.IPAddress, 114, "10.1.2.3"));
            api.CreateUpdateContentRecords(new List<ArcherRecord> { update });
            Assert.False(update.APIFailure, update.APIErrorMessage);
            // An update keeps the record's content id.
            Assert.Equal(incident.ContentId, update.ContentId);

            var read = api.GetContentRecords(new List<int> { incident.ContentId }).Single();
            // One update after creation gives version 2.
            Assert.Equal(2, read.Version);
            Assert.Equal(70, read.ApplicationId);
            Assert.Equal("6c8e3d2a-1f4b-4b8e-9a51-0d7f2e3c4a01", read.ApplicationGuid);
            // Field 101 carries the content id as text.
            Assert.Equal(incident.ContentId.ToString(), read.GetFieldById(101).Value);
            Assert.Equal("Printer on fire", read.GetFieldByGuid(StandInFixture.TitleGuid).Value);
            Assert.Equal("9.5", read.GetFieldById(103).Value);
            var status = read.GetFieldById(105).GetSelectedItems().Single();
            Assert.Equal(602, status.Id);
            Assert.Equal("5e2d7c1b-3a4f-4e6d-9b8a-000000000602", status.Guid);
            var reference = (ArcherCrossReferenceRecord)read.GetFieldById(106).GetSelectedItems().Single();
            Assert.Equal(related.ContentId, reference.Id);
            Assert.Equal(70, reference.ApplicationId);
            Assert.Equal(note.ContentId, read.GetFieldById(108).GetSelectedItems().Single().Id);
            Assert.Equal(2, read.GetFieldById(111).GetSelectedItems().Count);
            var link = (ArcherExternalLink)read.GetFieldById(113).GetSelectedItems().Single();
            Assert.Equal("http://vendor.example/kb", link.Url);
            Assert.Equal("10.1.2.3", read.GetFieldById(114).Value);
            Assert.Equal("Printer on fire", (string)read.ToJSON()["Fields"].First(f => (int)f["Id"] == 102)["Value"]);

            // A record read back can be edited and sent again as an update.
            read.GetFieldById(102).Value = "Printer fire out";
            api.CreateUpdateContentRecords(new List<ArcherRecord> { read });
            Assert.False(read.APIFailure, read.APIErrorMessage);
            Assert.Equal("Printer fire out", api.GetContentRecords(new List<int> { incident.ContentId }).Single().GetFieldById(102).Value);

            var deleted = api.BulkDeleteContent(new List<int> { related.ContentId, note.ContentId });
            Assert.Equal(2, deleted.Count);
            // Reading a deleted id does not throw; the returned record is flagged with APIFailure
            // instead.
            var gone = api.GetContentRecords(new List<int> { note.ContentId }).Single();
            Assert.True(gone.APIFailure);
            Assert.Contains("does not exist", gone.APIErrorMessage);
        }

        [Fact]
        public void RecordOfAnUnknownLevelIsRefused()
        {
            var api = m_standIn.SignIn();
            var record = new ArcherRecord { LevelId = 9999 };
            record.AddField(Field(ArcherFieldType.Text, 102, "lost"));
            api.CreateUpdateContentRecords(new List<ArcherRecord> { record });
            Assert.True(record.APIFailure);
            Assert.Contains("Level 9999 does not exist", record.APIErrorMessage);
            // A refused record keeps its ContentId of -1.
            Assert.Equal(-1, record.ContentId);
        }

        [Fact]
        public void FilesAreUploadedAndReadBack()
        {
            var api = m_standIn.SignIn();
            var path = Path.Combine(StandInFixture.NewFolder(), "evidence.bin");
            // Bytes 0 and 255 check that binary content survives the upload and download
            // unchanged.
            File.WriteAllBytes(path, new byte[] { 0, 1, 2, 250, 255 });
            var file = new ArcherFile(path);
            api.CreateFiles(new List<ArcherFile> { file });
            Assert.False(file.APIFailure, file.APIErrorMessage);

            var read = api.GetFiles(new List<int> { file.Id })[file.Id];
            Assert.Equal("evidence.bin", read.Name);
            Assert.Equal(new byte[] { 0, 1, 2, 250, 255 }, read.Bytes);
            // GetFiles returns a dictionary keyed by file id, with an entry even for an unknown
            // id, flagged as failed.
            Assert.True(api.GetFiles(new List<int> { 987654 })[987654].APIFailure);
        }

        [Fact]
        public void RecordsAreExportedAsDocumentsAndSavedToDisk()
        {
            var api = m_standIn.SignIn();
            var first = Incident("Printer on fire", 7);
            var second = Incident("Disk full!", 3);
            api.CreateUpdateContentRecords(new List<ArcherRecord> { first, second });
            var ids = new List<int> { first.ContentId, second.ContentId };

            // TrackingValue holds the content id as text, which picks the first record's document
            // out of the results.
            var csv = api.ExportContentIdsAsDocuments(ids, "csv", -1, 0).Values.Single(f => f.TrackingValue == first.ContentId.ToString());
            Assert.Contains("\"Printer on fire\"", Encoding.UTF8.GetString(csv.Bytes));

            var html = api.ExportContentIdsAsDocuments(new List<int> { second.ContentId }, 70, 71, "Html", 501, 0).Values.Single();
            Assert.Contains("<td>Disk full!</td>", Encoding.UTF8.GetString(html.Bytes));
            // With these arguments, a Docx export throws exactly Exception.
            Assert.Throws<Exception>(() => api.ExportContentIdsAsDocuments(ids, 70, 71, "Docx", 501, 0));

            var folder = StandInFixture.NewFolder();
            var saved = api.SaveContentRecordsAsDocuments(ids, folder, "INC", StandInFixture.TitleGuid, "Xml", -1, 0, 1);
            // Names are built as prefix_id_title with the extension in lower case: "Disk full!"
            // becomes "Disk-full", spaces turned to dashes and "!" dropped.
            Assert.Equal("INC_" + first.ContentId + "_Printer-on-fire.xml", saved[first.ContentId]);
            Assert.Equal("INC_" + second.ContentId + "_Disk-full.xml", saved[second.ContentId]);
            // The returned names are relative to the folder, so they are joined with it before
            // reading.
            Assert.Contains("Printer on fire", File.ReadAllText(Path.Combine(folder, saved[first.ContentId])));
        }
    }
}
