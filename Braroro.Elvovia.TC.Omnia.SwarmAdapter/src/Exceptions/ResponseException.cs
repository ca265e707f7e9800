using System;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Exceptions
{
    /// <summary>
    /// A failed request; IsValidationException when the server refused it as invalid.
    /// </summary>
    public class ResponseException : Exception
    {
        public ResponseException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public bool IsValidationException { get; set; }
    }
}
