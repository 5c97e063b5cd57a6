// An example of the agent SDK (src/pkg/csharp-agent): Client runs a small agent of the example's own against
// the gateway; the agent prints each command it handles and uses each Service call once, printing the answers.
using System;
using System.Linq;
using System.Threading;
using CommandLine;
using common_agent;
using Gateway;
using Google.Protobuf.WellKnownTypes;
using Action = Gateway.Action;

namespace sdk_agent
{
    public class ExampleAgent : BaseAgent
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
        private Service _service;

        public Errors Initialize(CancellationToken ctx, Service service)
        {
            _service = service;
            return null;
        }

        public Errors HandleThing(Thing thing)
        {
            Console.WriteLine("thing " + thing);
            var (commands, err) = _service.SynchronousRequestCommand(SingleCommandBuilder.CreateCommand(
                thing.Id.ThingId, thing.Id.Name, CommandRequest.Types.CommandType.Read, null), Timeout);
            Console.WriteLine("  synchronous read: " + (err?.Message ?? string.Join(", ", commands.Select(c => c.ToString()))));
            return null;
        }

        public Errors HandleProperty(Property property)
        {
            Console.WriteLine("property " + property);
            var ack = _service.ASynchronousRequestCommand(SingleCommandBuilder.CreateCommand(
                property.Id.ThingId, property.Id.Name, CommandRequest.Types.CommandType.Read, null)).Wait(Timeout).Result;
            Console.WriteLine("  asynchronous read: " + ack);
            return null;
        }

        public Errors HandleWrite(Write write)
        {
            Console.WriteLine("write " + write);
            var update = new UpdateBuilder();
            update.AddDelta(write.Id.ThingId, write.Id.Name, Delta.Types.DeltaType.Writed, write.Value);
            Console.WriteLine("  update: " + _service.UpdateValue(update.Get()).Wait(Timeout).Result);
            return null;
        }

        public Errors HandleMultipleWrite(Writes writes)
        {
            Console.WriteLine("writes");
            foreach (var write in writes.Writes_)
            {
                HandleWrite(write);
            }

            return null;
        }

        public Errors HandleAction(Action action)
        {
            Console.WriteLine("action " + action);
            var input = action.Request?.Input ?? Value.ForNull();
            var response = ProtoUtils.ResponseAction(action.Id.ThingId, action.Request?.ActionId ?? "", action.Id.Name,
                Api.ResponseStatus.ResponseOk, input);
            Console.WriteLine("  action response: " + _service.ResponseToAction(response).Wait(Timeout).Result);
            var trigger = ProtoUtils.EventTrigger(action.Id.ThingId, action.Id.Name + "_done", input);
            Console.WriteLine("  event trigger: " + _service.TriggerEvent(trigger).Wait(Timeout).Result);
            return null;
        }

        public Errors HandleConfiguration(Config config)
        {
            Console.WriteLine("configuration " + config);
            return null;
        }

        public Errors HandleDelete(Delete delete)
        {
            Console.WriteLine("delete " + delete);
            return null;
        }

        public Errors HandleComState(ComState state)
        {
            Console.WriteLine("communication status " + state);
            return null;
        }

        public Errors Close()
        {
            Console.WriteLine("close");
            return null;
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            return Parser.Default.ParseArguments<Options>(args).MapResult(options =>
            {
                Client client;
                try
                {
                    client = Client.NewClient(AgentConfig.NewBasicConfig("sdk-example", options.Token, options.Gateway, false), null);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                    return 1;
                }

                client.Run(new ExampleAgent(), new CancellationTokenSource());
                return 0;
            }, errors => 1);
        }
    }
}
