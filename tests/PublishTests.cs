using System.Diagnostics;
using System.Security.Claims;
using DotNetCore.CAP;
using DotNetCore.CAP.Diagnostics;
using DotNetCore.CAP.Messages;
using DotNetCore.CAP.Transport;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using RenneVik.DataAccess.SqlSugar;
using Xunit;

namespace RenneVik.CAP.Tests
{
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<CapHostFixture>
    {
    }

    [Collection("host")]
    public class PublishTests
    {
        private const string PublishedCount = "select count(*) from cap.published where \"Content\" like '%' || $1 || '%'";
        private readonly CapHostFixture _fixture;
        private readonly ICapPublisher _publisher;

        public PublishTests(CapHostFixture fixture)
        {
            _fixture = fixture;
            _publisher = fixture.Get<ICapPublisher>();
        }

        [Fact]
        public async Task PublishNowReachesSubscriberWithHeaders()
        {
            var id = Guid.NewGuid().ToString();

            await _publisher.PublishAsync("shop@test.now", id);

            var headers = (await _fixture.WaitAsync("default:" + id)).Headers;
            Assert.Equal("shop", headers["cap-msg-ns"]);
            Assert.Equal("t.test.now", headers[Headers.MessageName]);
            Assert.Equal("String", headers[Headers.Type]);
            Assert.True(DateTime.TryParse(headers[Headers.SentTime], System.Globalization.CultureInfo.InvariantCulture, out _));
            Assert.Equal(headers[Headers.MessageId], headers[Headers.CorrelationId]);
            Assert.Equal("0", headers[Headers.CorrelationSequence]);
            Assert.Same(_publisher, _fixture.Get<DotNetCore.CAP.ICapPublisher>());
            await Assert.ThrowsAsync<ArgumentNullException>(() => _publisher.PublishAsync(" ", id));
        }

        [Fact]
        public async Task DelayedPublishArrivesAfterItsDelay()
        {
            var id = Guid.NewGuid().ToString();
            await Assert.ThrowsAsync<ArgumentException>(() => _publisher.PublishDelayAsync(TimeSpan.Zero, "test.now", id));
            var stopwatch = Stopwatch.StartNew();

            await _publisher.PublishAsync("test.now", id, TimeSpan.FromSeconds(3));
            await _publisher.PublishAsync("test.now", id + "-now", TimeSpan.Zero);

            var now = await _fixture.WaitAsync("default:" + id + "-now");
            Assert.False(now.Headers.ContainsKey(Headers.DelayTime));
            Assert.False(_fixture.Received.ContainsKey("default:" + id));
            await _fixture.WaitAsync("default:" + id);
            // CAP's scheduler releases a message when it is due within 50 ms.
            Assert.True(stopwatch.Elapsed >= TimeSpan.FromMilliseconds(2950), stopwatch.Elapsed.ToString());
        }

        [Fact]
        public async Task TargetQueueSkipsStorageAndExchange()
        {
            var id = Guid.NewGuid().ToString();

            await _publisher.PublishAsync(new Target("test.direct", TestSubscriber.DirectGroup + ".v1"), id);
            await _fixture.WaitAsync(TestSubscriber.DirectGroup + ":" + id);
            Assert.Equal(0, await CapHostFixture.ScalarAsync(PublishedCount, id));

            // Through the exchange both groups get it; the default group's queue keeps order, so once
            // it has this one, the targeted message would have come before it.
            await _publisher.PublishAsync(new Target("test.direct"), id + "-control");
            await _fixture.WaitAsync("default:" + id + "-control");
            Assert.False(_fixture.Received.ContainsKey("default:" + id));
        }

        [Fact]
        public async Task TransactionRolledBackStoresAndSendsNothingCommittedSends()
        {
            var rolledBack = Guid.NewGuid().ToString();
            var committed = Guid.NewGuid().ToString();

            await PublishInTransactionAsync(rolledBack, commit: false);
            await PublishInTransactionAsync(committed, commit: true);

            await _fixture.WaitAsync("default:" + committed);
            Assert.Equal(0, await CapHostFixture.ScalarAsync(PublishedCount, rolledBack));
            Assert.False(_fixture.Received.ContainsKey("default:" + rolledBack));
        }

        private async Task PublishInTransactionAsync(string id, bool commit)
        {
            using var scope = _fixture.Host.Services.CreateScope();
            var transaction = new SqlTransaction(scope.ServiceProvider);
            await transaction.BeginTransactionAsync();
            var capTransaction = new SqlSugarTransaction(_fixture.Get<IDispatcher>(), transaction);
            _publisher.Transaction = capTransaction;
            await _publisher.PublishAsync("test.now", id);
            if (commit)
            {
                await capTransaction.CommitAsync();
            }
            else
            {
                await capTransaction.RollbackAsync();
            }
            _publisher.Transaction = null;
        }

        [Fact]
        public async Task AuthenticatedRequestCarriesAuthAndUserId()
        {
            var id = Guid.NewGuid().ToString();
            var accessor = _fixture.Get<IHttpContextAccessor>();
            accessor.HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, "42") }, "test")) };
            accessor.HttpContext.Request.Headers.Authorization = "Bearer token";

            await _publisher.PublishAsync("test.now", id);
            accessor.HttpContext = null;

            var headers = (await _fixture.WaitAsync("default:" + id)).Headers;
            Assert.Equal("Bearer token", headers["cap-msg-auth"]);
            Assert.Equal("42", headers["cap-msg-userid"]);

            // An identity without a name identifier still publishes, with no user id.
            accessor.HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "shop") }, "test")) };
            accessor.HttpContext.Request.Headers.Authorization = "Bearer other";
            await _publisher.PublishAsync("test.now", id + "-anonymous");
            accessor.HttpContext = null;

            headers = (await _fixture.WaitAsync("default:" + id + "-anonymous")).Headers;
            Assert.Equal("Bearer other", headers["cap-msg-auth"]);
            Assert.False(headers.ContainsKey("cap-msg-userid"));
        }

        [Fact]
        public async Task DiagnosticListenerGetsBeforeAndAfter()
        {
            var id = Guid.NewGuid().ToString();
            var events = new List<string>();
            using var subscription = DiagnosticListener.AllListeners.Subscribe(new Observer<DiagnosticListener>(listener =>
            {
                if (listener.Name == CapDiagnosticListenerNames.DiagnosticListenerName)
                {
                    listener.Subscribe(new Observer<KeyValuePair<string, object?>>(pair =>
                    {
                        if (pair.Value is CapEventDataPubStore data && Equals(data.Message?.Value, id))
                        {
                            lock (events) events.Add(pair.Key);
                        }
                    }));
                }
            }));

            await _publisher.PublishAsync("test.now", id);

            Assert.Equal(new[] { CapDiagnosticListenerNames.BeforePublishMessageStore, CapDiagnosticListenerNames.AfterPublishMessageStore }, events);
        }

        private sealed class Observer<T>(Action<T> onNext) : IObserver<T>
        {
            public void OnCompleted() { }
            public void OnError(Exception error) { }
            public void OnNext(T value) => onNext(value);
        }
    }
}
