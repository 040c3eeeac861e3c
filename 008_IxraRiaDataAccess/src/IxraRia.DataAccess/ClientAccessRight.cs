/*
 * String values for a client's access right: forbidden, read-write or read.
 */
namespace IxraRia.DataAccess;

internal static class ClientAccessRight
{
	public const string Forbidden = "forbidden";
	public const string ReadWrite = "read_write";
	public const string Read = "read";
}
