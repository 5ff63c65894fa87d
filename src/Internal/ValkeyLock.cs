using StackExchange.Redis;

namespace Elladex.Persistence.Scheduler.Valkey.Internal;

/// <summary>
///     Серверная взаимная блокировка (<c>SET key token NX PX</c> + снятие скриптом Lua по токену),
///     дополненная внутрипроцессным семафором. Удержание предоставляет условие <see cref="Handle.Fence" />
///     для транзакций, чтобы запись не применялась, если блокировка уже не принадлежит владельцу.
/// </summary>
internal sealed class ValkeyLock
{
    private const string ReleaseScript = """
                                         if redis.call('get', KEYS[1]) == ARGV[1] then return redis.call('del', KEYS[1]) else return 0 end
                                         """;

    /// <summary>
    /// The semaphore serializes holders within this process so they do not spin on the server key
    /// against each other.
    /// </summary>
    private readonly SemaphoreSlim _local = new(1, 1);
    private readonly IDatabase _database;
    private readonly string _key;
    private readonly TimeSpan _timeout;
    private readonly TimeSpan _waitTimeout;

    /// <summary>
    ///     Создает блокировку.
    /// </summary>
    /// <param name="database">Интерфейс базы данных.</param>
    /// <param name="key">Ключ блокировки.</param>
    /// <param name="timeout">Аренда TTL.</param>
    /// <param name="waitTimeout">Timeout ожидания захвата.</param>
    public ValkeyLock(IDatabase database, string key, TimeSpan timeout, TimeSpan waitTimeout)
    {
        _database = database;
        _key = key;
        _timeout = timeout;
        _waitTimeout = waitTimeout;
    }

    /// <summary>
    ///     Захватывает блокировку, ожидая не дольше тайм-аута ожидания; удержание освобождается через
    ///     <see cref="Handle.DisposeAsync" />.
    /// </summary>
    /// <param name="cancellationToken">Токен отмены.</param>
    public async ValueTask<Handle> AcquireAsync(CancellationToken cancellationToken)
    {
        // The local slot is taken before the server lock and is held until the handle is disposed,
        // or released here if acquisition fails.
        await _local.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A unique token lets release and the fence tell this holder apart from a later one
            // after the lease expires.
            var token = Guid.NewGuid().ToString("N");
            var deadline = DateTime.UtcNow + _waitTimeout;
            // NX with an expiry means a crashed holder frees the key after the lease time.
            while (!await _database.StringSetAsync(_key, token, _timeout, When.NotExists).ConfigureAwait(false))
            {
                if (DateTime.UtcNow >= deadline)
                    throw new TimeoutException($"Не удалось получить блокировку хранилища планировщика за {_waitTimeout}");
                // A random 3 to 15 ms delay spreads retries from competing processes.
                await Task.Delay(Random.Shared.Next(3, 15), cancellationToken).ConfigureAwait(false);
            }

            return new Handle(this, token);
        }
        catch
        {
            _local.Release();
            throw;
        }
    }

    /// <summary>
    ///     Удержание захваченной блокировки.
    /// </summary>
    internal sealed class Handle : IAsyncDisposable
    {
        private readonly ValkeyLock _owner;
        private int _released;
        private int _serverReleased;

        /// <param name="owner">Владелец блокировки.</param>
        /// <param name="token">Токен.</param>
        public Handle(ValkeyLock owner, string token)
        {
            _owner = owner;
            Token = token;
        }

        /// <summary>
        ///     Токен блокировки.
        /// </summary>
        public string Token { get; }

        /// <summary>
        ///     Условие транзакции: ключ блокировки всё ещё хранит этот токен.
        /// </summary>
        public Condition Fence => Condition.StringEqual(_owner._key, Token);

        /// <summary>
        ///     Ключ блокировки.
        /// </summary>
        public string Key => _owner._key;

        /// <summary>
        ///     Помечает блокировку как уже снятую на сервере, чтобы при освобождении не выполнять
        ///     скрипт снятия.
        /// </summary>
        public void MarkReleasedByServer()
        {
            Volatile.Write(ref _serverReleased, 1);
        }

        /// <summary>
        ///     Освобождает блокировку, если она все еще принадлежит данному токену (однократно).
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            // Only the first dispose does work, so the semaphore is never released twice.
            if (Interlocked.Exchange(ref _released, 1) != 0) return;
            try
            {
                // Skipped once marked released by the server, avoiding a useless script call.
                if (Volatile.Read(in _serverReleased) == 0)
                {
                    // The script deletes only when the key still holds this token, so an expired
                    // lease taken by another holder is not removed.
                    _ = await _owner._database.ScriptEvaluateAsync(ReleaseScript, [_owner._key],
                            [Token])
                        .ConfigureAwait(false);
                }
            }
            finally
            {
                // Runs even if the script fails, so a server error never leaves the local slot
                // held.
                _owner._local.Release();
            }
        }
    }
}
