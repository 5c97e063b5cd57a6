namespace common_agent
{
    public static class Defaults
    {
        /// Default keys for metadata
        // Debug mode
        public const string DebugKey = "debug";

        // Gateway address
        public const string GatewayKey = "gateway";

        // Agent type
        public const string TypeKey = "type";

        // Agent token
        public const string AgentKey = "token";

        // Agent protocol version
        public const string ProtocolVersionKey = "protocol_version";
        public const string ProtocolVersionValue = "v1.1.2";

        /// Default actions and values for built-in agent properties
        // connect action
        public const string ActionConnect = "connect";

        // disconnect action
        public const string ActionDisconnect = "disconnect";

        // set read rate to the agent action
        public const string ActionSetRate = "set_rate";

        // property containing the agent state
        public const string PropertyState = "_state";

        // property containing the agent configuration values
        public const string PropertyConfiguration = "_configuration";

        // property containing the default read rate
        public const string PropertyRate = "_rate";

        // state property possible values
        public const string StatePropertyValueCreated = "created";
        public const string StatePropertyValueRegistered = "registered";
        public const string StatePropertyValueDisconnected = "disconnected";
        public const string StatePropertyValueConnected = "connected";
        public const string StatePropertyValueAutoReconnect = "auto_reconnect";
        public const string StatePropertyValueWorking = "working";
        public const string StatePropertyValueError = "error";
        public const string StatePropertyValueWithError = "with_error";
        public const string StatePropertyValueLost = "connection_lost";

        /// Default keys for things
        // Thing ID
        public const string IdKey = "id";

        // Thing name to reference all thing elements (properties and actions) in the core
        public const string NameKey = "name";

        // Thing title to be used for one-to-one mapping to things in the webthings api
        public const string TitleKey = "title";

        // Thing description
        public const string DescriptionKey = "description";

        // Thing semantic type
        public const string SemanticTypeKey = "@type";

        // Thing links in case of Http
        public const string HrefKey = "href";

        // Thing links in case of Http
        public const string LinksKey = "links";

        // Thing properties dictionary key
        public const string ThingPropertiesKey = "properties";

        // Thing actions dictionary key
        public const string ThingActionsKey = "actions";

        // Thing state property; used for checking when an error/connection is lost
        public const string ThingStatePropertyKey = "_state";

        // Thing configuration property; used for agent configuration setup
        public const string ThingConfigPropertyKey = "_configuration";

        /// Default keys for properties
        // property read only flag
        public const string PropertyReadOnlyKey = "readOnly";

        // property intended
        public const string PropertyIntendedKey = "intent";

        // Property data type: string, number, boolean, null, array, object
        public const string PropertyDataTypeKey = "type";

        // property value
        public const string PropertyValueKey = "value";

        // Minimum allowed value for number types
        public const string PropertyMinimumKey = "minimum";

        // Maximum allowed value for number types
        public const string PropertyMaximumKey = "maximum";

        // Unit corresponds to the units attached to the value.
        public const string PropertyUnitKey = "unit";

        // Action parameter: corresponds to the input given to the action
        public const string ActionParameterKey = "input";

        // Action output value
        public const string ActionOutputKey = "output";

        // Action status value
        public const string ActionStatusKey = "status";

        // When the action has been set as pending (requested)
        public const string ActionPendingTimeKey = "timeRequested";

        // When the action has been completed
        public const string ActionCompletedTimeKey = "timeCompleted";

        /// Common errors
        // Not found commonly when an uknown property or interaction is requested
        public static readonly Errors ErrNotFound = new Errors("not found");

        // Invalid message, probably an error parsing a message from JSON to thing struct
        public static readonly Errors ErrInvalidMsg = new Errors("invalid message");

        // Already exists when trying to create an already existing property
        public static readonly Errors ErrAlreadyExists = new Errors("already exists");

        // Wrong version when trying to modify a property with an outdated version
        public static readonly Errors ErrWrongVersion = new Errors("wrong version");

        // Not supported for error commands from core
        public static readonly Errors ErrNotSupported = new Errors("not supported");

        // Not configured agent
        public static readonly Errors ErrNotConfigured = new Errors("not configured");

        // Invalid endpoint address
        public static readonly Errors ErrInvalidAddress = new Errors("invalid endpoint address");

        // Invalid value
        public static readonly Errors ErrInvalidValue = new Errors("invalid value");

        // Operation took too long
        public static readonly Errors ErrTimedOut = new Errors("took too long");

        // Unknown command received
        public static readonly Errors ErrUnknownComand = new Errors("unknown command received");

        // Data type issues
        public static readonly Errors ErrUnknownDataType = new Errors("unknown data type");
    }
}
