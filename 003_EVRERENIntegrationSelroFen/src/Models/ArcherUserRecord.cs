/*
 * Builds a user record from a JSON object by copying each known key into a typed property and
 * substituting a default when the key has no value. Every property declared here carries
 * CsvOutput, and the flag is true for the free-text fields that may hold commas, such as
 * DisplayName, Address, Company, AdditionalNote and DistinguishedName. The parameterless
 * constructor sets nothing, so its strings stay null and its numbers zero, unlike the empty
 * strings and -1 defaults of the JSON constructor.
 */
using Newtonsoft.Json.Linq;
using EVREREN.Integration.SelroFen.Attributes;
using System;

namespace EVREREN.Integration.SelroFen.Models
{
    public class ArcherUserRecord : ArcherMetadataBase
    {
        public ArcherUserRecord() { }
        /// <summary>
        /// Each key is read only when u.HasValue accepts it; a present value that cannot convert
        /// still throws on its cast, for example a non-numeric AccountStatus or a non-boolean
        /// ForcePasswordChange.
        /// </summary>
        public ArcherUserRecord(JObject u)
        {
            // A missing AccountStatus becomes 99999, not the -1 used for the other integer fields,
            // so a check for -1 will not catch it.
            AccountStatus            = u.HasValue("AccountStatus")            ? (int)u["AccountStatus"]     : 99999;
            AdditionalNote           = u.HasValue("AdditionalNote")           ? (string)u["AdditionalNote"] : string.Empty;
            Address                  = u.HasValue("Address")                  ? (string)u["Address"]        : string.Empty;
            BusinessUnit             = u.HasValue("BusinessUnit")             ? (string)u["BusinessUnit"]   : string.Empty;
            Company                  = u.HasValue("Company")                  ? (string)u["Company"]        : string.Empty;
            Department               = u.HasValue("Department")               ? (string)u["Department"]     : string.Empty;
            DisplayName              = u.HasValue("DisplayName")              ? (string)u["DisplayName"]    : string.Empty;
            DistinguishedName        = u.HasValue("DistinguishedName")        ? (string)u["DistinguishedName"] : string.Empty;
            DomainId                 = u.HasValue("DomainId")                 ? (int)u["DomainId"]          : -1;
            FirstName                = u.HasValue("FirstName")                ? (string)u["FirstName"]      : string.Empty;
            ForcePasswordChange      = u.HasValue("ForcePasswordChange")      ? (bool)u["ForcePasswordChange"] : false;
            // Id is inherited rather than declared here; -1 marks JSON that carried no id.
            Id                       = u.HasValue("Id")                       ? (int)u["Id"]                : -1;
            LanguageId               = u.HasValue("LanguageId")               ? (int)u["LanguageId"]        : -1;
            // A missing login date becomes DateTime.MinValue, so compare against that value to
            // tell a user with no recorded login.
            LastLoginDate            = u.HasValue("LastLoginDate")            ? (DateTime)u["LastLoginDate"] : DateTime.MinValue;
            LastName                 = u.HasValue("LastName")                 ? (string)u["LastName"]       : string.Empty;
            Locale                   = u.HasValue("Locale")                   ? (string)u["Locale"]         : string.Empty;
            MiddleName               = u.HasValue("MiddleName")               ? (string)u["MiddleName"]     : string.Empty;
            SecurityId               = u.HasValue("SecurityId")               ? (int)u["SecurityId"]        : -1;
            TimeZoneId               = u.HasValue("TimeZoneId")               ? (string)u["TimeZoneId"]     : string.Empty;
            Title                    = u.HasValue("Title")                    ? (string)u["Title"]          : string.Empty;
            // Type and LanguageId are kept as raw integers, with -1 when absent.
            Type                     = u.HasValue("Type")                     ? (int)u["Type"]              : -1;
            UserName                 = u.HasValue("UserName")                 ? (string)u["UserName"]       : string.Empty;
        }

        /// <summary>
        /// true lets this value contain commas; false marks fields expected to hold none.
        /// </summary>
        [CsvOutput(true)] public string DisplayName { get; set; }

        [CsvOutput(false)] public string FirstName { get; set; }

        [CsvOutput(false)] public string MiddleName { get; set; }

        [CsvOutput(false)] public string LastName { get; set; }

        /// <summary>
        /// Holds DateTime.MinValue when built from JSON without a login date.
        /// </summary>
        [CsvOutput(false)] public DateTime LastLoginDate { get; set; }

        [CsvOutput(false)] public string UserName { get; set; }

        /// <summary>
        /// Holds 99999 when the JSON had no AccountStatus.
        /// </summary>
        [CsvOutput(false)] public int AccountStatus { get; set; }

        [CsvOutput(false)] public int DomainId { get; set; }

        [CsvOutput(false)] public int SecurityId { get; set; }

        [CsvOutput(false)] public string Locale { get; set; }

        [CsvOutput(false)] public string TimeZoneId { get; set; }

        /// <summary>
        /// Address, Company and AdditionalNote are free text, hence the true flag.
        /// </summary>
        [CsvOutput(true)] public string Address { get; set; }

        [CsvOutput(true)] public string Company { get; set; }

        [CsvOutput(false)] public string Title { get; set; }

        [CsvOutput(true)] public string AdditionalNote { get; set; }

        [CsvOutput(false)] public string BusinessUnit { get; set; }
       
        [CsvOutput(false)] public string Department { get; set; }
       
        [CsvOutput(false)] public bool ForcePasswordChange { get; set; }

        /// <summary>
        /// Distinguished names normally separate their parts with commas, so this field is flagged
        /// true.
        /// </summary>
        [CsvOutput(true)] public string DistinguishedName { get; set; }
       
        [CsvOutput(false)] public int Type { get; set; }
       
        [CsvOutput(false)] public int LanguageId { get; set; }

    }
}
