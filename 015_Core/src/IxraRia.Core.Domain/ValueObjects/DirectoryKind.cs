/*
 * Directory categories; Default is 0, so an unset kind reads as Default.
 */
namespace IxraRia.Core.Domain.ValueObjects;

public enum DirectoryKind
{
	Default,
	ClientDefault,
	AccountRoot,
	Root,
	Empty,
	Year,
}
