// Stand-in for Xamarin.Essentials (the served 1.8.1 throws NotImplementedInReferenceAssemblyException
// off a device): the phone's storage, network and permission state. SecureStorage and Preferences
// persist as JSON files in one device folder (PHONE_STORAGE, else a temp folder), so a restart
// keeps them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        public static void Init(object activity, object bundle)
        {
            var type = activity?.GetType();
            // Only PackageName and ApplicationLabel are copied into AppInfo; the real Init also
            // keeps the activity for the other APIs.
            AppInfo.PackageName = type?.GetProperty("PackageName")?.GetValue(activity) as string ?? AppInfo.PackageName;
            AppInfo.Name = type?.GetProperty("ApplicationLabel")?.GetValue(activity) as string ?? AppInfo.Name;
        }
    }

    public static class AppInfo
    {
        public static string Name { get; internal set; } = "App";
        public static string PackageName { get; internal set; } = "app";
    }

    static class DeviceStore
    {
        static readonly object gate = new object();

        public static string Folder =>
            Environment.GetEnvironmentVariable("PHONE_STORAGE") ?? Path.Combine(Path.GetTempPath(), "phone-storage");

        static string FileOf(string store) => Path.Combine(Folder, store + ".json");

        public static Dictionary<string, string> Read(string store)
        {
            lock (gate)
            {
                var file = FileOf(store);
                return File.Exists(file)
                    ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file))
                    : new Dictionary<string, string>();
            }
        }

        public static void Change(string store, Action<Dictionary<string, string>> change)
        {
            lock (gate)
            {
                var values = Read(store);
                change(values);
                Directory.CreateDirectory(Folder);
                File.WriteAllText(FileOf(store), JsonConvert.SerializeObject(values));
            }
        }
    }

    public static class SecureStorage
    {
        /// <summary>
        /// Values sit as plain JSON in the device folder, whereas the real SecureStorage encrypts
        /// them with the Android keystore.
        /// </summary>
        public static Task<string> GetAsync(string key) =>
            Task.FromResult(DeviceStore.Read("securestorage").TryGetValue(key, out var value) ? value : null);

        public static Task SetAsync(string key, string value)
        {
            DeviceStore.Change("securestorage", values => values[key] = value);
            return Task.CompletedTask;
        }

        public static bool Remove(string key)
        {
            var removed = false;
            DeviceStore.Change("securestorage", values => removed = values.Remove(key));
            return removed;
        }
    }

    public static class Preferences
    {
        public static string Get(string key, string defaultValue) =>
            DeviceStore.Read("preferences").TryGetValue(key, out var value) ? value : defaultValue;

        public static void Set(string key, string value) =>
            DeviceStore.Change("preferences", values => values[key] = value);
    }

    public enum NetworkAccess
    {
        Unknown,
        None,
        Local,
        ConstrainedInternet,
        Internet
    }

    public static class Connectivity
    {
        /// <summary>Set by the phone stand-in's "network on|off".</summary>
        public static NetworkAccess NetworkAccess { get; set; } = NetworkAccess.Internet;
    }

    public enum PermissionStatus
    {
        Unknown,
        Denied,
        Disabled,
        Granted,
        Restricted
    }

    public static class Permissions
    {
        public abstract class BasePermission
        {
        }

        public class Camera : BasePermission
        {
        }

        /// <summary>The phone's user grants every request; the request is printed as a device event.</summary>
        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
        {
            Console.WriteLine("permission " + typeof(TPermission).Name + " granted");
            return Task.FromResult(PermissionStatus.Granted);
        }
    }
}
