// Stand-in for the Lifelog service (a server this project cannot have): a small HTTP server on
// this machine that keeps users, passwords, access tokens, cameras and their owners, firmware
// images, Clip 2 uploader tokens and storage credentials in memory, and answers the calls the
// program's SydetraAPI makes. Storage credentials point at the S3 stand-in given at start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace SydetraService
{
    public class ServiceStandIn : IDisposable
    {
        private class UserRecord
        {
            public string Uuid, FullName, Email, Password, Gender, BirthYear, Country;
        }

        private class CameraRecord
        {
            public string Uuid, Serial, OwnerUuid, HardwareRevision;
            public int ClipVersion;
        }

        private class FirmwareRecord
        {
            public int Major, Minor, Patch;
            public byte[] Image;
            public string Name => string.Format("v{0}.{1}.{2}", Major, Minor, Patch);
        }

        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly object gate = new object();
        private readonly List<UserRecord> users = new List<UserRecord>();
        private readonly Dictionary<string, string> accessTokens = new Dictionary<string, string>();
        private readonly Dictionary<string, CameraRecord> cameras = new Dictionary<string, CameraRecord>();
        private readonly Dictionary<int, FirmwareRecord> firmware = new Dictionary<int, FirmwareRecord>();
        private readonly string storageEndpoint;
        private readonly string bucket;
        private HttpListener listener;

        public ServiceStandIn(string baseUrl, string storageEndpoint, string bucket)
        {
            BaseUrl = baseUrl.TrimEnd('/') + "/";
            this.storageEndpoint = storageEndpoint;
            this.bucket = bucket;
        }

        public string BaseUrl { get; }
        public List<string> PasswordResetsSent { get; } = new List<string>();
        public Dictionary<string, string> UploaderTokens { get; } = new Dictionary<string, string>();

        public void Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start(listener);
            CreateBucket();
        }

        public void Stop()
        {
            listener?.Close();
            listener = null;
        }

        public void Dispose() => Stop();

        /// <summary>Creates an account, as a sign-up does; returns its uuid.</summary>
        public string AddUser(string fullName, string email, string password)
        {
            lock (gate)
            {
                var user = new UserRecord { Uuid = NewId(), FullName = fullName, Email = email, Password = password };
                users.Add(user);
                return user.Uuid;
            }
        }

        /// <summary>Makes a camera known to the service, owned by the user (or by nobody).</summary>
        public string AddCamera(string serial, int clipVersion, string ownerUuid)
        {
            lock (gate)
            {
                var camera = new CameraRecord { Uuid = NewId(), Serial = serial, ClipVersion = clipVersion, OwnerUuid = ownerUuid };
                cameras[serial] = camera;
                return camera.Uuid;
            }
        }

        public string OwnerOf(string serial)
        {
            lock (gate) return cameras.TryGetValue(serial, out var camera) ? camera.OwnerUuid : null;
        }

        /// <summary>Offers a firmware image as the newest for a camera model.</summary>
        public void PublishFirmware(int clipVersion, int major, int minor, int patch, byte[] image)
        {
            lock (gate) firmware[clipVersion] = new FirmwareRecord { Major = major, Minor = minor, Patch = patch, Image = image };
        }

        private static string NewId() => Guid.NewGuid().ToString("N");

        /// <summary>Creates the storage bucket on the S3 stand-in, which takes unsigned requests.</summary>
        private void CreateBucket()
        {
            if (string.IsNullOrEmpty(storageEndpoint)) return;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(storageEndpoint.TrimEnd('/') + "/" + bucket);
                request.Method = "PUT";
                request.ContentLength = 0;
                request.GetResponse().Close();
            }
            catch (WebException e)
            {
                // 409: the bucket is there already.
                if ((e.Response as HttpWebResponse)?.StatusCode != HttpStatusCode.Conflict)
                    Console.Error.WriteLine("Could not create bucket " + bucket + ": " + e.Message);
            }
        }

        private void Serve(object state)
        {
            var current = (HttpListener)state;
            while (current.IsListening)
            {
                HttpListenerContext context;
                try { context = current.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                Reply reply;
                lock (gate) reply = Route(context.Request, body);
                response.StatusCode = reply.Status;
                response.ContentType = reply.ContentType;
                response.ContentLength64 = reply.Body.Length;
                response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            }
            catch (Exception e)
            {
                response.StatusCode = 500;
                Console.Error.WriteLine(e);
            }
            finally
            {
                response.Close();
            }
        }

        private class Reply
        {
            public int Status;
            public byte[] Body = new byte[0];
            public string ContentType = "application/json";
        }

        private Reply Json(int status, object value) =>
            new Reply { Status = status, Body = Encoding.UTF8.GetBytes(value == null ? "" : json.Serialize(value)) };

        private Reply Route(HttpListenerRequest request, string body)
        {
            string path = request.Url.AbsolutePath.TrimEnd('/');
            string method = request.HttpMethod;

            if (method == "POST" && path == "/oauth/token") return Token(HttpUtility.ParseQueryString(body));
            if (method == "POST" && path == "/api/v1/users") return SignUp(Read(body));
            if (method == "POST" && path == "/api/v1/users/reset_password") return ResetPassword(Read(body));
            if (method == "GET" && path == "/api/v1/cameras") return CameraInfo(request.QueryString["serial_number"]);
            if (method == "GET" && path.StartsWith("/firmware/")) return Firmware(path);

            UserRecord user = Authenticated(request);
            if (user == null) return Json(401, new { detail = "Authentication credentials were not provided or are invalid." });

            if (method == "GET" && path == "/api/v1/users/me") return Json(200, Describe(user));
            if (method == "POST" && path == "/api/v1/cameras") return AddCamera(user, Read(body));
            if (method == "POST" && path == "/api/v1/cameras/uploader_token") return UploaderToken(user);
            if (method == "DELETE" && path.StartsWith("/api/v1/cameras/")) return Unlink(user, path.Substring("/api/v1/cameras/".Length));
            if (method == "GET" && path == "/api/v1/storage/credentials") return StorageCredentials(user);
            return Json(404, new { detail = "Not found." });
        }

        private Dictionary<string, object> Read(string body) =>
            string.IsNullOrEmpty(body) ? new Dictionary<string, object>() : json.Deserialize<Dictionary<string, object>>(body);

        private static string Field(Dictionary<string, object> data, string name) =>
            data.TryGetValue(name, out var value) && value != null ? value.ToString() : "";

        private UserRecord Authenticated(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? "";
            if (!header.StartsWith("Bearer ") || !accessTokens.TryGetValue(header.Substring(7), out var uuid)) return null;
            return users.FirstOrDefault(u => u.Uuid == uuid);
        }

        private object Describe(UserRecord user) => new
        {
            uuid = user.Uuid,
            full_name = user.FullName,
            email = user.Email,
            avatar = (object)null,
            camera = cameras.Values.Where(c => c.OwnerUuid == user.Uuid).Select(c => new { uuid = c.Uuid, serial_number = c.Serial }).ToList()
        };

        private Reply Token(System.Collections.Specialized.NameValueCollection form)
        {
            var user = users.FirstOrDefault(u => string.Equals(u.Email, form["username"], StringComparison.OrdinalIgnoreCase));
            if (form["grant_type"] != "password" || user == null || user.Password != form["password"])
                return Json(400, new { error = "invalid_grant", error_description = "Invalid credentials given." });

            string token = NewId();
            accessTokens[token] = user.Uuid;
            return Json(200, new { access_token = token, token_type = "Bearer", state = "", expires_in = 36000, scope = "read write" });
        }

        private Reply SignUp(Dictionary<string, object> data)
        {
            var errors = new Dictionary<string, List<string>>();
            string email = Field(data, "email"), password = Field(data, "password"), name = Field(data, "full_name"), year = Field(data, "birth_year");
            if (!email.Contains("@")) errors["email"] = new List<string> { "Enter a valid email address." };
            else if (users.Any(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase))) errors["email"] = new List<string> { "A user with that email already exists." };
            if (password.Length < 8) errors["password"] = new List<string> { "Ensure this field has at least 8 characters." };
            if (name.Trim().Length == 0) errors["full_name"] = new List<string> { "This field may not be blank." };
            if (year.Length != 4 || !year.All(char.IsDigit)) errors["birth_year"] = new List<string> { "A valid year is required." };
            if (errors.Count > 0) return Json(400, new { errors });

            var user = new UserRecord
            {
                Uuid = NewId(), FullName = name, Email = email, Password = password,
                Gender = Field(data, "gender"), BirthYear = year, Country = Field(data, "country")
            };
            users.Add(user);
            return Json(201, Describe(user));
        }

        private Reply ResetPassword(Dictionary<string, object> data)
        {
            string email = Field(data, "email");
            if (!users.Any(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase)))
                return Json(400, "No account is registered with this email.");
            PasswordResetsSent.Add(email);
            return new Reply { Status = 204 };
        }

        private Reply CameraInfo(string serial)
        {
            if (serial == null || !cameras.TryGetValue(serial, out var camera) || camera.OwnerUuid == null)
                return Json(200, new { count = 0, results = new object[0] });

            var owner = users.First(u => u.Uuid == camera.OwnerUuid);
            firmware.TryGetValue(camera.ClipVersion, out var latest);
            return Json(200, new
            {
                count = 1,
                results = new[]
                {
                    new
                    {
                        uuid = camera.Uuid,
                        serial_number = camera.Serial,
                        user = new { uuid = owner.Uuid, full_name = owner.FullName, email = owner.Email, avatar = (object)null },
                        firmware = latest == null ? null : (object)new
                        {
                            major_version = latest.Major, minor_version = latest.Minor, patch_version = latest.Patch,
                            url = BaseUrl + "firmware/" + camera.ClipVersion + "/" + latest.Name
                        }
                    }
                }
            });
        }

        private Reply Firmware(string path)
        {
            string[] parts = path.Split('/');
            if (parts.Length == 4 && int.TryParse(parts[2], out int clip) && firmware.TryGetValue(clip, out var image) && image.Name == parts[3])
                return new Reply { Status = 200, Body = image.Image, ContentType = "application/octet-stream" };
            return Json(404, new { detail = "Not found." });
        }

        private Reply AddCamera(UserRecord user, Dictionary<string, object> data)
        {
            string serial = Field(data, "serial_number");
            if (serial.Length == 0) return Json(400, new { serial_number = new[] { "This field is required." } });
            if (cameras.TryGetValue(serial, out var camera) && camera.OwnerUuid != null && camera.OwnerUuid != user.Uuid)
                return Json(409, new { detail = "This camera belongs to another account." });

            if (camera == null) cameras[serial] = camera = new CameraRecord { Uuid = NewId(), Serial = serial };
            camera.OwnerUuid = user.Uuid;
            int.TryParse(Field(data, "clip_version"), out camera.ClipVersion);
            camera.HardwareRevision = Field(data, "hardware_revision");
            return Json(200, new { uuid = camera.Uuid, serial_number = camera.Serial });
        }

        private Reply Unlink(UserRecord user, string cameraUuid)
        {
            var camera = cameras.Values.FirstOrDefault(c => c.Uuid == cameraUuid);
            if (camera == null) return Json(404, new { detail = "Not found." });
            if (camera.OwnerUuid != user.Uuid) return Json(403, new { detail = "This camera belongs to another account." });
            camera.OwnerUuid = null;
            return new Reply { Status = 204 };
        }

        private Reply UploaderToken(UserRecord user)
        {
            string token = NewId();
            UploaderTokens[token] = user.Uuid;
            // A JSON object: RestSharp reads any other body as XML and reports an error.
            return Json(200, new { token });
        }

        private Reply StorageCredentials(UserRecord user) => Json(200, new
        {
            access_key = "AK" + NewId().Substring(0, 18).ToUpperInvariant(),
            secret_key = NewId() + NewId(),
            session_token = NewId(),
            endpoint = storageEndpoint,
            bucket,
            prefix = user.Uuid
        });
    }

    public static class Program
    {
        /// <summary>
        /// SydetraService.exe [service address] [S3 stand-in address] [bucket]
        /// </summary>
        public static void Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : "http://127.0.0.1:18080/";
            string storage = args.Length > 1 ? args[1] : "http://127.0.0.1:15000";
            string bucket = args.Length > 2 ? args[2] : "lifelog-uploads";
            using (var service = new ServiceStandIn(url, storage, bucket))
            {
                service.Start();
                Console.WriteLine("Service stand-in on " + url + ", storage at " + storage + "/" + bucket + ". Enter ends it.");
                Console.ReadLine();
            }
        }
    }
}
