using StackExchange.Redis;

namespace Elladex.Persistence.Scheduler.Valkey.Internal;

/// <summary>
///     Рабочая коллекция, накапливающая изменения для последующей записи в транзакцию.
/// </summary>
internal interface ITrackedCollection
{
    /// <summary>
    ///     Записывает накопленные изменения в транзакцию.
    /// </summary>
    /// <param name="transaction">Транзакция, в которую записываются изменения.</param>
    void WriteTo(ITransaction transaction);
}
