/*
 * Holds the outcome of a validation. A success carries an event name and a failure carries a
 * message. The properties can only be set through the static factory methods.
 */
using System;
using SelviRio.Common.Comms;

namespace SelviRio.Service.Domain
{
    internal class ValidationResult
    {
        public string EventName { get; private set; }
        public string Message { get; private set; }
        public bool IsSuccess { get; private set; }
        public bool IsFail => !IsSuccess;

        /// <summary>
        /// The private constructor means results can only be created through Success, Fail or
        /// CreateFromMessage.
        /// </summary>
        private ValidationResult() { }

        public static ValidationResult Success(string eventName)
        {
            return new ValidationResult() { EventName = eventName, IsSuccess = true };
        }

        public static ValidationResult Fail(string message)
        {
            return new ValidationResult() { Message = message, IsSuccess = false };
        }

        /// <summary>
        /// A message that is neither null nor empty means failure, and eventName is then dropped.
        /// For example, ("", "Door") gives a success with EventName "Door".
        /// </summary>
        public static ValidationResult CreateFromMessage(string message, string eventName)
        {
            if (!String.IsNullOrEmpty(message))
                return Fail(message);
            else
                return Success(eventName);
        }
    }
}
