using System;
using System.Collections.Generic;
using System.Linq;
using common_agent;
using Xunit;

namespace tests
{
    /// The agent program (HubClient with the PLC stand-in) driven by the stand-in gateway.
    /// HubClient keeps the gateway address in a static field, so these tests run one at a time.
    public class AgentTests
    {
        private const string Thing = "{\"thing\":{\"id\":{\"thingId\":\"7\"}}}";
        private const string Property = "{\"property\":{\"id\":{\"thingId\":\"7\",\"name\":\"temp\"},\"type\":3}}";
        private const string Connected = "{\"communicationStatus\":{\"status\":\"CONNECTED\"}}";

        private static string Action(string name)
        {
            return "{\"action\":{\"id\":{\"thingId\":\"7\",\"name\":\"" + name + "\"},\"request\":{\"actionId\":\"a-" + name + "\"}}}";
        }

        private static string Write(string thing, int value)
        {
            return "{\"write\":{\"id\":{\"thingId\":\"" + thing + "\",\"name\":\"temp\"},\"value\":" + value + "}}";
        }

        private static TestGateway StartAgent(params string[] commands)
        {
            var gateway = new TestGateway("T", commands);
            var config = new Dictionary<string, object> {{HubClient.TypeKey, "plc"}};
            var agent = new HubClient(gateway.Address, "T", config, new SimulatedPlcCreator());
            gateway.StartAgent(() => agent.Run(), agent.Stop);
            return gateway;
        }

        [Fact]
        public void ThingPropertyConnectWriteAndDelete()
        {
            using var gateway = StartAgent(Thing, Property,
                "{\"property\":{\"id\":{\"thingId\":\"7\",\"name\":\"_state\"},\"type\":9}}",
                Connected, Action("connect"), Write("7", 42), Write("9", 1), "{\"delete\":{\"id\":{\"thingId\":\"7\"}}}");

            gateway.WaitFor(
                "agent type=plc token=T protocol_version=v1.1.2",
                "value update *\"name\": \"_state\" } Changed *\"status\": \"created\"*",
                "command *\"name\": \"temp\" }, \"type\": 3 } } ack { \"status\": \"RESPONSE_OK\"*",
                "value update *\"name\": \"temp\" } Changed *\"value\": 0 }",
                "command *\"name\": \"_state\" }* ack { \"status\": \"NOT_FOUND\"*",
                "command { \"communicationStatus\"* ack { \"status\": \"RESPONSE_OK\"*",
                "value update *\"name\": \"_state\" } Changed *\"status\": \"connected\"*",
                "action response *\"name\": \"connect\" } { \"actionId\": \"a-connect\"*\"status\": \"RESPONSE_OK\"*",
                "value update *\"name\": \"temp\" } Changed *\"value\": 42 }",
                "value update *\"name\": \"temp\" } Writed *\"value\": 42 }",
                "command *\"thingId\": \"9\"* ack { \"status\": \"NOT_FOUND\", \"msg\": \"thing '9'not found\" }",
                "command { \"delete\"* ack { \"status\": \"RESPONSE_OK\", \"msg\": \"Thing deletion command is successful\" }");
        }

        [Fact]
        public void AWriteWhileNotConnectedIsAnErrorAndThePlcKeepsItsValue()
        {
            using var gateway = StartAgent(Thing, Property, Connected, Write("7", 3), Action("connect"), Write("7", 42),
                Action("disconnect"), Write("7", 5), Action("connect"));

            gateway.WaitFor(
                "value update *\"name\": \"_state\" } Changed *\"status\": \"disconnected\"*",
                "value update *\"status\": \"with_error\", \"message\": \"write request error, property: 'temp', error: 'not connected'\"*");
            // reconnecting subscribes the value the PLC holds again: the write while disconnected did not reach it
            var temp42 = "value update *\"name\": \"temp\" } Changed *\"value\": 42 }";
            var lines = gateway.WaitUntil(printed => printed.Count(line => TestGateway.Matches(temp42, line)) == 2);
            Assert.DoesNotContain(lines, line => TestGateway.Matches("value update *\"value\": 5 }", line));
            Assert.DoesNotContain(lines, line => TestGateway.Matches("value update *\"value\": 3 }", line));
        }

        [Fact]
        public void AnActionThePlcDoesNotHaveIsAnsweredWithAFailure()
        {
            using var gateway = StartAgent(Thing, Connected, Action("connect"), Action("reset"), Action("disconnect"),
                Action("reset"));

            var failed = "action response *\"name\": \"reset\" }*\"status\": \"RESPONSE_ERROR\", \"output\": \"Invalid action\" }";
            gateway.WaitUntil(printed => printed.Count(line => TestGateway.Matches(failed, line)) == 2);
        }

        [Fact]
        public void StopEndsRun()
        {
            using var gateway = new TestGateway("T", Thing);
            var config = new Dictionary<string, object> {{HubClient.TypeKey, "plc"}};
            var agent = new HubClient(gateway.Address, "T", config, new SimulatedPlcCreator());
            var run = gateway.StartAgent(() => agent.Run(), agent.Stop);
            gateway.WaitFor("command { \"thing\"* ack *");

            agent.Stop();
            Assert.True(run.Join(TimeSpan.FromSeconds(10)));
        }
    }
}
