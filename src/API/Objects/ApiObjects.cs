/*
 * Plain data shapes that the service's JSON answers are read into and some requests are built
 * from; the property names follow the JSON field names in snake case, so renaming one changes what
 * gets filled. A camera lookup returns CameraInfo, whose results each tie a camera to its owning
 * user and a firmware offer.
 */
using System.Collections.Generic;

namespace SeldeRo.API.Objects
{
    public class User
    {
        public string uuid { get; set; }
        public string full_name { get; set; }
        public string email { get; set; }
        public Avatar avatar { get; set; }
        /// <summary>
        /// Starts as an empty list, so code that builds a User by hand can add cameras without a
        /// null check.
        /// </summary>
        public List<Camera> camera { get; set; } = new List<Camera>();
    }

    public class Avatar
    {
        public string src { get; set; }
    }

    public class Camera
    {
        public string uuid { get; set; }
        public string serial_number { get; set; }
    }

    public class APIError
    {
        public string detail { get; set; }
    }

    /// <summary>
    /// The answer to a camera lookup by serial: count is 0 when nobody owns the camera.
    /// </summary>
    public class CameraInfo
    {
        public int count { get; set; }
        public List<CameraInfoResult> results { get; set; } = new List<CameraInfoResult>();
    }

    public class CameraInfoResult
    {
        public string uuid { get; set; }
        public string serial_number { get; set; }
        public User user { get; set; }
        public CameraFirmwareUpdateInfo firmware { get; set; }
    }

    public class CameraFirmwareUpdateInfo
    {
        /// <summary>
        /// The offered firmware version in three parts, for example 1, 4 and 2 for 1.4.2; url is
        /// where its image can be fetched.
        /// </summary>
        public int major_version { get; set; }
        public int minor_version { get; set; }
        public int patch_version { get; set; }
        public string url { get; set; }
    }

    /// <summary>
    /// Temporary cloud storage credentials for the uploader; keys go under prefix.
    /// </summary>
    public class StorageCredentials
    {
        public string access_key { get; set; }
        public string secret_key { get; set; }
        public string session_token { get; set; }
        public string endpoint { get; set; }
        public string bucket { get; set; }
        public string prefix { get; set; }
    }
}
