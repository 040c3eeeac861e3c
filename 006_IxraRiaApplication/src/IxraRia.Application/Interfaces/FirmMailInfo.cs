/*
 * Immutable pairing of a numeric id with a mail address.
 */
namespace IxraRia.Application.Interfaces;

public class FirmMailInfo
{
    public FirmMailInfo(long id, string mailAdress)
    {
        Id = id;
        MailAdress = mailAdress;
    }

    public long Id { get;}
    public string MailAdress { get;}
}
