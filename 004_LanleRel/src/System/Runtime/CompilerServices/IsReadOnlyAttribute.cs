using System;

namespace System.Runtime.CompilerServices
{
    /// <summary>
	/// This attribute is used to indicate that a struct is immutable.
	/// </summary>
	internal sealed class IsReadOnlyAttribute : Attribute
    {
    }
}
