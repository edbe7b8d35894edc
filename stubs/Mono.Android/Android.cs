// Stand-in for Mono.Android: the Android framework and the phone, with only the members the app calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Hardware.Display;
using Android.Media.Projection;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    public enum Result { Canceled, Ok }
    public enum StartCommandResult { NotSticky }
    public enum StartCommandFlags { }
    public enum NotificationImportance { Low }

    public sealed class ActivityAttribute : Attribute
    {
        public string Label;
        public bool MainLauncher;
        public LaunchMode LaunchMode;
    }

    public sealed class ServiceAttribute : Attribute { public ForegroundService ForegroundServiceType; }

    public class Activity : Context
    {
        internal readonly List<TextView> Views = new();
        internal int? Request;

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnResume() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }

        public void SetContentView(int layoutResID)
        {
            XNamespace android = "http://schemas.android.com/apk/res/android";
            var layout = Constants("Layout").First(f => (int)f.GetValue(null) == layoutResID).Name;
            foreach (var element in XDocument.Load(GetType().Assembly.GetManifestResourceStream($"layout/{layout}.xml")).Descendants().Where(e => e.Attribute(android + "id") != null))
            {
                var view = (TextView)Activator.CreateInstance(Type.GetType("Android.Widget." + element.Name.LocalName));
                view.Name = element.Attribute(android + "id").Value[5..];
                view.Id = (int)Constants("Id").First(f => f.Name == view.Name).GetValue(null);
                view.Text = (string)element.Attribute(android + "text");
                Views.Add(view);
            }
        }

        FieldInfo[] Constants(string kind) => Type.GetType("_Microsoft.Android.Resource.Designer.ResourceConstant+" + kind).GetFields();
        public T FindViewById<T>(int id) where T : View => Views.OfType<T>().FirstOrDefault(v => v.Id == id);
        /// <summary>
        /// This stub only records the request code so the phone can prompt; Android starts the
        /// requested activity and later delivers its result.
        /// </summary>
        public void StartActivityForResult(Intent intent, int requestCode) => Request = requestCode;
        /// <summary>
        /// This stub always queues the action, whereas Android runs it at once when called on the
        /// UI thread.
        /// </summary>
        public void RunOnUiThread(Action action) => new Handler(Looper.MainLooper).Post(action);
        internal void Destroy() => OnDestroy();

        internal void Launch() { OnCreate(null); OnStart(); OnResume(); }

        internal void Answer(bool allow)
        {
            OnActivityResult(Request.Value, allow ? Result.Ok : Result.Canceled, allow ? new Intent("capture") : null);
            Request = null;
            OnResume();
        }
    }

    public abstract class Service : Context
    {
        internal Notification Notification;

        public abstract StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId);
        public virtual void OnDestroy() { }
        public abstract IBinder OnBind(Intent intent);
        public void StartForeground(int id, Notification notification, ForegroundService foregroundServiceType) => Notification = notification;
    }

    public class NotificationChannel { public NotificationChannel(string id, string name, NotificationImportance importance) { } }
    public class NotificationManager { public void CreateNotificationChannel(NotificationChannel channel) { } }

    public class Notification
    {
        internal string Title;

        public class Builder
        {
            readonly Notification _notification = new();

            public Builder(Context context, string channelId) { }
            public Builder SetContentTitle(string title) { _notification.Title = title; return this; }
            public Builder SetSmallIcon(int icon) => this;
            public Notification Build() => _notification;
        }
    }
}

namespace Android
{
    public class Resource
    {
        public class Drawable { public const int IcMenuShare = 0x01080052; }
    }
}

namespace Android.Content
{
    public enum ReceiverFlags { NotExported }

    public abstract class Context
    {
        public const string MediaProjectionService = "media_projection";
        public const string NotificationService = "notification";
        public string PackageName => "com.remoteviewer";
        static readonly Dictionary<BroadcastReceiver, string> Receivers = new();
        internal static readonly Dictionary<Type, Service> Services = new();

        /// <summary>
        /// In this stub any name other than media_projection gives a NotificationManager, whereas
        /// Android returns null for an unknown name.
        /// </summary>
        public object GetSystemService(string name) => name == MediaProjectionService ? new MediaProjectionManager() : new NotificationManager();
        public void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter, ReceiverFlags flags = 0) => Receivers[receiver] = filter.Action;
        public void UnregisterReceiver(BroadcastReceiver receiver) => Receivers.Remove(receiver);
        public void StartForegroundService(Intent service) => StartService(service);

        public void SendBroadcast(Intent intent) => new Handler(Looper.MainLooper).Post(() =>
        {
            foreach (var receiver in Receivers.Where(r => r.Value == intent.Action).ToList()) receiver.Key.OnReceive(this, intent);
        });

        /// <summary>
        /// This stub runs OnStartCommand synchronously on the caller, whereas Android starts
        /// services asynchronously on the main thread.
        /// </summary>
        public void StartService(Intent service)
        {
            if (!Services.ContainsKey(service.Component)) Services[service.Component] = (Service)Activator.CreateInstance(service.Component);
            Services[service.Component].OnStartCommand(service, 0, 1);
        }

        public void StopService(Intent service)
        {
            if (Services.Remove(service.Component, out var running)) running.OnDestroy();
        }
    }

    public abstract class BroadcastReceiver { public abstract void OnReceive(Context context, Intent intent); }

    public class IntentFilter
    {
        internal readonly string Action;
        public IntentFilter(string action) { Action = action; }
    }

    public class Intent
    {
        readonly Dictionary<string, object> _extras = new();
        internal readonly string Action;
        internal readonly Type Component;

        public Intent(string action) { Action = action; }
        public Intent(Context packageContext, Type type) { Component = type; }
        /// <summary>
        /// The package name is ignored in this stub, whereas Android limits delivery to that
        /// package.
        /// </summary>
        public Intent SetPackage(string packageName) => this;
        public Intent PutExtra(string name, object value) { _extras[name] = value; return this; }
        public string GetStringExtra(string name) => (string)_extras.GetValueOrDefault(name);
        public int GetIntExtra(string name, int defaultValue) => (int?)_extras.GetValueOrDefault(name) ?? defaultValue;
        public long GetLongExtra(string name, long defaultValue) => (long?)_extras.GetValueOrDefault(name) ?? defaultValue;
        public object GetParcelableExtra(string name) => _extras.GetValueOrDefault(name);
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode { SingleTop }
    public enum ForegroundService { TypeMediaProjection }
}

namespace Android.Content.Res
{
    public class ColorStateList
    {
        internal Color Color;

        public static ColorStateList ValueOf(Color color) => new() { Color = color };
    }
}

namespace Android.Graphics
{
    public enum Color { Red, DarkRed }
    public enum Format { Rgba8888 }
    public enum ImageFormatType { }
}

namespace Android.OS
{
    public class Bundle { }
    public interface IBinder { }
    public enum BuildVersionCodes { O = 26, Tiramisu = 33 }

    public static class Build
    {
        /// <summary>
        /// Fixed at API level 36 in this stub, whereas Android reports the device's level.
        /// </summary>
        public static class VERSION { public static BuildVersionCodes SdkInt => (BuildVersionCodes)36; }
    }

    public sealed class Looper
    {
        internal readonly ConcurrentQueue<Action> Queue = new();

        public static Looper MainLooper { get; } = new();
    }

    public class Handler
    {
        readonly Looper _looper;

        public Handler(Looper looper) { _looper = looper; }
        public void Post(Action action) => _looper.Queue.Enqueue(action);
        public void PostDelayed(Action action, long delayMillis) => Task.Delay((int)delayMillis).ContinueWith(_ => Post(action));
    }
}

namespace Android.Views
{
    public enum DisplayFlags { }

    public class View
    {
        internal string Name;
        public int Id;
        public ColorStateList BackgroundTintList;
        public event EventHandler Click;

        public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
    }

    public class Surface { }
}

namespace Android.Widget
{
    public class TextView : View
    {
        public enum BufferType { Normal }
        public string Text;

        public void SetText(string text, BufferType type) => Text = text;
    }

    public class EditText : TextView { }
    public class Button : TextView { }
}

namespace Android.Media.Projection
{
    public class MediaProjectionManager
    {
        public Intent CreateScreenCaptureIntent() => new("android.media.projection.action.CAPTURE");
        /// <summary>
        /// This stub ignores both arguments and always returns a projection, whereas Android
        /// returns null when the result code is not Ok.
        /// </summary>
        public MediaProjection GetMediaProjection(int resultCode, Intent resultData) => new();
    }

    public class MediaProjection
    {
        Callback _callback;

        public VirtualDisplay CreateVirtualDisplay(string name, int width, int height, int dpi, DisplayFlags flags, Surface surface, VirtualDisplay.Callback callback, Handler handler) => _callback == null ? throw new InvalidOperationException() : new();
        public void RegisterCallback(Callback callback, Handler handler) => _callback = callback;
        public void Stop() { }
        public abstract class Callback { }
    }
}

namespace Android.Hardware.Display
{
    public enum VirtualDisplayFlags { AutoMirror }

    public class VirtualDisplay
    {
        public void Release() { }
        public abstract class Callback { }
    }
}

namespace Android.Media
{
    public class ImageReader
    {
        public Surface Surface => new();
        public static ImageReader NewInstance(int width, int height, ImageFormatType format, int maxImages) => new();
        public void Close() { }
    }
}
