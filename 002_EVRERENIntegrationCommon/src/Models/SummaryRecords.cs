using System;

namespace EVREREN.Integration.Common.Models
{
    /// <summary>
    /// A hint for how a PluginConfigEntry value should be interpreted.
    /// </summary>
    public enum ConfigEntryDataType
    {
        Integer,
        Decimal,
        String,
        Date,
        URL
    }

    /// <summary>
    /// Id is typed as object so either a number or a Guid fits, which means callers must cast.
    /// </summary>
    public abstract class RecordBase
    {
        /// <summary>
        /// The unique identifier (Id or Guid)
        /// </summary>
        public object Id { get; set; }
    }

    /// <summary>
    /// Base class for a target used by a Record.
    /// </summary>
    public abstract class RecordTargetBase
    {
    }
}
