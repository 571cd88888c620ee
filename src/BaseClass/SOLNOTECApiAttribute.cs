/*
 * Attribute that tags a class, enum or field with one string id, fixed at construction.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum | AttributeTargets.Field, AllowMultiple = false)]
    public class SOLNOTECApiAttribute : Attribute
    {
        public SOLNOTECApiAttribute(string id)
        {
            Id = id;
        }

        public string Id { get; private set; }
    }
}
