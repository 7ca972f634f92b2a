// Stand-in for Mono.Android (Android.*): the manifest, activity, context, OS and runtime types and
// members this repo calls. The Bluetooth types are in Bluetooth.cs and BluetoothLE.cs.
using System;
using Java.Util;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
        }
    }
}

namespace Android.Content
{
    public class Context
    {
        public const string BluetoothService = "bluetooth";

        /// <summary>
        /// The Bluetooth service is the only one offered; any other name gives null.
        /// </summary>
        public object GetSystemService(string name)
        {
            if (name == BluetoothService)
                return Android.Bluetooth.BluetoothManager.Instance;
            return null;
        }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400
    }
}

namespace Android.App
{
    public class Activity : Android.Content.Context
    {
        protected virtual void OnCreate(Android.OS.Bundle savedInstanceState) { }

        /// <summary>
        /// How the host starts an activity, as Android's ActivityThread would.
        /// </summary>
        public void PerformCreate(Android.OS.Bundle savedInstanceState) => OnCreate(savedInstanceState);

        public void RequestPermissions(string[] permissions, int requestCode) { }
    }

    public class Application : Android.Content.Context
    {
        /// <summary>
        /// The application context.
        /// </summary>
        public static Android.Content.Context Context { get; } = new Application();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }

    public static class Build
    {
        public static class VERSION
        {
            public static string Release { get; } = "9";
        }
    }

    /// <summary>
    /// A UUID as advertised; equal when the UUIDs are.
    /// </summary>
    public class ParcelUuid
    {
        public UUID Uuid { get; }

        public ParcelUuid(UUID uuid)
        {
            Uuid = uuid;
        }

        public override bool Equals(object obj)
        {
            return obj is ParcelUuid other && Equals(Uuid, other.Uuid);
        }

        public override int GetHashCode()
        {
            return Uuid == null ? 0 : Uuid.GetHashCode();
        }
    }
}

namespace Android.Runtime
{
    /// <summary>
    /// Marks a parameter or return value whose int the binding turned into an enum.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }
}
