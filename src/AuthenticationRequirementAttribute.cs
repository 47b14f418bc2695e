/*
 * Declares an attribute for methods that holds one AuthenticationRequirement value, set through
 * the constructor and still writable afterwards.
 */
using System;

namespace Pulse.Services
{
    [AttributeUsage(AttributeTargets.Method)]
    public class AuthenticationRequirementAttribute: Attribute
    {
        public AuthenticationRequirementAttribute(AuthenticationRequirement requirement)
        {
            Requirement = requirement;
        }

        public AuthenticationRequirement Requirement { get; set; }
    }   
}
