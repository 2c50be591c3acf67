/*
 * Caches preview bitmaps in two tiers: an in-memory map and a per-user folder under local
 * application data, with files named by the SHA-256 hex of the key. TryGet checks memory, then
 * disk, and copies a disk hit into memory. GetAsync falls back to one shared download per key,
 * which fills both tiers before leaving the in-flight map. Read, decode, download and write
 * failures end as a null result or are ignored rather than thrown.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Eto.Drawing;
using MelvoVo.PluginCore.Api;

namespace LormeTor.Services;

/// <summary>
/// Side-effect-free thumbnail cache: an in-memory image map plus a small on-disk mirror with
/// single-flight downloads. Nothing here inserts objects into the document.
/// </summary>
internal sealed class ThumbnailCache
{
    private readonly RdApiClient _client;
    private readonly string _directory;
    private readonly ConcurrentDictionary<string, Bitmap> _memory = new(StringComparer.Ordinal);
    /// <summary>
    /// Racing GetOrAdd calls may each build a Lazy, but only the stored one has its Value read, and
    /// ExecutionAndPublication runs its factory once, so one DownloadAsync starts per key.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<Bitmap?>>> _inFlight = new(StringComparer.Ordinal);

    public ThumbnailCache(RdApiClient client)
    {
        _client = client;
        _directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LormeTor", "thumbnails");
    }

    public Bitmap? TryGet(string key)
    {
        if (_memory.TryGetValue(key, out var cached))
            return cached;
        try
        {
            var path = PathFor(key);
            if (!File.Exists(path))
                return null;
            var bitmap = new Bitmap(File.ReadAllBytes(path));
            _memory[key] = bitmap;
            return bitmap;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public Task<Bitmap?> GetAsync(string key, string url, CancellationToken ct = default)
    {
        var hit = TryGet(key);
        if (hit is not null)
            return Task.FromResult<Bitmap?>(hit);
        // The download is shared, so no one caller's token may cancel it for the others.
        var shared = _inFlight.GetOrAdd(key, k => new Lazy<Task<Bitmap?>>(
            () => DownloadAsync(k, url, CancellationToken.None), LazyThreadSafetyMode.ExecutionAndPublication)).Value;
        // A cancellable caller gets a continuation that ends as cancelled when its own token
        // fires, while the shared download keeps running for the others; an uncancellable caller
        // gets the shared task itself.
        return ct.CanBeCanceled
            ? shared.ContinueWith(t => t.Result, ct, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default)
            : shared;
    }

    private async Task<Bitmap?> DownloadAsync(string key, string url, CancellationToken ct)
    {
        try
        {
            var bytes = await _client.DownloadAsync(url, ct).ConfigureAwait(false);
            var bitmap = new Bitmap(bytes);
            _memory[key] = bitmap;
            Persist(key, bytes);
            return bitmap;
        }
        catch (Exception)
        {
            return null; // a missing preview must never break the caller
        }
        finally
        {
            // Removing the entry on success or failure lets a later GetAsync retry a failed
            // download, while a success is then served from _memory by TryGet.
            _inFlight.TryRemove(key, out _);
        }
    }

    private void Persist(string key, byte[] bytes)
    {
        try
        {
            Directory.CreateDirectory(_directory);
            File.WriteAllBytes(PathFor(key), bytes);
        }
        catch (Exception)
        {
            // cache write failures are non-fatal
        }
    }

    /// <summary>
    /// Hashing gives a file name of 64 lowercase hex characters, whatever characters the key
    /// contains.
    /// </summary>
    private string PathFor(string key)
    {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
        var sb = new StringBuilder(hash.Length * 2);
        foreach (var b in hash)
            sb.Append(b.ToString("x2"));
        return Path.Combine(_directory, sb.ToString() + ".img");
    }
}
