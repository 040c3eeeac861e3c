/*
 * Account kinds, each tagged with a lowercase Description attribute string.
 */
using System.ComponentModel;

namespace IxraRia.Core.Domain.ValueObjects;

public enum AccountType
{
	[Description("individual")]
	Individual = 0,
	[Description("company")]
	Company
}
