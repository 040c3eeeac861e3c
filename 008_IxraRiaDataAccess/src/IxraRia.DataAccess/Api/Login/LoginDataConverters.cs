/*
 * Converts login-related server responses into domain results. The login, current-actor, license
 * and two-factor code responses each get their own method, and each copies and flattens nested DTO
 * fields into one flat object.
 */
using System;
using IxraRia.Core.Domain.Entities;
using IxraRia.Domain.Login;

namespace IxraRia.DataAccess.Api.Login
{
    internal static class LoginDataConverters
    {
        /// <summary>
        /// Flattens the token, user and firm data into one result. The nested chain is read without
        /// null checks, so a missing AuthenticationToken, User or Firm throws.
        /// </summary>
        internal static AuthenticationResult ConvertLoginResponse(LoginResponse loginResponse)
        {
            AuthenticationResult authResult = new()
            {
                Host = loginResponse.Host,
                AccessToken = loginResponse.AccessToken,
                RefreshToken = loginResponse.RefreshToken,
                AuthTokenId = loginResponse.AuthenticationToken.Id,
                TokenExpirationDate = loginResponse.AuthenticationToken.ExpiresAt,
                UserProfile =
                    new LoggedInUserProfile()
                    {
                        Id = loginResponse.AuthenticationToken.User.Id,
                        Email = loginResponse.AuthenticationToken.User.Email,
                        ActorType = loginResponse.AuthenticationToken.User.ActorType,
                        FirmDomain = loginResponse.AuthenticationToken.User.Firm.SubDomain,
                        FirmId = loginResponse.AuthenticationToken.User.Firm.Id,
                    }
            };

            return authResult;
        }

        /// <summary>
        /// A missing User gives UserId 0, and a missing Policy gives CanCreateDocument false. Firm
        /// and Firm.Owner are not guarded and throw if null.
        /// </summary>
        internal static CurrentActor ConvertCurrentActorResponse(CurrentActorResponse currentActorResponse)
        {
            CurrentActor currentActor = new()
            {
                ActorType = currentActorResponse.ActorType,
                Id = currentActorResponse.Id,
                UserId = currentActorResponse.User?.Id ?? 0,
                FirmId = currentActorResponse.Firm.Id,
                CanCreateDocument = currentActorResponse.Policy?.CanCreateDocument ?? false,
                FullName = currentActorResponse.FullName,
                FirmOwner = currentActorResponse.Firm.Owner.FullName,
            };

            return currentActor;
        }

        /// <summary>
        /// An overload sharing the current-actor method name but taking a LicenseResponse. It reads
        /// only the trial fields and turns a null TrialType into an empty string.
        /// </summary>
        internal static License ConvertCurrentActorResponse(LicenseResponse licenseResponse)
        {
            LicenseResponse.LicenseDto licenseDto = licenseResponse.License;

            License license = new()
            {
                TrialExpiresAt = licenseDto.TrialExpiresAt,
                TrialType = licenseDto.TrialType ?? string.Empty
            };

            return license;
        }

        /// <summary>
        /// Without phone info, both MaskedPhone and CountAuthCodes come back null.
        /// </summary>
        internal static TwoFaCodeRequestResult ConvertRequestCodeResponse(RequestCodeResponse response)
        {
            if (response == null) throw new ArgumentNullException(nameof(response));

            return new TwoFaCodeRequestResult()
            {
                OtpResendAvailableAt = response.OtpResendAvailableAt,
                MaskedPhone = response.SmsAuthPhoneNumber?.MaskedPhone,
                CountAuthCodes = response.SmsAuthPhoneNumber?.CountAuthCodes
            };
        }
    }
}
