/*
 * Holds the stored record for one locked folder: its paths (original, vault, stub), lock state and
 * mode, optional password and recovery hashes, hint, Hello permission, timestamps and an optional
 * Sddl string.
 */
using System;

namespace FolderLocker.Core.Model;

public sealed class LockEntry
{
    /// <summary>
    /// Defaults to a new GUID in "N" form, 32 hex digits with no dashes, so each entry gets a
    /// distinct id unless one is assigned.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string DisplayName { get; set; } = string.Empty;

    public string OriginalPath { get; set; } = string.Empty;

    public string VaultPath { get; set; } = string.Empty;

    public string StubPath { get; set; } = string.Empty;

    public LockState State { get; set; }

    public LockMode Mode { get; set; }

    public string? PasswordHash { get; set; }

    public string? RecoveryHash { get; set; }

    /// <summary>The recovery code's text. Null when unused.</summary>
    public string? RecoveryCode { get; set; }

    public string? Hint { get; set; }

    /// <summary>Whether Windows Hello (PIN/biometric) may be used as the identity proof.</summary>
    public bool AllowHello { get; set; } = true;

    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset? LastUnlockedUtc { get; set; }

    public string? Sddl { get; set; }

    public bool HasPassword => !string.IsNullOrEmpty(PasswordHash);
}
