/*
 * Sends analytics events to Mixpanel's track endpoint without waiting for the answer. Track adds
 * fixed properties (token, Unix time, OS name and version, the uploader's file version and, when
 * an account exists, its Uuid as distinct_id). It wraps them with the event name as JSON,
 * Base64-encodes the UTF-8 bytes and passes them in the data query parameter. Any exception while
 * building or sending is logged and swallowed, so callers never see a failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using SeldeRo.Managers;
using SeldeRo.Uploader.Helper;
using NLog;
using RestSharp;
using RestSharp.Serializers;

namespace SeldeRo.Helpers
{
    class MixpanelHelper
    {
        private const string MixpanelAPIKey = "YOUR_MIXPANEL_TOKEN";
        private static Logger log = LogManager.GetCurrentClassLogger();

        public static void Track(string evt, Dictionary<string, object> properties = null)
        {
            try
            {
                // A dictionary passed by the caller is filled in place, so it holds these added
                // keys after the call.
                properties = properties ?? new Dictionary<string, object>();
                properties["token"] = MixpanelAPIKey;
                properties["time"] = TimeHelper.UnixTimestamp();
                properties["Uploader OS"] = "Windows";
                properties["Uploader OS Version"] = Environment.OSVersion.Version.ToString();
                properties["Uploader Version"] = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

                // Reading the account touches AccountManager's singleton, which loads accounts
                // from the database on first use.
                var account = AccountManager.InstanceAccountManager.CurrentAccount;
                if (account != null)
                {
                    properties["distinct_id"] = account.Uuid;
                }

                var parameters = new Dictionary<string, object>
                {
                    { "event", evt },
                    { "properties", properties }
                };

                var serializer = new RestSharp.Serialization.Json.JsonSerializer();
                var json = serializer.Serialize(parameters);
                log.Debug("Send Mixpanel event '" + evt + "' with properties: " + json);
                var base64String = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
                var restRequest = new RestRequest(string.Format("/track/?data={0}", base64String));
                // Milliseconds, so six seconds.
                restRequest.Timeout = 6000;

                var restClient = new RestClient("http://api.mixpanel.com/");

                // fire event to mixpanel and don't care about the result:
                restClient.ExecuteAsync(restRequest, (response, handle) =>
                {
                    string responseString = response != null ? "StatusCode: " + response.StatusCode.ToString() : String.Empty;
                    responseString +=  response != null ? ", ResponseStatus: " + response.ResponseStatus : String.Empty;
                    log.Debug("Mixpanel Response. " + responseString);
                });
            }
            catch (Exception ex)
            {
                log.ErrorException("Track throw exception", ex);
            }
        }
    }
}
