#region Using Directives

using System;
using System.Runtime.Serialization;

#endregion

namespace EvveVex.ApplicationHost {
    /// <summary>
    /// Represents a runtime error that occurs in the Application Host framework.
    /// </summary>
    [Serializable]
    public class ApplicationHostException : ApplicationException {
        /// <summary>
        /// Creates a new <see cref="ApplicationHostException"/> instance.
        /// </summary>
        public ApplicationHostException() { }
        /// <summary>
        /// Creates a new <see cref="ApplicationHostException"/> instance.
        /// </summary>
        /// <param name="message">The exception message</param>
        public ApplicationHostException(String message) : base(message) { }
        /// <summary>
        /// Creates a new <see cref="ApplicationHostException"/> instance.
        /// </summary>
        /// <param name="message">The exception message</param>
        /// <param name="innerException">The inner exception</param>
        public ApplicationHostException(String message, Exception innerException) : base(message, innerException) { }
        /// <summary>
        /// Creates a new <see cref="ApplicationHostException"/> instance.
        /// </summary>
        /// <param name="info">The serialization information</param>
        /// <param name="context">The streaming context</param>
        public ApplicationHostException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
