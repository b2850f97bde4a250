/*
 * Marks a property for CSV output, recording whether its value may contain commas and an optional
 * display prefix; DisplayPrefix stays null unless a non-null prefix is passed.
 */
using System;

namespace EVREREN.Integration.SelroFen.Attributes
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class CsvOutputAttribute : Attribute
    {
        public CsvOutputAttribute(bool canContainCommas, string displayPrefix = null)
        {
            CanContainCommas = canContainCommas;
            if (displayPrefix != null) DisplayPrefix = displayPrefix;
        }
        public bool CanContainCommas { get; set; }
        public string DisplayPrefix { get; set; }
    }
}
