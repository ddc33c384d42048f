/*
 * Stand-in for the ASCOM Platform's exception types, which the platform itself would supply. Each
 * exception is a DriverException whose message is built from the arguments its caller passes.
 */
using System;

namespace ASCOM
{
    /// <summary>
    /// Base of every error a driver reports to its client.
    /// </summary>
    public class DriverException : Exception
    {
        public DriverException(string message)
            : base(message)
        {
        }

        public DriverException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Thrown by a state read or command while the device is disconnected.
    /// </summary>
    public class NotConnectedException : DriverException
    {
        public NotConnectedException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Thrown when a property or method is given a value outside the range it accepts.
    /// </summary>
    public class InvalidValueException : DriverException
    {
        public InvalidValueException(string propertyOrMethod, string value, string range)
            : base(propertyOrMethod + " - '" + value + "' is an invalid value. The valid range is: " + range + ".")
        {
        }
    }

    /// <summary>
    /// Thrown by Action for an action name the driver does not know.
    /// </summary>
    public class ActionNotImplementedException : DriverException
    {
        public ActionNotImplementedException(string action)
            : base("Action " + action + " is not implemented in this driver.")
        {
        }
    }

    /// <summary>
    /// Thrown by a method the driver does not implement.
    /// </summary>
    public class MethodNotImplementedException : DriverException
    {
        public MethodNotImplementedException(string method)
            : base("Method " + method + " is not implemented in this driver.")
        {
        }
    }
}
