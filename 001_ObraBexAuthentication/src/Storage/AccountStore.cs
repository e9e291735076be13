/*
 * Stores a list of Minecraft accounts as JSON in one file at the given path and returns them
 * sorted by LastUsedUtc, newest first. Each public operation waits on one semaphore, then reads,
 * changes and writes through the private Unlocked helpers, so calls on the same instance never
 * interleave. A missing file or unreadable JSON counts as an empty list. Each write goes to a
 * ".tmp" file beside the target and then replaces or moves onto it.
 */
using Microsoft.Extensions.Logging;
using ObraBex.Core.Models;
using System.Text.Json;

namespace ObraBex.Authentication.Storage;

/// <summary>Persists accounts to a JSON file, most recently used first.</summary>
public sealed class AccountStore : IDisposable
{
    private readonly string _path;
    private readonly ILogger<AccountStore> _logger;
    /// <summary>
    /// The semaphore has one slot, and the Unlocked helpers assume the caller already holds it.
    /// SemaphoreSlim is not reentrant, so calling a public method from inside one of these sections
    /// would wait forever.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public AccountStore(string path, ILogger<AccountStore> logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(logger);
        _path = path;
        _logger = logger;
    }

    public void Dispose() => _gate.Dispose();

    /// <summary>Reads the stored accounts. A corrupt file is logged and treated as empty.</summary>
    public async Task<IReadOnlyList<MinecraftAccount>> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ReadUnlockedAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task UpsertAsync(MinecraftAccount account, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(account);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            List<MinecraftAccount> accounts = (await ReadUnlockedAsync(cancellationToken).ConfigureAwait(false)).ToList();
            // Every entry with the same Uuid is removed, so the account ends up stored once even
            // if the file held duplicates.
            accounts.RemoveAll(a => a.Uuid == account.Uuid);
            // The list is sorted again on each read, so this account stays first only if its
            // LastUsedUtc is the newest.
            accounts.Insert(0, account);
            await WriteUnlockedAsync(accounts, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> TouchAsync(Guid uuid, DateTimeOffset usedUtc, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            List<MinecraftAccount> accounts = (await ReadUnlockedAsync(cancellationToken).ConfigureAwait(false)).ToList();
            int index = accounts.FindIndex(a => a.Uuid == uuid);
            if (index < 0)
            {
                // An unknown uuid writes nothing and reports false to the caller.
                return false;
            }

            // The record is copied with the new timestamp, so the next read's sort keeps it first
            // when usedUtc is the latest.
            MinecraftAccount moved = accounts[index] with { LastUsedUtc = usedUtc };
            accounts.RemoveAt(index);
            accounts.Insert(0, moved);
            await WriteUnlockedAsync(accounts, cancellationToken).ConfigureAwait(false);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RemoveAsync(Guid uuid, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            List<MinecraftAccount> accounts = (await ReadUnlockedAsync(cancellationToken).ConfigureAwait(false)).ToList();
            // The file is written only when at least one entry matched, so removing an absent uuid
            // leaves the file untouched.
            if (accounts.RemoveAll(a => a.Uuid == uuid) > 0)
            {
                await WriteUnlockedAsync(accounts, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<IReadOnlyList<MinecraftAccount>> ReadUnlockedAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_path))
        {
            // No file yet means no accounts rather than an error.
            return [];
        }

        try
        {
            await using FileStream stream = File.OpenRead(_path);
            List<MinecraftAccount>? loaded = await JsonSerializer.DeserializeAsync(
                stream, AccountJsonContext.Default.ListMinecraftAccount, cancellationToken).ConfigureAwait(false);
            // The file can hold JSON null, which gives an empty list. For example, entries last
            // used at 10:00 and 12:00 come back with the 12:00 entry first.
            return loaded is not null ? [.. loaded.OrderByDescending(a => a.LastUsedUtc)] : [];
        }
        catch (JsonException ex)
        {
            // Only JSON errors are caught here, and IO errors reach the caller. After this, the
            // next upsert or touch overwrites the unreadable file with its own list.
            AccountLog.Unreadable(_logger, ex.Message);
            return [];
        }
    }

    private async Task WriteUnlockedAsync(List<MinecraftAccount> accounts, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // For example, "accounts.json" is written first as "accounts.json.tmp".
        string temporary = _path + ".tmp";
        await using (FileStream stream = File.Create(temporary))
        {
            await JsonSerializer.SerializeAsync(stream, accounts, AccountJsonContext.Default.ListMinecraftAccount, cancellationToken).ConfigureAwait(false);
        }

        // Same-volume replace keeps the existing file intact if the process dies mid-write.
        if (File.Exists(_path))
        {
            File.Replace(temporary, _path, destinationBackupFileName: null);
            return;
        }

        // The first write has no target to replace, so the temporary file is moved into place.
        File.Move(temporary, _path);
    }
}
