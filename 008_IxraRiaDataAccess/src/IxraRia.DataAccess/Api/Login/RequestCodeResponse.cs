/*
 * Holds the server's reply to a two-factor code request: when a resend is allowed, and optionally
 * the masked phone number and the count of codes sent.
 */
using System;
using Newtonsoft.Json;
using IxraRia.DataAccess.Api.APIBase;

namespace IxraRia.DataAccess.Api.Login {
    public class RequestCodeResponse : BaseJsonServerObject<RequestCodeResponse>
    {
        [JsonProperty("otp_resend_available_at")]
        public DateTime? OtpResendAvailableAt { get; set; }

        [JsonProperty("sms_auth_phone_number")]
        public SmsAuthPhoneNumberInfo? SmsAuthPhoneNumber { get; set; }

        /// <summary>
        /// When absent, ConvertRequestCodeResponse leaves both MaskedPhone and CountAuthCodes null.
        /// </summary>
        public class SmsAuthPhoneNumberInfo
        {
            [JsonProperty("masked_phone")]
            public string? MaskedPhone { get; set; }

            [JsonProperty("count_auth_codes")]
            public int? CountAuthCodes { get; set; }
        }
    }
}
