/*
 * Bind and Unbind transform byte arrays; the observer receives JSON with a possibly null scheme
 * version.
 */
namespace IxraRia.Common.Crypto;

public interface IAccountBinding
{
    byte[] Bind(byte[] bytes);
    byte[] Unbind(byte[] boundBytes);
}

public interface IDataSchemeMismatchObserver
{
    void OnSchemeMismatch(string json, int? dataSchemeVersion);
}
