using System.Collections.ObjectModel;

namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// Field values of one entity, by field name.
/// </summary>
public class EntityValues : ReadOnlyDictionary<string, object>
{
    private EntityValues(IDictionary<string, object> values) : base(values)
    {
    }

    /// <summary>
    /// Null values are left out; a later value of the same name replaces an earlier one.
    /// </summary>
    public static EntityValues CreateNonNullValues(params KeyValuePair<string, object?>[] values)
    {
        var nonNullValues = new Dictionary<string, object>();
        foreach (var (name, value) in values)
        {
            if (value != null)
            {
                nonNullValues[name] = value;
            }
        }

        return new EntityValues(nonNullValues);
    }
}
