using DotNetCore.CAP.Messages;
using Xunit;

namespace RenneVik.CAP.Tests
{
    [Collection("host")]
    public class SubscriberTests
    {
        private const string RowCount = "select count(*) from uow_rows where id = $1";
        private readonly CapHostFixture _fixture;
        private readonly ICapPublisher _publisher;

        public SubscriberTests(CapHostFixture fixture)
        {
            _fixture = fixture;
            _publisher = fixture.Get<ICapPublisher>();
        }

        [Fact]
        public async Task UnitOfWorkCommitsOrRollsBackRowAndMessage()
        {
            var (committed, rolledBack, thrown) = (Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), Guid.NewGuid().ToString());

            await _publisher.PublishAsync("uow.renne", committed + "|ok");
            await _publisher.PublishAsync("uow.renne", rolledBack + "|false");
            await _publisher.PublishAsync("uow.renne", thrown + "|throw");
            await WaitForControlAsync();

            Assert.Equal(1, await CapHostFixture.ScalarAsync(RowCount, committed));
            Assert.True(_fixture.Received.ContainsKey("default:" + committed + "-followup"));
            Assert.Equal(0, await CapHostFixture.ScalarAsync(RowCount, rolledBack));
            Assert.False(_fixture.Received.ContainsKey("default:" + rolledBack + "-followup"));
            Assert.Equal(0, await CapHostFixture.ScalarAsync(RowCount, thrown));
        }

        [Fact]
        public async Task FurionUnitOfWorkRollsBackAndUnmarkedHandlerHasNoTransaction()
        {
            var (furion, unmarked) = (Guid.NewGuid().ToString(), Guid.NewGuid().ToString());

            await _publisher.PublishAsync("uow.furion", furion + "|false");
            await _publisher.PublishAsync("uow.none", unmarked + "|false");
            await WaitForControlAsync();

            Assert.Equal(0, await CapHostFixture.ScalarAsync(RowCount, furion));
            Assert.Equal(1, await CapHostFixture.ScalarAsync(RowCount, unmarked));
            Assert.True(_fixture.Received.ContainsKey("default:" + unmarked + "-followup"));
        }

        [Fact]
        public async Task MessagePublishedInHandlerContinuesTheCorrelationChain()
        {
            var id = Guid.NewGuid().ToString();

            await _publisher.PublishAsync("uow.none", id + "|ok");

            var followUp = (await _fixture.WaitAsync("default:" + id + "-followup")).Headers;
            var incoming = _fixture.Received["uow:" + id].Headers;
            Assert.Equal(incoming[Headers.MessageId], followUp[Headers.CorrelationId]);
            Assert.Equal("1", followUp[Headers.CorrelationSequence]);
            Assert.NotEqual(incoming[Headers.MessageId], followUp[Headers.MessageId]);
        }

        /// <summary>
        /// The group runs its handlers one by one from one ordered queue: once a later handler's
        /// follow-up arrives, every earlier handler has finished and its follow-up, if sent, came first.
        /// </summary>
        private async Task WaitForControlAsync()
        {
            var control = Guid.NewGuid().ToString();
            await _publisher.PublishAsync("uow.none", control + "|ok");
            await _fixture.WaitAsync("default:" + control + "-followup");
        }
    }
}
