using System;
using System.Runtime.Serialization;

namespace Nokia.Wezen.Connectivity.Messaging
{
    /// <summary>
    /// Thrown when another message transaction is already ongoing.
    /// </summary>
    [Serializable]
    public class TransactionOngoingException : Exception
    {
        /// <summary>
        /// Thrown by the send methods of WezenMessaging when the per-instance send lock cannot be
        /// taken within its 5000 ms timeout.
        /// </summary>
        public TransactionOngoingException()
        {
        }

        public TransactionOngoingException(string message) : base(message)
        {
        }

        public TransactionOngoingException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Needed so the exception can be serialized across app domains, as the Serializable
        /// attribute requires.
        /// </summary>
        protected TransactionOngoingException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// Thrown when the device responds with an error.
    /// </summary>
    [Serializable]
    public class InvalidResponseParametersException : Exception
    {
        /// <summary>
        /// SendAndReceive throws this when the reply carries an error object; the message holds the
        /// parsed error text and code.
        /// </summary>
        public InvalidResponseParametersException()
        {
        }

        public InvalidResponseParametersException(string message) : base(message)
        {
        }

        public InvalidResponseParametersException(string message, Exception inner) : base(message, inner)
        {
        }

        protected InvalidResponseParametersException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// Thrown when the device response cannot be used.
    /// </summary>
    [Serializable]
    public class InvalidResponseException : Exception
    {
        /// <summary>
        /// SendAndReceive throws this for an empty reply, a reply that deserializes to null, or one
        /// with neither result nor error.
        /// </summary>
        public InvalidResponseException()
        {
        }

        public InvalidResponseException(string message) : base(message)
        {
        }

        public InvalidResponseException(string message, Exception inner) : base(message, inner)
        {
        }

        protected InvalidResponseException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// Thrown when the shared instances are handled simultaneously.
    /// </summary>
    [Serializable]
    public class SimultaneousResourceHandlingException : Exception
    {
        /// <summary>
        /// CreateInstance and ReleaseInstance throw this when the lock of the shared instance table
        /// cannot be taken within its 5000 ms timeout.
        /// </summary>
        public SimultaneousResourceHandlingException()
        {
        }

        public SimultaneousResourceHandlingException(string message) : base(message)
        {
        }

        public SimultaneousResourceHandlingException(string message, Exception inner) : base(message, inner)
        {
        }

        protected SimultaneousResourceHandlingException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// Thrown when the connection is not of the type needed.
    /// </summary>
    [Serializable]
    public class WrongConnectionTypeException : Exception
    {
        /// <summary>
        /// Initialize throws this for a connection that is no IWezenFuseConnection; the message
        /// names the type needed.
        /// </summary>
        public WrongConnectionTypeException()
        {
        }

        public WrongConnectionTypeException(string message) : base(message)
        {
        }

        public WrongConnectionTypeException(string message, Exception inner) : base(message, inner)
        {
        }

        protected WrongConnectionTypeException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
