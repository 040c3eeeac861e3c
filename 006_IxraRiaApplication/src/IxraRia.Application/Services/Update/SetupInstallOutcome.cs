/*
 * Possible outcomes of running a setup: handed off, revealed to the user, or failed.
 */
namespace IxraRia.Application.Services.Update;

public enum SetupInstallOutcome
{
    HandedOff,
    RevealedToUser,
    Failed
}
