using System;
using System.Collections.Generic;
using System.IO;
using FolderLocker.Core;
using FolderLocker.Core.Model;
using FolderLocker.Core.Security;
using Xunit;

// The store, the vault root setting and the credential gate's counter are shared by the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FolderLocker.Tests;

/// <summary>
/// A scratch folder, and a way to leave a locked folder in it as a crash would: a vault folder
/// beside it and a stub in its place, but no record. Removes the folder and the records it made.
/// </summary>
public abstract class TempFolder : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "fl-test-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> _ids = new();

    protected TempFolder() => Directory.CreateDirectory(Root);

    /// <summary>
    /// Returns the stub's path; the vault, under <paramref name="vaultRoot"/> or else the fallback
    /// vault beside the stub, holds one file, note.txt.
    /// </summary>
    protected string MakeLockedLeftover(string name, string recoveryCode, LockMode mode = LockMode.Normal,
        string? vaultRoot = null)
    {
        var entry = new LockEntry
        {
            DisplayName = name,
            RecoveryHash = SecretHasher.Hash(SecretHasher.NormalizeRecoveryCode(recoveryCode)),
            Mode = mode,
        };
        _ids.Add(entry.Id);
        var vault = Path.Combine(vaultRoot ?? Path.Combine(Root, VaultService.FallbackVaultName), entry.Id);
        Directory.CreateDirectory(vault);
        File.WriteAllText(Path.Combine(vault, "note.txt"), "kept");
        var stub = Path.Combine(Root, name + LockService.StubExtension);
        LockService.WriteStub(stub, entry);
        return stub;
    }

    public void Dispose()
    {
        var service = new LockService();
        foreach (var id in _ids)
        {
            if (service.Store.FindById(id) is { } entry) service.Store.Remove(entry);
        }
        service.Store.Save();
        try { Directory.Delete(Root, true); } catch { }
    }
}
