/*
 * Internal declarations of two attribute types, so code that refers to them resolves without an
 * outside definition.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute { }
}

namespace System.Runtime.CompilerServices
{
    using System;

    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        /// <summary>
        /// Set only by the constructor.
        /// </summary>
        public readonly int Version;

        public RefSafetyRulesAttribute(int version) => this.Version = version;
    }
}
