/*
 * Keeps one request id per distinct wallet operation on disk, so that a repeated submission reuses
 * the same id. BeginAsync hashes the endpoint, user, operation and normalized input into a file
 * name. It then reads the GUID stored in that file, or writes a new one, and adds the path to a
 * process-wide running set. The caller sends RequestId, calls ConfirmAsync to delete the file once
 * the outcome is settled, and disposes the Attempt to clear the running mark. A second BeginAsync
 * for the same key before that Dispose throws.
 */
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Shared;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuadaLio.Infrastructure.Wallet;

public sealed class PendingPaymentStore
{
    private readonly string _directory;
    public PendingPaymentStore(string? directory = null) => _directory = Path.GetFullPath(directory
        ?? Path.Combine(AppRuntimePaths.AppDataDirectory, "pending-wallet-requests"));
    public Task<Attempt> BeginAsync(LoginSession session, string operation, JsonObject input, CancellationToken cancellationToken)
    {
        // The key uses the first non-blank of BootstrapEntryUrl, BootstrapApiBaseUrl and
        // ApiBaseUrl.
        var endpoint = !string.IsNullOrWhiteSpace(session.BootstrapEntryUrl) ? session.BootstrapEntryUrl! : !string.IsNullOrWhiteSpace(session.BootstrapApiBaseUrl) ? session.BootstrapApiBaseUrl! : session.ApiBaseUrl;
        if (string.IsNullOrWhiteSpace(session.UserId) || string.IsNullOrWhiteSpace(endpoint)) throw new ApiRequestException("登录状态已失效，请重新登录");
        var normalized = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // The key skips pay_password and client_request_id. Amounts are rewritten with G29, so
        // "10.50" and "10.5" both become "10.5" and hash the same. The sorted dictionary makes the
        // hash independent of input key order.
        foreach (var item in input) { if (item.Key is "pay_password" or "client_request_id") continue; var value = item.Value?.ToString().Trim() ?? string.Empty; if (item.Key is "amount" or "total_amount" && decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var d)) value = d.ToString("G29", CultureInfo.InvariantCulture); normalized[item.Key] = value; }
        var key = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { endpoint, user = session.UserId, operation, input = normalized })));
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = Path.Combine(_directory, key + ".dat");
            lock (Sync)
            {
                if (Running.Contains(path)) throw new ApiRequestException("该笔操作正在提交，请稍候");
                var requestId = File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
                // A file that holds anything other than a GUID stops the attempt rather than being
                // overwritten.
                if (File.Exists(path) && !Guid.TryParse(requestId, out _)) throw new ApiRequestException("本地交易状态异常，请先核对钱包账单");
                if (requestId.Length == 0)
                {
                    // The id is written to a unique temp file and then moved into place, so the
                    // file at the key path only appears once it holds the full id.
                    requestId = Guid.NewGuid().ToString("N"); Directory.CreateDirectory(_directory); var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(Encoding.UTF8.GetBytes(requestId)); stream.Flush(true); }
                        // If another writer placed the file first, its id is used instead of the
                        // new one.
                        try { File.Move(temp, path); } catch (IOException) when (File.Exists(path)) { requestId = File.ReadAllText(path).Trim(); if (!Guid.TryParse(requestId, out _)) throw new ApiRequestException("本地交易状态异常，请先核对钱包账单"); }
                    }
                    finally { if (File.Exists(temp)) File.Delete(temp); }
                }
                Running.Add(path);
                return new Attempt(path, requestId);
            }
        }, cancellationToken);
    }
    private static readonly object Sync = new();
    private static readonly HashSet<string> Running = new(StringComparer.Ordinal);
    public sealed class Attempt : IDisposable
    {
        private readonly string _path; private bool _disposed; public string RequestId { get; }
        internal Attempt(string path, string requestId) { _path = path; RequestId = requestId; }
        /// <summary>
        /// Deleting the file makes the next matching BeginAsync create a fresh id. This throws once
        /// the attempt is disposed.
        /// </summary>
        public Task ConfirmAsync() => Task.Run(() => { lock (Sync) { if (_disposed) throw new InvalidOperationException("Payment attempt already released"); File.Delete(_path); } });
        public void Dispose() { lock (Sync) { if (_disposed) return; _disposed = true; Running.Remove(_path); } }
    }
}
