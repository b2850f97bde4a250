/*
 * Gives derived types an Id that starts at -1 and carries CsvOutput(false).
 */
using EVREREN.Integration.SelroFen.Attributes;

namespace EVREREN.Integration.SelroFen.Models
{
  public abstract class ArcherMetadataBase
  {
    [CsvOutput(false)]
    public int Id { get; set; } = -1;
  }
}
