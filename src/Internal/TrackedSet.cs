using StackExchange.Redis;

namespace Elladex.Persistence.Scheduler.Valkey.Internal;

/// <summary>
///     Рабочее множество по ключу Valkey. Добавления и удаления накапливаются локально и записываются
///     в транзакцию через <see cref="ITrackedCollection.WriteTo" />; полный состав загружается с сервера
///     только при необходимости в <see cref="Load" />.
/// </summary>
internal sealed class TrackedSet : ITrackedCollection
{
    /// <summary>
    /// Pending adds and removes are kept disjoint: a member is in at most one of them, which keeps
    /// the count arithmetic exact.
    /// </summary>
    private readonly HashSet<string> _added = new(StringComparer.Ordinal);
    private readonly IDatabase _database;
    private readonly string _key;
    private readonly HashSet<string> _removed = new(StringComparer.Ordinal);
    private List<string>? _knownMembers;

    private Dictionary<string, bool>? _knownMembership;
    private long? _knownCount;
    private HashSet<string>? _loaded;
    private bool _cleared;

    /// <summary>
    ///     Инициализирует множество для ключа.
    /// </summary>
    /// <param name="database">Интерфейс базы данных.</param>
    /// <param name="key">Ключ множества.</param>
    public TrackedSet(IDatabase database, string key)
    {
        _database = database;
        _key = key;
    }

    /// <summary>
    ///     Проверяет, что элемент есть в множестве с учётом локальных изменений.
    /// </summary>
    /// <param name="member">Элемент.</param>
    public bool Contains(string member)
    {
        // Once loaded, the local copy already includes pending changes, so it is the only answer;
        // pending adds win over removals and clears.
        if (_loaded != null) return _loaded.Contains(member);
        if (_added.Contains(member)) return true;
        // After Clear nothing on the server counts, so no round trip is made.
        if (_removed.Contains(member) || _cleared) return false;
        if (_knownMembership != null && _knownMembership.TryGetValue(member, out var known)) return known;
        return _database.SetContains(_key, member);
    }

    /// <summary>
    ///     Предзагружает известное наличие элемента, чтобы <see cref="Contains" /> не обращался к серверу.
    /// </summary>
    /// <param name="member">Элемент.</param>
    /// <param name="present">Наличие элемента на сервере.</param>
    public void SeedContains(string member, bool present)
    {
        (_knownMembership ??= new Dictionary<string, bool>(StringComparer.Ordinal))[member] = present;
    }

    /// <summary>
    ///     Предзагружает известный размер множества, чтобы <see cref="Count" /> не выполнял <c>SCARD</c>.
    /// </summary>
    /// <param name="count">Размер множества на сервере.</param>
    public void SeedCount(long count)
    {
        _knownCount = count;
    }

    /// <summary>
    ///     Предзагружает всех членов множества, чтобы <see cref="Load" /> не выполнял <c>SMEMBERS</c>.
    /// </summary>
    /// <param name="members">Члены множества на сервере.</param>
    public void SeedMembers(IEnumerable<string> members)
    {
        _knownMembers = members.ToList();
        _knownCount = _knownMembers.Count;
    }

    /// <summary>
    ///     Добавляет элемент в множество; возвращает <c>true</c>, если это первое вхождение.
    /// </summary>
    /// <param name="member">Элемент.</param>
    public bool Add(string member)
    {
        // Adding an existing member is a no-op; re-adding a pending removal just cancels it rather
        // than queueing an SADD.
        if (Contains(member)) return false;
        if (!_removed.Remove(member)) _added.Add(member);
        _loaded?.Add(member);
        return true;
    }

    /// <summary>
    ///     Удаляет элемент из набора; возвращает <c>true</c>, если он был найден.
    /// </summary>
    /// <param name="member">Элемент.</param>
    public bool Remove(string member)
    {
        if (!Contains(member)) return false;
        // Removing a pending add cancels it, so members never written stay off the server.
        if (!_added.Remove(member)) _removed.Add(member);
        _loaded?.Remove(member);
        return true;
    }

    /// <summary>
    ///     Количество элементов множества: размер на сервере с учётом локальных добавлений и удалений.
    /// </summary>
    public int Count
    {
        get
        {
            if (_loaded != null) return _loaded.Count;
            // The count is server size plus pending adds minus pending removes; e.g. 10 on the
            // server, 2 added, 1 removed gives 11. This holds only because adds are checked absent
            // and removes checked present first. The checked cast throws on sets above
            // int.MaxValue.
            return _cleared
                ? 0
                : checked((int)(_knownCount ?? _database.SetLength(_key))) + _added.Count - _removed.Count;
        }
    }

    /// <summary>
    ///     Признак пустого множества.
    /// </summary>
    public bool IsEmpty => Count == 0;

    /// <summary>
    ///     Текущие элементы множества.
    /// </summary>
    public List<string> Snapshot()
    {
        return Load().ToList();
    }

    /// <summary>
    ///     Очищает множество; ключ на сервере удаляется при записи.
    /// </summary>
    public void Clear()
    {
        // An empty loaded set makes later reads and Count skip the server entirely.
        _loaded = new HashSet<string>();
        _added.Clear();
        _removed.Clear();
        _cleared = true;
    }

    /// <summary>
    ///     Записывает накопленные изменения в транзакцию: после очистки ключ удаляется и перезаписывается,
    ///     иначе записываются только добавления и удаления.
    /// </summary>
    /// <param name="transaction">Транзакция.</param>
    public void WriteTo(ITransaction transaction)
    {
        if (_cleared)
        {
            // The delete comes first so the re-add writes exactly the local contents, and an empty
            // set leaves no key.
            _ = transaction.KeyDeleteAsync(_key);
            if (_loaded is { Count: > 0 })
                _ = transaction.SetAddAsync(_key, _loaded.Select(item => (RedisValue)item).ToArray());
            return;
        }

        // Removals are queued before additions; the two lists never overlap, so the order does not
        // change the result.
        if (_removed.Count > 0)
            _ = transaction.SetRemoveAsync(_key, _removed.Select(item => (RedisValue)item).ToArray());
        if (_added.Count > 0)
            _ = transaction.SetAddAsync(_key, _added.Select(item => (RedisValue)item).ToArray());
    }

    /// <summary>
    ///     Загружает элементы с сервера и применяет локальные изменения.
    /// </summary>
    private HashSet<string> Load()
    {
        if (_loaded != null) return _loaded;
        var loaded = new HashSet<string>(StringComparer.Ordinal);
        if (!_cleared)
        {
            if (_knownMembers != null)
                loaded.UnionWith(_knownMembers);
            else
                foreach (var member in _database.SetMembers(_key))
                    loaded.Add(member.ToString());
        }

        // Removals are applied before additions so the result matches the local view.
        loaded.ExceptWith(_removed);
        loaded.UnionWith(_added);
        _loaded = loaded;
        return loaded;
    }
}
