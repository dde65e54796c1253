using library.briritix.messages;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace library.tests
{
    public class MessageTests
    {
        [Fact]
        public void messagesRoundTripAndMalformedOnesAreNoop()
        {
            InMessage request = new InMessage(BririTixServiceInMessageType.SET_LED);
            request.parameters = "10100000";
            InMessage received = new InMessage(request.export());
            Assert.Equal(BririTixServiceInMessageType.SET_LED, received.type);
            Assert.Equal("10100000", received.parameters);

            OutMessage reply = new OutMessage(BririTixServiceOutMessageType.CALIBRATION);
            reply.parameters = "0:1:2:3";
            OutMessage read = new OutMessage(reply.export());
            Assert.Equal(BririTixServiceOutMessageType.CALIBRATION, read.type);
            Assert.Equal("0:1:2:3", read.parameters);

            Assert.Equal(BririTixServiceOutMessageType.NOOP, new OutMessage("x|1").type);
            Assert.Equal(BririTixServiceOutMessageType.NOOP, new OutMessage("2").type);
            Assert.Equal("1|3", new OutMessage("2|1|3").parameters);
        }
    }
}
