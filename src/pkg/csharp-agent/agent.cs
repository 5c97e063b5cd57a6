using Gateway;
using System.Threading;

namespace common_agent
{
    public interface BaseAgent
    {
        Errors Initialize(CancellationToken ctx, Service service);

        // HandleThing is called every time new thing must be processed by the agent
        Errors HandleThing(Thing thing);

        // HandleConfiguration notifies the agent for a new configuration update
        Errors HandleConfiguration(Config config);

        // HandleProperty notifies the agent when there has been a change in any of its properties
        Errors HandleProperty(Property property);

        // HandleDelete notifies the agent that the element (thing or property) must be removed
        Errors HandleDelete(Delete delete);

        // HandleWrite notifies the agent that a certain value needs to be written
        Errors HandleWrite(Write write);

        // HandleWrites notifies the agent that multiple values must be written
        Errors HandleMultipleWrite(Writes writes);

        // HandleAction notifies the agent when an action has been requested
        Errors HandleAction(Action action);

        // HandleComState is used to have a communication status from the core perspective
        Errors HandleComState(ComState state);

        // Close asks the agent try to close all of its components in order to stop gracefully
        Errors Close();
    }
}
