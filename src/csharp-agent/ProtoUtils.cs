/*
 * Builds the protobuf messages the agent sends to the gateway. In value updates, each delta
 * carries a serialized ValueUpdated (value plus millisecond timestamp) as bytes. Action responses
 * carry a serialized ActionExecuted, and event triggers carry the serialized Value itself. The
 * string constants name the built-in actions and reserved properties, and DataTypes mirrors the
 * numeric type codes of incoming properties.
 */
using System;
using Api;
using System.Collections.Generic;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Logging;
using Gateway;

namespace common_agent
{
    public static class ActionDefs
    {
        public const string ConnectId = "connect";
        public const string DisconnectId = "disconnect";
    }
    
    public static class PropertyDefs
    {
        public const string ConfigId = "_configuration";
        public const string StateId = "_state";
    }
    
    public static class ProtoUtils
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 01, 01, 0, 0, 0, DateTimeKind.Utc);
        
        /// <summary>
        /// A thing state is sent as an ordinary change of the "_state" property, whose value is a
        /// struct with "status" and "message" fields.
        /// </summary>
        public static Update StateUpdate(ulong thingId, string status, string message)
        {
            var update = new Struct();
            update.Fields.Add("status", Value.ForString(status));
            update.Fields.Add("message", Value.ForString(message));
            var value = Value.ForStruct(update);
            return DeltaSingle(thingId, PropertyDefs.StateId, value);
        }

        public static Update DeltaSingle(ulong thingId, string property, Value value)
        {
            var id = new ID() {ThingId = thingId, Name = property};
            var inner = new ValueUpdated()
                {Timestamp = (long) (DateTime.UtcNow - UnixEpoch).TotalMilliseconds, Value = value};

            var update = new Update();
            update.Deltas.Add(new Delta() {Id = id, Type = Delta.Types.DeltaType.Changed, Value = inner.ToByteString()});

            return update;
        }
        
        /// <summary>
        /// One Changed delta per entry, each with its own timestamp; an empty dictionary gives an
        /// Update with no deltas.
        /// </summary>
        public static Update DeltaMulti(ulong thingId, Dictionary<string, Value> values)
        {
            var updates = new Update();
            foreach (var (property, value) in values)
            {
                var id = new ID() {ThingId = thingId, Name = property};
                var inner = new ValueUpdated()
                {
                    Timestamp = (long) (DateTime.UtcNow - UnixEpoch).TotalMilliseconds, 
                    Value = value
                };

                updates.Deltas.Add(new Delta
                {
                    Type = Delta.Types.DeltaType.Changed, 
                    Id = id, 
                    Value = inner.ToByteString()
                });
            }

            return updates;
        }
        
        public static Update DeltaWrite(ulong thingId, string property, Value value)
        {
            var update = DeltaSingle(thingId, property, value);
            // DeltaSingle produces exactly one delta, so index 0 is the one to mark as a write
            // confirmation.
            update.Deltas[0].Type = Delta.Types.DeltaType.Writed;
            return update;
        }
        
        public static ActionResponse ResponseAction(ulong thingId,string actionId,string action, ResponseStatus status, Value value)
        {
            
            var response = new ActionExecuted()
            {
                ActionId = actionId,
                Timestamp = (long) (DateTime.UtcNow - UnixEpoch).TotalMilliseconds,
                Status = status,
                Output = value
            };
            
            var id = new ID() {ThingId = thingId, Name = action};
            var actionResponse = new ActionResponse() {ActionExecuted = response.ToByteString(), Id = id};
            return actionResponse;
        }
        
        /// <summary>
        /// Unlike value updates, the value is serialized directly, with no timestamp wrapper.
        /// </summary>
        public static Trigger EventTrigger(ulong thingId, string eventName, Value value)
        {
            var trigger = new Trigger()
            {
                Id = new ID() {ThingId = thingId, Name = eventName },
                Value= value.ToByteString()     
            };
           
            return trigger;
        }
        
    }
    
    /// <summary>
    /// PlcClient casts the incoming property type number straight to this enum, so these numbers
    /// must match the gateway's type codes.
    /// </summary>
    public enum DataTypes
    {
        DataTypeNil = 0,
        DataTypeInt8 = 1,
        DataTypeInt16 = 2,
        DataTypeInt32 = 3,
        DataTypeInt64 = 4,
        DataTypeUInt8 = 5,
        DataTypeUInt16 = 6,
        DataTypeUInt32 = 7,
        DataTypeUInt64 = 8,
        DataTypeString = 9,
        DataTypeBoolean = 10,
        DataTypeFloat32 = 11,
        DataTypeFloat64 = 12,
        DataTypeArray = 13,
        DataTypeObject = 14
    }
}
