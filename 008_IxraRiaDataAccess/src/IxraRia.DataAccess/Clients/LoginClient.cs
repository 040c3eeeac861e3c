/*
 * Routes each login-related server call through the inherited ApiCallWrapper and converts any
 * result into domain types with LoginDataConverters. Most methods make one wrapper call with
 * authRequired true. DeleteAuthToken is the exception: it passes authRequired false and carries
 * its own tokens in the arguments. If the access token has expired, it renews the token and
 * retries the delete once, all inside the same wrapper call.
 */
using System.Threading.Tasks;
using IxraRia.Core.Domain.Entities;
using IxraRia.DataAccess.Api.Login;
using IxraRia.DataAccess.Exceptions;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Domain.ApiArgs;
using IxraRia.Domain.Login;

namespace IxraRia.DataAccess.Clients
{
    internal class LoginClient : ClientBase, ILoginClient
    {
        internal LoginClient(IConnectionInfo connectionState, IApiCallWrapper apiCallWrapper)
            : base(connectionState, apiCallWrapper)
        { }

        public async Task<AuthenticationResult> LogIn(LoginArgs loginArgs)
        {
            // The LoginArgs are sent unchanged, and the converter maps the sign-in response to an
            // AuthenticationResult.
            var loginResponse = await ApiCallWrapper.ExecuteApiCall(x => x.SignIn(loginArgs), authRequired: true);
            return LoginDataConverters.ConvertLoginResponse(loginResponse);
        }

        public Task DeleteCurrentAuthToken()
        {
            return ApiCallWrapper.ExecuteApiCall(api => api.DeleteCurrentAuthToken(), authRequired: true);
        }

        /// <summary>
        /// Deletes an auth token; when its access token has expired, renews it with the refresh token and retries once.
        /// </summary>
        public Task DeleteAuthToken(RevokeAuthTokenArgs args)
        {
            return ApiCallWrapper.ExecuteApiCall(api => DeleteAuthTokenRenewingIfExpired(api, args), authRequired: false);
        }

        /// <summary>
        /// Only AccessTokenExpired authorization errors are caught. Other errors propagate to the
        /// caller, and so does any failure of the refresh or of the second delete, so the retry
        /// happens at most once.
        /// </summary>
        private static async Task DeleteAuthTokenRenewingIfExpired(IApi api, RevokeAuthTokenArgs args)
        {
            try
            {
                await api.DeleteAuthToken(args.FirmSubDomain, args.FirmHost, args.AccessToken);
            }
            catch (AuthorizationException ex) when (ex.AuthErrorCode == AuthorizationErrorCodes.AccessTokenExpired)
            {
                // The refresh uses the same firm subdomain and host together with the token id and
                // refresh token. Only the renewed access token is used after this.
                var renewed = await api.RefreshToken(args.FirmSubDomain, args.FirmHost, args.AuthTokenId, args.RefreshToken);
                await api.DeleteAuthToken(args.FirmSubDomain, args.FirmHost, renewed.AccessToken);
            }
        }

        public async Task<License> GetCurrentLicense()
        {
            var licenseResponse = await ApiCallWrapper.ExecuteApiCall(x => x.GetLicense(), authRequired: true);

            return LoginDataConverters.ConvertCurrentActorResponse(licenseResponse);
        }

        public async Task<CurrentActor> GetCurrentActor()
        {
            var response = await ApiCallWrapper.ExecuteApiCall(x => x.GetCurrentActor(), authRequired: true);

            var currentActor = LoginDataConverters.ConvertCurrentActorResponse(response);

            return currentActor;
        }

        /// <summary>
        /// The SMS and email requests share ConvertRequestCodeResponse, so both produce a
        /// TwoFaCodeRequestResult.
        /// </summary>
        public async Task<TwoFaCodeRequestResult> RequestSmsCode(LoginArgs loginArgs)
        {
            var response = await ApiCallWrapper.ExecuteApiCall(x => x.RequestSmsCode(loginArgs), authRequired: true);

            return LoginDataConverters.ConvertRequestCodeResponse(response);
        }

        public async Task<TwoFaCodeRequestResult> RequestEmailCode(LoginArgs loginArgs)
        {
            var response = await ApiCallWrapper.ExecuteApiCall(x => x.RequestEmailCode(loginArgs), authRequired: true);

            return LoginDataConverters.ConvertRequestCodeResponse(response);
        }
    }
}
