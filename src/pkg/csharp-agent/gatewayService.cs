using Google.Protobuf.WellKnownTypes;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Api;
using Gateway;
using Grpc.Core;

namespace common_agent
{
    public class GatewayService : Service
    {
        // The gRPC client used to send commands from the agent to the Gateway
        private Gateway.Gateway.GatewayClient _gatewayClient;

        // The gateway will create a specific context token that must be attached to the gateway client in order to do
        // the request.
        private CancellationToken _gatewayContext;

        // metadata used to communicate the gateway with the agent,
        // holds the type, token and protocol version
        private Metadata _grpcMetadata;

        public GatewayService(Metadata meta, CancellationToken ctx)
        {
            _gatewayClient = null;
            _gatewayContext = ctx;
            _grpcMetadata = meta;
        }

        public Gateway.Gateway.GatewayClient GetGatewayClient()
        {
            return _gatewayClient;
        }

        public void SetGatewayClient(Gateway.Gateway.GatewayClient client)
        {
            _gatewayClient = client;
        }

        /// <summary>
        /// UpdateValue send a gRPC message with one or multiple deltas to the gateway; this can be the updated value of a property or
        /// information related to an action.
        /// UpdateValue returns a token to Wait for the response to know if the update was successful or not.
        /// </summary>
        /// <param name="update">the update containing an array of deltas</param>
        /// <returns>A token interface to retrieve the ack from the core.</returns>
        public WaitToken UpdateValue(Update update)
        {
            Token token = new Token(_gatewayContext);

            Task.Run(async () =>
            {
                try
                {
                    Api.Ack ack = _gatewayClient?.SendValueUpdate(update, _grpcMetadata,
                        null, _gatewayContext);
                    token.Done(ack, null);
                }
                catch (Exception e)
                {
                    token.Done(null, e);
                }
            });
            return token;
        }


        /// <summary>
        /// ResponseToAction send a gRPC message containing the response of a requested action to the gateway,
        /// this is done in an unsynchronized way.
        /// ResponseToAction returns a token to Wait for the response to know if the update was successful or not.
        /// </summary>
        /// <param name="response">The action response as defined in the protobuffer.</param>
        /// <returns>A token interface to retrieve the ack from the core.</returns>
        public WaitToken ResponseToAction(ActionResponse response)
        {
            Token token = new Token(_gatewayContext);
            Task.Run(async () =>
            {
                try
                {
                    Api.Ack ack = _gatewayClient?.SendActionResponse(response,
                        _grpcMetadata, null, _gatewayContext);
                    token.Done(ack, null);
                }
                catch (Exception e)
                {
                    token.Done(null, e);
                }
            });
            return token;
        }


        /// <summary>
        /// TriggerEvent send a gRPC message from the agent to the gateway indicating that a certain event has
        /// happened in the thing managed by the agent; agent might notify events such as when the thing has
        /// been powered on or mode has changed for instance. It is possible to notify more than one event in
        /// the same message.
        /// TriggerEvent returns a token to Wait for the response to know if the update was successful or not.
        /// </summary>
        /// <param name="trigger">trigger message containing multiple events names and values.</param>
        /// <returns>A token interface to retrieve the ack from the core.</returns>
        public WaitToken TriggerEvent(Trigger trigger)
        {
            Token token = new Token(_gatewayContext);
            Task.Run(async () =>
            {
                try
                {
                    Api.Ack ack = _gatewayClient?.SendEventTrigger(trigger,
                        _grpcMetadata, null, _gatewayContext);
                    token.Done(ack, null);
                }
                catch (Exception e)
                {
                    token.Done(null, e);
                }
            });
            return token;
        }


        /// <summary>
        /// RequestCommand send a gRPC message containing a commands request back to the core; all the different levels
        /// might be found by the core in the same message.
        /// Agent might exchange information asynchronously as it is the case of reading and writing, although the agent
        /// can also synchronously wait to have the fulfillment of the action.
        /// ASynchronousRequestCommand returns a token to Wait for the response to know if the update was successful or not.
        /// </summary>
        /// <param name="request">A command request message specifying the command type, scope and value to send</param>
        /// <returns>A token interface to retrieve the ack from the core.</returns>
        public WaitToken ASynchronousRequestCommand(CommandRequest request)
        {
            Token token = new Token(_gatewayContext);
            Task.Run(async () =>
            {
                try
                {
                    Api.Ack ack = _gatewayClient?.SendAsyncCommandRequest(request,
                        _grpcMetadata, null, _gatewayContext);
                    token.Done(ack, null);
                }
                catch (Exception e)
                {
                    token.Done(null, e);
                }
            });
            return token;
        }


        /// <summary>
        /// RequestCommand send a gRPC message containing a commands request back to the core; all the different levels
        /// might be found by the core in the same message.
        /// Agent might exchange information asynchronously as it is the case of reading and writing, although the agent
        /// can also synchronously wait to have the fulfillment of the action.
        /// SynchronousRequestCommand waits to receive the list of commands to fulfill the action and returns an array
        /// of responses from which the agent might analyze what needs to be done and then how to address them
        /// </summary>
        /// <returns>The commands to fulfill the request, or the error if the request failed or took too long.</returns>
        public (AgentCommand[], Errors) SynchronousRequestCommand(CommandRequest request, TimeSpan timeout)
        {
            CancellationTokenSource syncToken = CancellationTokenSource.CreateLinkedTokenSource(_gatewayContext);
            AsyncServerStreamingCall<AgentCommand> stream =
                _gatewayClient?.SendSyncCommandRequest(request, _grpcMetadata, null, syncToken.Token);
            var commandList = new List<AgentCommand>();
            Errors error = null;
            var completed = Task.Run(async () =>
            {
                if (stream == null) return;
                while (await stream.ResponseStream.MoveNext(syncToken.Token))
                {
                    var command = stream.ResponseStream.Current;
                    switch (command.DataCase)
                    {
                        case AgentCommand.DataOneofCase.Thing:
                        case AgentCommand.DataOneofCase.Property:
                        case AgentCommand.DataOneofCase.Delete:
                        case AgentCommand.DataOneofCase.Write:
                        case AgentCommand.DataOneofCase.Writes:
                        case AgentCommand.DataOneofCase.Action:
                        case AgentCommand.DataOneofCase.Config:
                            commandList.Add(command);
                            break;
                        case AgentCommand.DataOneofCase.CommunicationStatus:
                            if (command.CommunicationStatus.Status == ComState.Types.ComStatus.ComStarted)
                            {
                                commandList = new List<AgentCommand>();
                            }
                            else if (command.CommunicationStatus.Status == ComState.Types.ComStatus.ComDone)
                            {
                                return;
                            }
                            else if (command.CommunicationStatus.Status == ComState.Types.ComStatus.ComError)
                            {
                                error = new Errors(command.CommunicationStatus.Msg);
                                return;
                            }

                            break;
                        case AgentCommand.DataOneofCase.None:
                            break;
                        default:
                            error = Defaults.ErrUnknownComand;
                            return;
                    }
                }
            }, syncToken.Token).Wait(timeout, syncToken.Token);

            if (!completed)
            {
                // stop waiting for the commands of the gateway
                syncToken.Cancel();
                return (null, Defaults.ErrTimedOut);
            }

            if (error != null)
            {
                return (null, error);
            }

            return (commandList.ToArray(), null);
        }
    }
}
