using StackExchange.Redis;

namespace Elladex.Persistence.Scheduler.Valkey.Internal;

/// <summary>
///     Рабочий индекс по времени запуска в <c>ZSET</c> (<c>score</c> = время запуска × 1024 + смещение
///     приоритета; меньшее время и больший приоритет дают меньший score). Изменения накапливаются локально;
///     минимум ищется по страницам <c>ZRANGE</c> по 64 элемента, читаемым лениво.
/// </summary>
internal sealed class TimeIndex : ITrackedCollection
{
    /// <summary>
    /// Page size for lazy ZRANGE reads in Min.
    /// </summary>
    private const int PageSize = 64;
    /// <summary>
    /// A member is in at most one of pending adds and pending removes; Add clears its removal.
    /// </summary>
    private readonly Dictionary<string, double> _added = new(StringComparer.Ordinal);
    private readonly IDatabase _database;
    private readonly string _key;
    private readonly HashSet<string> _removed = new(StringComparer.Ordinal);
    private readonly Dictionary<string, bool> _presence = new(StringComparer.Ordinal);

    private SortedSetEntry[] _page = [];
    private int _pageIndex;
    private long _fetched;
    private bool _exhausted;

    /// <summary>
    ///     Инициализирует индекс для ключа.
    /// </summary>
    /// <param name="database">Интерфейс базы данных.</param>
    /// <param name="key">Ключ ZSET.</param>
    public TimeIndex(IDatabase database, string key)
    {
        _database = database;
        _key = key;
    }

    /// <summary>
    ///     Вычисляет score: время запуска в миллисекундах × 1024 + (1023 − приоритет).
    /// </summary>
    public static double Score(DateTimeOffset nextFireTimeUtc, int priority)
    {
        // Multiplying by 1024 leaves room for 1024 priority steps per millisecond; e.g. time 1000
        // ms with priority 5 gives 1024000 + 1018 = 1025018. The product exceeds 2^53 for current
        // dates, so neighbouring scores may round together.
        var milliseconds = nextFireTimeUtc.ToUnixTimeMilliseconds();
        // Priority is clamped to 0..1023 so it can never spill into the next millisecond; higher
        // priority gives a lower score.
        var negatedPriority = 1023 - Math.Clamp(priority, 0, 1023);
        return milliseconds * 1024.0 + negatedPriority;
    }

    /// <summary>
    ///     Добавляет или обновляет элемент.
    /// </summary>
    public void Add(string member, double score)
    {
        _removed.Remove(member);
        _added[member] = score;
    }

    /// <summary>
    ///     Удаляет элемент; возвращает <c>true</c>, если он был в индексе.
    /// </summary>
    public bool Remove(string member)
    {
        // A pending add counts as present; otherwise the server, or its seeded presence, decides.
        var removed = _added.Remove(member) || (!_removed.Contains(member) && ServerHas(member));
        if (removed) _removed.Add(member);
        return removed;
    }

    private bool ServerHas(string member)
    {
        return _presence.TryGetValue(member, out var present)
            ? present
            : _database.SortedSetScore(_key, member).HasValue;
    }

    /// <summary>
    ///     Предзагружает известное наличие элемента, чтобы <see cref="Remove" /> не выполнял <c>ZSCORE</c>.
    /// </summary>
    public void SeedPresence(string member, bool present)
    {
        _presence[member] = present;
    }

    /// <summary>
    ///     Загружает первые <paramref name="count" /> элементов одним <c>ZRANGE ... WITHSCORES</c>
    ///     и возвращает их.
    /// </summary>
    public List<string> Preload(int count)
    {
        // A count of zero or less gives an end rank of -1 or below, which ZRANGE treats as
        // counting from the end.
        _page = _database.SortedSetRangeByRankWithScores(_key, 0, count - 1);
        _pageIndex = 0;
        _fetched = count;
        // A short page means the key has no more members, so Min never asks again.
        _exhausted = _page.Length < count;
        var loaded = new List<string>(_page.Length);
        foreach (var entry in _page)
        {
            var member = entry.Element.ToString();
            // Marks preloaded members present so Remove needs no ZSCORE.
            _presence[member] = true;
            loaded.Add(member);
        }

        return loaded;
    }

    /// <summary>
    ///     Возвращает элемент с наименьшим score с учётом локальных изменений, дочитывая страницы
    ///     <c>ZRANGE</c> по мере необходимости.
    /// </summary>
    public string? Min()
    {
        string? best = null;
        var bestScore = double.MaxValue;
        // Ties on score go to the ordinal-smaller member, matching the server's ordering of equal
        // scores.
        foreach (var pair in _added)
            if (pair.Value < bestScore || (pair.Value == bestScore && string.CompareOrdinal(pair.Key, best) < 0))
            {
                best = pair.Key;
                bestScore = pair.Value;
            }

        while (true)
        {
            // Pages are read only when the current one is used up, and the position is kept
            // between calls.
            if (_pageIndex >= _page.Length)
            {
                if (_exhausted) break;
                _page = _database.SortedSetRangeByRankWithScores(_key, _fetched, _fetched + PageSize - 1);
                _fetched += PageSize;
                _pageIndex = 0;
                if (_page.Length < PageSize) _exhausted = true;
                continue;
            }

            var entry = _page[_pageIndex];
            var member = entry.Element.ToString();
            // Removed members are skipped, and so are locally updated ones, whose local score was
            // already compared.
            if (_removed.Contains(member) || _added.ContainsKey(member))
            {
                _pageIndex++;
                continue;
            }

            if (entry.Score < bestScore ||
                (entry.Score == bestScore && string.CompareOrdinal(member, best) < 0))
            {
                best = member;
                bestScore = entry.Score;
            }

            // The first surviving server entry is the server minimum, since pages come in score
            // order, so the scan stops.
            break;
        }

        return best;
    }

    /// <summary>
    ///     Все элементы в порядке score с учётом локальных изменений.
    /// </summary>
    public List<string> All()
    {
        var merged = new List<(string Member, double Score)>();
        // All reads the whole key on every call, ignoring pages and seeds.
        foreach (var entry in _database.SortedSetRangeByRankWithScores(_key, 0, -1))
        {
            var member = entry.Element.ToString();
            if (!_removed.Contains(member) && !_added.ContainsKey(member))
                merged.Add((member, entry.Score));
        }

        merged.AddRange(_added.Select(pair => (pair.Key, pair.Value)));
        merged.Sort((left, right) =>
        {
            var byScore = left.Score.CompareTo(right.Score);
            return byScore != 0 ? byScore : string.CompareOrdinal(left.Member, right.Member);
        });
        return merged.Select(item => item.Member).ToList();
    }

    /// <summary>
    ///     Записывает накопленные изменения в транзакцию: удаления одной командой <c>ZREM</c>,
    ///     добавления одной командой <c>ZADD</c>.
    /// </summary>
    /// <param name="transaction">Транзакция.</param>
    public void WriteTo(ITransaction transaction)
    {
        // Removals go first and do not overlap the adds; ZADD updates the score of an existing
        // member.
        if (_removed.Count > 0)
            _ = transaction.SortedSetRemoveAsync(_key,
                _removed.Select(member => (RedisValue)member).ToArray());
        if (_added.Count > 0)
            _ = transaction.SortedSetAddAsync(_key,
                _added.Select(pair => new SortedSetEntry(pair.Key, pair.Value)).ToArray());
    }
}
