/*
 * Exposes the non-public members of TriggerDetailsUpdate as extension methods, so the store can
 * read each optional field of an update. For every field there is a Has getter, which tells
 * whether the update carries that field, and a value getter. Each getter is compiled into a
 * delegate once, during static initialisation. If a property is missing, Getter throws
 * MissingMemberException there, and that error surfaces as a TypeInitializationException on first
 * use of the class. Two validation helpers are found by name; either lookup may yield null, and
 * Invoke then skips the check without error.
 */
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Quartz;

namespace Elladex.Persistence.Scheduler.Valkey.Internal;

/// <summary>Reads the non-public members of <c>TriggerDetailsUpdate</c> reflectively so an
/// update can be applied to the base trigger.</summary>
internal static class TriggerUpdateAccessor
{
    /// <summary>
    /// NonPublic is included because the properties are not public on the update type. Public is
    /// also included, so a property that is public still resolves.
    /// </summary>
    private const BindingFlags Instance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    private static readonly Type _type = typeof(TriggerDetailsUpdate);
    
    /// <summary>
    /// Static field initialisers run in textual order, so _type is already set when these calls
    /// reach Getter. Declaring any getter field above _type would make Getter dereference null.
    /// </summary>
    private static readonly Func<TriggerDetailsUpdate, bool> _hasDescription = Getter<bool>(
        "HasDescription"
    );
    private static readonly Func<TriggerDetailsUpdate, string> _description = Getter<string>(
        "Description"
    );
    private static readonly Func<TriggerDetailsUpdate, bool> _hasPriority = Getter<bool>(
        "HasPriority"
    );
    private static readonly Func<TriggerDetailsUpdate, int> _priority = Getter<int>(
        "Priority"
    );
    private static readonly Func<TriggerDetailsUpdate, bool> _hasJobDataMap = Getter<bool>(
        "HasJobDataMap"
    );
    private static readonly Func<TriggerDetailsUpdate, JobDataMap> _jobDataMap = Getter<JobDataMap>(
        "JobDataMap"
    );
    private static readonly Func<TriggerDetailsUpdate, bool> _hasCalendarName = Getter<bool>(
        "HasCalendarName"
    );
    private static readonly Func<TriggerDetailsUpdate, string> _calendarName = Getter<string>(
        "CalendarName"
    );
    private static readonly Func<TriggerDetailsUpdate, bool> _hasMisfire = Getter<bool>(
        "HasMisfireInstruction"
    );
    private static readonly Func<TriggerDetailsUpdate, int> _misfireCode = Getter<int>(
        "MisfireInstructionCode"
    );
    private static readonly Func<TriggerDetailsUpdate, bool> _hasPreferredNode = Getter<bool>(
        "HasPreferredNode"
    );
    private static readonly Func<TriggerDetailsUpdate, PreferredNode> _preferredNode =
        Getter<PreferredNode>("PreferredNode");
    private static readonly Func<TriggerDetailsUpdate, bool> _hasExecutionGroup = Getter<bool>(
        "HasExecutionGroup"
    );
    private static readonly Func<TriggerDetailsUpdate, string> _executionGroup = Getter<string>(
        "ExecutionGroup"
    );
    private static readonly Func<TriggerDetailsUpdate, bool> _hasRetryPolicy = Getter<bool>(
        "HasRetryPolicy"
    );
    private static readonly Func<TriggerDetailsUpdate, RetryPolicy> _retryPolicy = Getter<RetryPolicy>(
        "RetryPolicy"
    );
    private static readonly Func<TriggerDetailsUpdate, bool> _hasOverlapPolicy = Getter<bool>(
        "HasOverlapPolicy"
    );
    private static readonly Func<TriggerDetailsUpdate, OverlapPolicy> _overlapPolicy =
        Getter<OverlapPolicy>("OverlapPolicy");

    /// <summary>
    /// This is a static method on a separate type in the same assembly as TriggerDetailsUpdate. If
    /// that type or method is absent, the field stays null rather than throwing, unlike the
    /// property getters.
    /// </summary>
    private static readonly MethodInfo? _ensureMisfire = _type.Assembly.GetType("Quartz.TriggerFamilyExtensions")
        ?.GetMethod("EnsureMisfireInstructionMatchesFamily", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
    /// <summary>
    /// This is an instance method of the update itself, so Invoke receives the update as its
    /// target. The static family check above receives the update as its first argument instead.
    /// </summary>
    private static readonly MethodInfo? _ensureOverlap =
        _type.GetMethod("EnsureOverlapPolicyCanBeCarried", Instance);

    public static bool HasDescription(this TriggerDetailsUpdate update) => _hasDescription(update);

    public static string Description(this TriggerDetailsUpdate update) => _description(update);

    public static bool HasPriority(this TriggerDetailsUpdate update) => _hasPriority(update);

    public static int Priority(this TriggerDetailsUpdate update) => _priority(update);

    public static bool HasJobDataMap(this TriggerDetailsUpdate update) => _hasJobDataMap(update);

    public static JobDataMap JobDataMap(this TriggerDetailsUpdate update) => _jobDataMap(update);

    public static bool HasCalendarName(this TriggerDetailsUpdate update) => _hasCalendarName(update);

    public static string CalendarName(this TriggerDetailsUpdate update) => _calendarName(update);

    public static bool HasMisfireInstruction(this TriggerDetailsUpdate update) => _hasMisfire(update);

    public static int MisfireInstructionCode(this TriggerDetailsUpdate update) => _misfireCode(update);

    public static bool HasPreferredNode(this TriggerDetailsUpdate update) => _hasPreferredNode(update);

    public static PreferredNode PreferredNode(this TriggerDetailsUpdate update) => _preferredNode(update);

    public static bool HasExecutionGroup(this TriggerDetailsUpdate update) => _hasExecutionGroup(update);

    public static string ExecutionGroup(this TriggerDetailsUpdate update) => _executionGroup(update);

    public static bool HasRetryPolicy(this TriggerDetailsUpdate update) => _hasRetryPolicy(update);

    public static RetryPolicy RetryPolicy(this TriggerDetailsUpdate update) => _retryPolicy(update);

    public static bool HasOverlapPolicy(this TriggerDetailsUpdate update) => _hasOverlapPolicy(update);

    public static OverlapPolicy OverlapPolicy(this TriggerDetailsUpdate update) => _overlapPolicy(update);

    // These helpers throw to reject a conflicting update. Reflection's
    // TargetInvocationException is unwrapped so the original exception surfaces.
    public static void EnsureMisfireInstructionMatchesFamily(
        this TriggerDetailsUpdate update,
        ITrigger trigger,
        TriggerKey triggerKey
    ) => Invoke(_ensureMisfire, null, [update, trigger, triggerKey]);

    public static void EnsureOverlapPolicyCanBeCarried(
        this TriggerDetailsUpdate update,
        ITrigger trigger,
        TriggerKey triggerKey
    ) => Invoke(_ensureOverlap, update, [trigger, triggerKey]);

    /// <summary>
    /// Invoked reflectively on the update, or statically with the update as the first argument.
    /// </summary>
    private static void Invoke(MethodInfo? method, TriggerDetailsUpdate? target, object[] arguments)
    {
        // When the method was not found, the null-conditional call does nothing, and the update
        // passes without this validation.
        try
        {
            method?.Invoke(target, arguments);
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            // The inner exception is rethrown with its original stack trace, so callers catch the
            // exception the helper threw rather than TargetInvocationException. Because of the
            // filter, a TargetInvocationException with no inner exception propagates unchanged.
            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
        }
    }

    /// <summary>Compiles a delegate once rather than calling
    /// <see cref="PropertyInfo.GetValue(object)" /> on every access, and fails fast if the
    /// property is not found.</summary>
    private static Func<TriggerDetailsUpdate, T> Getter<T>(string propertyName)
    {
        // Resolve the member up front so a rename fails fast with MissingMemberException
        // rather than an exception inside Expression.Property.
        var property = _type.GetProperty(propertyName, Instance)
            ?? throw new MissingMemberException(_type.FullName!, propertyName);

        // The getter is built as an expression tree equivalent to `update => (T)update.Property`,
        // bound to the resolved PropertyInfo.
        var parameter = Expression.Parameter(typeof(TriggerDetailsUpdate));
        var access = Expression.Property(parameter, property);
        // When the property type is exactly T, this is an identity conversion. Otherwise it
        // applies the cast the expression API allows between the two types, and a conversion that
        // does not exist throws while the getter is being built.
        var body = Expression.Convert(access, typeof(T));

        // Compile runs once per field during static initialisation. After that, each read is a
        // plain delegate call with no reflection lookup.
        return Expression.Lambda<Func<TriggerDetailsUpdate, T>>(body, parameter).Compile();
    }
}
