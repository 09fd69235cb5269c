using System;

namespace FolderLocker.Core.Licensing;

/// <summary>The result of asking whether another folder may be locked.</summary>
public readonly record struct LockAllowance(bool Allowed, int Used, int Limit, bool Stealth)
{
    /// <summary>
    /// int.MaxValue means no limit; otherwise the result is never below zero, e.g. limit 3 with 5
    /// used gives 0.
    /// </summary>
    public int Remaining => Limit == int.MaxValue ? int.MaxValue : Math.Max(0, Limit - Used);
}
