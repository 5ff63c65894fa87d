using StackExchange.Redis;

namespace Elladex.Persistence.Scheduler.Valkey.Internal;

/// <summary>
///     Рабочий хэш по ключу Valkey. Поля читаются по отдельности (<c>HGET</c>), изменения
///     накапливаются локально и записываются в транзакцию.
/// </summary>
internal sealed class TrackedHash : ITrackedCollection
{
    /// <summary>
    /// A field is never both set and removed: Set clears the removal and Remove drops the pending
    /// value.
    /// </summary>
    private readonly Dictionary<string, string> _set = new(StringComparer.Ordinal);
    private readonly IDatabase _database;
    private readonly string _key;
    private readonly HashSet<string> _removed = new(StringComparer.Ordinal);
    private Dictionary<string, string>? _knownAll;
    private Dictionary<string, string>? _knownFields;

    private Dictionary<string, string>? _loaded;
    private bool _cleared;

    /// <summary>
    ///     Инициализирует хэш для ключа.
    /// </summary>
    /// <param name="database">Интерфейс базы данных.</param>
    /// <param name="key">Ключ хэша.</param>
    public TrackedHash(IDatabase database, string key)
    {
        _database = database;
        _key = key;
    }

    /// <summary>
    ///     Возвращает значение поля с учётом локальных изменений или <c>null</c>, если поля нет.
    /// </summary>
    /// <param name="field">Поле.</param>
    public string? Get(string field)
    {
        // Lookup order is loaded copy, pending set, pending removal or clear, seeded data, then
        // one HGET.
        if (_loaded != null) return _loaded.GetValueOrDefault(field);
        if (_set.TryGetValue(field, out var set)) return set;
        if (_removed.Contains(field) || _cleared) return null;
        // A full seed is authoritative, so a missing field means absent without asking the server.
        if (_knownAll != null) return _knownAll.GetValueOrDefault(field);
        if (_knownFields != null && _knownFields.TryGetValue(field, out var known)) return known;
        return _database.HashGet(_key, field) is { IsNull: false } value ? value.ToString() : null;
    }

    /// <summary>
    ///     Предзагружает известное значение поля, чтобы его чтение не обращалось к серверу.
    /// </summary>
    /// <param name="field">Поле.</param>
    /// <param name="value">Значение на сервере.</param>
    public void SeedField(string field, string value)
    {
        (_knownFields ??= new Dictionary<string, string>(StringComparer.Ordinal))[field] = value;
    }

    /// <summary>
    ///     Предзагружает все поля хэша, чтобы <see cref="Load" /> не выполнял <c>HGETALL</c>.
    /// </summary>
    /// <param name="entries">Поля хэша.</param>
    public void SeedAll(IEnumerable<HashEntry> entries)
    {
        _knownAll = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in entries) _knownAll[entry.Name.ToString()] = entry.Value.ToString();
    }

    /// <summary>
    ///     Проверяет, что в хэше есть поле.
    /// </summary>
    /// <param name="field">Поле.</param>
    public bool Contains(string field)
    {
        return Get(field) != null;
    }

    /// <summary>
    ///     Устанавливает значение поля.
    /// </summary>
    /// <param name="field">Поле.</param>
    /// <param name="value">Значение.</param>
    public void Set(string field, string value)
    {
        // Set does not check for existence first, since HSET both creates and overwrites.
        _removed.Remove(field);
        _set[field] = value;
        if (_loaded != null) _loaded[field] = value;
    }

    /// <summary>
    ///     Удаляет поле из хэша. Возвращает <c>true</c>, если поле было.
    /// </summary>
    /// <param name="field">Поле.</param>
    public bool Remove(string field)
    {
        // A missing field returns false and queues nothing, so HDEL is only sent for fields seen
        // as present.
        if (!Contains(field)) return false;
        _set.Remove(field);
        _removed.Add(field);
        _loaded?.Remove(field);
        return true;
    }

    /// <summary>
    ///     Возвращает все поля хэша с учётом локальных изменений.
    /// </summary>
    public IReadOnlyDictionary<string, string> All()
    {
        return Load();
    }

    /// <summary>
    ///     Очищает хэш; ключ на сервере удаляется при записи.
    /// </summary>
    public void Clear()
    {
        _loaded = new Dictionary<string, string>();
        _set.Clear();
        _removed.Clear();
        _cleared = true;
    }

    /// <summary>
    ///     Записывает накопленные изменения в транзакцию: после очистки хэш удаляется
    ///     и перезаписывается, иначе записываются только изменённые и удалённые поля.
    /// </summary>
    /// <param name="transaction">Транзакция.</param>
    public void WriteTo(ITransaction transaction)
    {
        if (_cleared)
        {
            // After a clear the key is deleted and rewritten from the local copy, so fields set
            // before the clear do not survive; an empty result leaves no key.
            _ = transaction.KeyDeleteAsync(_key);
            if (_loaded is { Count: > 0 })
                _ = transaction.HashSetAsync(_key,
                    _loaded.Select(pair => new HashEntry(pair.Key, pair.Value)).ToArray());
            return;
        }

        // Deletes and sets cover disjoint fields, so their order in the transaction does not
        // matter.
        if (_removed.Count > 0)
            _ = transaction.HashDeleteAsync(_key, _removed.Select(field => (RedisValue)field).ToArray());
        if (_set.Count > 0)
            _ = transaction.HashSetAsync(_key,
                _set.Select(pair => new HashEntry(pair.Key, pair.Value)).ToArray());
    }

    /// <summary>
    ///     Загружает все поля хэша и применяет локальные изменения (побеждает локальное значение).
    /// </summary>
    private Dictionary<string, string> Load()
    {
        if (_loaded != null) return _loaded;
        var loaded = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!_cleared)
        {
            if (_knownAll != null)
                foreach (var entry in _knownAll)
                    loaded[entry.Key] = entry.Value;
            else
                foreach (var entry in _database.HashGetAll(_key))
                    loaded[entry.Name.ToString()] = entry.Value.ToString();
        }

        // Pending sets are applied last so a local value replaces any server value.
        foreach (var field in _removed) _ = loaded.Remove(field);
        foreach (var pair in _set) loaded[pair.Key] = pair.Value;
        _loaded = loaded;
        return loaded;
    }
}
