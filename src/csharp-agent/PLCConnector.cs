/*
 * Defines the two contracts a PLC backend implements. IPlcConnector is driven by PlcClient to
 * connect, subscribe, write, run actions and follow communication state. IPlcCreator is the
 * factory PlcClient uses whenever it needs a new connector.
 */
using System;
using System.Collections.Generic;
using Api;
using Gateway;
using Google.Protobuf.WellKnownTypes;
using Action = Gateway.Action;

namespace common_agent
{
    public interface IPlcConnector
    {
        public bool Connect();
        public void Close();
        public bool IsConnected();
        public void InitializeClient(Dictionary<string, object> clientConfiguration);
        public void Subscribe(PlcItem item);
        public void Unsubscribe(string propertyName);
        public bool Write(PlcItem plcItem, Value value, out String err);
        public bool Action(Action action);
        public bool CommunicationState(ComState.Types.ComStatus comState);
    }
    
    public interface IPlcCreator{
        public IPlcConnector CreateConnector(ulong id, Dictionary<string,object> configuration, GatewayPublisher sender);
    }
}
