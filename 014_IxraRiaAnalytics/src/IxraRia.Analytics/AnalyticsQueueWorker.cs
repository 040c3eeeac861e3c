using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using IxraRia.Common.Logging;

namespace IxraRia.Analytics;

/// <summary>
/// Collects the events and sends them in batches: every
/// <see cref="AnalyticsServicePolicy.SendInterval"/>, or as soon as
/// <see cref="AnalyticsClientOptions.MaxBatchSize"/> events wait. A batch that
/// fails for a reason worth retrying is sent again after each of the
/// <see cref="AnalyticsServicePolicy.RetryDelays"/>, then dropped. Every batch is
/// recorded in the analytics log; it is posted only when an endpoint is set.
/// </summary>
public sealed class AnalyticsQueueWorker : IAnalyticsEventQueue, IDisposable {
  private readonly AnalyticsClientOptions _options;
  private readonly AnalyticsServicePolicy _policy;
  private readonly ILogger _logger;
  private readonly HttpClient? _httpClient;
  private readonly object _pendingLock = new();
  private readonly SemaphoreSlim _sendLock = new(1, 1);
  private readonly CancellationTokenSource _stopping = new();
  private readonly Task _loop;
  private List<AnalyticsData> _pending = [];
  private int _finalized;

  public AnalyticsQueueWorker(AnalyticsClientOptions options, string userAgent,
                              AnalyticsServicePolicy policy, ILogger logger) {
    _options = options;
    _policy = policy.Normalize();
    _logger = logger;

    if (options.Endpoint != null) {
      _httpClient = new HttpClient { Timeout = options.RequestTimeout };
      _httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd(userAgent);
    }

    CancellationToken stopping = _stopping.Token;
    _loop = Task.Run(() => RunAsync(stopping));
  }

  public async Task EnqueueAndFlushIfFullAsync(AnalyticsData data) {
    if (Volatile.Read(ref _finalized) == 1) {
      _logger.Warn("Analytics is finalized; event dropped", data.EventName);
      return;
    }

    bool isFull;
    lock (_pendingLock) {
      _pending.Add(data);
      isFull = _pending.Count >= _options.MaxBatchSize;
    }

    if (isFull)
      await FlushAsync(_stopping.Token).ConfigureAwait(false);
  }

  /// <summary>
  /// Sends the batch once, ahead of the queue.
  /// </summary>
  public async Task SendImmediatelyAsync(AnalyticsBatch batch,
                                         CancellationToken cancellationToken) {
    SendResult result = await SendAsync(batch, cancellationToken).ConfigureAwait(false);
    if (!result.IsSuccess)
      _logger.Warn("Analytics batch was not accepted", result.StatusCode, batch.Events.Count);
  }

  /// <summary>
  /// Stops the schedule and sends what is still waiting, once, without retries.
  /// </summary>
  public async Task FinalizeAsync() {
    if (Interlocked.Exchange(ref _finalized, 1) == 1)
      return;

    _stopping.Cancel();
    await _loop.ConfigureAwait(false);

    await _sendLock.WaitAsync().ConfigureAwait(false);
    try {
      AnalyticsBatch? batch = TakePending();
      if (batch != null)
        await SendImmediatelyAsync(batch, CancellationToken.None).ConfigureAwait(false);
    } finally {
      _sendLock.Release();
    }

    _logger.Info("Analytics finalized");
  }

  public void Dispose() {
    _stopping.Cancel();
    _httpClient?.Dispose();
  }

  private async Task RunAsync(CancellationToken stopping) {
    using PeriodicTimer timer = new(_policy.SendInterval);
    try {
      while (await timer.WaitForNextTickAsync(stopping).ConfigureAwait(false))
        await FlushAsync(stopping).ConfigureAwait(false);
    } catch (OperationCanceledException) {
    } catch (Exception ex) {
      _logger.Error(ex, "Analytics send loop stopped");
    }
  }

  private async Task FlushAsync(CancellationToken stopping) {
    try {
      await _sendLock.WaitAsync(stopping).ConfigureAwait(false);
    } catch (OperationCanceledException) {
      return; // What is waiting is sent by FinalizeAsync.
    }

    try {
      AnalyticsBatch? batch = TakePending();
      if (batch != null)
        await SendWithRetriesAsync(batch, stopping).ConfigureAwait(false);
    } finally {
      _sendLock.Release();
    }
  }

  private async Task SendWithRetriesAsync(AnalyticsBatch batch,
                                          CancellationToken stopping) {
    for (int attempt = 0; ; attempt++) {
      SendResult result;
      try {
        result = await SendAsync(batch, stopping).ConfigureAwait(false);
      } catch (OperationCanceledException) when (stopping.IsCancellationRequested) {
        Requeue(batch);
        return;
      }

      if (result.IsSuccess)
        return;

      if (!result.IsRetryable || attempt >= _policy.RetryDelays.Count) {
        _logger.Warn("Analytics batch dropped", result.StatusCode, batch.Events.Count, attempt + 1);
        return;
      }

      TimeSpan delay = _policy.RetryDelays[attempt];
      _logger.Info("Analytics batch will be sent again", result.StatusCode, delay);
      try {
        await Task.Delay(delay, stopping).ConfigureAwait(false);
      } catch (OperationCanceledException) {
        Requeue(batch);
        return;
      }
    }
  }

  private async Task<SendResult> SendAsync(AnalyticsBatch batch,
                                           CancellationToken cancellationToken) {
    string json = JsonConvert.SerializeObject(new {
      events = batch.Events.Select(e => new {
        name = e.EventName,
        timestamp = e.Timestamp,
        @params = e.Parameters
      })
    });
    _logger.Info("Analytics batch", batch.Events.Count, json);

    if (_httpClient == null)
      return SendResult.FromStatusCode(System.Net.HttpStatusCode.NoContent);

    try {
      using StringContent content = new(json, Encoding.UTF8, "application/json");
      using HttpResponseMessage response = await _httpClient
          .PostAsync(_options.Endpoint, content, cancellationToken)
          .ConfigureAwait(false);
      return SendResult.FromStatusCode(response.StatusCode);
    } catch (Exception ex) when (ex is HttpRequestException
                                 || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)) {
      _logger.Warn(ex, "Analytics endpoint not reached", _options.Endpoint);
      return new SendResult(default, false, true);
    }
  }

  private AnalyticsBatch? TakePending() {
    List<AnalyticsData> taken;
    lock (_pendingLock) {
      if (_pending.Count == 0)
        return null;
      taken = _pending;
      _pending = [];
    }

    return new AnalyticsBatch(taken);
  }

  private void Requeue(AnalyticsBatch batch) {
    lock (_pendingLock)
      _pending.InsertRange(0, batch.Events);
  }
}
