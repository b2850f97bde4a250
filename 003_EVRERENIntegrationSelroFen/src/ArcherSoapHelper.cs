/*
 * Sends SOAP 1.1 requests to the Archer web services and turns the XML replies into ArcherRecord,
 * ArcherField, ArcherReportGroup and ArcherReportAggregate objects. Each public call builds an
 * operation body with %...% placeholders. Archer_SOAP_Post fills in the session token, service
 * name and namespace, wraps the body in an envelope and sends it with Post_Sync, which blocks.
 * Handle_HTTP_Response and Handle_SOAP_Response then cut out the escaped result text, and
 * Archer_SOAP_Post_Unescape decodes it into parseable XML. Paged reads loop over page numbers
 * until a page comes back empty or a limit is reached, and the conversion methods recurse through
 * nested records, subforms and groups.
 */
using System;
using EVREREN.Integration.Common.Utility;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using System.Net;
using System.Text;
using EVREREN.Integration.Common.Extensions;
using EVREREN.Integration.SelroFen.Models;
using System.Net.Http;
using EVREREN.Integration.Common.Logging;

namespace EVREREN.Integration.SelroFen
{
    /// <summary>
    /// Keeps no paging or session state of its own. Every request reads the session token through
    /// the API instance and goes out on the one shared HttpClient.
    /// </summary>
    internal class ArcherSoapHelper
    {
        /// <summary>
        /// These are relative service paths that Archer_SOAP_Post appends to ArcherBaseUrl. The
        /// search path serves searches, reports and search options, the field path serves
        /// values-list lookups, and the record path serves mail merge.
        /// </summary>
        private const string SOAP_SEARCH_PATH = "/ws/search.asmx";
        private const string SOAP_FIELD_PATH = "/ws/field.asmx";
        private const string SOAP_RECORD_PATH = "/ws/record.asmx";
        
        /// <summary>
        /// Built once in the constructor and reused for every request. It has no BaseAddress, so
        /// each request passes a full URL.
        /// </summary>
        private HttpClient m_soapClient;
        /// <summary>
        /// Supplies the base URL, session token, user agent, timeout and certificate setting.
        /// </summary>
        private ArcherAPI m_aapi;

        /// <summary>
        /// Configures the shared client from the API instance. Every later request depends on this
        /// setup.
        /// </summary>
        public ArcherSoapHelper(ArcherAPI APIInstance)
        {
            m_aapi = APIInstance;

            // The callback is static and process-wide. The lambda captures this helper's API
            // instance and leaves the accept decision to ArcherRestHelper.AcceptsCertificate. Each
            // helper built with validation off adds one more handler.
            if (!m_aapi.SSLValidation)
            {
                // Certificate errors are overlooked for the Archer host alone.
                ServicePointManager.ServerCertificateValidationCallback += (sender, cert, chain, sslPolicyErrors) => ArcherRestHelper.AcceptsCertificate(m_aapi, sender, sslPolicyErrors);
            }

            // The cookie container is switched off because authentication travels as the session
            // token inside each SOAP body.
            m_soapClient = new HttpClient(new HttpClientHandler { UseCookies = false });
            m_soapClient.DefaultRequestHeaders.Add("User-Agent", m_aapi.HttpUserAgent);
            // HttpTimeout is read as milliseconds, because the five-argument TimeSpan takes days,
            // hours, minutes, seconds and milliseconds. For example, 30000 gives 30 seconds.
            m_soapClient.Timeout = new TimeSpan(0, 0, 0, 0, m_aapi.HttpTimeout);
        }

        /// <summary>
        /// Sends one POST and blocks on the task's Result until the reply arrives. Transport
        /// failures surface from Result wrapped by the task, and status failures surface from
        /// Handle_HTTP_Response.
        /// </summary>
        private string Post_Sync(string RawCallPath, string SOAPAction, string HTTPBody)
        {           
            var httpContent = new StringContent(HTTPBody, Encoding.UTF8, "text/xml");
            // SOAPAction goes on the content headers. Archer_SOAP_Post passes the namespace
            // followed by the operation name, which SOAP 1.1 services use to select the operation.
            httpContent.Headers.Add("SOAPAction", SOAPAction);
            var responseMessage = m_soapClient.PostAsync(RawCallPath, httpContent).Result;

            return Handle_HTTP_Response(responseMessage);
        }
        
        /// <summary>
        /// Turns the HTTP reply into body text or an exception. A 200 returns the body, a 500 is
        /// read as a SOAP fault, and every other status throws with its code and reason phrase.
        /// </summary>
        private string Handle_HTTP_Response(HttpResponseMessage Response)
        {
            // The body is read before the status check so that the fault text is available in the
            // 500 branch.
            string ResultContent = Response.Content.ReadAsStringAsync().Result;

            if (Response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                return ResultContent;
            }
            else if (Response.StatusCode == System.Net.HttpStatusCode.InternalServerError)
            {
                string SoapFault = "";
                try
                {
                    // Takes the text between the first <faultstring> and the next </faultstring>.
                    // If the opening tag is absent, the split yields one element and indexing [1]
                    // throws; the catch absorbs that, so the message carries an empty fault.
                    SoapFault = ResultContent.Split(new string[] { "<faultstring>" }, StringSplitOptions.None)[1].
                                              Split(new string[] { "</faultstring>" }, StringSplitOptions.None)[0];

                }
                catch (Exception)
                {
                    //Not Relevant
                }
                throw new Exception("SOAP API Error. Internal Server Error. Fault: " + SoapFault);
            }
            else
            {
                // Any other status, such as 404, lands here, and the body already read is not
                // included in the message.
                throw new Exception("SOAP API Error. Code: " + Response.StatusCode + ", Message: " + Response.ReasonPhrase);
            }
        }

        /// <summary>
        /// Extracts the raw text of the &lt;ServiceNameResult&gt; element by string splitting, not
        /// XML parsing. For "ExecuteSearch" it returns what lies between the first
        /// &lt;ExecuteSearchResult&gt; and the next &lt;/ExecuteSearchResult&gt;, still
        /// HTML-escaped.
        /// </summary>
        private string Handle_SOAP_Response(string HttpBody, string ServiceName)
        {
            string XmlTag = "<" + ServiceName + "Result>";
            string XmlTagEnd = "</" + ServiceName + "Result>";

            string[] split = HttpBody.Split(new string[] { XmlTag }, StringSplitOptions.None);
            // With no opening tag, the placeholder <empty></empty> is returned. It parses to an
            // element with no Record or Group children, so paging loops stop, int.Parse in
            // GetValuesListValueIdByGuid fails, and Base64 decoding fails.
            if (split.Length < 2)
            {
                return "<empty></empty>";
            }
            split = split[1].Split(new string[] { XmlTagEnd }, StringSplitOptions.None);
            // An opening tag without its closing tag means the reply is truncated or malformed, so
            // this throws instead of returning partial text.
            if (split.Length < 2)
            {
                throw new Exception("Failed to Get Archer SOAP Response Result");
            }

            return split[0];
        }

        /// <summary>
        /// Wraps an operation body in a SOAP envelope, fills the shared placeholders, posts it and
        /// returns the escaped result text. Only %SessionToken%, %ServiceName% and %XMLNS% are
        /// replaced here, so callers must fill their own operation-specific placeholders first.
        /// </summary>
        private string Archer_SOAP_Post(string CallPath, string ServiceName, string SoapBody)
        {
            string SoapPostXML = "";

            SoapPostXML += "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n";
            SoapPostXML += "<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">\n";
            SoapPostXML += "<soap:Body>\n";
            // %SoapBody% is a marker that is replaced once the body is finished. The body is
            // inserted as is, without encoding.
            SoapPostXML += "%SoapBody%\n";
            SoapPostXML += "</soap:Body>\n";
            SoapPostXML += "</soap:Envelope>\n";

            // The token is fetched anew through the API instance on every call, not cached in this
            // class.
            SoapBody = SoapBody.Replace("%SessionToken%", m_aapi.GetSessionToken());
            // %ServiceName% appears twice, as the opening and the closing element name, and
            // String.Replace changes every occurrence.
            SoapBody = SoapBody.Replace("%ServiceName%", ServiceName);
            SoapBody = SoapBody.Replace("%XMLNS%", "http://archer-tech.com/webservices/");

            SoapPostXML = SoapPostXML.Replace("%SoapBody%", SoapBody);

            // The action is the same namespace used for %XMLNS%, followed by the operation name.
            string SOAPAction = "http://archer-tech.com/webservices/" + ServiceName;
            // This is plain concatenation, so a base URL ending in a slash gives a double slash
            // before ws.
            string RawCallPath = m_aapi.ArcherBaseUrl + CallPath;
            
            string HttpResponse = Post_Sync(RawCallPath, SOAPAction, SoapPostXML);
            return Handle_SOAP_Response(HttpResponse, ServiceName);
        }

        /// <summary>
        /// Result elements carry their XML payload as escaped text. Decoding turns
        /// &amp;lt;Records&amp;gt; back into markup that String_To_XElement can parse.
        /// </summary>
        private string Archer_SOAP_Post_Unescape(string CallPath, string ServiceName, string SoapBody)
        {
            string RawXMLResponse = Archer_SOAP_Post(CallPath, ServiceName, SoapBody);
            return WebUtility.HtmlDecode(RawXMLResponse);
        }
        #region Public functions

        /// <summary>
        /// Runs a search-options document page by page through ExecuteSearch and collects every
        /// Record under one &lt;Records&gt; element. A MaxRecords of zero or less means no limit.
        /// With MaxRecords 300 and 250 records per page, page 1 adds 250, page 2 adds 50 and hits
        /// the limit, and page 3 is never requested.
        /// </summary>
        public XElement ExecuteSearchAll(XElement SearchXML, int MaxRecords)
        {
            // A null search returns null here rather than an empty element.
            if (SearchXML == null)
            {
                return null;
            }
            else
            {
                var RecordsReturned = new XElement("Records");
                int PageNumber = 1;
                int RecordCount = 0;

                while (true)
                {
                    // The same serialized search is resent for every page; only the page number
                    // changes, starting at 1.
                    var ResultRecords = ExecuteSearch(SearchXML.ToString(), PageNumber);

                    int PageRecordCount = 0;
                    foreach (var Record in ResultRecords.Elements("Record"))
                    {
                        // Adding an element that already has a parent copies it in LINQ to XML, so
                        // each page document is left intact.
                        RecordsReturned.Add(Record);
                        PageRecordCount++;
                        RecordCount++;

                        if (RecordCount >= MaxRecords && MaxRecords > 0)
                        {
                            // Zeroing the page count doubles as the stop signal for the outer loop
                            // once the limit is hit.
                            PageRecordCount = 0;
                            break;
                        }
                    }

                    // Paging ends on the first page with no Record children, including the <empty>
                    // placeholder. Termination therefore depends on the service returning such a
                    // page after the last one.
                    if (PageRecordCount <= 0)
                    {
                        break;
                    }
                    else
                    {
                        PageNumber++;
                    }
                }

                return RecordsReturned;
            }
        }

        /// <summary>
        /// Fetches one page of grouped statistics for a report. The returned element holds Group
        /// children.
        /// </summary>
        private XElement ExecuteStatisticSearchByReport(string reportIdOrGuid, int pageNumber)
        {
            string XmlRequest = "";
            XmlRequest += "<%ServiceName% xmlns=\"%XMLNS%\">\n";
            XmlRequest += "<sessionToken>%SessionToken%</sessionToken>\n";
            XmlRequest += "<reportIdOrGuid>%reportIdOrGuid%</reportIdOrGuid>\n";
            XmlRequest += "<pageNumber>%pageNumber%</pageNumber>\n";
            XmlRequest += "</%ServiceName%>\n";

            XmlRequest = XmlRequest.Replace("%reportIdOrGuid%", reportIdOrGuid);
            XmlRequest = XmlRequest.Replace("%pageNumber%", pageNumber.ToString());

            var StringXML = Archer_SOAP_Post_Unescape(SOAP_SEARCH_PATH, "ExecuteStatisticSearchByReport", XmlRequest);
            // The fallback applies only when the decoded result is an empty string. A missing
            // result element arrives as <empty> instead, which also has no Group children.
            return String_To_XElement(StringXML) ?? new XElement("Groups");
        }

        /// <summary>
        /// Fetches one page of a saved report's records. The id or guid is inserted without
        /// encoding, so it must contain no XML-special characters.
        /// </summary>
        private XElement SearchRecordsByReport(string ReportIdOrGuid, int PageNumber)
        {
            string XmlRequest = "";
            XmlRequest += "<%ServiceName% xmlns=\"%XMLNS%\">\n";
            XmlRequest += "<sessionToken>%SessionToken%</sessionToken>\n";
            XmlRequest += "<reportIdOrGuid>%reportIdOrGuid%</reportIdOrGuid>\n";
            XmlRequest += "<pageNumber>%pageNumber%</pageNumber>\n";
            XmlRequest += "</%ServiceName%>\n";

            XmlRequest = XmlRequest.Replace("%reportIdOrGuid%", ReportIdOrGuid);
            XmlRequest = XmlRequest.Replace("%pageNumber%", PageNumber.ToString());

            var StringXML = Archer_SOAP_Post_Unescape(SOAP_SEARCH_PATH, "SearchRecordsByReport", XmlRequest);
            return String_To_XElement(StringXML) ?? new XElement("Records");
        }

        /// <summary>
        /// Runs one page of an ad hoc search. The options document is HTML-encoded so it travels as
        /// text inside &lt;searchOptions&gt; rather than as child markup, and
        /// Archer_SOAP_Post_Unescape decodes the reply again.
        /// </summary>
        public XElement ExecuteSearch(string SearchXML, int PageNumber)
        {
            string XmlRequest = "";
            XmlRequest += "<%ServiceName% xmlns=\"%XMLNS%\">\n";
            XmlRequest += "<sessionToken>%SessionToken%</sessionToken>\n";
            XmlRequest += "<searchOptions>%searchOptions%</searchOptions>\n";
            XmlRequest += "<pageNumber>%pageNumber%</pageNumber>\n";
            XmlRequest += "</%ServiceName%>\n";

            XmlRequest = XmlRequest.Replace("%searchOptions%", WebUtility.HtmlEncode(SearchXML));
            XmlRequest = XmlRequest.Replace("%pageNumber%", PageNumber.ToString());

            var StringXML = Archer_SOAP_Post_Unescape(SOAP_SEARCH_PATH, "ExecuteSearch", XmlRequest);

            return String_To_XElement(StringXML) ?? new XElement("Records");
        }

        /// <summary>
        /// Looks up one values-list item with the GetValuesListItem operation.
        /// GetValuesListValueGuidById reads SelectDefValue/guid from the parsed reply.
        /// </summary>
        private XElement GetValuesListValueById(int ValueId)
        {
            string XmlRequest = "";
            XmlRequest += "<%ServiceName% xmlns=\"%XMLNS%\">\n";
            XmlRequest += "<sessionToken>%SessionToken%</sessionToken>\n";
            XmlRequest += "<valuesListValueId>%valuesListValueId%</valuesListValueId>\n";
            XmlRequest += "</%ServiceName%>\n";

            XmlRequest = XmlRequest.Replace("%valuesListValueId%", ValueId.ToString());

            return String_To_XElement(Archer_SOAP_Post_Unescape(SOAP_FIELD_PATH, "GetValuesListItem", XmlRequest));
        }

        /// <summary>
        /// Returns the stored search options for a report guid as XML, which can be passed to
        /// ExecuteSearchAll or GetAllSearchReportRecords. Returns null when the decoded result is
        /// empty.
        /// </summary>
        public XElement GetSearchOptionsByGuid(string ReportGuid)
        {
            string XmlRequest = "";
            XmlRequest += "<%ServiceName% xmlns=\"%XMLNS%\">\n";
            XmlRequest += "<sessionToken>%SessionToken%</sessionToken>\n";
            XmlRequest += "<searchReportGuid>%searchReportGuid%</searchReportGuid>\n";
            XmlRequest += "</%ServiceName%>\n";

            XmlRequest = XmlRequest.Replace("%searchReportGuid%", ReportGuid);

            string StringXML = Archer_SOAP_Post_Unescape(SOAP_SEARCH_PATH, "GetSearchOptionsByGuid", XmlRequest);
            return String_To_XElement(StringXML);
        }

        /// <summary>
        /// Works like GetSearchOptionsByGuid but is keyed by numeric id and uses the
        /// GetSearchOptions operation.
        /// </summary>
        public XElement GetSearchOptionsById(int ReportId)
        {
            string XmlRequest = "";
            XmlRequest += "<%ServiceName% xmlns=\"%XMLNS%\">\n";
            XmlRequest += "<sessionToken>%SessionToken%</sessionToken>\n";
            XmlRequest += "<searchReportId>%searchReportId%</searchReportId>\n";
            XmlRequest += "</%ServiceName%>\n";

            XmlRequest = XmlRequest.Replace("%searchReportId%", ReportId.ToString());

            string StringXML = Archer_SOAP_Post_Unescape(SOAP_SEARCH_PATH, "GetSearchOptions", XmlRequest);
            return String_To_XElement(StringXML);
        }

        /// <summary>
        /// Pages through the search with ExecuteSearchAll and hydrates each Record element. A
        /// record without contentId becomes null and is added to the list as is.
        /// </summary>
        public List<ArcherRecord> GetAllSearchReportRecords(XElement SearchXML, int MaxRecords)
        {
            List<ArcherRecord> Records = new List<ArcherRecord>();

            var Search = ExecuteSearchAll(SearchXML, MaxRecords);
            foreach (var Record in Search.Elements("Record"))
            {
                var HydratedRecord = GenerateArcherRecordFromXMLRecord(Record);
                Records.Add(HydratedRecord);
            }

            return Records;
        }

        /// <summary>
        /// Collects the grouped statistics for a report and converts each top-level Group. Groups
        /// without a FieldId come back null and are skipped here.
        /// </summary>
        public List<ArcherReportGroup> GetAllReportGroups(string ReportGuidOrId, int maxGroups)
        {
            List<ArcherReportGroup> Groups = new List<ArcherReportGroup>();

            var reportGroups = GetReportGroups(ReportGuidOrId, maxGroups);
            foreach (var xmlReportGroup in reportGroups.Elements("Group"))
            {
                var generateArcherReportGroup = GenerateArcherReportGroupFromXmlGroup(xmlReportGroup);
                if (generateArcherReportGroup != null) { Groups.Add(generateArcherReportGroup); }
            }

            return Groups;
        }

        /// <summary>
        /// Get all Records on a Report
        /// Calls the api method in get report and evaluates the records retrieved
        /// </summary>
        /// <param name="ReportGuidOrId">The id or guid of the report to retrieve in the query</param>
        /// <param name="maxRecords">The maximum amount of records to retrieve in the query</param>
        /// <returns>List of records from the report</returns>
        public List<ArcherRecord> GetAllReportRecords(string ReportGuidOrId, int maxRecords)
        {
            // Records come from SearchRecordsByReport through GetReportRecords and are hydrated
            // the same way as search results, including null entries for records without
            // contentId.
            List<ArcherRecord> Records = new List<ArcherRecord>();

            var reportRecords = GetReportRecords(ReportGuidOrId, maxRecords);
            foreach (var record in reportRecords.Elements("Record"))
            {
                var hydratedRecord = GenerateArcherRecordFromXMLRecord(record);
                Records.Add(hydratedRecord);
            }

            return Records;
        }

        /// <summary>
        /// If either SelectDefValue or guid is absent, the chained Element call returns null and
        /// the Value access throws.
        /// </summary>
        public string GetValuesListValueGuidById(int ValueId)
        {
            return GetValuesListValueById(ValueId).Element("SelectDefValue").Element("guid").Value;
        }

        /// <summary>
        /// Resolves a values-list value guid to its id. Any failure yields -1, whether a network
        /// error, a SOAP fault, or a reply that is not a plain integer such as the &lt;empty&gt;
        /// placeholder.
        /// </summary>
        public int GetValuesListValueIdByGuid(string guid)
        {
            string XmlRequest = "";
            XmlRequest += "<%ServiceName% xmlns=\"%XMLNS%\">\n";
            XmlRequest += "<sessionToken>%SessionToken%</sessionToken>\n";
            XmlRequest += "<GUID>%GUID%</GUID>\n";
            XmlRequest += "</%ServiceName%>\n";
            XmlRequest = XmlRequest.Replace("%GUID%", guid);

            try
            {
                string IdStr = Archer_SOAP_Post_Unescape(SOAP_FIELD_PATH, "GetValuesListValueIdByGUID", XmlRequest);
                return int.Parse(IdStr);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Builds a keyword search over one application and runs it through the paged search path
        /// with 250 records per page. With FieldIdList [101, 102] the template gets two
        /// DisplayField elements, 101 and 102, and an empty list leaves DisplayFields empty.
        /// </summary>
        public List<ArcherRecord> ApplicationKeywordSearch(int AppId, List<int> FieldIdList, string KeywordString, int MaxRecords)
        {
            string SearchTemplate = @"
<SearchReport>
   <DisplayFields>
      %Fields%
   </DisplayFields>
   <PageSize>250</PageSize>
   <Criteria>
      <Keywords>%Keywords%</Keywords>
      <Filter></Filter>
      <ModuleCriteria>
         <Module>%AppId%</Module>
         <IsKeywordModule>True</IsKeywordModule>
         <BuildoutRelationship>Union</BuildoutRelationship>
      </ModuleCriteria>
   </Criteria>
</SearchReport>";
            string FieldString = "";

            foreach (int FieldId in FieldIdList)
            {
                FieldString = FieldString + "           <DisplayField>" + FieldId + "</DisplayField>";
            }

            SearchTemplate = SearchTemplate.Replace("%Fields%", FieldString);
            // Keywords are HTML-encoded so that characters like < or & stay text when the template
            // is parsed. Without this, String_To_XElement would throw on them.
            SearchTemplate = SearchTemplate.Replace("%Keywords%", WebUtility.HtmlEncode(KeywordString));
            SearchTemplate = SearchTemplate.Replace("%AppId%", AppId.ToString());


            // The template is parsed here, so ExecuteSearch sends the reserialized element, not
            // this exact string.
            return GetAllSearchReportRecords(String_To_XElement(SearchTemplate), MaxRecords);
        }

        /// <summary>
        /// Runs a mail merge of one record against a template and returns the document bytes, which
        /// the service sends as Base64 text.
        /// </summary>
        public byte[] PerformMailMerge(int contentId, int templateId)
        {
            string XmlRequest = "";
            XmlRequest += "<%ServiceName% xmlns=\"%XMLNS%\">\n";
            XmlRequest += "<sessionToken>%SessionToken%</sessionToken>\n";
            XmlRequest += "<contentId>%CONTENT_ID%</contentId>\n";
            XmlRequest += "<mailMergeTemplateId>%TEMPLATE_ID%</mailMergeTemplateId>\n";
            XmlRequest += "</%ServiceName%>\n";

            XmlRequest = XmlRequest.Replace("%CONTENT_ID%", contentId.ToString());
            XmlRequest = XmlRequest.Replace("%TEMPLATE_ID%", templateId.ToString());

            string Base64 = Archer_SOAP_Post_Unescape(SOAP_RECORD_PATH,
                                    "PerformMailMerge", XmlRequest);

            // A reply without a result element arrives as the <empty> placeholder, which is not
            // Base64, so FromBase64String throws a FormatException.
            return Convert.FromBase64String(Base64);
        }


        /// <summary>
        /// Parses XML text. An empty string yields null, which the search helpers replace with an
        /// empty element through ??. A parse failure is rethrown as a plain Exception that carries
        /// the parser's message.
        /// </summary>
        public XElement String_To_XElement(string xml)
        {
            if (xml == "") { return null; }
            try
            {
                return XElement.Parse(xml);
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to convert string to XML. Error: " + ex.Message);
            }
        }
        #endregion

        #region Private functions

        /// <summary>
        /// Builds one ArcherField from a report &lt;Field&gt; element, or returns null when the
        /// type attribute is missing or the type is not handled; GenerateArcherRecordFromXMLRecord
        /// drops the nulls. The type attribute holds the numeric ArcherFieldType value, and a
        /// non-numeric value makes int.Parse throw.
        /// </summary>
        private ArcherField GenerateArcherFieldFromXMLField(XElement Field)
        {
            ArcherField HydratedField = null;

            if (Field.Attribute("type") != null && Field.Attribute("type").Value != null)
            {
                HydratedField = new ArcherField((ArcherFieldType)int.Parse(Field.Attribute("type").Value));
            }
            else
            {
                //Return null if the Field's type cannot be read.
                return null;
            }

            // Id and guid are optional. When they are absent, the field keeps whatever the
            // ArcherField constructor set.
            if (Field.Attribute("id") != null && Field.Attribute("id").Value != null && Field.Attribute("id").Value != "")
            {
                HydratedField.Id = int.Parse(Field.Attribute("id").Value);
            }

            if (Field.Attribute("guid") != null && Field.Attribute("guid").Value != null && Field.Attribute("guid").Value != "")
            {
                HydratedField.Guid = Field.Attribute("guid").Value;
            }

            //Cases by type
            if (HydratedField.Type == ArcherFieldType.Text || HydratedField.Type == ArcherFieldType.Date
                || HydratedField.Type == ArcherFieldType.TrackingId || HydratedField.Type == ArcherFieldType.Numeric)
            {
                // These four types keep the element's text as a string, with no date or number
                // parsing here.
                if (Field.Value != null)
                {
                    HydratedField.Value = Field.Value;
                }
            }
            else if (HydratedField.Type == ArcherFieldType.Attachement)
            {
                // Each File child with a non-empty id becomes an ArcherFile named by the element
                // text. Files without an id are skipped.
                if (Field.Elements("File") != null)
                {
                    foreach (XElement File in Field.Elements("File"))
                    {
                        if (File.Attribute("id") != null && !string.IsNullOrEmpty(File.Attribute("id").Value))
                        {
                            ArcherFile ArcherFile = new ArcherFile(int.Parse(File.Attribute("id").Value));
                            ArcherFile.Name = File.Value;
                            HydratedField.AddSelectedItem(ArcherFile);
                        }
                    }
                }
            }
            else if (HydratedField.Type == ArcherFieldType.ValuesList)
            {
                // Selected values sit under ListValues/ListValue. Each needs an id, while
                // displayName and the element text are copied only when non-empty.
                var ListValuesItem = Field.Element("ListValues");
                if (ListValuesItem != null && ListValuesItem.Elements("ListValue") != null)
                {
                    foreach (XElement ListValue in ListValuesItem.Elements("ListValue"))
                    {
                        if (ListValue.Attribute("id") != null && ListValue.Attribute("id").Value != null
                            && ListValue.Attribute("id").Value != "")
                        {
                            ArcherValuesListValue ArcherValue = new ArcherValuesListValue(int.Parse(ListValue.Attribute("id").Value));

                            if (ListValue.Attribute("displayName") != null && ListValue.Attribute("displayName").Value != null
                                && ListValue.Attribute("displayName").Value != "")
                            {
                                ArcherValue.DisplayName = ListValue.Attribute("displayName").Value;
                            }

                            if (ListValue.Value != null && ListValue.Value != "")
                            {
                                ArcherValue.Name = ListValue.Value;
                            }

                            HydratedField.AddSelectedItem(ArcherValue);
                        }

                    }
                }
            }
            else if (HydratedField.Type == ArcherFieldType.SubForm)
            {
                // Each Subform child is parsed recursively as a full record, so its nested fields
                // and subforms are hydrated too. Only entries with a positive ContentId are
                // wrapped and added.
                if (Field.Elements("Subform") != null)
                {
                    foreach (XElement subformRecord in Field.Elements("Subform"))
                    {
                        ArcherRecord HydratedSubformRecord = GenerateArcherRecordFromXMLRecord(subformRecord);
                        if (HydratedSubformRecord != null && HydratedSubformRecord.ContentId > 0)
                        {
                            // The wrapper copies the application and level identifiers from the
                            // parsed record and keeps the record itself for the field data.
                            ArcherSubFormRecord SubformRecord = new ArcherSubFormRecord(HydratedSubformRecord.ContentId);
                            SubformRecord.Record = HydratedSubformRecord;
                            SubformRecord.ApplicationGuid = HydratedSubformRecord.ApplicationGuid;
                            SubformRecord.ApplicationId = HydratedSubformRecord.ApplicationId;
                            SubformRecord.LevelGuid = HydratedSubformRecord.LevelGuid;
                            SubformRecord.LevelId = HydratedSubformRecord.LevelId;

                            HydratedField.AddSelectedItem(SubformRecord);
                        }
                    }
                }
            }
            else
            {
                // Unhandled types are logged at debug level and dropped, so a record still parses
                // when it contains unsupported fields.
                EVRERENLogger.Debug("Support for field type '" + HydratedField.Type.ToString()
                               + "' is not yet implemented in The Archer API Client Library for XML Reports");
                return null;
            }

            return HydratedField;
        }

        /// <summary>
        /// Turns a &lt;Group&gt; element into an ArcherReportGroup, or returns null when FieldId is
        /// missing or empty. Only the first nested Group is followed, so nesting forms a chain:
        /// Group inside Group inside Group gives three linked objects. Value stays null when its
        /// attribute is absent.
        /// </summary>
        private ArcherReportGroup GenerateArcherReportGroupFromXmlGroup(XElement xmlReportGroup)
        {
            var reportGroup = new ArcherReportGroup();
            if (xmlReportGroup.IsAttributeNullOrEmpty("FieldId")) { return null; }
            reportGroup.FieldId = int.Parse(xmlReportGroup.Attribute("FieldId").Value);
            reportGroup.Value = xmlReportGroup.Attribute("Value")?.Value;

            if (xmlReportGroup.Element("Group") != null)
            {
                var childGroup = xmlReportGroup.Element("Group");
                reportGroup.ChildGroup = GenerateArcherReportGroupFromXmlGroup(childGroup);
            }

            if (xmlReportGroup.Element("Aggregates") != null)
            {
                // Aggregates are attached in document order under the group that contains them.
                foreach (var aggregate in xmlReportGroup.Element("Aggregates").Elements("Aggregate"))
                {
                    var reportAggregate = GenerateReportAggregateFromXmlAggregate(aggregate);
                    if (reportAggregate != null) { reportGroup.AddAggregate(reportAggregate); }
                }
            }
            return reportGroup;
        }

        /// <summary>
        /// Generate an Archer Report Aggregate from an Xml Element
        /// </summary>
        /// <param name="aggregate">XElement</param>
        /// <returns>ArcherReportAggregate</returns>
        public ArcherReportAggregate GenerateReportAggregateFromXmlAggregate(XElement aggregate)
        {
            // FieldId must be present and numeric. Each present attribute sets its own property
            // and overwrites AggregateType, so the type ends up as the last one present in the
            // order Average, Count, Maximum, Median, Minimum, Mode, Sum. With Count="5" and
            // Sum="20", both values are set and the type is Sum.
            int maxInt;
            DateTime maxDate;
            int minInt;
            DateTime minDate;

            var reportAggregate = new ArcherReportAggregate();
            reportAggregate.FieldId = int.Parse(aggregate.Attribute("FieldId").Value);

            if (!aggregate.IsAttributeNullOrEmpty("Average"))
            {
                // Average and Median parse with the invariant culture, so "12.5" reads as twelve
                // and a half whatever the machine's locale.
                reportAggregate.Average = decimal.Parse(aggregate.Attribute("Average").Value, CultureInfo.InvariantCulture);
                reportAggregate.AggregateType = AggregateType.Average;
            }

            if (!aggregate.IsAttributeNullOrEmpty("Count"))
            {
                // Count, Mode and Sum must be whole numbers, because int.Parse throws on a value
                // like 12.5.
                reportAggregate.Count = int.Parse(aggregate.Attribute("Count").Value);
                reportAggregate.AggregateType = AggregateType.Count;
            }

            if (!aggregate.IsAttributeNullOrEmpty("Maximum"))
            {
                // Maximum is tried as an integer first, then as a date parsed with the current
                // culture. A value that is neither is ignored and leaves AggregateType unchanged.
                if (int.TryParse(aggregate.Attribute("Maximum").Value, out maxInt))
                {
                    reportAggregate.MaximumInt = maxInt;
                    reportAggregate.AggregateType = AggregateType.MaximumInt;
                }
                else if (DateTime.TryParse(aggregate.Attribute("Maximum").Value, out maxDate))
                {
                    reportAggregate.MaximumDate = maxDate;
                    reportAggregate.AggregateType = AggregateType.MaximumDate;
                }
            }

            if (!aggregate.IsAttributeNullOrEmpty("Median"))
            {
                reportAggregate.Median = decimal.Parse(aggregate.Attribute("Median").Value, CultureInfo.InvariantCulture);
                reportAggregate.AggregateType = AggregateType.Median;
            }

            if (!aggregate.IsAttributeNullOrEmpty("Minimum"))
            {
                // Minimum follows the same integer-then-date order as Maximum.
                if (int.TryParse(aggregate.Attribute("Minimum").Value, out minInt))
                {
                    reportAggregate.MinimumInt = minInt;
                    reportAggregate.AggregateType = AggregateType.MinimumInt;
                }
                else if (DateTime.TryParse(aggregate.Attribute("Minimum").Value, out minDate))
                {
                    reportAggregate.MinimumDate = minDate;
                    reportAggregate.AggregateType = AggregateType.MinimumDate;
                }
            }

            if (!aggregate.IsAttributeNullOrEmpty("Mode"))
            {
                reportAggregate.Mode = int.Parse(aggregate.Attribute("Mode").Value);
                reportAggregate.AggregateType = AggregateType.Mode;
            }

            if (!aggregate.IsAttributeNullOrEmpty("Sum"))
            {
                reportAggregate.Sum = int.Parse(aggregate.Attribute("Sum").Value);
                reportAggregate.AggregateType = AggregateType.Sum;
            }

            return reportAggregate;
        }

        /// <summary>
        /// Builds an ArcherRecord from a &lt;Record&gt; element, or returns null when there is no
        /// contentId; callers decide whether to drop the null. levelId, levelGuid and parentId are
        /// optional. Recursion reaches nested Record elements here and Subform elements through
        /// GenerateArcherFieldFromXMLField.
        /// </summary>
        private ArcherRecord GenerateArcherRecordFromXMLRecord(XElement Record)
        {
            var HydratedRecord = new ArcherRecord();

            if (Record.Attribute("contentId") != null && Record.Attribute("contentId").Value != null
                && Record.Attribute("contentId").Value != "")
            {
                // A non-numeric contentId makes Int32.Parse throw, and the exception propagates
                // out of the enclosing GetAll call.
                HydratedRecord.ContentId = Int32.Parse(Record.Attribute("contentId").Value);
            }
            else
            {
                //Return null if there is no content id for the record.
                return null;
            }

            if (Record.Attribute("levelId") != null && Record.Attribute("levelId").Value != null
                && Record.Attribute("levelId").Value != "")
            {
                HydratedRecord.LevelId = Int32.Parse(Record.Attribute("levelId").Value);
            }

            if (Record.Attribute("levelGuid") != null && Record.Attribute("levelGuid").Value != null
                && Record.Attribute("levelGuid").Value != "")
            {
                HydratedRecord.LevelGuid = Record.Attribute("levelGuid").Value;
            }

            if (Record.Attribute("parentId") != null && Record.Attribute("parentId").Value != null
                && Record.Attribute("parentId").Value != "")
            {
                HydratedRecord.ParentId = Int32.Parse(Record.Attribute("parentId").Value);
            }

            //Add the Fields
            if (Record.Elements("Field") != null)
            {
                // Fields that come back null, because of an unsupported or missing type, are left
                // out of the record.
                foreach (XElement field in Record.Elements("Field"))
                {
                    ArcherField HydratedField = GenerateArcherFieldFromXMLField(field);
                    if (HydratedField != null)
                    {
                        HydratedRecord.AddField(HydratedField);
                    }
                }
            }

            //Prune for SearchReport Records if they exist.
            if (Record.Elements("Record") != null)
            {
                // Child Record elements are related records inside the report row. Each is
                // hydrated recursively, and those without a contentId are skipped.
                foreach (XElement field in Record.Elements("Record"))
                {
                    ArcherRecord HydratedReportRecord = GenerateArcherRecordFromXMLRecord(field);
                    if (HydratedReportRecord != null)
                    {
                        HydratedRecord.AddReportRelatedRecord(HydratedReportRecord);
                    }
                }
            }

            return HydratedRecord;
        }

        /// <summary>
        /// Get Report Groups
        /// Gets report groups based on a report id or guid
        /// </summary>
        /// <param name="reportIdOrGuid">Report id or guid to query</param>
        /// <param name="maxGroups">Maximum groups to get</param>
        private XElement GetReportGroups(string reportIdOrGuid, int maxGroups)
        {
            // Pages through ExecuteStatisticSearchByReport the way ExecuteSearchAll pages
            // searches, collecting Group elements under a root named Records. A maxGroups of zero
            // or less means no limit.
            var recordsReturned = new XElement("Records");
            int pageNumber = 1;
            int recordsCount = 0;

            while (true)
            {
                // The id or guid is lowercased before sending, which leaves a numeric id
                // unchanged.
                var groups = ExecuteStatisticSearchByReport(reportIdOrGuid.ToLower(), pageNumber);

                int pageGroupsCount = 0;
                foreach (var group in groups.Elements("Group"))
                {
                    recordsReturned.Add(group);
                    pageGroupsCount++;
                    recordsCount++;

                    // Reaching a positive limit zeroes the page count, which ends the outer loop
                    // after this page.
                    if (recordsCount >= maxGroups && maxGroups > 0)
                    {
                        pageGroupsCount = 0;
                        break;
                    }
                }

                // A page with no Group children, including the <empty> placeholder, ends paging.
                if (pageGroupsCount <= 0)
                {
                    break;
                }
                else
                {
                    pageNumber++;
                }
            }

            return recordsReturned;
        }

        /// <summary>
        /// Get Report Records
        /// Gets report records based on a report id or guid
        /// </summary>
        /// <param name="ReportIdOrGuid">Report id or guid to query</param>
        /// <param name="MaxRecords">Maximum records to get</param>
        private XElement GetReportRecords(string ReportIdOrGuid, int MaxRecords)
        {
            // Uses the same paging as GetReportGroups but goes through SearchRecordsByReport and
            // collects Record elements. With MaxRecords 10 and a first page of at least 10
            // records, the loop stops at the tenth and no second page is requested.
            var RecordsReturned = new XElement("Records");
            int PageNumber = 1;
            int RecordCount = 0;

            while (true)
            {
                // The id or guid is lowercased here as in GetReportGroups, so a guid is always
                // sent in lower case.
                var ResultRecords = SearchRecordsByReport(ReportIdOrGuid.ToLower(), PageNumber);

                int PageRecordCount = 0;
                foreach (var Record in ResultRecords.Elements("Record"))
                {
                    RecordsReturned.Add(Record);
                    PageRecordCount++;
                    RecordCount++;

                    if (RecordCount >= MaxRecords && MaxRecords > 0)
                    {
                        PageRecordCount = 0;
                        break;
                    }
                }

                if (PageRecordCount <= 0)
                {
                    break;
                }
                else
                {
                    PageNumber++;
                }
            }

            return RecordsReturned;
        }
        #endregion
    }
}
