/*
 * Carries one claim as a type and value pair behind a GUID-attributed interface; ValidateCodeAsync
 * fills one per user claim, and only derived classes can reassign the properties.
 */
using System;
using System.Runtime.InteropServices;

namespace ACEOidcClient
{
    [Guid("67a15b06-c4ce-4a47-ba9b-a0f6ee889595")]
    public interface IClaim
    {
        string Type { get; }
        string Value { get; }
    }

    [Guid("b83aa63d-44bd-40aa-b427-1ffc3ae3b456")]
    public class Claim : IClaim
    {
        public Claim(string type, string value)
        {
            Type = type;
            Value = value;
        }

        public string Type { get; protected set; }
        public string Value { get; protected set; }
    }
}
