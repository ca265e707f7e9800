using System;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Exceptions
{
    /// <summary>
    /// An event that lacks a field its receiver needs.
    /// </summary>
    public class MappingException : Exception
    {
        public MappingException(string message) : base(message)
        {
        }
    }
}
