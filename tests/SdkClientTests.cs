using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using common_agent;
using Gateway;
using Google.Protobuf.WellKnownTypes;
using Xunit;

namespace tests
{
    /// The SDK's Client running an agent of the test's own against the stand-in gateway.
    public class SdkClientTests
    {
        /// An agent that records each command it handles; a delete is refused.
        private class RecordingAgent : BaseAgent
        {
            public readonly ConcurrentQueue<string> Handled = new ConcurrentQueue<string>();
            public Service Service;

            public Errors Initialize(CancellationToken ctx, Service service)
            {
                Service = service;
                return null;
            }

            public Errors HandleThing(Thing thing) => Record("thing " + thing.Id.ThingId);
            public Errors HandleConfiguration(Config config) => Record("config " + config.Value.Fields["rate"].NumberValue);
            public Errors HandleProperty(Property property) => Record("property " + property.Id.Name);
            public Errors HandleWrite(Write write) => Record("write " + write.Value.NumberValue);
            public Errors HandleMultipleWrite(Writes writes) => Record("writes " + writes.Writes_.Count);
            public Errors HandleAction(Gateway.Action action) => Record("action " + action.Id.Name);
            public Errors HandleComState(ComState state) => Record("state " + state.Status);
            public Errors Close() => Record("close");

            public Errors HandleDelete(Delete delete)
            {
                Record("delete");
                return new Errors("cannot delete " + delete.Id.Name);
            }

            private Errors Record(string command)
            {
                Handled.Enqueue(command);
                return null;
            }
        }

        private static (TestGateway, RecordingAgent, Thread) Run(string gatewayToken, string agentToken, params string[] commands)
        {
            var gateway = new TestGateway(gatewayToken, commands);
            var agent = new RecordingAgent();
            var client = Client.NewClient(AgentConfig.NewBasicConfig("sdk", agentToken, gateway.Address, false), null);
            var ctx = new CancellationTokenSource();
            return (gateway, agent, gateway.StartAgent(() => client.Run(agent, ctx), ctx.Cancel));
        }

        [Fact]
        public void EachCommandReachesItsHandlerAndErrorsAreAcked()
        {
            var (gateway, agent, _) = Run("T", "T",
                "{\"thing\":{\"id\":{\"thingId\":\"7\"}}}",
                "{\"config\":{\"id\":{\"thingId\":\"7\"},\"value\":{\"rate\":5}}}",
                "{\"property\":{\"id\":{\"thingId\":\"7\",\"name\":\"temp\"}}}",
                "{\"write\":{\"id\":{\"thingId\":\"7\",\"name\":\"temp\"},\"value\":3}}",
                "{\"writes\":{\"writes\":[{\"id\":{\"thingId\":\"7\",\"name\":\"temp\"}},{}]}}",
                "{\"action\":{\"id\":{\"thingId\":\"7\",\"name\":\"connect\"}}}",
                "{\"communicationStatus\":{\"status\":\"CONNECTED\"}}",
                "{\"delete\":{\"id\":{\"thingId\":\"7\",\"name\":\"temp\"}}}",
                "{}");
            using (gateway)
            {
                gateway.WaitFor(
                    "agent type=sdk token=T protocol_version=v1.1.2",
                    "command { \"thing\"* ack { \"status\": \"RESPONSE_OK\" }",
                    "command { \"delete\"* ack { \"status\": \"RESPONSE_ERROR\", \"msg\": \"cannot delete temp\" }",
                    "command { } ack { \"status\": \"RESPONSE_ERROR\", \"msg\": \"Unknown command received\" }");
                Assert.Equal(new[]
                {
                    "thing 7", "config 5", "property temp", "write 3", "writes 2", "action connect", "state Connected",
                    "delete"
                }, agent.Handled);
            }
        }

        [Fact]
        public void AWrongTokenEndsRun()
        {
            var (gateway, agent, run) = Run("T", "X");
            using (gateway)
            {
                Assert.True(run.Join(TimeSpan.FromSeconds(10)));
                gateway.WaitFor("agent type=sdk token=X *", "refused agent: unknown agent token");
                Assert.Equal(new[] {"close"}, agent.Handled);
            }
        }

        [Fact]
        public async Task GatewayServiceCallsAnswerWithTheGatewaysReplies()
        {
            var (gateway, agent, _) = Run(null, "T", "{\"thing\":{\"id\":{\"thingId\":\"7\"}}}");
            using (gateway)
            {
                gateway.WaitFor("command { \"thing\"* ack *");
                var service = agent.Service;

                var update = new UpdateBuilder();
                update.AddDelta(7, "temp", Delta.Types.DeltaType.Changed, Value.ForNumber(21));
                var ack = await service.UpdateValue(update.Get()).Wait(TimeSpan.FromSeconds(10));
                Assert.Equal(Api.ResponseStatus.ResponseOk, ack.Status);
                gateway.WaitFor("value update { \"thingId\": \"7\", \"name\": \"temp\" } Changed *\"value\": 21 }");

                var payload = new Struct {Fields = {{"rate", Value.ForNumber(5)}}};
                var (commands, err) = service.SynchronousRequestCommand(
                    SingleCommandBuilder.CreateCommand(7, "temp", CommandRequest.Types.CommandType.Read, payload),
                    TimeSpan.FromSeconds(10));
                Assert.Null(err);
                var write = Assert.Single(commands).Write;
                Assert.Equal(("temp", payload), (write.Id.Name, write.Value.StructValue));

                (commands, err) = service.SynchronousRequestCommand(
                    SingleCommandBuilder.CreateCommand(0, "", CommandRequest.Types.CommandType.Read, null),
                    TimeSpan.FromSeconds(10));
                Assert.Null(commands);
                Assert.Equal("command request has no id", err.Message);

                // a gateway slower than the timeout
                (commands, err) = service.SynchronousRequestCommand(
                    SingleCommandBuilder.CreateCommand(7, "temp", CommandRequest.Types.CommandType.Read, payload),
                    TimeSpan.Zero);
                Assert.Equal((null, Defaults.ErrTimedOut), (commands, err));
            }
        }
    }
}
