using RenneVik.CAP.Options;
using Xunit;

namespace RenneVik.CAP.Tests
{
    public class RabbitMQSettingsTests
    {
        [Fact]
        public void AmqpAddressIsReadInAndWrittenBack()
        {
            var settings = new RabbitMQSettings { Uri = "amqp://shop:s%40cret@rabbit.test:5673/orders?ExchangeName=cap.shop&ttl=60000&mode=lazy&type=quorum" };

            Assert.Equal(("shop", "s@cret", "rabbit.test", 5673, "orders"), (settings.UserName, settings.Password, settings.HostName, settings.Port, settings.VirtualHost));
            Assert.Equal(("cap.shop", 60000, "lazy", "quorum"), (settings.ExchangeName, settings.QueueArguments.MessageTTL, settings.QueueArguments.QueueMode, settings.QueueArguments.QueueType));
            Assert.Equal("amqp://shop:s%40cret@rabbit.test:5673/orders?ExchangeName=cap.shop&ttl=60000&mode=lazy&type=quorum", settings.Uri);
        }

        [Fact]
        public void NonAmqpAddressKeepsCredentialsAndMissingTtlGivesTenDays()
        {
            var settings = new RabbitMQSettings { UserName = "kept", Password = "kept-pw", Uri = "http://other:pw@rabbit.test/?mode=lazy" };

            Assert.Equal(("kept", "kept-pw", "rabbit.test", 80), (settings.UserName, settings.Password, settings.HostName, settings.Port));
            Assert.Equal(864_000_000, settings.QueueArguments.MessageTTL);
        }

        [Fact]
        public void UserInfoWithoutColonIsBothUserAndPassword()
        {
            var settings = new RabbitMQSettings { Uri = "amqp://alone@localhost" };

            Assert.Equal(("alone", "alone", 5672), (settings.UserName, settings.Password, settings.Port));
        }
    }
}
