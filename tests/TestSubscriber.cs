using DotNetCore.CAP;

namespace RenneVik.CAP.Tests
{
    public class TestSubscriber : ICapSubscribe
    {
        public const string DirectGroup = "tests.direct";
        private readonly CapHostFixture _fixture;

        public TestSubscriber(CapHostFixture fixture)
        {
            _fixture = fixture;
        }

        [CapSubscribe("test.now")]
        [CapSubscribe("test.direct")]
        public void Handle(string id, [FromCap] CapHeader header) => Record("default", id, header);

        [CapSubscribe("test.direct", Group = DirectGroup)]
        public void HandleDirect(string id, [FromCap] CapHeader header) => Record(DirectGroup, id, header);

        private void Record(string group, string id, CapHeader header)
        {
            _fixture.Received[group + ":" + id] = (new Dictionary<string, string?>(header), DateTime.Now);
        }
    }
}
