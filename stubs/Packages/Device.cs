// Stand-ins for the device plug-ins (not served): Plugin.Media, Plugin.Geolocator, Plugin.Permissions,
// Plugin.LatestVersion and Plugin.FirebasePushNotification. Each reads the phone's environment
// (see README.md): IXVANIA_CAMERA, IXVANIA_POSITION, IXVANIA_DENY, IXVANIA_STORE_VERSION.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Geolocator.Abstractions;
using Plugin.Media.Abstractions;
using Plugin.Permissions.Abstractions;

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize { Custom }

    public enum VideoQuality { Medium }

    public class StoreCameraMediaOptions
    {
        public bool RotateImage { get; set; }
        public bool SaveToAlbum { get; set; }
        public string Name { get; set; }
        public PhotoSize PhotoSize { get; set; }
        public int CustomPhotoSize { get; set; }
        public int CompressionQuality { get; set; }
        public bool SaveMetaData { get; set; }
    }

    public class StoreVideoOptions : StoreCameraMediaOptions
    {
        public TimeSpan DesiredLength { get; set; }
        public VideoQuality Quality { get; set; }
    }

    public class MediaFile
    {
        readonly string _path;

        public MediaFile(string path)
        {
            _path = path;
        }

        public Stream GetStream() => File.OpenRead(_path);
    }
}

namespace Plugin.Media
{
    /// <summary>A camera that hands out the files of IXVANIA_CAMERA in turn: images as photos, .mp4 as videos.</summary>
    public class CrossMedia
    {
        public static CrossMedia Current { get; } = new CrossMedia();

        readonly HashSet<string> _taken = new HashSet<string>();

        /// <summary>
        /// The options are ignored in this stub, unlike Plugin.Media, which uses them to size,
        /// compress, name and save the photo.
        /// </summary>
        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options) => Task.FromResult(Next(false));

        /// <summary>
        /// Desired length and quality are ignored here as well, whereas Plugin.Media passes them to
        /// the recorder.
        /// </summary>
        public Task<MediaFile> TakeVideoAsync(StoreVideoOptions options) => Task.FromResult(Next(true));

        MediaFile Next(bool video)
        {
            var folder = Environment.GetEnvironmentVariable("IXVANIA_CAMERA");
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return null;
            var file = Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal)
                .FirstOrDefault(f => !_taken.Contains(f) && f.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) == video);
            if (file == null) return null;
            _taken.Add(file);
            return new MediaFile(file);
        }
    }
}

namespace Plugin.Geolocator.Abstractions
{
    public class Position
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }
}

namespace Plugin.Geolocator
{
    /// <summary>The phone's position from IXVANIA_POSITION ("lat,lon"); unset means no fix.</summary>
    public class CrossGeolocator
    {
        public static CrossGeolocator Current { get; } = new CrossGeolocator();

        public async Task<Position> GetPositionAsync(TimeSpan timeout)
        {
            var value = Environment.GetEnvironmentVariable("IXVANIA_POSITION");
            if (string.IsNullOrEmpty(value))
            {
                await Task.Delay(timeout);
                throw new TimeoutException("No position fix");
            }
            var parts = value.Split(',');
            return new Position
            {
                Latitude = double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture),
                Longitude = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture)
            };
        }
    }
}

namespace Plugin.Permissions.Abstractions
{
    public enum Permission { Camera, Location, Storage }

    public enum PermissionStatus { Denied, Granted, Unknown }
}

namespace Plugin.Permissions
{
    /// <summary>A request grants unless the permission is listed in IXVANIA_DENY; a granted one stays granted.</summary>
    public class CrossPermissions
    {
        public static CrossPermissions Current { get; } = new CrossPermissions();

        readonly Dictionary<Permission, PermissionStatus> _status = new Dictionary<Permission, PermissionStatus>();

        /// <summary>
        /// Returns only what an earlier request in this stub stored, or Unknown otherwise;
        /// Plugin.Permissions asks the operating system instead.
        /// </summary>
        public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission)
            => Task.FromResult(_status.TryGetValue(permission, out var status) ? status : PermissionStatus.Unknown);

        public Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
        {
            var denied = (Environment.GetEnvironmentVariable("IXVANIA_DENY") ?? "").Split(',').Select(p => p.Trim());
            foreach (var permission in permissions)
            {
                if (_status.TryGetValue(permission, out var status) && status == PermissionStatus.Granted) continue;
                _status[permission] = denied.Contains(permission.ToString(), StringComparer.OrdinalIgnoreCase) ? PermissionStatus.Denied : PermissionStatus.Granted;
            }
            return Task.FromResult(permissions.ToDictionary(p => p, p => _status[p]));
        }
    }
}

namespace Plugin.LatestVersion
{
    /// <summary>The installed version is the app assembly's; the store's is IXVANIA_STORE_VERSION, else the same.</summary>
    public class CrossLatestVersion
    {
        public static CrossLatestVersion Current { get; } = new CrossLatestVersion();

        public string InstalledVersionNumber => Xamarin.Forms.Application.Current.GetType().Assembly.GetName().Version.ToString(3);

        public Task<string> GetLatestVersionNumber()
        {
            var store = Environment.GetEnvironmentVariable("IXVANIA_STORE_VERSION");
            return Task.FromResult(string.IsNullOrEmpty(store) ? InstalledVersionNumber : store);
        }

        public Task OpenAppInStore()
        {
            // The store id here is the app class's namespace, while Plugin.LatestVersion uses the
            // installed package's name.
            Xamarin.Forms.Device.OpenUri(new Uri("market://details?id=" + Xamarin.Forms.Application.Current.GetType().Namespace));
            return Task.CompletedTask;
        }
    }
}

namespace Plugin.FirebasePushNotification
{
    /// <summary>Keeps the subscribed topics; no messages arrive.</summary>
    public class CrossFirebasePushNotification
    {
        public static CrossFirebasePushNotification Current { get; } = new CrossFirebasePushNotification();

        readonly HashSet<string> _topics = new HashSet<string>();

        public void Subscribe(string topic) => _topics.Add(topic);

        public void Unsubscribe(string topic) => _topics.Remove(topic);

        public void UnsubscribeAll() => _topics.Clear();
    }
}
