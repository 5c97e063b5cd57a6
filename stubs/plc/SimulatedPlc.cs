// Stand-in for a PLC: a PLC is a device that can't be had here. Each thing gets one simulated PLC whose
// tags are values kept in memory; subscribing publishes a tag's current value, writing stores and publishes it.
using System.Collections.Generic;
using Gateway;
using Google.Protobuf.WellKnownTypes;
using Action = Gateway.Action;

namespace common_agent
{
    /// <summary>
    /// Makes the connectors of each thing's simulated PLC; a thing's tags live here, so that they keep
    /// their values across its connectors as a device's memory would.
    /// </summary>
    public class SimulatedPlcCreator : IPlcCreator
    {
        private readonly Dictionary<ulong, Dictionary<string, Value>> _memories =
            new Dictionary<ulong, Dictionary<string, Value>>();

        public IPlcConnector CreateConnector(ulong id, Dictionary<string, object> configuration, GatewayPublisher sender)
        {
            if (!_memories.TryGetValue(id, out var tags))
            {
                tags = new Dictionary<string, Value>();
                _memories[id] = tags;
            }

            var plc = new SimulatedPlc(id, sender, tags);
            plc.InitializeClient(configuration);
            return plc;
        }
    }

    public class SimulatedPlc : IPlcConnector
    {
        private readonly ulong _id;
        private readonly GatewayPublisher _sender;
        private readonly Dictionary<string, Value> _tags;
        private Dictionary<string, object> _configuration;
        private bool _connected;

        public SimulatedPlc(ulong id, GatewayPublisher sender, Dictionary<string, Value> tags)
        {
            _id = id;
            _sender = sender;
            _tags = tags;
        }

        public bool Connect()
        {
            _connected = true;
            return true;
        }

        public void Close()
        {
            _connected = false;
        }

        public bool IsConnected()
        {
            return _connected;
        }

        public void InitializeClient(Dictionary<string, object> clientConfiguration)
        {
            _configuration = new Dictionary<string, object>(clientConfiguration);
        }

        public void Subscribe(PlcItem item)
        {
            if (!_tags.ContainsKey(item.Name))
            {
                _tags[item.Name] = InitialValue(item.Type);
            }

            _sender.ValueUpdate(ProtoUtils.DeltaSingle(_id, item.Name, _tags[item.Name]));
        }

        public void Unsubscribe(string propertyName)
        {
            _tags.Remove(propertyName);
        }

        public bool Write(PlcItem plcItem, Value value, out string err)
        {
            if (!_connected)
            {
                err = "not connected";
                return false;
            }

            err = null;
            _tags[plcItem.Name] = value;
            _sender.ValueUpdate(ProtoUtils.DeltaSingle(_id, plcItem.Name, value));
            return true;
        }

        public bool Action(Action action)
        {
            // the simulated PLC has no actions of its own
            return false;
        }

        public bool CommunicationState(ComState.Types.ComStatus comState)
        {
            return true;
        }

        // a PLC's memory starts zeroed
        private static Value InitialValue(DataTypes type)
        {
            switch (type)
            {
                case DataTypes.DataTypeBoolean:
                    return Value.ForBool(false);
                case DataTypes.DataTypeString:
                    return Value.ForString("");
                case DataTypes.DataTypeNil:
                case DataTypes.DataTypeArray:
                case DataTypes.DataTypeObject:
                    return Value.ForNull();
                default:
                    return Value.ForNumber(0);
            }
        }
    }
}
