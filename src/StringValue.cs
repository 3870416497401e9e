using System;

namespace DravoFen
{
    /// <summary>
    /// Represents a string value of an enumerated type.
    /// </summary>
    class StringValue : System.Attribute
    {
        private string _value;

        public StringValue(string value)
        {
            // Stored as given, with no checks, so null and empty are accepted.
            _value = value;
        }

        public string Value
        {
            get { return _value; }
        }
    }
}
