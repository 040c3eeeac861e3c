/*
 * Exposes a client's access level as three flags: none, read-write and read.
 */
namespace IxraRia.DataAccess.Api.Directories;

internal interface IClientAccessInfo
{
	bool IsClientHasNoAccess { get; }
	bool IsClientHasReadWriteAccess { get; }
	bool IsClientHasReadAccess { get; }
}
