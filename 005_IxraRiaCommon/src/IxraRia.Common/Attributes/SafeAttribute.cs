/*
 * Marks methods only; overriding methods in derived classes don't inherit it.
 */
namespace IxraRia.Common.Attributes;

[AttributeUsage(AttributeTargets.Method, Inherited = false)]
public sealed class SafeAttribute : Attribute
{
}
