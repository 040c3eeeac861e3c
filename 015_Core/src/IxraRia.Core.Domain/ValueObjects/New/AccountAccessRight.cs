/*
 * Account access levels; Forbidden is 0, so an unset value reads as Forbidden.
 */
namespace IxraRia.Core.Domain.ValueObjects.New;

public enum AccountAccessRight
{
	Forbidden,
	Read,
	ReadWrite
}
