#nullable enable
using System.Threading;

namespace SmartBrowse.Services.Revit;

/// <summary>
/// Tracks when the current Revit API execution context is performing a
/// source-read pass (opening source model files to extract tree data).
///
/// <para>
/// Document lifecycle subscribers check <see cref="IsActive"/> before
/// treating a document event as a user action, and skip it if we are in the
/// middle of our own reads.
/// </para>
/// </summary>
public static class SourceReadScope
{
    /// <summary>
    /// This is a nesting depth, not a flag, so overlapping reads stay active until every Enter has
    /// a matching Exit.
    /// </summary>
    private static int _depth;

    public static bool IsActive => Volatile.Read(ref _depth) > 0;

    /// <summary>
    /// Interlocked keeps the count correct if Enter and Exit run on different threads. Always pair
    /// them, for example in a finally.
    /// </summary>
    public static void Enter() => Interlocked.Increment(ref _depth);
    public static void Exit()  => Interlocked.Decrement(ref _depth);
}
