/*
 * Runs SydetraAPI calls against the local service held in World.Service and checks status codes,
 * response data and what the service recorded. Each test creates users with fresh emails through
 * Service.AddUser, so tests do not share accounts. Each API call goes through World.Call, which
 * blocks until its callback fires. Tests that stop the service, or subscribe to the static
 * SydetraAuthenticationError event, undo that in a finally block, because the service and the
 * event are shared by every later test.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using RestSharp;
using SeldeRo.API;
using SeldeRo.API.Objects;
using Xunit;
using static SeldeRo.Tests.World;

namespace SeldeRo.Tests
{
    /// <summary>
    /// SydetraAPI against the service stand-in.
    /// </summary>
    public class ServiceClientTests
    {
        [Fact]
        public void LogInTakesTheRightPasswordOnlyAndGivesNullWhenTheServiceIsDown()
        {
            string email = NewEmail();
            Service.AddUser("Ann Example", email, "password1");

            var good = Call<IRestResponse<SydetraAPI.AuthResponse>>(cb => SydetraAPI.Authorize(email, "password1", cb));
            Assert.Equal(HttpStatusCode.OK, good.StatusCode);
            // The token from the successful login is what GetUser needs; the full name must match
            // the one given to AddUser.
            var user = Call<IRestResponse<User>>(cb => SydetraAPI.GetUser(good.Data.accessToken, cb));
            Assert.Equal("Ann Example", user.Data.full_name);

            var wrong = Call<IRestResponse<SydetraAPI.AuthResponse>>(cb => SydetraAPI.Authorize(email, "password2", cb));
            Assert.NotEqual(HttpStatusCode.OK, wrong.StatusCode);

            // With the service stopped, Authorize must still call back; the finally restarts the
            // service so later tests can reach it.
            Service.Stop();
            try
            {
                // The response is wrapped in a Tuple so Item1 can be checked for the null that
                // Authorize hands back when no server answers.
                var offline = Call<Tuple<IRestResponse<SydetraAPI.AuthResponse>>>(cb => SydetraAPI.Authorize(email, "password1", r => cb(Tuple.Create(r))));
                Assert.Null(offline.Item1);
            }
            finally
            {
                Service.Start();
            }
        }

        [Fact]
        public void ForgotPasswordSendsMailToKnownEmailsOnly()
        {
            string email = NewEmail();
            Service.AddUser("Ann Example", email, "password1");

            var sent = Call<IRestResponse<APIError>>(cb => SydetraAPI.ResetPassword(email, cb));
            Assert.Equal(HttpStatusCode.NoContent, sent.StatusCode);
            // PasswordResetsSent records the addresses the service mailed, so the reset is seen to
            // reach the known email.
            Assert.Contains(email, Service.PasswordResetsSent);

            // A fresh email that was never added gets BadRequest, and the body says there is no
            // account.
            var unknown = Call<IRestResponse<APIError>>(cb => SydetraAPI.ResetPassword(NewEmail(), cb));
            Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
            Assert.Contains("No account", unknown.Content);
        }

        [Fact]
        public void SignUpCreatesAnAccountOnceAndReportsFieldErrors()
        {
            var data = new SydetraAPI.SignUpData { FullName = "Bo Example", Email = NewEmail(), Password = "longenough", Gender = "O", Born = "1990", Country = "NO" };

            var created = Call<IRestResponse<SydetraAPI.SignupError>>(cb => SydetraAPI.SignUp(data, cb));
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            Assert.NotNull(LogIn(data.Email, data.Password));

            // Reusing the same data with a five-letter password makes the second sign-up fail
            // twice over: one error for the email already taken and one for the password. The
            // unchanged full name gets no error list at all.
            data.Password = "short";
            var again = Call<IRestResponse<SydetraAPI.SignupError>>(cb => SydetraAPI.SignUp(data, cb));
            Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
            Assert.Single(again.Data.errors.email);
            Assert.Single(again.Data.errors.password);
            Assert.Null(again.Data.errors.full_name);
        }

        [Fact]
        public void CameraIsLookedUpAddedUnlinkedAndGetsAnUploaderToken()
        {
            string email = NewEmail();
            string owner = Service.AddUser("Ann Example", email, "password1");
            string token = LogIn(email, "password1");

            var unowned = Call<IRestResponse<CameraInfo>>(cb => SydetraAPI.GetCameraInfo("SN-NEW", cb));
            // An unknown serial gives a result with count 0 rather than an error status.
            Assert.Equal(0, unowned.Data.count);

            var added = Call<IRestResponse<Camera>>(cb => SydetraAPI.AddCameraToAccount(token, "SN-NEW", 2, "rev2", cb));
            Assert.Equal(HttpStatusCode.OK, added.StatusCode);
            var owned = Call<IRestResponse<CameraInfo>>(cb => SydetraAPI.GetCameraInfo("SN-NEW", cb));
            Assert.Equal(1, owned.Data.count);
            // After the add, the single result's user carries the uuid that AddUser returned and
            // the account's email.
            Assert.Equal(owner, owned.Data.results[0].user.uuid);
            Assert.Equal(email, owned.Data.results[0].user.email);

            // What TrayWindow checks before it sends Content to a Clip 2.
            var uploaderToken = Call<IRestResponse<APIError>>(cb => SydetraAPI.GetTokenForClipUploader(token, cb));
            Assert.NotEqual(ResponseStatus.Error, uploaderToken.ResponseStatus);
            Assert.Equal(HttpStatusCode.OK, uploaderToken.StatusCode);
            // UploaderTokens maps each issued token to its owner's uuid; the response body must
            // contain a token issued for this owner.
            Assert.Contains(Service.UploaderTokens, t => t.Value == owner && uploaderToken.Content.Contains(t.Key));

            var unlinked = Call<IRestResponse<APIError>>(cb => SydetraAPI.UnlinkCamera(token, added.Data.uuid, cb));
            Assert.Equal(HttpStatusCode.NoContent, unlinked.StatusCode);
            // After unlinking, the service holds no owner for the serial.
            Assert.Null(Service.OwnerOf("SN-NEW"));
        }

        [Fact]
        public void AnotherUsersCameraIsRefusedAndABadTokenRaisesTheAuthenticationError()
        {
            string ownerEmail = NewEmail(), otherEmail = NewEmail();
            // The camera already belongs to Owner, so the other user's attempt to add it must get
            // Conflict.
            Service.AddCamera("SN-TAKEN", 1, Service.AddUser("Owner", ownerEmail, "password1"));
            Service.AddUser("Other", otherEmail, "password1");
            string other = LogIn(otherEmail, "password1");

            var taken = Call<IRestResponse<Camera>>(cb => SydetraAPI.AddCameraToAccount(other, "SN-TAKEN", 1, "rev1", cb));
            Assert.Equal(HttpStatusCode.Conflict, taken.StatusCode);

            // Counts raises of the static authentication event; exactly one is expected for a
            // single Unauthorized call, and the handler is removed afterwards so later tests do
            // not add to the count.
            int raised = 0;
            EventHandler handler = (s, e) => raised++;
            SydetraAPI.SydetraAuthenticationError += handler;
            try
            {
                var refused = Call<IRestResponse<APIError>>(cb => SydetraAPI.GetTokenForClipUploader("not-a-token", cb));
                Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
                Assert.Equal(1, raised);
            }
            finally
            {
                SydetraAPI.SydetraAuthenticationError -= handler;
            }
        }

        [Fact]
        public void FirmwareIsDownloadedToALocalFile()
        {
            byte[] image = Encoding.ASCII.GetBytes("SYDETRA-FW v3.1.4\nimage");
            Service.PublishFirmware(7, 3, 1, 4, image);

            // The published firmware for product 7, version 3.1.4, is served under
            // firmware/7/v3.1.4. GetCameraFirmware returns the path of a local copy with the same
            // bytes, and returns null for a version that was never published.
            string path = SydetraAPI.GetCameraFirmware(Service.BaseUrl + "firmware/7/v3.1.4");
            Assert.Equal(image, File.ReadAllBytes(path));
            Assert.Null(SydetraAPI.GetCameraFirmware(Service.BaseUrl + "firmware/7/v9.9.9"));
        }
    }
}
