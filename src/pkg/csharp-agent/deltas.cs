using System.Collections.Generic;
using Gateway;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;

namespace common_agent
{
    /// <summary>
    /// Helper class to create an update with deltas
    /// </summary>
    public class UpdateBuilder
    {
        private Update _update;

        /// <summary>
        /// Create a deltas builder where to add multiple deltas
        /// </summary>
        public UpdateBuilder()
        {
            _update = new Update();
        }

        /// <summary>
        /// Add a new delta specifying timestamp
        /// </summary>
        /// <param name="id">The thing id as referenced in the core.</param>
        /// <param name="name">The name of the property or action in the thing.</param>
        /// <param name="timestamp">The timestamp in milliseconds since epoch (Jan 1st 1970 UTC).</param>
        /// <param name="type">The type of the delta: property or action.</param>
        /// <param name="value">The value to be updated. It should comply with the data schema associated with the property or action.</param>
        public void AddTimedDelta(ulong id, string name, long timestamp, Delta.Types.DeltaType type, Value value)
        {
            Api.ValueUpdated valueUpdated = new Api.ValueUpdated
            {
                Timestamp = timestamp,
                Value = value
            };
            _update.Deltas.Add(new Delta
            {
                Id = new Api.ID
                {
                    ThingId = id,
                    Name = name
                },
                Type = type,
                Value = valueUpdated.ToByteString()
            });
        }

        /// <summary>
        /// Add a new delta without timestamp, the update will use the current epoch as the delta timestamp.
        /// </summary>
        /// <param name="id">The thing id as referenced in the core.</param>
        /// <param name="name">The name of the property or action in the thing.</param>
        /// <param name="type">The type of the delta: property or action.</param>
        /// <param name="value">The value to be updated. It should comply with the data schema associated with the property or action.</param>
        public void AddDelta(ulong id, string name, Delta.Types.DeltaType type, Value value)
        {
            Api.ValueUpdated valueUpdated = new Api.ValueUpdated
            {
                Timestamp = Utils.UnixMilliEpoch(),
                Value = value
            };
            _update.Deltas.Add(new Delta
            {
                Id = new Api.ID
                {
                    ThingId = id,
                    Name = name
                },
                Type = type,
                Value = valueUpdated.ToByteString()
            });
        }

        /// <summary>
        /// Add a new delta to the update
        /// </summary>
        /// <param name="delta">A delta object.</param>
        public void AddSingleDelta(Delta delta)
        {
            _update.Deltas.Add(delta);
        }

        /// <summary>
        /// Add an array of deltas to the update
        /// </summary>
        /// <param name="deltas">An array of deltas.</param>
        public void AddMultiDelta(Delta[] deltas)
        {
            foreach (var d in deltas)
            {
                _update.Deltas.Add(d);
            }
        }

        /// <summary>
        /// Returns the number of deltas currently in the update 
        /// </summary>
        /// <returns></returns>
        public int CountDeltas()
        {
            return _update.Deltas.Count;
        }

        /// <summary>
        /// Gets the update
        /// </summary>
        /// <returns></returns> The update containing multiple deltas
        public Update Get()
        {
            return _update;
        }
    }

    /// <summary>
    /// Helper class to create a single Delta object
    /// </summary>
    public static class SingleDeltaBuilder
    {
        /// <summary>
        /// Creates a single delta
        /// </summary>
        /// <param name="id">The thing id as referenced in the core.</param>
        /// <param name="name">The name of the property or action in the thing.</param>
        /// <param name="timestamp">The timestamp in milliseconds since epoch (Jan 1st 1970 UTC).</param>
        /// <param name="type">The type of the delta: property or action.</param>
        /// <param name="value">The value to be updated. It should comply with the data schema associated with the property or action.</param>
        /// <returns>A delta object.</returns>
        public static Delta CreateTimedDelta(ulong id, string name, long timestamp, Delta.Types.DeltaType type, Value value)
        {
            Api.ValueUpdated valueUpdated = new Api.ValueUpdated
            {
                Timestamp = timestamp,
                Value = value
            };
            return new Delta
            {
                Id = new Api.ID
                {
                    ThingId = id,
                    Name = name
                },
                Type = type,
                Value = valueUpdated.ToByteString()
            };
        }

        /// <summary>
        /// Creates a single delta without timestamp, the update will use the current epoch as the delta timestamp.
        /// </summary>
        /// <param name="id">The thing id as referenced in the core.</param>
        /// <param name="name">The name of the property or action in the thing.</param>
        /// <param name="type">The type of the delta: property or action.</param>
        /// <param name="value">The value to be updated. It should comply with the data schema associated with the property or action.</param>
        /// <returns>A delta object.</returns>
        public static Delta CreateDelta(ulong id, string name, Delta.Types.DeltaType type, Value value)
        {
            Api.ValueUpdated valueUpdated = new Api.ValueUpdated
            {
                Timestamp = Utils.UnixMilliEpoch(),
                Value = value
            };
            return new Delta
            {
                Id = new Api.ID
                {
                    ThingId = id,
                    Name = name
                },
                Type = type,
                Value = valueUpdated.ToByteString()
            };
        }
    }

    /// <summary>
    /// Helper class to create an array of deltas
    /// </summary>
    public class MultiDeltaBuilder
    {
        private List<Delta> _deltas;

        /// <summary>
        /// Creates a deltas builder where to add multiple deltas
        /// </summary>
        public MultiDeltaBuilder()
        {
            _deltas = new List<Delta>();
        }

        /// <summary>
        /// Add a new delta into the array of deltas
        /// </summary>
        /// <param name="delta"></param>
        public void AddDelta(Delta delta)
        {
            _deltas.Add(delta);
        }

        /// <summary>
        /// Returns the number of deltas currently in the update 
        /// </summary>
        /// <returns></returns>
        public int Count()
        {
            return _deltas.Count;
        }

        /// <summary>
        /// Gets the array of deltas
        /// </summary>
        /// <returns></returns> The array of deltas
        public Delta[] Get()
        {
            return _deltas.ToArray();
        }
    }
}
