using Microsoft.Extensions.Logging;

namespace Elladex.Persistence.Scheduler.Valkey.Internal;

/// <summary>
///     Общий контекст операций хранилища: ключи, кодек, настройки и зависимости.
///     Задаётся при создании и далее используется только для чтения.
/// </summary>
internal sealed class StoreContext
{
    /// <summary>
    ///     Набор ключей Valkey.
    /// </summary>
    public required StoreKeys Keys { get; init; }

    /// <summary>
    ///     Кодек сериализации.
    /// </summary>
    public required StoreCodec Codec { get; init; }

    /// <summary>
    ///     Настройки хранилища.
    /// </summary>
    public required ValkeyJobStoreOptions Options { get; init; }

    /// <summary>
    ///     Источник времени.
    /// </summary>
    public required TimeProvider TimeProvider { get; init; }

    /// <summary>
    ///     Логгер.
    /// </summary>
    public required ILogger Logger { get; init; }

    /// <summary>
    ///     Идентификатор экземпляра планировщика.
    /// </summary>
    public required string InstanceId { get; init; }
}
