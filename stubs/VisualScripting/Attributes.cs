// Stand-in for Unity: Visual Scripting attributes on units and their ports.
using System;

namespace Unity.VisualScripting
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class UnitTitleAttribute : Attribute
    {
        public UnitTitleAttribute(string title)
        {
            this.title = title;
        }

        public string title { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class UnitSurtitleAttribute : Attribute
    {
        public UnitSurtitleAttribute(string surtitle)
        {
            this.surtitle = surtitle;
        }

        public string surtitle { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class UnitCategoryAttribute : Attribute
    {
        public UnitCategoryAttribute(string fullName)
        {
            this.fullName = fullName;
        }

        public string fullName { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TypeIconAttribute : Attribute
    {
        public TypeIconAttribute(Type type)
        {
            this.type = type;
        }

        public Type type { get; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class DoNotSerializeAttribute : Attribute
    {
    }
}
