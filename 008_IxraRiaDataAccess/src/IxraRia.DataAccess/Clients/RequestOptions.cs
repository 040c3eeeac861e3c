/*
 * Lists four request modes: Auto, Cache, ForceUpdate and Cloud. Auto comes first and is the
 * default value.
 */
namespace IxraRia.DataAccess.Clients;

public enum RequestOptions
{
	Auto,
	Cache,
	ForceUpdate,
	Cloud
}
