using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Logging;

namespace common_agent
{
    public class AgentConfig
    {
        public string AgentType { get; }
        public string AgentToken { get; }
        public string Address { get; }
        public LogLevel LogLevel { get; }

        private AgentConfig(string agentType, string agentToken, string address, bool debug)
        {
            AgentToken = agentToken;
            AgentType = agentType;
            Address = address;
            if (debug)
            {
                LogLevel = LogLevel.Trace;
            }
            else
            {
                LogLevel = LogLevel.Warning;
            }
        }

        public static AgentConfig NewBasicConfig(string agentType, string agentToken, string address, bool debug)
        {
            return new AgentConfig(agentType, agentToken, address, debug);
        }
    }
}
