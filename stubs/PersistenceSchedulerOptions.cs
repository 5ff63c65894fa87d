// Stand-in for the maker's base package Elladex.Persistence.Scheduler, which no registry serves:
// a plain options class, since nothing in this library reads a member of it.
namespace Elladex.Persistence.Scheduler.Options;

/// <summary>
/// The scheduler's options in the base package.
/// </summary>
public class PersistenceSchedulerOptions;
