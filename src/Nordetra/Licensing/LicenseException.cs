using System;

namespace Nordetra.Licensing
{
    /// <summary>
    /// The licence does not allow what was asked.
    /// </summary>
    public class LicenseException : Exception
    {
        public LicenseException(string message) : base(message) { }
    }
}
