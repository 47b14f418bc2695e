/*
 * Marker attribute for methods that carries no data of its own.
 */
using System;

namespace Pulse.Services.Rest
{
    [AttributeUsage(AttributeTargets.Method)]
    public class TypedJsonFormatAttribute : Attribute
    {
        public TypedJsonFormatAttribute()
        {
        }
    }
}
