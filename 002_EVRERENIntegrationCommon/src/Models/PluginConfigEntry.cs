/*
 * Describes one plugin setting. DefaultValue is kept as a string whatever its DataType is.
 */
namespace EVREREN.Integration.Common.Models
{
    public class PluginConfigEntry
    {
        public string Name { get; set; }
        public ConfigEntryDataType DataType { get; set; }
        public string Description { get; set; }
        public bool IsRequired { get; set; }
        public string DefaultValue { get; set; }
    }
}
