/*
 * Sends the user's protect sets and any admin rules to the UI as two arrays under data. Each entry
 * is serialized by ProtectSet.AsJObject. The two lists are held by reference, so the payload
 * reflects their contents at read time, not at construction time.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace ui.brain.Messages
{
  public class SetProtectSetMessage : BaseBrainUIMessage
  {
    internal List<ProtectSet> _protectSets;
    internal List<ProtectSet> _adminRules;

    public SetProtectSetMessage(List<ProtectSet> protectSets, List<ProtectSet> adminRules) : base(MessageType.SET_PROTECT_SET)
    {
      // Protect sets are required. Admin rules may be null, and a null or empty list becomes an
      // empty adminRules array rather than a missing key.
      _protectSets = protectSets ?? throw new ArgumentNullException("protectSets");
      _adminRules = adminRules;
    }

    protected override JObject DataPayload
    {
      get
      {
        var protectSets = new JArray();
        _protectSets.ForEach((ps) => protectSets.Add(ps.AsJObject()));
        var adminRules = new JArray();
        if (_adminRules != null && _adminRules.Count > 0)
        {
          _adminRules.ForEach((ar) => adminRules.Add(ar.AsJObject()));
        }
        var data = new JObject();

        data["protectSets"] = protectSets;
        data["adminRules"] = adminRules;

        return new JObject() {
        { "type", MessageType.ToString() },
        { "data",data }
        };
      }
    }
  }

  /// <summary>
  /// Holds one category of file extensions and locations along with its flags. It is serialized for
  /// the UI through AsJObject.
  /// </summary>
  public class ProtectSet
  {
    public string CategoryName { get; set; }
    public Guid CategoryId { get; set; }
    public List<string> Extensions { get; set; }
    public bool IsPersonalScopedCategory { get; set; }
    public bool AllowUserOverride { get; set; }
    public List<string> Locations { get; set; }
    public ProtectSetType SetType { get; set; }
    public bool IsActive { get; set; }


    /// <summary>
    /// Extensions and Locations must be non-null, or the foreach loops throw. Each string is copied
    /// into a JArray in list order, and SetType is sent by name.
    /// </summary>
    public JObject AsJObject()
    {
      var d = new JArray();
      foreach (var e in Extensions)
      {
        d.Add(e);
      }
      var l = new JArray();
      foreach (var loc in Locations)
      {
        l.Add(loc);
      }
      return new JObject() {
        { "categoryName", CategoryName },
        { "categoryId", CategoryId },
        { "extensions", d },
        { "locations", l },
        { "type", SetType.ToString() },
        { "isActive", IsActive },
        { "isPersonalScopedCategory", IsPersonalScopedCategory },
        { "allowUserOverride",AllowUserOverride }
      };
    }
  }
}
