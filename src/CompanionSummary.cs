using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// The minimal identity for a companion: a stable id plus a human display name.
/// </summary>
public class CompanionSummary
{
    [JsonProperty("id")]
    public string Id;

    [JsonProperty("name")]
    public string Name;

    /// <param name="id">Stable id.</param>
    public CompanionSummary(string id, string name)
    {
        Id = id;
        Name = name;
    }

    /// <summary>
    /// A null name is sent as the id, so callers always get a non-null name as long as the id is
    /// set.
    /// </summary>
    public Dictionary<string, object> ToCallData() => new Dictionary<string, object>
    {
        ["id"] = Id,
        ["name"] = Name ?? Id
    };
}
