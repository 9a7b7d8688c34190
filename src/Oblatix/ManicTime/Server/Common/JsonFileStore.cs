using System.Text.Json;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Common;

/// <summary>
/// A store kept as one JSON file in the data folder: a missing file holds the initial items, or
/// none, and every save writes the whole file.
/// </summary>
public class JsonFileStore<T>
{
    private readonly string _path;
    private readonly Func<List<T>>? _initialItems;
    private readonly object _lock = new();

    public JsonFileStore(GlobalAppSettings globalAppSettings, string fileName, Func<List<T>>? initialItems = null)
    {
        _path = Path.Combine(globalAppSettings.DataDirectory, fileName);
        _initialItems = initialItems;
    }

    public List<T> Load()
    {
        lock (_lock)
        {
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<List<T>>(File.ReadAllText(_path)) ?? []
                : _initialItems?.Invoke() ?? [];
        }
    }

    /// <summary>
    /// Changes the stored items under one lock and writes them back.
    /// </summary>
    public TResult Update<TResult>(Func<List<T>, TResult> change)
    {
        lock (_lock)
        {
            var items = Load();
            var result = change(items);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(items));
            return result;
        }
    }

    public Task<T[]> GetAllAsync() => Task.FromResult(Load().ToArray());

    /// <summary>
    /// Replaces the stored item that isSame matches, or adds it; prepare gets the stored items
    /// first, for example to give a new item the next id.
    /// </summary>
    public Task<T> SaveAsync(Func<List<T>, T> prepare, Func<T, T, bool> isSame)
    {
        return Task.FromResult(Update(items =>
        {
            var item = prepare(items);
            items.RemoveAll(i => isSame(i, item));
            items.Add(item);
            return item;
        }));
    }

    public Task RemoveAllAsync(Predicate<T> match) => Task.FromResult(Update(items => items.RemoveAll(match)));
}
