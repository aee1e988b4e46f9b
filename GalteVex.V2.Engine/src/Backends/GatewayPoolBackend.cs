/*
 * Spreads Ollama-style calls across a fixed set of AI Server workers, read from GatewayPoolConfig
 * when the backend is built. The overridden SendAsync asks Pick for an untried worker that is not
 * cooling down, following the routing strategy, and sends through the base class's SendToAsync. On
 * a transport error or a 5xx answer it moves on to another worker until the retry budget runs out.
 * Each WorkerState tracks its in-flight calls, a latency average and a consecutive-failure count
 * that opens its circuit for the cool-down. All calls share _next and _sticky.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Server;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Engine.Backends;

/// <summary>
/// Runtime <c>gateway</c>: a pool of AI Server workers behind one backend. Each call goes to a
/// worker chosen by the pool's routing strategy and fails over to the next one on a transport
/// error or a 5xx answer; a worker that fails often is left out (circuit breaker) until its
/// cool-down ends.
/// </summary>
public sealed class GatewayPoolBackend : OllamaWireBackend, IServerDiscoveryBackend
{
    private readonly GatewayPoolConfig _config;
    private readonly WorkerState[] _workers;
    /// <summary>
    /// Counter shared by round-robin and weighted picks; it is incremented atomically and read as
    /// unsigned, so wrapping past int.MaxValue still gives a non-negative index.
    /// </summary>
    private int _next;
    /// <summary>
    /// The worker that most recently answered below 500; the sticky strategy prefers it while it is
    /// open.
    /// </summary>
    private WorkerState? _sticky;

    public GatewayPoolBackend(GatewayPoolConfig config, HttpClient http, ILogger<GatewayPoolBackend> log) : base(http, log)
    {
        _config = config;
        _workers = config.Workers.Select(w => new WorkerState(w)).ToArray();
    }

    public override string RuntimeId => "gateway";
    /// <summary>
    /// A worker is open once its OpenUntilUtc has passed; a worker whose circuit never opened holds
    /// DateTime.MinValue and so counts as open.
    /// </summary>
    public bool IsAvailable => _config.Enabled && _workers.Any(w => w.OpenUntilUtc <= DateTime.UtcNow);
    public ServerPolicy? Policy => null;

    /// <summary>
    /// Only the inherited StartAsync's status messages read this, because SendAsync addresses
    /// workers directly; it names the first configured worker.
    /// </summary>
    protected override string BaseUrl => _workers.FirstOrDefault()?.Worker.BaseUrl ?? "http://127.0.0.1:0";

    protected override string WireName(ModelKey key) => key.ToString();

    protected override void Decorate(HttpRequestMessage request, string baseUrl)
    {
        // The lookup matches the exact string against each worker's configured BaseUrl, which
        // SendToAsync passes through untrimmed. An unmatched URL, or a worker without a token,
        // falls back to the pool's discovered-worker token.
        var token = _workers.FirstOrDefault(w => w.Worker.BaseUrl == baseUrl)?.Worker.BearerToken ?? _config.DiscoveredWorkerToken;
        if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    public override async Task StartAsync(CancellationToken ct)
    {
        if (!_config.Enabled || _workers.Length == 0)
        {
            SetStatus(EngineStatus.Unavailable, "The gateway pool is off or has no workers.");
            return;
        }
        // The base probe of /api/version goes through the overridden SendAsync, so it also fails
        // over between workers.
        await base.StartAsync(ct).ConfigureAwait(false);
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, bool streaming, CancellationToken ct)
    {
        var tried = new HashSet<WorkerState>();
        Exception? last = null;
        for (var attempt = 0; attempt < _config.EffectiveFailoverRetries; attempt++)
        {
            // Each attempt uses a different worker; once every worker is tried or cooling down,
            // the loop stops even if attempts remain.
            var worker = Pick(tried);
            if (worker is null) break;
            tried.Add(worker);
            Interlocked.Increment(ref worker.InFlight);
            var clock = Stopwatch.StartNew();
            try
            {
                var resp = await SendToAsync(worker.Worker.BaseUrl, method, path, body, streaming, ct).ConfigureAwait(false);
                // Any answer below 500, including 4xx, counts as success and is returned; the
                // caller owns and disposes the response.
                if ((int)resp.StatusCode < 500)
                {
                    worker.Succeeded(clock.Elapsed.TotalMilliseconds);
                    _sticky = worker;
                    return resp;
                }
                last = new HttpRequestException($"Worker {worker.Worker.Name ?? worker.Worker.Id} answered {(int)resp.StatusCode}.", null, resp.StatusCode);
                resp.Dispose();
            }
            catch (HttpRequestException ex)
            {
                last = ex;
            }
            finally
            {
                // In-flight counting covers only the send up to the returned response, not the
                // reading of a streamed body; cancellation and other exceptions skip the failure
                // count but still decrement.
                Interlocked.Decrement(ref worker.InFlight);
            }
            worker.Failed(_config);
            Log.LogInformation("Gateway worker {Worker} failed; trying another. {Message}", worker.Worker.Id, last?.Message);
        }
        // last is null only when no attempt ran, for instance when every worker is cooling down or
        // the retry count is zero.
        throw last as HttpRequestException ?? new HttpRequestException("No gateway worker is available.", last);
    }

    /// <summary>The next worker by the pool's strategy among those not yet tried and not cooling down.</summary>
    private WorkerState? Pick(HashSet<WorkerState> tried)
    {
        var now = DateTime.UtcNow;
        var open = _workers.Where(w => !tried.Contains(w) && w.OpenUntilUtc <= now).ToList();
        if (open.Count == 0) return null;
        switch (_config.EffectiveRoutingStrategy)
        {
            case "least-connections": return open.MinBy(w => w.InFlight);
            // Workers that have never succeeded keep EwmaMs at 0, so least-latency tries them
            // first.
            case "least-latency": return open.MinBy(w => w.EwmaMs);
            // If the sticky worker is unset, already tried or cooling down, this case does not
            // match and the default round-robin applies.
            case "sticky" when _sticky is not null && open.Contains(_sticky): return _sticky;
            case "weighted":
                // With weights 3 and 1 the total is 4, so tickets 0 to 2 land on the first worker
                // and ticket 3 on the second, since each weight is subtracted until the ticket
                // goes negative.
                var ticket = (int)((uint)Interlocked.Increment(ref _next) % (uint)open.Sum(w => w.Worker.EffectiveWeight));
                foreach (var w in open)
                    if ((ticket -= w.Worker.EffectiveWeight) < 0) return w;
                return open[0];
            default:
                return open[(int)((uint)Interlocked.Increment(ref _next) % open.Count)];
        }
    }

    private sealed class WorkerState(GatewayWorker worker)
    {
        public GatewayWorker Worker { get; } = worker;
        /// <summary>
        /// Public fields, so Interlocked can update InFlight by reference.
        /// </summary>
        public int InFlight;
        public double EwmaMs;
        public DateTime OpenUntilUtc;
        private int _failures;

        public void Succeeded(double ms)
        {
            _failures = 0;
            // The exponential average seeds with the first sample: 100 ms then 200 ms gives 100,
            // then 120.
            EwmaMs = EwmaMs == 0 ? ms : EwmaMs * 0.8 + ms * 0.2;
        }

        public void Failed(GatewayPoolConfig config)
        {
            // Counts consecutive failures, since Succeeded resets the count. Reaching the
            // threshold opens the circuit for the cool-down and restarts the count, so a returning
            // worker gets a full threshold again.
            if (++_failures < config.EffectiveCircuitBreakerThreshold) return;
            OpenUntilUtc = DateTime.UtcNow.AddSeconds(config.EffectiveCircuitBreakerCooldownSeconds);
            _failures = 0;
        }
    }
}
