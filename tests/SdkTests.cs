using System;
using System.Threading;
using System.Threading.Tasks;
using Api;
using common_agent;
using Xunit;

namespace tests
{
    public class UtilsTests
    {
        [Fact]
        public void DataTypeNamesConvertBothWays()
        {
            foreach (DataTypes type in System.Enum.GetValues(typeof(DataTypes)))
            {
                var (back, err) = Utils.DataTypeFromString(Utils.DataTypeToString(type));
                Assert.Null(err);
                Assert.Equal(type, back);
            }

            Assert.Equal("float64", Utils.DataTypeToString(DataTypes.DataTypeFloat64));
            Assert.Equal("unknown", Utils.DataTypeToString((DataTypes) 99));
        }

        [Fact]
        public void UnknownDataTypeNameIsAnError()
        {
            var (type, err) = Utils.DataTypeFromString("double");
            Assert.Equal(DataTypes.DataTypeNil, type);
            Assert.Same(Defaults.ErrUnknownDataType, err);
        }

        [Theory]
        [InlineData(DataTypes.DataTypeBoolean, 1)]
        [InlineData(DataTypes.DataTypeUInt16, 2)]
        [InlineData(DataTypes.DataTypeFloat32, 4)]
        [InlineData(DataTypes.DataTypeInt64, 8)]
        [InlineData(DataTypes.DataTypeString, 0)]
        public void DataTypeBytesLength(DataTypes type, int length)
        {
            Assert.Equal(length, Utils.DataTypeBytesLength(type));
        }
    }

    public class ErrorsTests
    {
        [Fact]
        public void MultiErrorNumbersEachMessage()
        {
            var errors = new MultiError();
            Assert.Equal("", errors.FullMessage());
            errors.Append(new Errors("first"));
            errors.Append(new Errors("second"));
            Assert.Equal("Errors (2):\n\t1: first\n\t2: second", errors.FullMessage());
        }

        [Fact]
        public void ErrorNotificationsKeepTheLastErrorOfEachKey()
        {
            var notifications = new ErrorNotifications();
            Assert.Null(notifications.Error());
            notifications.Save("read", new Errors("old"));
            notifications.Save("read", new Errors("timeout"));
            notifications.Save("write", new Errors("denied"));
            Assert.Equal("Errors (2):\n\t(1) read: timeout\n\t(2) write: denied", notifications.Error().Message);

            notifications.Remove("read");
            Assert.Equal("Errors (1):\n\t(1) write: denied", notifications.Message());
        }
    }

    public class TokenTests
    {
        [Fact]
        public async Task WaitTimesOutWithAnError()
        {
            var ack = await new Token(CancellationToken.None).Wait(TimeSpan.FromMilliseconds(50));
            Assert.Equal(ResponseStatus.ResponseError, ack.Status);
            Assert.Equal(Defaults.ErrTimedOut.Message, ack.Msg);
        }

        [Fact]
        public async Task AnErrorKeepsTheAcksFailureStatus()
        {
            var token = new Token(CancellationToken.None);
            token.Done(new Ack {Status = ResponseStatus.NotFound}, new Errors("gone"));
            var ack = await token.Wait(TimeSpan.FromSeconds(5));
            Assert.Equal(ResponseStatus.NotFound, ack.Status);
            Assert.Equal("gone", ack.Msg);
        }
    }

    public class ClientTests
    {
        [Theory]
        [InlineData("plc", "", "Impossible to create agent: missing agent token")]
        [InlineData("", "T", "Impossible to create agent: missing agent type")]
        public void NewClientRefusesAMissingTokenOrType(string type, string token, string message)
        {
            var config = AgentConfig.NewBasicConfig(type, token, "127.0.0.1:9090", false);
            Assert.Equal(message, Assert.Throws<Exception>(() => Client.NewClient(config, null)).Message);
        }
    }
}
