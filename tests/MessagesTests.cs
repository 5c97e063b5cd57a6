using Api;
using common_agent;
using Gateway;
using Google.Protobuf.WellKnownTypes;
using Xunit;

namespace tests
{
    /// What the builders and ProtoUtils put on the wire, decoded again.
    public class MessagesTests
    {
        [Fact]
        public void DeltaBuildersSerializeTheValueUpdated()
        {
            var builder = new UpdateBuilder();
            builder.AddTimedDelta(7, "temp", 1234, Delta.Types.DeltaType.Changed, Value.ForNumber(21.5));
            builder.AddSingleDelta(SingleDeltaBuilder.CreateDelta(8, "on", Delta.Types.DeltaType.Writed, Value.ForBool(true)));
            var before = Utils.UnixMilliEpoch();
            builder.AddDelta(9, "name", Delta.Types.DeltaType.Changed, Value.ForString("x"));

            var deltas = builder.Get().Deltas;
            Assert.Equal(3, builder.CountDeltas());
            Assert.Equal(new ID {ThingId = 7, Name = "temp"}, deltas[0].Id);
            Assert.Equal(new ValueUpdated {Timestamp = 1234, Value = Value.ForNumber(21.5)},
                ValueUpdated.Parser.ParseFrom(deltas[0].Value));
            Assert.Equal(Delta.Types.DeltaType.Writed, deltas[1].Type);
            Assert.True(ValueUpdated.Parser.ParseFrom(deltas[1].Value).Value.BoolValue);
            var last = ValueUpdated.Parser.ParseFrom(deltas[2].Value);
            Assert.Equal("x", last.Value.StringValue);
            Assert.InRange(last.Timestamp, before, Utils.UnixMilliEpoch());
        }

        [Fact]
        public void CommandBuilderSetsIdAndPayloadOnlyWhenGiven()
        {
            var payload = new Struct {Fields = {{"rate", Value.ForNumber(5)}}};
            var read = SingleCommandBuilder.CreateCommand(7, "temp", CommandRequest.Types.CommandType.Read, payload);
            Assert.Equal(new ID {ThingId = 7, Name = "temp"}, read.Id);
            Assert.Equal(payload, Struct.Parser.ParseFrom(read.Payload));

            var bare = SingleCommandBuilder.CreateCommand(0, "temp", CommandRequest.Types.CommandType.Action, null);
            Assert.Null(bare.Id);
            Assert.True(bare.Payload.IsEmpty);
        }

        [Fact]
        public void ProtoUtilsMessages()
        {
            var state = ProtoUtils.StateUpdate(7, ThingStateDefs.ConnectedStateValue, "ok").Deltas[0];
            Assert.Equal(PropertyDefs.StateId, state.Id.Name);
            var fields = ValueUpdated.Parser.ParseFrom(state.Value).Value.StructValue.Fields;
            Assert.Equal("connected", fields["status"].StringValue);
            Assert.Equal("ok", fields["message"].StringValue);

            var write = ProtoUtils.DeltaWrite(7, "temp", Value.ForNumber(3)).Deltas[0];
            Assert.Equal(Delta.Types.DeltaType.Writed, write.Type);
            Assert.Equal(3, ValueUpdated.Parser.ParseFrom(write.Value).Value.NumberValue);

            var multi = ProtoUtils.DeltaMulti(7, new System.Collections.Generic.Dictionary<string, Value>
                {{"a", Value.ForNumber(1)}, {"b", Value.ForNumber(2)}});
            Assert.Equal(new[] {"a", "b"}, System.Linq.Enumerable.Select(multi.Deltas, delta => delta.Id.Name));

            var response = ProtoUtils.ResponseAction(7, "a1", "connect", ResponseStatus.Success, Value.ForString("in"));
            Assert.Equal("connect", response.Id.Name);
            var executed = ActionExecuted.Parser.ParseFrom(response.ActionExecuted);
            Assert.Equal(("a1", ResponseStatus.ResponseOk, "in"),
                (executed.ActionId, executed.Status, executed.Output.StringValue));

            var trigger = ProtoUtils.EventTrigger(7, "alarm", Value.ForBool(true));
            Assert.Equal("alarm", trigger.Id.Name);
            Assert.True(Value.Parser.ParseFrom(trigger.Value).BoolValue);
        }
    }
}
