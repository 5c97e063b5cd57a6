// Stand-in for the IoT hub gateway: the real gateway is a server that commands agents and is not part of
// this project. It sends the commands it reads (one AgentCommand a line, in protobuf JSON) to the agent
// that connects as they come, without waiting for the acks, and prints all that the agent sends, one line a
// message, each ack with the command that it answers.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Api;
using Gateway;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace gateway_stub
{
    public class GatewayStub : Gateway.Gateway.GatewayBase
    {
        private readonly System.Threading.Channels.Channel<string> _commands =
            System.Threading.Channels.Channel.CreateUnbounded<string>();
        private readonly TextWriter _output;
        private readonly string _token;

        /// <summary>
        /// Creates the stand-in gateway.
        /// </summary>
        /// <param name="commands">the commands to send, one AgentCommand a line in protobuf JSON</param>
        /// <param name="output">where each message is printed; writes lock on it</param>
        /// <param name="token">the only agent token accepted, or null to accept any</param>
        public GatewayStub(TextReader commands, TextWriter output, string token)
        {
            _output = output;
            _token = token;
            Task.Run(async () =>
            {
                string line;
                while ((line = await commands.ReadLineAsync()) != null)
                {
                    await _commands.Writer.WriteAsync(line);
                }

                _commands.Writer.Complete();
            });
        }

        public override async Task ReceiveCommand(IAsyncStreamReader<Ack> requestStream,
            IServerStreamWriter<AgentCommand> responseStream, ServerCallContext context)
        {
            var token = context.RequestHeaders.GetValue(common_agent.Defaults.AgentKey);
            Print("agent " + string.Join(" ", new[]
            {
                common_agent.Defaults.TypeKey, common_agent.Defaults.AgentKey, common_agent.Defaults.ProtocolVersionKey
            }.Select(key => key + "=" + context.RequestHeaders.GetValue(key))));
            if (_token != null && token != _token)
            {
                Print("refused agent: unknown agent token");
                throw new RpcException(new Status(StatusCode.NotFound, "unknown agent token"));
            }

            // the agent acks the commands in the order they were sent
            var sent = System.Threading.Channels.Channel.CreateUnbounded<AgentCommand>();
            _ = Task.Run(async () =>
            {
                while (await requestStream.MoveNext(context.CancellationToken))
                {
                    Print("command " + await sent.Reader.ReadAsync() + " ack " + requestStream.Current);
                }
            });

            while (await _commands.Reader.WaitToReadAsync(context.CancellationToken))
            {
                var line = await _commands.Reader.ReadAsync(context.CancellationToken);
                if (line.Trim().Length == 0)
                {
                    continue;
                }

                AgentCommand command;
                try
                {
                    command = JsonParser.Default.Parse<AgentCommand>(line);
                }
                catch (Exception e) when (e is InvalidProtocolBufferException || e is InvalidJsonException)
                {
                    Print("error: cannot parse command " + line + ": " + e.Message);
                    continue;
                }

                await sent.Writer.WriteAsync(command);
                await responseStream.WriteAsync(command);
            }

            // the input has ended: keep the stream open until the gateway is stopped
            await Task.Delay(Timeout.Infinite, context.CancellationToken);
        }

        public override Task<Ack> SendValueUpdate(Update request, ServerCallContext context)
        {
            return Answer("value update " + string.Join(", ", request.Deltas.Select(delta =>
                delta.Id + " " + delta.Type + " " + ValueUpdated.Parser.ParseFrom(delta.Value))));
        }

        public override Task<Ack> SendActionResponse(ActionResponse request, ServerCallContext context)
        {
            return Answer("action response " + request.Id + " " + ActionExecuted.Parser.ParseFrom(request.ActionExecuted));
        }

        public override Task<Ack> SendEventTrigger(Trigger request, ServerCallContext context)
        {
            return Answer("event trigger " + request.Id + " " + Value.Parser.ParseFrom(request.Value));
        }

        public override Task<Ack> SendAsyncCommandRequest(CommandRequest request, ServerCallContext context)
        {
            return Answer("async command request " + Describe(request));
        }

        public override async Task SendSyncCommandRequest(CommandRequest request,
            IServerStreamWriter<AgentCommand> responseStream, ServerCallContext context)
        {
            Print("sync command request " + Describe(request));
            if (request.Id == null)
            {
                await responseStream.WriteAsync(ComCommand(ComState.Types.ComStatus.ComError, "command request has no id"));
                return;
            }

            await responseStream.WriteAsync(ComCommand(ComState.Types.ComStatus.ComStarted, ""));
            await responseStream.WriteAsync(new AgentCommand
            {
                Write = new Write {Id = request.Id, Value = Value.ForStruct(Struct.Parser.ParseFrom(request.Payload))}
            });
            await responseStream.WriteAsync(ComCommand(ComState.Types.ComStatus.ComDone, ""));
        }

        private static AgentCommand ComCommand(ComState.Types.ComStatus status, string msg)
        {
            return new AgentCommand {CommunicationStatus = new ComState {Status = status, Msg = msg}};
        }

        private static string Describe(CommandRequest request)
        {
            return request.Type + " " + request.Id + " " + Struct.Parser.ParseFrom(request.Payload);
        }

        private Task<Ack> Answer(string message)
        {
            Print(message);
            return Task.FromResult(new Ack {Status = ResponseStatus.ResponseOk});
        }

        private void Print(string message)
        {
            lock (_output)
            {
                _output.WriteLine(message);
                _output.Flush();
            }
        }
    }
}
