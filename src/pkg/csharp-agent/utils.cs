using System;

namespace common_agent
{
    public static class Utils
    {
        // epoch time starting measurement
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// A set of utility functions for the agents mainly related to timestamps

        /// <summary>
        /// UnixMilli returns the ellapsed time since epoch in milliseconds or 0 if this is not supported
        /// </summary>
        /// <returns>
        /// int64 the time since epoch in milliseconds.
        /// </returns>
        public static long UnixMilli()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// UnixMilliEpoch returns the time since epoch in milliseconds
        /// </summary>
        /// <returns>
        /// int64 the time since epoch in milliseconds.
        /// </returns>
        public static long UnixMilliEpoch()
        {
            return (long)(DateTime.UtcNow - UnixEpoch).TotalMilliseconds;
        }

        /// <summary>
        /// DataTypeBytesLength based on the data type function returns the amount of bytes the data type occupy in memory
        /// </summary>
        /// <param name="dataType">The value type identifier</param>
        /// <returns>
        /// int the amount of bytes of the data type, 0 if it has no fixed size.
        /// </returns>
        public static int DataTypeBytesLength(DataTypes dataType)
        {
            switch (dataType)
            {
                case DataTypes.DataTypeInt8:
                case DataTypes.DataTypeUInt8:
                case DataTypes.DataTypeBoolean:
                    return 1;
                case DataTypes.DataTypeInt16:
                case DataTypes.DataTypeUInt16:
                    return 2;
                case DataTypes.DataTypeInt32:
                case DataTypes.DataTypeUInt32:
                case DataTypes.DataTypeFloat32:
                    return 4;
                case DataTypes.DataTypeInt64:
                case DataTypes.DataTypeUInt64:
                case DataTypes.DataTypeFloat64:
                    return 8;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// DataTypeToString returns the corresponding data type string identifier that corresponds to the
        /// given data type value, it returns string "unknown" if the value given does not match any known types
        /// </summary>
        /// <param name="dataType">The value type identifier</param>
        /// <returns>
        /// string the data type converted to string.
        /// </returns>
        public static string DataTypeToString(DataTypes dataType)
        {
            switch (dataType)
            {
                case DataTypes.DataTypeNil:
                    return "nil";
                case DataTypes.DataTypeBoolean:
                    return "boolean";
                case DataTypes.DataTypeInt8:
                    return "int8";
                case DataTypes.DataTypeUInt8:
                    return "uint8";
                case DataTypes.DataTypeInt16:
                    return "int16";
                case DataTypes.DataTypeUInt16:
                    return "uint16";
                case DataTypes.DataTypeInt32:
                    return "int32";
                case DataTypes.DataTypeUInt32:
                    return "uint32";
                case DataTypes.DataTypeFloat32:
                    return "float32";
                case DataTypes.DataTypeInt64:
                    return "int64";
                case DataTypes.DataTypeUInt64:
                    return "uint64";
                case DataTypes.DataTypeFloat64:
                    return "float64";
                case DataTypes.DataTypeString:
                    return "string";
                case DataTypes.DataTypeArray:
                    return "array";
                case DataTypes.DataTypeObject:
                    return "object";
                default:
                    return "unknown";
            }
        }

        /// <summary>
        /// DataTypeFromString converts a string dataType to its corresponding DataType value. An error is returned if
        /// none of the supported data type is detected
        /// </summary>
        /// <param name="dataType">Data type in string format</param>
        /// <returns>
        /// DataType with the corresponding data type and an error if the data type is not found
        /// </returns>
        public static (DataTypes, Errors) DataTypeFromString(string dataType)
        {
            switch (dataType)
            {
                case "nil":
                    return (DataTypes.DataTypeNil, null);
                case "boolean":
                    return (DataTypes.DataTypeBoolean, null);
                case "int8":
                    return (DataTypes.DataTypeInt8, null);
                case "uint8":
                    return (DataTypes.DataTypeUInt8, null);
                case "int16":
                    return (DataTypes.DataTypeInt16, null);
                case "uint16":
                    return (DataTypes.DataTypeUInt16, null);
                case "int32":
                    return (DataTypes.DataTypeInt32, null);
                case "uint32":
                    return (DataTypes.DataTypeUInt32, null);
                case "float32":
                    return (DataTypes.DataTypeFloat32, null);
                case "int64":
                    return (DataTypes.DataTypeInt64, null);
                case "uint64":
                    return (DataTypes.DataTypeUInt64, null);
                case "float64":
                    return (DataTypes.DataTypeFloat64, null);
                case "string":
                    return (DataTypes.DataTypeString, null);
                case "array":
                    return (DataTypes.DataTypeArray, null);
                case "object":
                    return (DataTypes.DataTypeObject, null);
            }

            return (DataTypes.DataTypeNil, Defaults.ErrUnknownDataType);
        }
    }
}
