/*
 * Builds one REST request per service call and sends it through Execute, which adds a bearer token
 * when one is given, runs the request asynchronously and hands the raw response to the caller's
 * callback. Response bodies are deserialized into the matching types here or in the objects
 * namespace, and callers inspect the status code themselves. A 401 on a call that carried a token
 * also raises SydetraAuthenticationError before the callback runs, so one listener can react to a
 * refused sign-in. Only the firmware download runs synchronously, on the caller's thread.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using NLog;
using RestSharp;
using SeldeRo.API.Objects;

namespace SeldeRo.API
{
    /// <summary>
    /// Client of the Lifelog service. The address comes from the ServiceBaseUrl setting. Answers
    /// arrive on a worker thread through the callbacks.
    /// </summary>
    public static class SydetraAPI
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        public class AuthResponse
        {
            public string accessToken { get; set; }
            public string tokenType { get; set; }
            public string state { get; set; }
            public int expiresIn { get; set; }
            public string scope { get; set; }
        }

        public class SignUpData
        {
            public string FullName { get; set; }
            public string Email { get; set; }
            public string Password { get; set; }
            public string Gender { get; set; }
            public string Born { get; set; }
            public string Country { get; set; }
        }

        public class SignupError
        {
            /// <summary>
            /// Filled from a 400 answer; each list holds the messages for one field and stays null
            /// when that field had none.
            /// </summary>
            public SignupErrorList errors { get; set; }
        }

        public class SignupErrorList
        {
            public List<string> email { get; set; }
            public List<string> password { get; set; }
            public List<string> full_name { get; set; }
            public List<string> birth_year { get; set; }
            public List<string> country { get; set; }
            public List<string> gender { get; set; }
        }

        /// <summary>
        /// Raised when the service refuses an access token.
        /// </summary>
        public static event EventHandler SydetraAuthenticationError;

        /// <summary>
        /// Read once, when the class is first used; every request's address starts from it.
        /// </summary>
        public static readonly string BaseUrl = ConfigurationManager.AppSettings["ServiceBaseUrl"];

        /// <summary>
        /// The callback gets null when the service cannot be reached.
        /// </summary>
        public static void Authorize(string email, string password, Action<IRestResponse<AuthResponse>> callback)
        {
            var request = new RestRequest("oauth/token", Method.POST);
            request.AddParameter("grant_type", "password");
            request.AddParameter("username", email);
            request.AddParameter("password", password);
            // No token is sent. A response whose transport did not complete, such as a timeout or
            // a refused connection, reaches the callback as null, while a completed answer with
            // any status, 400 or 401 included, is passed on.
            Execute<AuthResponse>(request, null, response =>
                callback(response.ResponseStatus == ResponseStatus.Completed ? response : null));
        }

        public static void GetUser(string accessToken, Action<IRestResponse<User>> callback)
        {
            Execute(new RestRequest("api/v1/users/me", Method.GET), accessToken, callback);
        }

        public static void ResetPassword(string email, Action<IRestResponse<APIError>> callback)
        {
            var request = new RestRequest("api/v1/users/reset_password", Method.POST);
            // Serialized as a JSON object with a single email field.
            request.AddJsonBody(new { email });
            Execute(request, null, callback);
        }

        /// <summary>
        /// The service answers 201 Created, or 400 with the field errors.
        /// </summary>
        public static void SignUp(SignUpData data, Action<IRestResponse<SignupError>> callback)
        {
            var request = new RestRequest("api/v1/users", Method.POST);
            // Maps the form's field names to the service's, so Born goes out as birth_year.
            request.AddJsonBody(new
            {
                full_name = data.FullName,
                email = data.Email,
                password = data.Password,
                gender = data.Gender,
                birth_year = data.Born,
                country = data.Country
            });
            Execute(request, null, callback);
        }

        public static void GetCameraInfo(string serial, Action<IRestResponse<CameraInfo>> callback)
        {
            var request = new RestRequest("api/v1/cameras", Method.GET);
            // Sent on the URL as ?serial_number=..., and no token is attached.
            request.AddQueryParameter("serial_number", serial);
            Execute(request, null, callback);
        }

        public static void AddCameraToAccount(string accessToken, string serial, int clipVersion, string hardwareRevision, Action<IRestResponse<Camera>> callback)
        {
            var request = new RestRequest("api/v1/cameras", Method.POST);
            request.AddJsonBody(new { serial_number = serial, clip_version = clipVersion, hardware_revision = hardwareRevision });
            Execute(request, accessToken, callback);
        }

        /// <summary>
        /// The service answers 204 No Content once the camera is off the account.
        /// </summary>
        public static void UnlinkCamera(string accessToken, string cameraUuid, Action<IRestResponse<APIError>> callback)
        {
            // The uuid is appended to the path as is, giving for example api/v1/cameras/abc.
            Execute(new RestRequest("api/v1/cameras/" + cameraUuid, Method.DELETE), accessToken, callback);
        }

        /// <summary>
        /// The Clip 2 uploader's own token comes back as the response's Content.
        /// </summary>
        public static void GetTokenForClipUploader(string accessToken, Action<IRestResponse<APIError>> callback)
        {
            // The body is deserialized as APIError, which fills detail only on an error answer; on
            // success the caller reads the raw Content.
            Execute(new RestRequest("api/v1/cameras/uploader_token", Method.POST), accessToken, callback);
        }

        public static void GetStorageCredentials(string accessToken, Action<IRestResponse<StorageCredentials>> callback)
        {
            Execute(new RestRequest("api/v1/storage/credentials", Method.GET), accessToken, callback);
        }

        /// <summary>
        /// Downloads the firmware image to a temporary file and returns its path, or null when the
        /// download fails.
        /// </summary>
        public static string GetCameraFirmware(string url)
        {
            try
            {
                string path = Path.GetTempFileName();
                using (var client = new WebClient())
                {
                    // Blocks the calling thread until the whole image is on disk.
                    client.DownloadFile(url, path);
                }
                return path;
            }
            catch (Exception e)
            {
                log.Error("Firmware download from " + url + " failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Every call above goes through here. T needs a parameterless constructor so RestSharp can
        /// create the deserialized body.
        /// </summary>
        private static void Execute<T>(RestRequest request, string accessToken, Action<IRestResponse<T>> callback) where T : new()
        {
            if (accessToken != null)
            {
                // Sent as Bearer followed by the token, on this request only.
                request.AddHeader("Authorization", "Bearer " + accessToken);
            }

            // A new client is made for each call and bound to BaseUrl. The lambda runs on a worker
            // thread when the answer or a transport failure arrives.
            new RestClient(BaseUrl).ExecuteAsync<T>(request, (response, handle) =>
            {
                // Requires both a token and a 401, so a wrong password at oauth/token, which sends
                // no token, never raises the event.
                if (accessToken != null && response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    log.Warn("The service refused the access token for " + request.Resource);
                    SydetraAuthenticationError?.Invoke(null, EventArgs.Empty);
                }
                // Runs for every outcome and after the event, so listeners have already reacted
                // before the caller sees the 401.
                callback(response);
            });
        }
    }
}
