/*
 * Connects the agent to a gateway over gRPC and keeps one bidirectional command stream open. Each
 * incoming AgentCommand becomes a call on a per-thing PlcClient, and these clients are held in a
 * dictionary keyed by thing id. Run loops, opening a fresh channel for each attempt and calling
 * RunWithCancel. RunWithCancel reads commands, dispatches them and writes back one Ack per command
 * in arrival order. A Thing command creates a PlcClient and hands it a GatewayPublisher, whose
 * callbacks send data back through the same client with the shared metadata. Stop cancels the
 * token that ends the loop.
 */
using System;
using Api;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Gateway;
using Action = Gateway.Action;

namespace common_agent
{
    // Delegate typedefs
    public delegate Task SendValueUpdate(Update update);
    public delegate Task SendActionResponse(ActionResponse actionResponse);
    public delegate Task SendEventTrigger(Trigger trigger);
    /// <summary>
    /// Unlike the other callbacks, this one blocks and returns the commands the gateway streams
    /// back; HubClient backs it with SyncRequestAgentCommand.
    /// </summary>
    public delegate AgentCommand[] SendSyncCommandRequest(CommandRequest commandRequest);
    public delegate Task SendAsyncCommandRequest(CommandRequest commandRequest);

    public class HubClient
    {

        private readonly string _token;
        /// <summary>
        /// Every known thing, keyed by its ThingId; HandleNewThing adds entries, whole-thing Delete
        /// commands remove them, and every other command case looks them up through GetClient.
        /// </summary>
        private readonly Dictionary<ulong, PlcClient> _clients = new Dictionary<ulong, PlcClient>();
        /// <summary>
        /// Shared agent settings; must hold a "type" entry, which the constructor reads, and each
        /// PlcClient works from its own copy.
        /// </summary>
        private readonly Dictionary<string, object> _clientConfig;
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Cancelled only by Stop; every attempt in Run links its own source to this token.
        /// </summary>
        private readonly CancellationTokenSource _tokenSource;
        private readonly IPlcCreator _creator;
        private readonly ILogger _logger;
        /// <summary>
        /// Sent with every gateway call so the gateway knows the agent type, its token and the
        /// protocol version it speaks.
        /// </summary>
        private Metadata _metadata;
        public const string TypeKey = "type";
        public const string AgentKey = "token";
        private const string ProtocolVersionKey = "protocol_version";
        private const string ProtocolVersionValue = "v1.1.2";
        /// <summary>
        /// Static, so the most recently constructed HubClient sets the address that
        /// SyncRequestAgentCommand also dials.
        /// </summary>
        public static string Gateway;

        public HubClient(string gateway, string token, Dictionary<string, object> clientConfig,IPlcCreator creator)
        {
            Gateway = gateway;
            _token = token;
            _tokenSource = new CancellationTokenSource();
            _cancellationToken = _tokenSource.Token;
            _clientConfig = clientConfig;
            _creator = creator;
            _logger = AgentLogging.CreateLogger<HubClient>();
            _logger.LogInformation("Client for IoTHub created.\r");
            
            // Indexing the config throws KeyNotFoundException when no "type" entry was supplied.
            _metadata = new Metadata
            {
                {TypeKey, _clientConfig[TypeKey].ToString()},
                {AgentKey, _token},
                {ProtocolVersionKey, ProtocolVersionValue}
            };
        }

        /// <summary>
        /// Blocks the caller. Each pass opens a new channel, serves one command stream until it
        /// ends or fails, then waits 2000 ms and tries again. Returns true only after Stop has
        /// cancelled the shared token.
        /// </summary>
        public bool Run()
        {
            while (true)
            {
                var channel = new Channel(Gateway, ChannelCredentials.Insecure);
                // Linked to the shared token, so Stop also cancels the stream in progress, while
                // cancelling this source affects only this attempt.
                var ctsT = CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken);
                var client =
                    new global::Gateway.Gateway.GatewayClient(channel);
                try
                {
                    RunWithCancel(client, ctsT.Token);

                }
                catch (Exception e)
                {
                    // Errors are printed and swallowed so that a broken stream leads to a
                    // reconnect instead of ending the agent.
                    Console.Error.WriteLine("Error listening to configuration: {0}\r", e.Message);
                    Console.Error.WriteLine("                      Stacktrace: {0}\r", e.StackTrace!.Replace("\n", Environment.NewLine));
                }

                // Cancels anything still waiting on this attempt's token before the next channel
                // is opened.
                ctsT.Cancel();

                if (_cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                Thread.Sleep(2000);
            }

            return true;
        }

        public void Stop()
        {
            _tokenSource.Cancel();
        }


        /// <summary>
        /// Serves one ReceiveCommand stream: the gateway sends commands on the response stream, and
        /// the agent answers each with an Ack on the request stream. Returns when the stream ends
        /// or when a gRPC error is caught here; other exceptions propagate to Run.
        /// </summary>
        private void RunWithCancel(global::Gateway.Gateway.GatewayClient client
            , CancellationToken ctsToken)
        {
            try
            {
                using var request = client.ReceiveCommand(_metadata, null, ctsToken);

                // Blocks on each read; false means the gateway closed the stream normally.
                while (request.ResponseStream.MoveNext(ctsToken).Result)
                {
                    var command = request.ResponseStream.Current;
                    _logger.LogInformation("Receive command: {0}\r", command.DataCase);

                    // Starts as a failure, so a case that sets no status still gets an answer; the
                    // branches below overwrite it as needed.
                    var ack = new Ack {Status = ResponseStatus.Failure, Msg = _token};
                    try
                    {
                        switch (command.DataCase)
                        {
                            case AgentCommand.DataOneofCase.Thing:
                                // Each callback routes back through this same client and metadata.
                                // The exception is synchronous command requests, which open their
                                // own channel in SyncRequestAgentCommand.
                                HandleNewThing(command.Thing, update =>
                                        client.SendValueUpdateAsync(update, _metadata).ResponseAsync,
                                    actionResponse => client.SendActionResponseAsync(actionResponse, _metadata)
                                        .ResponseAsync,
                                    SyncRequestAgentCommand,
                                    asyncRequest =>
                                        client.SendAsyncCommandRequestAsync(asyncRequest, _metadata).ResponseAsync,
                                    eventTrigger => client.SendEventTriggerAsync(eventTrigger, _metadata)
                                        .ResponseAsync);
                                ack.Status = ResponseStatus.Success;
                                ack.Msg = "Thing command is successful";
                                break;

                            case AgentCommand.DataOneofCase.Property:
                                var plcClient = GetClient(command.Property.Id.ThingId);
                                if (plcClient == null)
                                {
                                    ack.Status = ResponseStatus.NotFound;
                                    ack.Msg = "thing '" + command.Property.Id.ThingId + "'not found";
                                    break;
                                }
                                // Names starting with an underscore are reserved for agent-managed
                                // values such as "_state" and "_configuration", so they are
                                // rejected here.
                                if (command.Property.Id.Name.StartsWith("_"))
                                {
                                    ack.Status = ResponseStatus.NotFound;
                                    ack.Msg =
                                        $"Metadata {command.Property.Id.Name} of things should not be set directly";
                                    break;
                                }
                                plcClient.HandleProperty(command.Property);

                                ack.Status = ResponseStatus.Success;
                                ack.Msg = "Property command is successful";

                                break;

                            case AgentCommand.DataOneofCase.Delete:
                                plcClient = GetClient(command.Delete.Id.ThingId);
                                if (plcClient == null)
                                {
                                    ack.Status = ResponseStatus.NotFound;
                                    ack.Msg = "thing '" + command.Delete.Id.ThingId + "'not found";
                                    break;
                                }

                                // An empty name addresses the whole thing: its connector is closed
                                // and the client forgotten, so later commands for it get NotFound.
                                // Any other name deletes just that property.
                                if (command.Delete.Id.Name.Length == 0)
                                {
                                    plcClient.Close();
                                    _clients.Remove(command.Delete.Id.ThingId);

                                    ack.Status = ResponseStatus.Success;
                                    ack.Msg = "Thing deletion command is successful";
                                }
                                else
                                {
                                    plcClient.HandlePropertyDelete(command.Delete.Id.Name);
                                    ack.Status = ResponseStatus.Success;
                                    ack.Msg = "Propertycommand  deletion is successful";
                                }


                                break;

                            case AgentCommand.DataOneofCase.Write:
                            {
                                plcClient = GetClient(command.Write.Id.ThingId);
                                if (plcClient == null)
                                {
                                    ack.Status = ResponseStatus.NotFound;
                                    ack.Msg = "thing '" + command.Write.Id.ThingId + "'not found";
                                    break;
                                }

                                plcClient.HandleWrite(command.Write);
                                ack.Status = ResponseStatus.Success;
                                ack.Msg = "Write command is successful";
                                break;
                            }

                            // Writes are applied one by one, and an unknown thing does not stop
                            // the batch, but the ack then reports NotFound naming the last missing
                            // thing. Example: with writes to things 1, 9 and 2 where 9 is unknown,
                            // things 1 and 2 are written and the message names 9.
                            case AgentCommand.DataOneofCase.Writes:
                            {
                                ack.Status = ResponseStatus.Success;
                                ack.Msg = "Writes command are successful";
                                foreach (var write in command.Writes.Writes_)
                                {
                                    plcClient = GetClient(write.Id.ThingId);
                                    if (plcClient == null)
                                    {
                                        ack.Status = ResponseStatus.NotFound;
                                        ack.Msg = "thing '" + write.Id.ThingId + "'not found";
                                        continue;
                                    }

                                    plcClient.HandleWrite(write);
                                }

                                break;
                            }

                            case AgentCommand.DataOneofCase.Action:
                                plcClient = GetClient(command.Action.Id.ThingId);
                                if (plcClient == null)
                                {
                                    ack.Status = ResponseStatus.NotFound;
                                    ack.Msg = "thing '" + command.Action.Id.ThingId + "'not found";
                                    break;
                                }

                                plcClient.HandleAction(command.Action);
                                ack.Status = ResponseStatus.Success;
                                ack.Msg = "Action command started successfully";
                                break;

                            // Only Connected and Disconnected are forwarded, to every known thing;
                            // any other status leaves the ack at its initial failure values.
                            case AgentCommand.DataOneofCase.CommunicationStatus:

                                if (command.CommunicationStatus.Status == ComState.Types.ComStatus.Disconnected ||
                                    command.CommunicationStatus.Status == ComState.Types.ComStatus.Connected)
                                {
                                    foreach (var thingClient in _clients.Values)
                                    {
                                        thingClient.HandleComState(command.CommunicationStatus.Status);
                                    }

                                    ack.Status = ResponseStatus.Success;
                                }

                                break;

                            case AgentCommand.DataOneofCase.Config:
                                plcClient = GetClient(command.Config.Id.ThingId);

                                if (plcClient == null)
                                {
                                    ack.Status = ResponseStatus.NotFound;
                                    ack.Msg = "thing '" + command.Config.Id.ThingId + "'not found";
                                    break;
                                }

                                plcClient.HandleConfiguration(command.Config);
                                ack.Status = ResponseStatus.Success;
                                ack.Msg = "Config command is successful";
                                break;
                            // An empty command is answered with the ack's initial values.
                            case AgentCommand.DataOneofCase.None:
                                break;

                            default:
                                ack.Status = ResponseStatus.Failure;
                                ack.Msg = "Unknown command received.";
                                break;
                        }
                    }
                    catch (RpcException)
                    {
                        // Rethrow any gRPC exception to be handled further on.
                        throw;
                    }
                    
                    catch (Exception e)
                    {
                        // Any non-gRPC error from a handler is returned to the gateway as NotFound
                        // with the exception message, and the stream keeps running.
                        ack.Status = ResponseStatus.NotFound;
                        ack.Msg = e.Message;
                    }

                    // Exactly one ack is written per command, after the command is handled, so
                    // acks follow command order; waiting here keeps writes from overlapping.
                    request.RequestStream.WriteAsync(ack).Wait(ctsToken);
                }

            }
            catch (RpcException e)
            {
                // A gRPC error ends this stream after being printed; Run then opens a new channel
                // and retries.
                Console.Error.WriteLine("Catch rcp exception: {0}\r", e.Message);
                Console.Error.WriteLine("    Inner exception: {0}\r", e.InnerException?.Message);
                Console.Error.WriteLine("         Stacktrace: {0}\r", e.StackTrace!.Replace("\n", "\r"));
            }
        }

        /// <summary>
        /// Creates the PlcClient for a new thing. If a client with the same id already exists, the
        /// command is ignored and the freshly built publisher discarded.
        /// </summary>
        private void HandleNewThing(Thing thingData,
            SendValueUpdate valueUpdate,
            SendActionResponse actionResponse,
            SendSyncCommandRequest syncCommandRequest,
            SendAsyncCommandRequest asyncCommandRequest,
            SendEventTrigger eventTrigger)
        {
            var thingDataKey = thingData.Id.ThingId;
            var publisher = new GatewayPublisher()
            {
                ValueUpdate = valueUpdate,
                ActionResponseValue = actionResponse,
                SyncCommandRequest = syncCommandRequest,
                AsyncCommandRequest = asyncCommandRequest,
                ActionTrigger = eventTrigger
            };

            if (_clients.TryGetValue(thingDataKey, out var _))
            {
                return;
            }

            _logger.LogInformation("Create PLCClient for thing");

            //Write the data to Dictionary
            var plcClient = new PlcClient(thingDataKey, publisher, _clientConfig,_creator);
            
            // Registered under the thing id, so later Property, Write, Action, Config and Delete
            // commands reach this instance.
            _clients[thingDataKey] = plcClient;

            // Announces the thing with state "created" and an empty message through its "_state"
            // property.
            publisher.ValueUpdate(ProtoUtils.StateUpdate(thingDataKey, ThingStateDefs.CreatedStateValue, ""));
            plcClient.Initialize();
        }

        /// <summary>
        /// Returns null for an unknown id; every caller checks for that and answers NotFound.
        /// </summary>
        private PlcClient GetClient(ulong id)
        {
           return _clients.ContainsKey(id) ? _clients[id]: null;
        }

        /// <summary>
        /// Runs one server-streaming request on a separate, short-lived channel and blocks until
        /// the gateway finishes the stream. Returns everything received, in order; an empty stream
        /// yields an empty array.
        /// </summary>
        private AgentCommand[] SyncRequestAgentCommand(CommandRequest request)
        {
            var ctsT = new CancellationTokenSource();
            var cancellationToken = ctsT.Token;
            var channel = new Channel(Gateway, ChannelCredentials.Insecure);
            var client =
                new global::Gateway.Gateway.GatewayClient(channel);
            
            var stream = client.SendSyncCommandRequest(request, _metadata);
            var commandList = new List<AgentCommand>();
            // The read loop runs on the thread pool while Wait blocks the calling thread until it
            // completes, so the caller gets the full list at once.
            Task.Run(async () =>
            {
                while (await stream.ResponseStream.MoveNext(cancellationToken))
                {
                    var command = stream.ResponseStream.Current;

                    commandList.Add(command);
                }
            },cancellationToken).Wait(cancellationToken);
            // Shut down once all responses are read, because this channel serves this single
            // request.
            channel.ShutdownAsync().Wait();
            
            return commandList.ToArray();

        }
    }

    /// <summary>
    /// Bundle of send callbacks handed to each PlcClient and its connector, so they can push data
    /// to the gateway without holding a gRPC client.
    /// </summary>
    public class GatewayPublisher
    {
        public SendValueUpdate ValueUpdate { get; set; }
        public SendActionResponse ActionResponseValue { get; set; }
        public SendEventTrigger ActionTrigger { get; set; } 
        public SendSyncCommandRequest SyncCommandRequest { get; set; }
        public SendAsyncCommandRequest AsyncCommandRequest { get; set; }
    }
}
