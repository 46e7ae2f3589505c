/*
 * Loads a JSON array of id and name pairs from a file into a dictionary and looks up a model name
 * by nullable id.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using TelroFen.Resources;
using TelroFen.Lib.Extensions;

public class ThermostatModels
{
    private readonly IDictionary<int, string> _models;
    private ThermostatModels(IDictionary<int, string> models)
    {
        _models = models;
    }

    public string this[int? id]
    {
        get
        {
            // A null id or an id that is not present both give an empty string rather than an
            // exception; for example, this[null] returns "".
            if (id.HasValue && _models.ContainsKey(id.Value))
            {
                return _models[id.Value];
            }
            
            return string.Empty;
        }
    }

    public static ThermostatModels Create(string jsonFilename)
    {
        var json = File.ReadAllText(jsonFilename);
        // ToDictionary throws if two entries share the same id.
        return new ThermostatModels(json.FromJson<IList<ThermostatModel>>()!.ToDictionary(x => x.Id, x => x.Name));
    }
}

public record ThermostatModel(
    [property: JsonPropertyName("id")] int Id, 
    [property: JsonPropertyName("name")] string Name);
