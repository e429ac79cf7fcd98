/*
 * Tags a class, enum or enum member with the category:name it has in the device API.
 */
using System;

namespace SOLNOTEC.BaseClass.EntityModel
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum | AttributeTargets.Field)]
    public class SOLNOTECApiAttribute : Attribute
    {
        public SOLNOTECApiAttribute(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }
}
