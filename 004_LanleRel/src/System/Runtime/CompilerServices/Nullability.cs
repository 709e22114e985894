/*
 * Declares three internal attribute types. Each one only keeps the argument given to its
 * constructor in a public readonly field: an int version for modules, one byte for types and
 * methods, and a byte array for members and parameters. None may be applied twice to the same
 * target, and none is inherited.
 */
using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        public readonly int Version;

        public RefSafetyRulesAttribute(int version)
        {
            this.Version = version;
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Delegate | AttributeTargets.Interface | AttributeTargets.Method | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;

        public NullableContextAttribute(byte flag) => this.Flag = flag;
    }

    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Event | AttributeTargets.Field |
        AttributeTargets.GenericParameter | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.ReturnValue,
        AllowMultiple = false,
        Inherited = false
    )]
    internal sealed class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;

        public NullableAttribute(byte b)
        {
            // A single flag is wrapped in a one-element array, so readers see the same field shape
            // from both constructors.
            NullableFlags = new[] { b };
        }

        public NullableAttribute(byte[] b)
        {
            // The caller's array is kept as is, with no copy made.
            NullableFlags = b;
        }
    }
}
