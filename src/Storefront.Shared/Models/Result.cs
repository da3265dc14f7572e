/*
 * Models an operation's outcome without throwing. Result carries success, an error message, an
 * optional error list, an exception and a status code, and Result<T> adds content. Static
 * factories build each case, and Result<T>'s implicit conversions let a method returning Result<T>
 * simply return a value, an exception or an ErrorMessage. All state is init-only except ErrorCode,
 * which no factory sets.
 */
using Storefront.Shared.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Storefront.Shared.Models
{
    /// <summary>
    /// Error message.
    /// </summary>
    public class ErrorMessage
    {
        /// <summary>
        /// Status defaults to 500, matching the Error factories, so converting an ErrorMessage to
        /// Result&lt;T&gt; keeps both values.
        /// </summary>
        public ErrorMessage(string message, int statusCode = 500)
        {
            this.Message = message;
            this.StatusCode = statusCode;
        }

        public string Message { get; init; }
        public int StatusCode { get; init; }
    }

    /// <summary>
    /// Result.
    /// </summary>
    public class Result<T> : Result
    {
        /// <summary>
        /// Left at default(T) by the failure factories.
        /// </summary>
        public T Content { get; init; }

        /// <summary>
        /// Lets return value; in a method typed Result&lt;T&gt; produce a success holding that
        /// value.
        /// </summary>
        public static implicit operator Result<T>(T value)
        {
            return Result.Success<T>(value);
        }

        /// <summary>
        /// An exception becomes a failure with its message and status 500; a null e throws, since
        /// the factory reads e.Message.
        /// </summary>
        public static implicit operator Result<T>(Exception e)
        {
            return Result.Error<T>(e);
        }

        /// <summary>
        /// The message's status code is carried into ErrorStatusCode.
        /// </summary>
        public static implicit operator Result<T>(ErrorMessage m)
        {
            return Result.Error<T>(m.Message, m.StatusCode);
        }
    }

    /// <summary>
    /// Result.
    /// </summary>
    public class Result
    {
        /// <summary>
        /// If operation is successful or not.
        /// </summary>
        /// <value>The is success.</value>
        public bool IsSuccess { get; init; } = true;

        /// <summary>
        /// Gets a value indicating whether the instance is failed
        /// </summary>
        /// <value>Returns True if the operation has failed</value>
        public bool IsFailed => !IsSuccess;

        /// <summary>
        /// Error message.
        /// </summary>
        public string ErrorMessage { get; init; }

        /// <summary>
        /// Gets or sets the errors message collection.
        /// </summary>
        public IEnumerable<string> ErrorList { get; init; }

        /// <summary>
        /// Gets or sets the exception that caused the error.
        /// </summary>
        public Exception Exception { get; init; }

        /// <summary>
        /// Gets or sets the error status code.
        /// </summary>
        public int ErrorStatusCode { get; init; }

        /// <summary>
        /// Settable after construction, unlike the other properties; none of the factories here
        /// assign it.
        /// </summary>
        public string ErrorCode { get; set; }

        /// <summary>
        /// Returns the success task.
        /// </summary>
        public static Result<T> Success<T>(T data)
        {
            // ErrorStatusCode is left at 0 for successes.
            return new Result<T>
            {
                ErrorList = null,
                IsSuccess = true,
                Content = data,
                ErrorMessage = null,
                Exception = null
            };
        }

        public static Result Success()
        {
            // IsSuccess defaults to true, so a Result built without a factory also counts as
            // success.
            return new Result
            {
                ErrorList = null,
                IsSuccess = true,
                ErrorMessage = null,
                Exception = null
            };
        }

        /// <summary>
        /// Returns a error task with the message and the description.
        /// </summary>
        public static Result<T> Error<T>(string errorMessage, int statusCode = 500)
        {
            return new Result<T>
            {
                ErrorList = null,
                IsSuccess = false,
                Content = default,
                ErrorMessage = errorMessage,
                Exception = null,
                ErrorStatusCode = statusCode,
            };
        }

        public static Result<T> Error<T>(IEnumerable<string> errors, int statusCode = 500)
        {
            // errors is enumerated twice, once to copy and once to join, so a lazy sequence runs
            // twice; null throws ArgumentNullException from AddRange. For example, ["a", "b"]
            // gives ErrorMessage "a, b".
            var errorList = new List<string>();
            errorList.AddRange(errors);
            // Content is not set and stays default.
            return new Result<T>
            {
                ErrorList = errorList,
                IsSuccess = false,
                ErrorMessage = string.Join(", ", errors.Select(m => m)),
                Exception = null,
                ErrorStatusCode = statusCode,
            };
        }

        /// <summary>
        /// exception must not be null, as its Message is read; for a message with a null exception
        /// use the overload that takes both.
        /// </summary>
        public static Result<T> Error<T>(Exception exception, int statusCode = 500)
        {
            return new Result<T>
            {
                ErrorList = null,
                IsSuccess = false,
                Content = default,
                ErrorMessage = exception.Message,
                Exception = exception,
                ErrorStatusCode = statusCode,
            };
        }

        public static Result<T> Error<T>(string errorMessage, Exception exception, int statusCode = 500)
        {
            return new Result<T>
            {
                ErrorList = null,
                IsSuccess = false,
                Content = default,
                ErrorMessage = errorMessage,
                Exception = exception,
                ErrorStatusCode = statusCode,
            };
        }

        /// <summary>
        /// Returns a error task with the message and the exception.
        /// </summary>
        public static Result Error(string errorMessage, Exception exception, int statusCode = 500)
        {
            // Unlike the exception-only overloads, exception may be null here, since nothing reads
            // it.
            return new Result
            {
                ErrorList = null,
                IsSuccess = false,
                ErrorMessage = errorMessage,
                Exception = exception,
                ErrorStatusCode = statusCode,
            };
        }

        /// <summary>
        /// Returns a error task with the message.
        /// </summary>
        public static Result Error(string errorMessage, int statusCode = 500)
        {
            return new Result
            {
                ErrorList = null,
                IsSuccess = false,
                ErrorMessage = errorMessage,
                Exception = null,
                ErrorStatusCode = statusCode,
            };
        }

        /// <summary>
        /// Returns a error task with the errors.
        /// </summary>
        public static Result Error(IEnumerable<string> errors, int statusCode = 500)
        {
            // The copy means later changes to the caller's collection don't alter ErrorList.
            var errorList = new List<string>();
            errorList.AddRange(errors);
            return new Result
            {
                ErrorList = errorList,
                IsSuccess = false,
                ErrorMessage = string.Join(", ", errors.Select(m => m)),
                Exception = null,
                ErrorStatusCode = statusCode,
            };
        }

        public static Result Error(IEnumerable<string> errors, Exception exception, int statusCode = 500)
        {
            // The exception's message joins ErrorList but not ErrorMessage: errors ["a"] with an
            // exception saying boom give ErrorList a, boom and ErrorMessage a.
            var errorList = new List<string>();
            errorList.AddRange(errors);
            errorList.Add(exception.Message);
            return new Result
            {
                ErrorList = errorList,
                IsSuccess = false,
                ErrorMessage = string.Join(", ", errors.Select(m => m)),
                Exception = exception,
                ErrorStatusCode = statusCode,
            };
        }

        /// <summary>
        /// Returns a error task with the exception.
        /// </summary>
        public static Result Error(Exception exception, int statusCode = 500)
        {
            // Status is 500 unless given, whatever the exception type.
            return new Result
            {
                ErrorList = null,
                IsSuccess = false,
                ErrorMessage = exception.Message,
                Exception = exception,
                ErrorStatusCode = statusCode,
            };
        }
    }
}
