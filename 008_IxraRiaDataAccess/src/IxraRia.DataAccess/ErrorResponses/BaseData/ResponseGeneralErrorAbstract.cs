/*
 * Common base that lets a general error report all its messages as an array.
 */
namespace IxraRia.DataAccess.ErrorResponses.BaseData;

internal abstract class ResponseGeneralErrorAbstract {
    internal abstract string[] GetAllErrorMessages();
}
