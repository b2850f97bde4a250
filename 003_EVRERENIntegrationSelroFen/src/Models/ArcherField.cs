/*
 * Models one field of a record: its id or guid, type, value, extra text, update stamps and a list
 * of selected child objects such as users, groups or linked records. Callers add, remove and look
 * up selections by id or by case-insensitive guid. ToJSON writes the field and then each
 * selection's own JSON, in list order.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace EVREREN.Integration.SelroFen.Models
{
  public class ArcherField
  {
    private static string ObjectType = "ArcherField";
    public List<ArcherSelectedObject> SelectedItems = new List<ArcherSelectedObject>();

    public ArcherField(ArcherFieldType type)
    {
      Type = type;
    }

    public ArcherField(ArcherFieldType type, string guid)
    {
      Type = type;
      Guid = guid;
    }

    public ArcherField(ArcherFieldType type, int Id)
    {
      Type = type;
      this.Id = Id;
    }

    public int Id { get; set; } = -1;

    public string Value { get; set; } = string.Empty;

    public string OtherText { get; set; } = string.Empty;

    public string Guid { get; set; } = string.Empty;

    /// <summary>
    /// Type has no setter, so only a constructor can set it; every constructor does, so None is
    /// just the initializer value.
    /// </summary>
    public ArcherFieldType Type { get; } = ArcherFieldType.None;

    public ArcherUpdateInformation UpdateInformation { get; set; } = new ArcherUpdateInformation();

    public IReadOnlyCollection<ArcherSelectedObject> GetSelectedItems()
    {
      return SelectedItems.AsReadOnly();
    }

    /// <summary>
    /// Contains and Remove use the item's equality, which is reference equality because no shown
    /// subclass overrides it; only the first match is removed.
    /// </summary>
    public bool RemoveSelectedItemIfExists(ArcherSelectedObject item)
    {
      if (SelectedItems.Contains(item))
      {
        SelectedItems.Remove(item);
        return true;
      }
      return false;
    }

    public void AddSelectedItem(ArcherSelectedObject item)
    {
      SelectedItems.Add(item);
    }

    /// <summary>
    /// Returns the first selection with a matching id, or null. Because ids default to -1, asking
    /// for -1 finds the first selection whose id was never set.
    /// </summary>
    public ArcherSelectedObject GetSelectedItemById(int Id)
    {
      foreach (ArcherSelectedObject item in SelectedItems)
      {
        if (item.Id == Id)
        {
          return item;
        }
      }
      return null;
    }

    public ArcherSelectedObject GetSelectedItemByGuid(string Guid)
    {
      foreach (ArcherSelectedObject item in SelectedItems)
      {
        if (item.Guid.ToLower().Equals(Guid.ToLower()))
        {
          return item;
        }
      }
      return null;
    }

    public JObject ToJSON()
    {
      JObject j = new JObject();
      j.Add("ObjectType", ObjectType);
      j.Add("UpdateInformation", UpdateInformation.ToJSON());
      j.Add("Id", Id);
      j.Add("Guid", Guid);
      j.Add("Type", (int)Type);
      j.Add("Value", Value);
      j.Add("OtherText", OtherText);

      JArray selectedItems = new JArray();

      foreach (ArcherSelectedObject sItem in SelectedItems)
      {
        selectedItems.Add(sItem.ToJSON());
      }

      j.Add("SelectedItems", selectedItems);

      return j;
    }
  }
}
