/*
 * Manages one thing on the agent side. PlcClient keeps the thing's declared properties and merged
 * configuration and drives an IPlcConnector obtained from IPlcCreator. HubClient delivers commands
 * through the Handle methods, and results go back through the GatewayPublisher callbacks, mostly
 * as "_state" updates built by ProtoUtils. Properties are remembered even without a connector, and
 * Connect subscribes all of them again each time a connection succeeds. Writes are ignored until a
 * Connected communication state has been received.
 */
using System;
using Api;
using System.Collections.Generic;
using System.Linq;
using Gateway;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Logging;
using Action = Gateway.Action;


namespace common_agent
{
    /// <summary>
    /// Status strings placed in a thing's "_state" update.
    /// </summary>
    public static class ThingStateDefs
    {
        public const string DisconnectedStateValue = "disconnected";
        public const string ConnectedStateValue = "connected";
        public const string ErrorStateValue = "error";
        public const string WithErrorStateValue = "with_error";
        public const string CreatedStateValue = "created";
    }

    /// <summary>
    /// Immutable description of one property: its name and its declared data type.
    /// </summary>
    public sealed class PlcItem
    {
        public PlcItem(string name, DataTypes dataType)
        {
            Name = name;
            Type = dataType;
        }

        public string Name { get; }

        public DataTypes Type { get; }
    }

    public class PlcClient
    {
        private readonly ulong _id;
        /// <summary>
        /// Null after Close or a disconnect action; Connect creates a fresh one from the current
        /// configuration.
        /// </summary>
        private IPlcConnector _client;
        private readonly GatewayPublisher _sender;
        /// <summary>
        /// Declared properties by name; kept across reconnects so Connect can subscribe them again.
        /// </summary>
        private readonly Dictionary<string, PlcItem> _properties;
        /// <summary>
        /// Private copy of the agent config, so Config commands for this thing do not change other
        /// things' settings.
        /// </summary>
        private readonly Dictionary<string, object> _clientConfiguration;
        private readonly IPlcCreator _creator;
        private readonly ILogger _logger;
        private static readonly DateTime UnixEpoch = new DateTime(1970, 01, 01, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Set by HandleComState (true after Connected, false after Disconnected); HandleWrite does
        /// nothing while it is false.
        /// </summary>
        private bool _initialized = false;
        
        /// <summary>
        /// Milliseconds since the Unix epoch, truncated toward zero; for example, 1.9999 ms after
        /// the epoch gives 1.
        /// </summary>
        public static long GetCurrentUnixTimestampMillis()
        {
            return (long) (DateTime.UtcNow - UnixEpoch).TotalMilliseconds;
        }
        
        public PlcClient(ulong thingDataKey, GatewayPublisher sender, Dictionary<string, object> config, IPlcCreator creator)
        {
            _creator = creator;
            _id = thingDataKey;
            _sender = sender;
            _clientConfiguration = new Dictionary<string, object>(config);
            _properties = new Dictionary<string, PlcItem>();
            _logger = AgentLogging.CreateLogger<PlcClient>();
            _logger.LogInformation("PLCClient created \r");


            _client = creator.CreateConnector(thingDataKey, config, sender);
        }

        public void Initialize()
        {
        }


        public void Close()
        {
            _client?.Close();
            _client = null;
        }

        /// <summary>
        /// Updates the write gate first, then forwards the status to the connector; an Unknown
        /// status is logged as an error even when the connector accepts it.
        /// </summary>
        public void HandleComState(ComState.Types.ComStatus comState)
        {
            if (comState == ComState.Types.ComStatus.Disconnected)
            {
                _initialized = false;
            }
            else if (comState == ComState.Types.ComStatus.Connected)
            {
                _initialized = true;
            }
            
            
            if (_client != null)
            {
                if (!_client.CommunicationState(comState) || comState == ComState.Types.ComStatus.Unknown)
                {
                    _logger.LogError("Communication state " + comState + " did not succeed.\r");
                }
            }
        }

        

        /// <summary>
        /// Checks run in order. Not yet connected returns silently; a wrong thing id or an
        /// undeclared property is only logged. A missing connector or a failed write is reported as
        /// a "with_error" state, and a successful write is echoed back as a Writed delta carrying
        /// the written value.
        /// </summary>
        public void HandleWrite(Write write)
        {
            if (!_initialized)
            {
                return;
            }
            
            // verify the thing id
            if (write.Id.ThingId != _id)
            {
                _logger.LogError(" Thing id <" + write.Id.ThingId + "> is not valid. thing id must be  equals to thingDataKey of the PLC Client <" + _id + ">\r");
                return;
            }

           
            
            // test property existence
            if (!_properties.TryGetValue(write.Id.Name, out var item))
            {
                _logger.LogError("Property not found\r");
                return;
            }

            if (_client == null)
            {
                _sender.ValueUpdate(ProtoUtils.StateUpdate(_id,
                    ThingStateDefs.WithErrorStateValue, "write request error, property: '" + item.Name + "', error: 'not connected'"));
                return;
            }
            
            if (!_client.Write(item, write.Value, out var err))
            {
                _sender.ValueUpdate(ProtoUtils.StateUpdate(_id,
                    ThingStateDefs.WithErrorStateValue, "write request error, property: '" + item.Name + "', error: '" + err + "'"));
                return;
            }
            
            _sender.ValueUpdate(ProtoUtils.DeltaWrite(_id, write.Id.Name, write.Value));
        }

        /// <summary>
        /// Connect and disconnect are handled here; any other name goes to the connector first. If
        /// the connector accepts it, the connector is responsible for the reply and nothing more is
        /// sent here; otherwise the action is answered as invalid.
        /// </summary>
        public void HandleAction(Action action)
        {
            var errorMessage = "";
            switch (action.Id.Name)
            {
                case ActionDefs.ConnectId:
                    _logger.LogInformation("Connecting {0} \r",action.Id.ThingId);
                    try
                    {
                        // Connect(true) closes any existing connector and builds a new one from
                        // the current configuration; an empty string means success.
                        errorMessage = Connect(true);
                        
                    }
                    catch (Exception e)
                    {
                        errorMessage = e.Message;
                        _logger.LogInformation("error in Connection \r");
                    }

                    if (errorMessage == "")
                    {
                        _logger.LogInformation("Connected to PLC \r");
                        _sender.ValueUpdate(ProtoUtils.StateUpdate(action.Id.ThingId, ThingStateDefs.ConnectedStateValue,
                            "Connected to the PLC "));
                    }
                    else
                    {
                        _sender.ValueUpdate(ProtoUtils.StateUpdate(action.Id.ThingId, ThingStateDefs.ErrorStateValue,
                            "Error in connecting to PLC with " + errorMessage ));
                    }

                    break;
                case ActionDefs.DisconnectId:
                    _logger.LogInformation("Disconnecting {0}\r",action.Id.ThingId);
                    // Disconnecting cannot fail here, so this branch always ends with a success
                    // response.
                    Close();
                    _logger.LogInformation("Disconnected from PLC\r");
                    _sender.ValueUpdate(ProtoUtils.StateUpdate(action.Id.ThingId, ThingStateDefs.DisconnectedStateValue,
                        "Disconnected from the PLC"));
                    break;
                default:
                    if (_client != null && _client.Action(action))
                    {
                        return;
                    }
                    
                    errorMessage = "Invalid action";
                    _sender.ValueUpdate(ProtoUtils.StateUpdate(action.Id.ThingId, ThingStateDefs.ErrorStateValue,
                        errorMessage));
                    break;
            }


            //update action response
            try
            {
                // The request is rebuilt with the current time before replying. A failure reply
                // carries the error text; a success reply echoes the action's input as output. If
                // the action carries no request, the resulting exception is only logged.
                if (errorMessage != "")
                {
                    action.Request = new ActionRequested()
                    {
                        ActionId = action.Request.ActionId,
                        Input = action.Request.Input,
                        Timestamp = GetCurrentUnixTimestampMillis()
                    };
                    

                    _sender.ActionResponseValue(ProtoUtils.ResponseAction(action.Id.ThingId, action.Request.ActionId,
                        action.Id.Name, ResponseStatus.Failure,
                        Value.ForString(errorMessage)));
                }
                else
                {
                    action.Request = new ActionRequested()
                    {
                        ActionId = action.Request.ActionId,
                        Input = action.Request.Input,
                        Timestamp = GetCurrentUnixTimestampMillis()
                    };
                    _sender.ActionResponseValue(ProtoUtils.ResponseAction(action.Id.ThingId, action.Request.ActionId,
                        action.Id.Name, ResponseStatus.Success, action.Request.Input));
                }
            }
            catch (Exception e)
            {
                _logger.LogInformation("Error update action response {0}\r", e);
            }
            
        }

        /// <summary>
        /// If the type changed, the old item is removed and unsubscribed first; with the same type,
        /// the item is simply replaced and subscribed again. Without a connector the item is only
        /// stored, and Connect subscribes it later.
        /// </summary>
        public void HandleProperty(Property property)
        {
            _logger.LogInformation("Handle property: " + property.Id.Name + "\r");
            if (_properties.TryGetValue(property.Id.Name, out var existingItem))
            {
              if (existingItem.Type != (DataTypes)property.Type)
              {
                  _logger.LogInformation(" Property type is changed so property: " + existingItem +  "  needs to be deleted\r");
                  HandlePropertyDelete(property.Id.Name);  
              }
               
            }
 
            
            var item = new PlcItem(property.Id.Name, (DataTypes) property.Type);
            
            _properties[property.Id.Name] = item;

            _client?.Subscribe(item);
        }

        /// <summary>
        /// The connector is asked to unsubscribe even when the name was not declared.
        /// </summary>
        public void HandlePropertyDelete(string name)
        {
            _properties.Remove(name);
            _client?.Unsubscribe(name);
        }

        public void HandleConfiguration(Config config)
        {
            _logger.LogInformation("Handling configuration{0} \r", config.Id.ThingId);
            if (config.Id.ThingId != _id)
            {
                _logger.LogError(" Thing id <" + config.Id.ThingId + "> is not valid. thing id must be  equals to thingDataKey of the PLC Client <" + _id + ">\r");
                return;
            }

            ReadConfig(config);
        }


        /// <summary>
        /// Each incoming field replaces the entry with the same key, so a Config carrying one key
        /// keeps all others, and values are stored as protobuf Value objects. The connector is then
        /// re-initialised and, if it reports a live connection, reconnected so the new settings
        /// take effect.
        /// </summary>
        private void ReadConfig(Config config)
        {
            var fields = config.Value.Fields;

            _logger.LogInformation("Read configuration\r");

            foreach (var (key, value) in fields)
            {
                if (_clientConfiguration.ContainsKey(key))
                {
                    _clientConfiguration.Remove(key);
                }

                _clientConfiguration.Add(key, value);
            }

            _client?.InitializeClient(_clientConfiguration);

            if (_client != null && _client.IsConnected())
            {
                Connect(true);
            }
        }

        /// <summary>
        /// Returns an empty string on success or a message on failure; exceptions are printed and
        /// their message returned instead of being thrown. On success every stored property is
        /// subscribed again, since the connector may be new.
        /// </summary>
        private string Connect(bool reconnect)
        {
            if (reconnect)
            {
                Close();
            }

            if (_client == null)
            {
                _client = _creator.CreateConnector(_id, _clientConfiguration, _sender);
                _logger.LogInformation("Connector created\r");
            }

            try
            {
                var res = _client.Connect();
                if (res)
                {
                    _logger.LogInformation("Connector connected\r");
                    foreach (var (key, value) in _properties)
                    {
                        _logger.LogInformation("Subscribe to {0}\r", key);
                        _client.Subscribe(value);
                    }
                }
                else
                {
                    return "Connecting failed, look for agent log for the reasons.";
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("PLCClient - Catch exception: {0}\r", e.Message);
                Console.Error.WriteLine("PLCClient - Stacktrace: {0}\r", e.StackTrace!.Replace("\n","\n\r"));
                return e.Message;
            }
            
            return "";
        }
        
    }
}
