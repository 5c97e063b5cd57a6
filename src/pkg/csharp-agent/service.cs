using System.Threading;

namespace common_agent
{
    // Global service for gRPC communication
    public interface Service
    {
        public WaitToken UpdateValue(Gateway.Update update);
        public WaitToken ResponseToAction(Gateway.ActionResponse response);
        public WaitToken TriggerEvent(Gateway.Trigger trigger);
        (Gateway.AgentCommand[], Errors) SynchronousRequestCommand(Gateway.CommandRequest request,
            System.TimeSpan timeout);

        public WaitToken ASynchronousRequestCommand(Gateway.CommandRequest request);
    }

    internal interface Runnable
    {
        void Run(BaseAgent agent, CancellationTokenSource ctx);
    }
}
