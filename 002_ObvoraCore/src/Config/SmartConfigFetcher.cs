/*
 * Returns configuration text for a path by checking an in-memory cache, then a disk cache, then a
 * list of remote sources tried one after another. Each source keeps a health score and a
 * consecutive-failure count. These are updated after every request, and three failures in a row
 * take a source out of rotation for five minutes. Source statistics are guarded by _sourcesLock
 * and the memory cache by locking the dictionary itself. Disk access goes through
 * WithDiskLockAsync, so only one reader or writer touches the cache directory at a time.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Obvora.Core.Crypto;
using ServiceLib.Common;

namespace Obvora.Core.Config;

/// <summary>
/// 智能配置源调度器。
///
/// 实现动态优先级（健康分 0-100）、熔断器（连续 3 次失败 → 跳过 5 分钟）、
/// 基于地区的优先级以及磁盘 + 内存多级缓存。
/// </summary>
public sealed class SmartConfigFetcher
{
	/// <summary>
	/// Per-source limit enforced through a linked token; the HttpClient timeout is set 500 ms above
	/// it as a backstop.
	/// </summary>
	private const int TimeoutSingleSourceMs = 3000;
	/// <summary>
	/// Shared TTL for memory and disk entries; expired disk data is still served as a fallback when
	/// every source fails.
	/// </summary>
	private const long CacheExpireMs = 900_000; // 15 分钟

	private const string CacheDirName = "config_cache";
	private const string CacheLockFileName = "config_cache.lock";

	private const double HealthMin = 0;
	private const double HealthMax = 100;
	private const double HealthInitial = 50;
	private const double HealthDecay = 0.8;      // 失败后
	private const double HealthRecovery = 0.3;   // 未用

	private const int CircuitBreakThreshold = 3;
	private const long CircuitBreakDurationMs = 5 * 60 * 1000;

	private readonly string _cacheDir;
	private readonly HttpClient _http;
	private readonly Func<string, string, bool> _isValid;
	private readonly TimeProvider _timeProvider;

	public sealed class SourceConfig
	{
		public required string Id { get; init; }
		public required string BaseUrl { get; init; }
		public string Token { get; init; } = "";
		public bool IsGitee { get; init; }

		/// <summary>0 = worst, 100 = best; dynamically adjusted from success/failure.</summary>
		public double HealthScore { get; set; } = HealthInitial;
		public long AvgResponseTime { get; set; }          // ms
		public int ConsecutiveFailures { get; set; }
		/// <summary>
		/// Taken from Environment.TickCount64, so it is only comparable with other values from the
		/// same clock.
		/// </summary>
		public long LastFailureTime { get; set; }          // millis since boot
		public long TotalRequests { get; set; }
		public long SuccessfulRequests { get; set; }

		/// <summary>
		/// Example: 3 failures with the last at 1,000,000 ms gives a blocked source at 1,200,000
		/// ms. From 1,300,000 ms on it is eligible again, but the count stays 3 until a success, so
		/// one more failure blocks it again.
		/// </summary>
		public bool IsCircuitBroken(long now)
			=> ConsecutiveFailures >= CircuitBreakThreshold &&
			   (now - LastFailureTime) < CircuitBreakDurationMs;

		/// <summary>
		/// The token is sent as a query parameter only for sources flagged IsGitee that have a
		/// non-empty token.
		/// </summary>
		public string BuildUrl(string path)
			=> IsGitee && Token.Length > 0 ? $"{BaseUrl}{path}?access_token={Token}" : $"{BaseUrl}{path}";
	}

	/// <summary>
	/// Timestamp comes from the TimeProvider when the entry is stored. Age is how old the data
	/// already was then, such as a disk file's age, so TTL checks add the two.
	/// </summary>
	private sealed record CacheEntry(string Data, long Timestamp, string Source, TimeSpan Age = default);

	private readonly List<SourceConfig> _sources = new();
	private readonly object _sourcesLock = new();
	private readonly Dictionary<string, CacheEntry> _memoryCache = new();
	private readonly SemaphoreSlim _diskLock = new(1, 1);

	private static readonly Lazy<SmartConfigFetcher> _instance =
		new(() => new SmartConfigFetcher(AppSecrets.Instance, Utils.GetConfigPath(CacheDirName)));

	public static SmartConfigFetcher Instance => _instance.Value;

	/// <summary>
	/// _cacheDir must be assigned before RemoveLegacyCacheFiles, which resolves paths inside it.
	/// Sources with a blank URL are skipped, so the list may hold fewer than seven or none at all.
	/// </summary>
	public SmartConfigFetcher(AppSecrets secrets, string cacheDir, HttpMessageHandler? handler = null, Func<string, string, bool>? isValid = null, TimeProvider? timeProvider = null)
	{
		_cacheDir = cacheDir;
		_timeProvider = timeProvider ?? TimeProvider.System;
		RemoveLegacyCacheFiles();
		_isValid = isValid ?? RemoteConfigContentPolicy.IsValid;
		_http = handler is null ? new HttpClient() : new HttpClient(handler);
		_http.Timeout = TimeSpan.FromMilliseconds(TimeoutSingleSourceMs + 500);
		_http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("v2rayNG", ProductInfo.VersionName));
		_http.DefaultRequestHeaders.ConnectionClose = true;

		// 源 URL / token 的运行时初始化顺序不变。
		AddSource("gitee1", secrets.Gitee1, secrets.GiteeToken1, isGitee: true, health: 90);
		AddSource("gitee2", secrets.Gitee2, secrets.GiteeToken2, isGitee: true, health: 90);
		AddSource("gitee3", secrets.Gitee3, secrets.GiteeToken3, isGitee: true, health: 90);
		AddSource("cdn", secrets.Cdn, health: 80);
		AddSource("jsdelivr", secrets.Jsdelivr, health: 80);
		AddSource("github", secrets.Github, health: 60);
		AddSource("api", secrets.Api);
	}

	private void AddSource(string id, string baseUrl, string token = "", bool isGitee = false, double health = HealthInitial)
	{
		if (!string.IsNullOrWhiteSpace(baseUrl))
		{
			_sources.Add(new SourceConfig
			{
				Id = id,
				BaseUrl = baseUrl.Trim(),
				Token = token.Trim(),
				IsGitee = isGitee,
				HealthScore = health,
			});
		}
	}

	/// <summary>
	/// The returned list is a copy, but its SourceConfig objects are the same instances the fetcher
	/// keeps updating.
	/// </summary>
	public IReadOnlyList<SourceConfig> Sources { get { lock (_sourcesLock) return _sources.ToList(); } }

	/// <summary>Fetches a config blob. Local-first: tries memory cache, then disk cache,
	/// then the network. Only stale or missing local data triggers a remote request.</summary>
	public async Task<string> FetchAsync(string path, bool isChinese, bool forceRefresh = false, CancellationToken ct = default)
	{
		var started = Environment.TickCount64;
		// forceRefresh skips both caches, and if the network then fails it returns "" rather than
		// stale data.
		if (!forceRefresh)
		{
			var memoryCached = GetFromMemoryCache(path);
			if (memoryCached is not null)
				return memoryCached;

			var diskCached = await GetFromDiskCacheAsync(path, allowExpired: false);
			if (diskCached is not null)
			{
				PutToMemoryCache(path, diskCached);
				return diskCached.Data;
			}
		}

		var result = "";
		try
		{
			result = await FetchFromNetworkAsync(path, isChinese, ct);
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception ex)
		{
			Logging.SaveLog("Obvora.SmartConfigFetcher", ex);
		}

		if (result.Length > 0)
		{
			Logging.SaveLog($"Obvora: fetched {LogLabel(path)} ({result.Length} chars, {Environment.TickCount64 - started} ms)");
			PutToMemoryCache(path, result);
			await PutToDiskCacheAsync(path, result);
			return result;
		}

		Logging.SaveLog("Obvora: all sources failed for " + LogLabel(path));
		if (forceRefresh)
			return "";
		// 镜像 Android `fr != null && !fr.isEmpty()` — 缓存返回 null 与 "" 应对调用方相同。
		return (await GetFromDiskCacheAsync(path, allowExpired: true))?.Data ?? "";
	}

	private async Task<string> FetchFromNetworkAsync(string path, bool isChinese, CancellationToken ct)
	{
		List<SourceConfig> available;
		lock (_sourcesLock)
		{
			var now = Environment.TickCount64;
			// Which sources are eligible and how they are ordered are decided by
			// ConfigSourceOrderPolicy, with isChinese and the IsGitee flag as inputs.
			var eligible = ConfigSourceOrderPolicy.Eligible(_sources, isChinese, static source => source.IsGitee);
			var usable = eligible.Where(s => !s.IsCircuitBroken(now)).ToList();
			// When every eligible source is blocked, failure counts are reset so all of them are
			// tried again instead of returning nothing.
			if (usable.Count == 0 && eligible.Count > 0)
			{
				Logging.SaveLog("Obvora: all sources circuit broken; reset and retry");
				foreach (var s in eligible) s.ConsecutiveFailures = 0;
				usable = eligible;
			}
			available = ConfigSourceOrderPolicy.Order(usable, isChinese, static source => source.IsGitee);
		}

		if (available.Count == 0)
		{
			Logging.SaveLog("Obvora: no configured sources available");
			return "";
		}

		// Sources are tried sequentially, and the first non-empty valid body wins.
		foreach (var source in available)
		{
			var result = await FetchSingleSourceAsync(source, path, ct);
			if (result.Length > 0) return result;
		}
		return "";
	}

	private async Task<string> FetchSingleSourceAsync(SourceConfig source, string path, CancellationToken ct)
	{
		var started = Environment.TickCount64;
		lock (_sourcesLock) { source.TotalRequests++; }
		# pragma warning disable S2930 // 超时由调用方控制的 ct 衍生，using 有意包裹 await 以保持 CTS 生命周期。
		try
		{
			// A per-source timeout cancels this linked token; the resulting exception does not
			// match the caller-cancellation filter, so it is recorded as a failure of this source.
			using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
			timeout.CancelAfter(TimeoutSingleSourceMs);
			using var response = await _http.GetAsync(source.BuildUrl(path), HttpCompletionOption.ResponseContentRead, timeout.Token);
			var body = await response.Content.ReadAsStringAsync(timeout.Token);
			var responseMs = Environment.TickCount64 - started;

			// A 2xx status alone is not enough; the body must also pass the path-specific
			// validator.
			if (response.IsSuccessStatusCode && _isValid(path, body))
			{
				lock (_sourcesLock)
				{
					source.SuccessfulRequests++;
					source.ConsecutiveFailures = 0;
					// Averages the previous value with the new one. For example, 400 ms and then
					// 200 ms gives 300 ms.
					source.AvgResponseTime = source.AvgResponseTime == 0
						? responseMs
						: (source.AvgResponseTime + responseMs) / 2;
					// For example, 72 × 1.3 = 93.6, while 80 × 1.3 = 104 is capped at 100.
					source.HealthScore = Math.Min(HealthMax, source.HealthScore * 1.3);
				}
				return body;
			}
			HandleFailure(source, $"invalid content ({(int)response.StatusCode}, {body.Length} chars)");
			return "";
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception ex)
		{
			HandleFailure(source, ex.GetType().Name);
			return "";
		}
		# pragma warning restore S2930
	}

	private void HandleFailure(SourceConfig source, string reason)
	{
		lock (_sourcesLock)
		{
			source.ConsecutiveFailures++;
			source.LastFailureTime = Environment.TickCount64;
			// For example, 90 drops to 72 after one failure and to 57.6 after two.
			source.HealthScore = Math.Max(HealthMin, source.HealthScore * HealthDecay);
			Logging.SaveLog($"Obvora: source #{_sources.IndexOf(source) + 1} failed: {reason} (health={source.HealthScore:F1}, failures={source.ConsecutiveFailures})");
		}
	}

	private string? GetFromMemoryCache(string path)
	{
		lock (_memoryCache)
		{
			if (_memoryCache.TryGetValue(path, out var e))
			{
				// 镜像 Android `e.age + elapsedRealtime - e.timestamp < expireWhileUse` — 年龄 + 运行时间
				// 流逝，以便条目在实际"自缓存以来的时间"达到 15 分钟 TTL 时过期。
				if (e.Age + _timeProvider.GetElapsedTime(e.Timestamp) < TimeSpan.FromMilliseconds(CacheExpireMs) && _isValid(path, e.Data))
					return e.Data;
				_memoryCache.Remove(path);
			}
			return null;
		}
	}

	private void PutToMemoryCache(string path, string data, string source = "network") =>
		PutToMemoryCache(path, new CacheEntry(data, _timeProvider.GetTimestamp(), source));

	private void PutToMemoryCache(string path, CacheEntry entry)
	{
		lock (_memoryCache) _memoryCache[path] = entry;
	}

	/// <summary>
	/// Keeps raw paths out of the log.
	/// </summary>
	private static string LogLabel(string path) => path is "sfa.cfg"
		? "app configuration"
		: "server list";

	private string CacheFile(string path)
	{
		// The file name is the first 20 characters of the Base64Url SHA-256 of "cache\n" plus the
		// path, so any path maps to a fixed-length name.
		var h = Base64Url.Sha256("cache\n" + path)[..20];
		return Path.Combine(_cacheDir, h + ".bin");
	}

	private void RemoveLegacyCacheFiles()
	{
		try
		{
			if (!Directory.Exists(_cacheDir)) return;
			// Renames older plain-named files to their hashed names, so existing data survives
			// under the new scheme.
			foreach (var legacyPath in new[] { "zh", "en", "es", "de", "fr", "ja", "pt", "ru" }.Select(l => "ecfg6_" + l).Append("ecfg6"))
			{
				var legacy = Path.Combine(_cacheDir, legacyPath.Replace('/', '_'));
				if (File.Exists(legacy)) File.Move(legacy, CacheFile(legacyPath), overwrite: true);
			}
			// Any cached copy for this path is discarded at startup.
			File.Delete(CacheFile("sfa.cfg"));
			foreach (var f in Directory.GetFiles(_cacheDir))
			{
				var name = Path.GetFileName(f);
				// Deletes everything except the lock file and .bin files, including leftover .tmp
				// files.
				if (name != CacheLockFileName && !name.EndsWith(".bin", StringComparison.Ordinal))
					File.Delete(f);
			}
		}
		catch (Exception ex) { Logging.SaveLog("Obvora.SmartConfigFetcher.legacyCache", ex); }
	}

	private async Task<CacheEntry?> GetFromDiskCacheAsync(string path, bool allowExpired)
	{
		try
		{
			return await WithDiskLockAsync(() =>
			{
				var f = CacheFile(path);
				if (!File.Exists(f)) return null;
			var raw = File.ReadAllText(f, Encoding.UTF8);
			var readAt = _timeProvider.GetTimestamp();
			var age = _timeProvider.GetUtcNow() - File.GetLastWriteTimeUtc(f);
			// Clamps negative ages caused by the clock moving backwards or a future write time.
			if (age < TimeSpan.Zero) age = TimeSpan.Zero;
			if (!allowExpired && age >= TimeSpan.FromMilliseconds(CacheExpireMs)) return null;
			if (_isValid(path, raw))
				return new CacheEntry(raw, readAt, "disk", age);
			// Invalid content is deleted so it is not validated again on every read.
			File.Delete(f);
			return null;
		});
		}
		catch (Exception ex) { Logging.SaveLog("Obvora.SmartConfigFetcher.disk", ex); return null; }
	}

	private async Task PutToDiskCacheAsync(string path, string data)
	{
		try
		{
			await WithDiskLockAsync(() =>
			{
				Directory.CreateDirectory(_cacheDir);
				var dest = CacheFile(path);
				var tmp = dest + ".tmp";
				// Writing to a temporary file and then moving it means readers never see a partly
				// written cache file. The output is UTF-8 without a BOM.
				File.WriteAllText(tmp, data, new UTF8Encoding(false));
				File.Move(tmp, dest, overwrite: true);
				return true;
			});
		}
		catch (Exception ex) { Logging.SaveLog("Obvora.SmartConfigFetcher.disk", ex); }
	}

	private async Task<T> WithDiskLockAsync<T>(Func<T> action)
	{
		// The semaphore serialises access within this process; the exclusive lock file below does
		// the same across processes.
		await _diskLock.WaitAsync();
		try
		{
			Directory.CreateDirectory(_cacheDir);
			// FileShare.None makes this open throw while another handle holds the file. The disk
			// get and put methods log that and treat it as a miss or a skipped write.
			using var fileLock = new FileStream(Path.Combine(_cacheDir, CacheLockFileName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
			return action();
		}
		finally
		{
			_diskLock.Release();
		}
	}

	public async Task ClearCacheAsync()
	{
		lock (_memoryCache) _memoryCache.Clear();
		await WithDiskLockAsync(() =>
		{
			// Removes every cached file but keeps the lock file, which may be open by the current
			// holder.
			foreach (var f in Directory.EnumerateFiles(_cacheDir).Where(f => !f.EndsWith(CacheLockFileName)))
				File.Delete(f);
			return true;
		});
	}
}
