/*
 * Makes two server calls about paused sessions, one checking the pause status and one resuming.
 * Each is awaited with authRequired true and returns no value, so callers learn of a failure only
 * through a thrown exception.
 */
using System.Threading.Tasks;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.DataAccess.Clients
{
    internal class SessionPauseResumeClient : ClientBase, ISessionPauseResumeClient
    {
        internal SessionPauseResumeClient(IConnectionInfo connectionState, IApiCallWrapper apiCallWrapper)
            : base(connectionState, apiCallWrapper)
        { }

        public async Task CheckSessionPauseStatus()
        {
            await ApiCallWrapper.ExecuteApiCall(x => x.CheckSessionPauseStatus(), authRequired: true);
        }

        public async Task ResumeSession()
        {
            await ApiCallWrapper.ExecuteApiCall(x => x.ResumeSession(), authRequired: true);
        }
    }
}
