using System.Collections.Generic;
using Gateway;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;

namespace common_agent
{
    /// <summary>
    /// Helper class to create a command with a single request
    /// </summary>
    public static class SingleCommandBuilder
    {
        /// <summary>
        /// Creates a command request to ask for a read/write or an actions arms
        /// In order ask for a read/write operation, the value parameter must be null
        /// </summary>
        /// <param name="id">Thing Id as referenced in core.</param>
        /// <param name="name">The name of the property or action in the thing.</param>
        /// <param name="type">The command type: read, write or action</param>
        /// <param name="value">The value param for the command (for the case of write)</param>
        /// <returns>A CommandRequest object</returns>
        public static CommandRequest CreateCommand(ulong id, string name, CommandRequest.Types.CommandType type,
            Struct value)
        {
            var cr = new CommandRequest
            {
                Type = type
            };
            if (id != 0)
            {
                cr.Id = new Api.ID
                {
                    ThingId = id,
                    Name = name
                };
            }

            // generate command protobuf
            if (value != null)
            {
                cr.Payload = value.ToByteString();
            }

            return cr;
        }
    }

    /// <summary>
    /// Helper class to create an array of commands to fulfill an action
    /// </summary>
    public class MultiCommandBuilder
    {
        private List<CommandRequest> _requests;

        /// <summary>
        /// Creates a commands builder where to add multiple requests to fulfill an action
        /// </summary>
        public MultiCommandBuilder()
        {
            _requests = new List<CommandRequest>();
        }

        /// <summary>
        /// Add a new command into the array of commands
        /// </summary>
        /// <param name="request">A command request</param>
        public void AddCommand(CommandRequest request)
        {
            _requests.Add(request);
        }

        /// <summary>
        /// Returns the number of commands currently in the request 
        /// </summary>
        /// <returns></returns>
        public int Count()
        {
            return _requests.Count;
        }

        /// <summary>
        /// Gets the array of commands
        /// </summary>
        /// <returns></returns> The array of commands
        public CommandRequest[] Get()
        {
            return _requests.ToArray();
        }
    }
}
