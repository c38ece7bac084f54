/*
 * Declares attribute types that record nullability annotations as metadata. EmbeddedAttribute is
 * an empty marker, NullableAttribute holds an array of byte flags, and NullableContextAttribute
 * holds one byte flag. Both nullable attributes allow one instance per target and are not
 * inherited. The flag values are stored as given and not interpreted here.
 */
using System;

namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Has no members; being applied to a type is its only meaning.
    /// </summary>
    internal sealed class EmbeddedAttribute : Attribute
    {
        public EmbeddedAttribute()
        {
        }
    }
}

namespace System.Runtime.CompilerServices
{
    [
        AttributeUsage(
            AttributeTargets.Class |
            AttributeTargets.Property |
            AttributeTargets.Field |
            AttributeTargets.Event |
            AttributeTargets.Parameter |
            AttributeTargets.ReturnValue  |
            AttributeTargets.GenericParameter,
            AllowMultiple = false,
            Inherited = false)
    ]
    internal sealed partial class NullableAttribute : Attribute
    {
        /// <summary>
        /// Holds the flags for the annotated item in order. Both constructors fill this array.
        /// </summary>
        public readonly byte[] NullableFlags;

        public NullableAttribute(byte getFlag)
        {
            // A single flag is wrapped in a one-element array, so readers always see an array.
            NullableFlags = new[] { getFlag };
        }

        public NullableAttribute(byte[] getFlag)
        {
            // The array reference is stored as passed, so later changes to the caller's array show
            // up here.
            NullableFlags = getFlag;
        }
    }

    [
        AttributeUsage(
            AttributeTargets.Class | AttributeTargets.Struct |
            AttributeTargets.Method | AttributeTargets.Interface |
            AttributeTargets.Delegate,
            AllowMultiple = false,
            Inherited = false)
    ]
    internal sealed partial class NullableContextAttribute : Attribute
    {
        /// <summary>
        /// Holds one default flag for the annotated type, method, interface or delegate.
        /// </summary>
        public readonly byte Flag;

        public NullableContextAttribute(byte getFlag)
        {
            Flag = getFlag;
        }
    }
}
