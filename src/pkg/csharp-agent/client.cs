using System;
using System.Collections.Generic;
using System.IO;
using Grpc.Core;
using System.Threading;
using Gateway;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Logging;

namespace common_agent
{
    public class Client : Runnable
    {
        // Contains the basic info to connect to the Core
        private AgentConfig _cfg;

        // Certificate to connect to the Core
        private string _certificate;

        // gRPC metadata composed by agent name, application token and websocket protocol version
        private Metadata _metadata;

        // CloseCallback function is the way the client has to call the agent close and check
        // if there was any error
        private delegate Exception CloseCallback();

        // When a Ctrl+C signal is received, the client handles the close, error control and
        // process termination according to the agent behavior
        private CloseCallback _closeAgent;

        // Logger for debugging
        private ILogger _logger;

        // Keepalive the communication every 3 mins to avoid connection lost
        private const int KeepAliveTimeout = 180000;

        private Client(AgentConfig basic, string certificate)
        {
            _cfg = basic;
            _certificate = certificate;
            _logger = Logger.CreateLogger<Client>(_cfg.LogLevel);
        }

        public static Client NewClient(AgentConfig basic, string certificate)
        {
            if (string.IsNullOrEmpty(basic.AgentToken))
            {
                throw new Exception("Impossible to create agent: missing agent token");
            }

            if (string.IsNullOrEmpty(basic.AgentType))
            {
                throw new Exception("Impossible to create agent: missing agent type");
            }

            return new Client(basic, certificate);
        }

        private void HandleCancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            Exception err = _closeAgent();
            if (err != null)
            {
                _logger.LogError("Error while closing agent: " + err.Message);
            }

            Environment.Exit(0);
        }

        public void Run(BaseAgent agent, CancellationTokenSource ctx)
        {
            _closeAgent = agent.Close;

            // Handle cancel key press: Ctrl+C
            Console.CancelKeyPress += HandleCancelKeyPress;

            // metadata to validate agent registration
            _metadata = new Metadata
            {
                {Defaults.TypeKey, _cfg.AgentType},
                {Defaults.AgentKey, _cfg.AgentToken},
                {Defaults.ProtocolVersionKey, Defaults.ProtocolVersionValue}
            };

            // initialize the gateway service
            GatewayService gwService = new GatewayService(_metadata, ctx.Token);

            // start the client service: connect to the core and initialize the agent
            while (true)
            {
                _logger.LogInformation("Starting Agent-Gateway communication");
                // initialize the gRPC connection
                var channel = new Channel(_cfg.Address, CreateCredentials(), new List<ChannelOption>() {
                    new ChannelOption("grpc.keepalive_time_ms", KeepAliveTimeout)
                });

                // create a cancellation token source using the context
                CancellationTokenSource ctsToken = CancellationTokenSource.CreateLinkedTokenSource(ctx.Token);

                // Create Gateway service client
                var grpcClient = new Gateway.Gateway.GatewayClient(channel);

                try
                {
                    Errors err = agent.Initialize(ctx.Token, gwService);
                    if (err != null)
                    {
                        _logger.LogError("Error during agent initialization: " + err.Message);
                        // call Close method
                        err = agent.Close();
                        if (err != null)
                        {
                            _logger.LogError("Error closing the agent: " + err.Message);
                        }

                        break;
                    }

                    // link gateway service client and start the communication:
                    // set GatewayClient only if it was not previously set by the agent itself
                    if (gwService.GetGatewayClient() == null)
                    {
                        gwService.SetGatewayClient(grpcClient);
                    }

                    RunWithCancel(agent, grpcClient, ctsToken.Token);
                }
                catch (Exception ex)
                {
                    bool isRpcException = ex.InnerException?.GetType() == typeof(RpcException);
                    if (isRpcException)
                    {
                        RpcException info = (RpcException)ex.InnerException;
                        _logger.LogWarning("RpcException status code: " + info.Status.StatusCode);
                        _logger.LogWarning("RpcException status message: " + info.Status.Detail);
                        // call Close method
                        Errors err = agent.Close();
                        if (err != null)
                        {
                            _logger.LogError("Error closing the agent: " + err.Message);
                        }

                        _logger.LogDebug("Restarting GatewayService...");
                        // restart GatewayService: clear client
                        gwService.SetGatewayClient(null);
                        // After a fatal error the agent is asked to terminate

                        switch (info.StatusCode)
                        {
                            case StatusCode.NotFound:
                            case StatusCode.FailedPrecondition:
                                _logger.LogCritical("Fatal error, exiting agent");
                                return;
                        }
                    }
                    else
                    {
                        // Rethrow the exception
                        throw;
                    }
                }
                finally
                {
                    // each connection has its own channel: the next one must not find this one in the service
                    if (gwService.GetGatewayClient() == grpcClient)
                    {
                        gwService.SetGatewayClient(null);
                    }

                    channel.ShutdownAsync().Wait();
                }

                ctsToken.Cancel();

                if (ctx.IsCancellationRequested)
                {
                    return;
                }

                // try to reconnect: generate socket, reset GatewayService
                _logger.LogDebug("Trying to reconnect...");
                // sleep ms
                Thread.Sleep(1000);
            }
        }

        private ChannelCredentials CreateCredentials()
        {
            if (string.IsNullOrEmpty(_certificate))
            {
                return ChannelCredentials.Insecure;
            }

            string rootCertificates = File.Exists(_certificate) ? File.ReadAllText(_certificate) : _certificate;
            return new SslCredentials(rootCertificates);
        }

        private void RunWithCancel(BaseAgent agent, Gateway.Gateway.GatewayClient grpcClient, CancellationToken ctsToken)
        {
            using AsyncDuplexStreamingCall<Api.Ack, AgentCommand> connection =
                grpcClient.ReceiveCommand(_metadata, null, ctsToken);
            while (connection.ResponseStream.MoveNext(ctsToken).Result)
            {
                // read command message: thing, config, property, delete, write, action
                var command = connection.ResponseStream.Current;

                // prepare the response to send if needed
                Api.Ack response = new Api.Ack();

                // Error holds the error returned by the agent
                Errors err = null;

                // handle command from core: all methods send the error or the ack back to the core
                switch (command.DataCase)
                {
                    case AgentCommand.DataOneofCase.Thing:
                        err = agent.HandleThing(command.Thing);
                        break;
                    case AgentCommand.DataOneofCase.Property:
                        err = agent.HandleProperty(command.Property);
                        break;
                    case AgentCommand.DataOneofCase.Delete:
                        err = agent.HandleDelete(command.Delete);
                        break;
                    case AgentCommand.DataOneofCase.Write:
                        err = agent.HandleWrite(command.Write);
                        break;
                    case AgentCommand.DataOneofCase.Writes:
                        err = agent.HandleMultipleWrite(command.Writes);
                        break;
                    case AgentCommand.DataOneofCase.Action:
                        err = agent.HandleAction(command.Action);
                        break;
                    case AgentCommand.DataOneofCase.CommunicationStatus:
                        err = agent.HandleComState(command.CommunicationStatus);
                        break;
                    case AgentCommand.DataOneofCase.Config:
                        err = agent.HandleConfiguration(command.Config);
                        break;
                    default:
                        err = new Errors("Unknown command received");
                        break;
                }

                // send result
                if (err != null)
                {
                    response.Status = Api.ResponseStatus.ResponseError;
                    response.Msg = err.Message;
                }
                else
                {
                    response.Status = Api.ResponseStatus.ResponseOk;
                }

                connection.RequestStream.WriteAsync(response).Wait(ctsToken);
            }
        }
    }
}
