/*
 * Publishes CAP messages for both the project's and CAP's publisher interfaces, with immediate,
 * delayed and Target-based overloads that all end in PublishInternalAsync. That method normalises
 * the name and fills headers with the namespace, message id, caller credentials, correlation, type
 * and send time. It then wraps them in a Message and either hands it straight to the dispatcher
 * when it names a queue, or stores it first, optionally inside the ambient transaction, before
 * dispatching or scheduling it. The ambient transaction sits in a per-instance AsyncLocal holder,
 * and diagnostic events bracket the store step.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Furion;
using System.Text.Json;
using System.Security.Claims;
using Microsoft.Net.Http.Headers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using DotNetCore.CAP;
using DotNetCore.CAP.Messages;
using System.Text.Encodings.Web;
using DotNetCore.CAP.Diagnostics;
using DotNetCore.CAP.Transport;
using DotNetCore.CAP.Persistence;
using DotNetCore.CAP.Serialization;
using DotNetCore.CAP.Internal;


namespace RenneVik.CAP;

/// <inheritdoc cref="ICapPublisher"/>
public class CapPublisher : ICapPublisher, DotNetCore.CAP.ICapPublisher
{
    private readonly CapOptions _capOptions;
    private readonly ISnowflakeId _snowflakeId;
    private readonly IDispatcher _dispatcher;
    private readonly IDataStorage _storage;
    /// <summary>
    /// Since the container shares a single publisher instance, the AsyncLocal keeps each
    /// asynchronous flow's transaction apart.
    /// </summary>
    private readonly AsyncLocal<CapTransactionHolder> _asyncLocal;

    /// <summary>
    /// Init ctor
    /// </summary>
    /// <param name="service"></param>
    public CapPublisher(IServiceProvider service)
    {
        // Dependencies are resolved once here; the provider itself is also exposed through
        // ServiceProvider.
        ServiceProvider = service;
        _dispatcher = service.GetRequiredService<IDispatcher>();
        _storage = service.GetRequiredService<IDataStorage>();
        _capOptions = service.GetRequiredService<IOptions<CapOptions>>().Value;
        _snowflakeId = service.GetRequiredService<ISnowflakeId>();
        _asyncLocal = new AsyncLocal<CapTransactionHolder>();
    }

    /// <summary>
    /// 服务提供者
    /// </summary>
    public IServiceProvider ServiceProvider { get; }

    /// <inheritdoc/>
    public ICapTransaction? Transaction
    {
        get { return _asyncLocal.Value?.Transaction; }
        set
        {
            // A holder is created only when the current flow has none; later assignments change
            // the Transaction on that same holder instead of replacing the AsyncLocal value.
            _asyncLocal.Value ??= new CapTransactionHolder();
            _asyncLocal.Value.Transaction = value;
        }
    }

    /// <summary>
    /// <para><see cref="CapPublisher"/></para>
    /// </summary>
    /// <param name="name">消息名称 推荐格式 topic.entity.action</param>
    /// <param name="value">消息</param>
    /// <param name="headers">headers</param>
    /// <param name="cancellationToken">测试取消标志</param>
    public async Task PublishAsync<T>(string name, T value, IDictionary<string, string> headers, CancellationToken cancellationToken = default)
    {
        await PublishInternalAsync(name, value, headers, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// <para><see cref="CapPublisher"/></para>
    /// </summary>
    /// <param name="name">消息名称 推荐格式 topic.entity.action</param>
    /// <param name="value">消息</param>
    /// <param name="callbackName">回调消息名称，如果不是超时的消息，将会显示在 headers 的 `CapCallbackName` 属性中。</param>
    /// <param name="cancellationToken">测试取消标志</param>
    public async Task PublishAsync<T>(string name, T value, string callbackName = null!, CancellationToken cancellationToken = default)
    {
        // The callback entry is added even when callbackName is null, and this dictionary uses the
        // default case-sensitive key comparer.
        IDictionary<string, string> headers = new Dictionary<string, string> { { Headers.CallbackName, callbackName } };
        await PublishAsync(name, value, headers, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// <para><see cref="CapPublisher"/></para>
    /// </summary>
    /// <param name="delayTime">延迟时间</param>
    /// <param name="name">消息名称 推荐格式 topic.entity.action</param>
    /// <param name="value">消息</param>
    /// <param name="headers">headers</param>
    /// <param name="cancellationToken">测试取消标志</param>
    public async Task PublishDelayAsync<T>(TimeSpan delayTime, string name, T value, IDictionary<string, string> headers, CancellationToken cancellationToken = default)
    {
        // Zero or negative delays are rejected here, whereas the overloads that take a TimeSpan
        // delay route such values to an immediate publish instead.
        if (delayTime <= TimeSpan.Zero)
        {
            throw new ArgumentException("延迟时间必须大于0", nameof(delayTime));
        }
        await PublishInternalAsync(name, value, headers, delayTime, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// <para><see cref="CapPublisher"/></para>
    /// </summary>
    /// <param name="delayTime">延迟时间</param>
    /// <param name="name">消息名称 推荐格式 topic.entity.action</param>
    /// <param name="value">消息</param>
    /// <param name="callbackName">回调消息名称，如果不是超时的消息，将会显示在 headers 的 `CapCallbackName` 属性中。</param>
    /// <param name="cancellationToken">测试取消标志</param>
    public async Task PublishDelayAsync<T>(TimeSpan delayTime, string name, T value, string callbackName = null!, CancellationToken cancellationToken = default)
    {
        IDictionary<string, string> headers = new Dictionary<string, string> { { Headers.CallbackName, callbackName } };
        await PublishDelayAsync(delayTime, name, value, headers, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// <para><see cref="CapPublisher"/></para>
    /// </summary>
    /// <param name="name">消息名称 推荐格式 topic.entity.action</param>
    /// <param name="value">消息</param>
    /// <param name="callbackName">回调消息名称，如果不是超时的消息，将会显示在 headers 的 `CapCallbackName` 属性中。</param>
    public void Publish<T>(string name, T value, string callbackName = null!)
    {
        // Blocks the caller until the asynchronous publish finishes; GetResult rethrows the
        // original exception rather than an AggregateException.
        PublishAsync(name, value, callbackName).ConfigureAwait(false).GetAwaiter().GetResult();
    }

    /// <summary>
    /// <para><see cref="CapPublisher"/></para>
    /// </summary>
    /// <param name="name">消息名称 推荐格式 topic.entity.action</param>
    /// <param name="value">消息</param>
    /// <param name="headers">RabbitMQ headers</param>
    public void Publish<T>(string name, T value, IDictionary<string, string> headers)
    {
        PublishAsync(name, value, headers).ConfigureAwait(false).GetAwaiter().GetResult();
    }

    /// <summary>
    /// <para><see cref="CapPublisher"/></para>
    /// </summary>
    /// <param name="delayTime">延迟时间</param>
    /// <param name="name">消息名称 推荐格式 topic.entity.action</param>
    /// <param name="value">消息</param>
    /// <param name="headers">headers</param>
    public void PublishDelay<T>(TimeSpan delayTime, string name, T value, IDictionary<string, string> headers)
    {
        // Blocking form of PublishDelayAsync, so a zero or negative delay throws the same
        // ArgumentException.
        PublishDelayAsync(delayTime, name, value, headers).ConfigureAwait(false).GetAwaiter().GetResult();
    }

    /// <summary>
    /// <para><see cref="CapPublisher"/></para>
    /// </summary>
    /// <param name="delayTime">延迟时间</param>
    /// <param name="name">消息名称 推荐格式 topic.entity.action</param>
    /// <param name="value">消息</param>
    /// <param name="callbackName">回调消息名称，如果不是超时的消息，将会显示在 headers 的 `CapCallbackName` 属性中。</param>
    public void PublishDelay<T>(TimeSpan delayTime, string name, T value, string callbackName = null!)
    {
        PublishDelayAsync(delayTime, name, value, callbackName).ConfigureAwait(false).GetAwaiter().GetResult();
    }

    /// <summary>
    /// PublishAsync
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="name"></param>
    /// <param name="contentObj"></param>
    /// <param name="delay"></param>
    /// <param name="headers"></param>
    /// <param name="callbackName"></param>
    /// <param name="cancellationToken"></param>
    public Task PublishAsync<T>(string name, T contentObj, TimeSpan delay, IDictionary<string, string>? headers = null, string callbackName = null!, CancellationToken cancellationToken = default)
    {
        // Merges a non-blank, trimmed callbackName into headers, which may still be null
        // afterwards; PublishInternalAsync then supplies an empty case-insensitive dictionary.
        headers = GetHeaders(headers, callbackName);
        // Example: a delay of 0 publishes at once, while a delay of 00:00:30 schedules the message
        // thirty seconds ahead.
        return delay <= TimeSpan.Zero ? this.PublishAsync(name, value: contentObj, headers: headers, cancellationToken) : this.PublishDelayAsync(delay, name, contentObj, headers: headers, cancellationToken);
    }

    /// <summary>
    /// PublishAsync
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="name"></param>
    /// <param name="contentObj"></param>
    /// <param name="delay"></param>
    /// <param name="headers"></param>
    /// <param name="callbackName"></param>
    public void Publish<T>(string name, T contentObj, TimeSpan delay, IDictionary<string, string>? headers = null, string callbackName = null!)
    {
        headers = GetHeaders(headers, callbackName);
        if (delay <= TimeSpan.Zero)
        {
            // Same split as the asynchronous overload: a zero or negative delay publishes
            // immediately, and any positive delay is scheduled.
            Publish(name, contentObj, headers);
        }
        else
        {
            PublishDelay(delay, name, contentObj, headers);
        }
    }

    /// <summary>
    /// PublishAsync
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="target"></param>
    /// <param name="contentObj"></param>
    /// <param name="callbackName"></param>
    /// <param name="cancellationToken"></param>
    public Task PublishAsync<T>(Target target, T contentObj, string callbackName = null!, CancellationToken cancellationToken = default)
    {
        // TimeSpan.Zero makes the Target overload publish immediately.
        return this.PublishAsync(target, contentObj, TimeSpan.Zero, callbackName, cancellationToken);
    }

    /// <summary>
    /// PublishAsync
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="target"></param>
    /// <param name="contentObj"></param>
    /// <param name="callbackName"></param>
    public void Publish<T>(Target target, T contentObj, string callbackName = null!)
    {
        this.Publish(target, contentObj, TimeSpan.Zero, callbackName);
    }

    /// <summary>
    /// PublishAsync
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="target"></param>
    /// <param name="contentObj"></param>
    /// <param name="delay"></param>
    /// <param name="callbackName"></param>
    /// <param name="cancellationToken"></param>
    public Task PublishAsync<T>(Target target, T contentObj, TimeSpan delay, string? callbackName = null, CancellationToken cancellationToken = default)
    {
        // The topic name is target.ToString(), and the queue, when set, travels in the
        // cap-msg-queue header.
        var headers = GetHeaders(target);
        return this.PublishAsync(target.ToString(), contentObj, delay, headers, callbackName, cancellationToken);
    }

    /// <summary>
    /// PublishAsync
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="target"></param>
    /// <param name="contentObj"></param>
    /// <param name="delay"></param>
    /// <param name="callbackName"></param>
    public void Publish<T>(Target target, T contentObj, TimeSpan delay, string callbackName = null!)
    {
        var headers = GetHeaders(target);
        this.Publish(target.ToString(), contentObj, delay, headers, callbackName);
    }

    private async Task PublishInternalAsync<T>(string name, T value, IDictionary<string, string> headers, TimeSpan? delayTime = null, CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace name fails before any header is touched.
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentNullException(nameof(name));
        }
        // Callers' dictionaries are modified in place; only a missing one is replaced by a new
        // case-insensitive dictionary.
        headers ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        //消息命名空间
        var nameArr = name.Trim().Split(new char[] { '@', '＠' }, StringSplitOptions.RemoveEmptyEntries);
        name = nameArr[0].Trim();
        // Both the ASCII and the full-width at sign separate a namespace from the name:
        // "order@created" gives the name "created" and the cap-msg-ns header "order". With more
        // than one separator, parts after the second are ignored; without one, the whole trimmed
        // string is the name.
        if (nameArr.Length > 1)
        {
            var ns = nameArr[0].Trim();
            name = nameArr[1].Trim();
            if (headers.ContainsKey("cap-msg-ns"))
            {
                // Any caller-supplied namespace header is overwritten by the one parsed from the
                // name.
                headers["cap-msg-ns"] = ns;
            }
            else
            {
                headers.TryAdd("cap-msg-ns", ns);
            }
        }

        if (!string.IsNullOrWhiteSpace(_capOptions.TopicNamePrefix))
        {
            // Prefixing happens after the namespace is removed: prefix "prod" with "order@created"
            // produces the topic "prod.created".
            name = $"{_capOptions.TopicNamePrefix}.{name}";
        }

        //当前消息Id
        if (!headers.ContainsKey(Headers.MessageId))
        {
            // A caller-supplied message id is kept; otherwise a new snowflake id is used, and it
            // also seeds the correlation id further down.
            var messageId = _snowflakeId.NextId().ToString();
            headers.Add(Headers.MessageId, messageId);
        }

        //当前登录身份
        var httpContext = App.HttpContext;
        // Credentials are forwarded only for an authenticated user whose request carries an
        // Authorization header; when no HTTP context is available, nothing is added.
        if (httpContext is { User.Identity.IsAuthenticated: true } && httpContext.Request.Headers.TryGetValue(HeaderNames.Authorization, out var authorization))
        {
            if (headers.ContainsKey("cap-msg-auth"))
            {
                headers["cap-msg-auth"] = authorization;
            }
            else
            {
                headers.TryAdd("cap-msg-auth", authorization);
            }

            // An identity that is not a ClaimsIdentity skips the user id but still keeps the
            // forwarded Authorization value.
            var identity = httpContext.User.Identity as ClaimsIdentity;
            if (identity != null)
            {
                // The NameIdentifier claim is converted with ToLong; a missing claim yields 0, and
                // only positive ids are written to cap-msg-userid.
                var uid = identity.FindFirst(ClaimTypes.NameIdentifier)?.Value.ToLong() ?? 0;
                if (uid > 0)
                {
                    if (headers.ContainsKey("cap-msg-userid"))
                    {
                        headers["cap-msg-userid"] = uid.ToString();
                    }
                    else
                    {
                        headers.TryAdd("cap-msg-userid", uid.ToString());
                    }
                }
            }
        }

        //CorrelationId
        if (!headers.ContainsKey(Headers.CorrelationId))
        {
            // The subscribe context is looked up from the application's services; if it is absent,
            // both correlation values fall back as if no id were present.
            ISubscribeContext subscribeContext = App.GetService<ISubscribeContext>();
            var correlationId = subscribeContext?.GetCorrelationId();
            var correlationSequence = subscribeContext?.GetCorrelationSequence() ?? 0;
            // Example: a context reporting id "42" with sequence 2 yields CorrelationId "42" and
            // sequence 3; with no id, the message's own id is used with sequence 0.
            if (!string.IsNullOrWhiteSpace(correlationId))
            {
                correlationSequence++;
            }
            else
            {
                correlationId = headers[Headers.MessageId];
                correlationSequence = 0;
            }
            headers.Add(Headers.CorrelationId, correlationId);
            headers.Add(Headers.CorrelationSequence, correlationSequence.ToString());
        }

        // These keys are added with Add, so a caller passing MessageName, Type, DelayTime or
        // SentTime in headers gets an ArgumentException.
        headers.Add(Headers.MessageName, name);
        // Only the short type name is sent, for example List`1 for List<int>.
        headers.Add(Headers.Type, typeof(T).GetTypeInfo().Name);

        // Local time is used. For a delayed message, SentTime records the scheduled time: 10:00:00
        // plus 00:00:30 gives 10:00:30, and DelayTime holds the TimeSpan text 00:00:30.
        var publishTime = DateTime.Now;
        if (delayTime != null)
        {
            publishTime += delayTime.Value;
            headers.Add(Headers.DelayTime, delayTime.Value.ToString());
            headers.Add(Headers.SentTime, publishTime.ToString(CultureInfo.InvariantCulture));
        }
        else
        {
            headers.Add(Headers.SentTime, publishTime.ToString(CultureInfo.InvariantCulture));
        }

        Message message = new Message(headers, value!);
        // The returned timestamp is null when the before-store event is not enabled, which also
        // suppresses the after and error events for this publish.
        long? tracingTimestamp = TracingBefore(message);

        try
        {
            // A message that reports a queue bypasses storage and the ambient transaction: it gets
            // an in-memory envelope with a fresh snowflake DbId and goes straight to the
            // dispatcher.
            if (!string.IsNullOrWhiteSpace(message.GetQueue()))
            {
                var mediumMessage = new MediumMessage
                {
                    DbId = _snowflakeId.NextId().ToString(),
                    Origin = message,
                    Added = DateTime.Now,
                    ExpiresAt = null,
                    Retries = 0
                };
                if (mediumMessage != null && mediumMessage.DbId.ToLong() > 0)
                {
                    TracingAfter(tracingTimestamp, message);
                    // In this branch only a positive delay goes to the scheduler; otherwise the
                    // message is enqueued for immediate sending.
                    if (delayTime != null && delayTime.Value > TimeSpan.Zero)
                    {
                        await _dispatcher.EnqueueToScheduler(mediumMessage, publishTime).ConfigureAwait(false);
                        return;
                    }
                    await _dispatcher.EnqueueToPublish(mediumMessage).ConfigureAwait(false);
                }
            }
            else
            {
                // Without an ambient database transaction, the message is stored on its own and
                // dispatched right after the store succeeds.
                if (Transaction?.DbTransaction == null)
                {
                    MediumMessage? mediumMessage = await _storage.StoreMessageAsync(name, message).ConfigureAwait(false);

                    // Dispatch happens only when storage returned an envelope with a positive
                    // numeric DbId.
                    if (mediumMessage != null && mediumMessage.DbId.ToLong() > 0)
                    {
                        TracingAfter(tracingTimestamp, message);
                        if (delayTime != null)
                        {
                            await _dispatcher.EnqueueToScheduler(mediumMessage, publishTime).ConfigureAwait(false);
                            return;
                        }
                        await _dispatcher.EnqueueToPublish(mediumMessage).ConfigureAwait(false);
                    }
                }
                else
                {
                    var transaction = (CapTransactionBase)Transaction;
                    // Storing through the ambient DbTransaction ties the message row to the
                    // caller's business writes. AddToSent hands the message to the transaction
                    // instead of dispatching it here.
                    MediumMessage? mediumMessage = await _storage.StoreMessageAsync(name, message, transaction.DbTransaction).ConfigureAwait(false);

                    if (mediumMessage != null && mediumMessage.DbId.ToLong() > 0)
                    {
                        TracingAfter(tracingTimestamp, message);
                        transaction.AddToSent(mediumMessage);
                    }
                    // With AutoCommit set, the transaction is committed right after this one
                    // message is stored.
                    if (transaction.AutoCommit)
                    {
                        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The error event is emitted and the exception is rethrown unchanged, keeping its
            // stack trace.
            TracingError(tracingTimestamp, message, ex);
            throw;
        }
    }

    /// <summary>
    /// Returns the Unix-millisecond start time so that the after and error events can report
    /// elapsed time.
    /// </summary>
    private static long? TracingBefore(Message message)
    {
        if (s_diagnosticListener.IsEnabled(CapDiagnosticListenerNames.BeforePublishMessageStore))
        {
            var eventData = new CapEventDataPubStore
            {
                OperationTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Operation = message.GetName(),
                Message = message
            };
            s_diagnosticListener.Write(CapDiagnosticListenerNames.BeforePublishMessageStore, eventData);

            return eventData.OperationTimestamp;
        }
        return null;
    }

    private static void TracingAfter(long? tracingTimestamp, Message message)
    {
        // ElapsedTimeMs is the difference of two Unix-millisecond readings: 1000 at the before
        // event and 1035 now gives 35.
        if (tracingTimestamp != null && s_diagnosticListener.IsEnabled(CapDiagnosticListenerNames.AfterPublishMessageStore))
        {
            var now = DateTimeOffset.UtcNow;
            var eventData = new CapEventDataPubStore()
            {
                OperationTimestamp = now.ToUnixTimeMilliseconds(),
                Operation = message.GetName(),
                Message = message,
                ElapsedTimeMs = now.ToUnixTimeMilliseconds() - tracingTimestamp.Value
            };
            s_diagnosticListener.Write(CapDiagnosticListenerNames.AfterPublishMessageStore, eventData);
        }
    }

    private static void TracingError(long? tracingTimestamp, Message message, Exception ex)
    {
        // Mirrors TracingAfter, but attaches the exception and uses the error event name.
        if (tracingTimestamp != null && s_diagnosticListener.IsEnabled(CapDiagnosticListenerNames.ErrorPublishMessageStore))
        {
            var now = DateTimeOffset.UtcNow;
            var eventData = new CapEventDataPubStore()
            {
                OperationTimestamp = now.ToUnixTimeMilliseconds(),
                Operation = message.GetName(),
                Message = message,
                ElapsedTimeMs = now.ToUnixTimeMilliseconds() - tracingTimestamp.Value,
                Exception = ex
            };
            s_diagnosticListener.Write(CapDiagnosticListenerNames.ErrorPublishMessageStore, eventData);
        }
    }

    private IDictionary<string, string>? GetHeaders(IDictionary<string, string>? headers = null, string? callbackName = null)
    {
        // A blank callbackName leaves headers untouched, including a null dictionary; a non-blank
        // one is trimmed and set, overwriting any existing entry in a supplied dictionary.
        if (!string.IsNullOrWhiteSpace(callbackName))
        {
            if (headers == null)
            {
                headers = new Dictionary<string, string> { { Headers.CallbackName, callbackName.Trim() } };
            }
            else
            {
                if (headers.ContainsKey(Headers.CallbackName))
                {
                    headers[Headers.CallbackName] = callbackName.Trim();
                }
                else
                {
                    headers.TryAdd(Headers.CallbackName, callbackName.Trim());
                }
            }
        }
        return headers;
    }

    private IDictionary<string, string>? GetHeaders(Target target)
    {
        IDictionary<string, string>? headers = null;
        // Returns null when the target is null or its Queue is blank; otherwise returns a
        // case-insensitive dictionary holding only the trimmed queue.
        if (target != null && !string.IsNullOrWhiteSpace(target.Queue))
        {
            headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "cap-msg-queue", target.Queue.Trim() } };
        }
        return headers;
    }

    /// <summary>
    /// One static listener is shared by every instance and uses CAP's listener name, so subscribers
    /// to CAP's diagnostics receive these publish-store events.
    /// </summary>
    protected static readonly DiagnosticListener s_diagnosticListener = new DiagnosticListener(CapDiagnosticListenerNames.DiagnosticListenerName);
}
