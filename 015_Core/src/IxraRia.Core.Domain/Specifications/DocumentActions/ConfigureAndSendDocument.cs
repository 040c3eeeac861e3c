/*
 * Restriction kinds for configure-and-send, with None as the zero default.
 */
using IxraRia.Core.Domain.Entities;

namespace IxraRia.Core.Domain.Specifications.DocumentActions;

public enum ConfigureAndSendRestriction
{
	None = 0,
	PrivateFolder = 1,
	ClientEditableFolder = 2,
	DocumentNotEditable = 3
}
