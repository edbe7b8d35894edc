/*
 * Runs the screen broadcast as a foreground service. On start it posts a notification, draws a
 * random nine-digit id and six-digit password, and mirrors the screen into a 720×1280 image reader
 * through a media projection. It then broadcasts the elapsed seconds once a second. The nested
 * receiver answers each REQUEST_ID_SYNC with an UPDATE_ID broadcast, and OnDestroy disposes the
 * timer, unregisters the receiver and releases the capture objects.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Hardware.Display;
using Android.Media;
using Android.Media.Projection;
using Android.OS;
using Android.Views;
using System;
using System.Security.Cryptography;
using System.Threading;

namespace Android_Remote_Viewer
{
    [Service(ForegroundServiceType = Android.Content.PM.ForegroundService.TypeMediaProjection)]
    public class ForegroundService : Service
    {
        /// <summary>
        /// Static, so other components can read it without a reference to the service; it is true
        /// from OnStartCommand until OnDestroy.
        /// </summary>
        public static bool IsBroadcasting { get; private set; }

        string _id, _password;
        IdSyncReceiver _idSyncReceiver;
        Timer _timer;
        MediaProjection _projection;
        ImageReader _reader;
        VirtualDisplay _display;

        public override IBinder OnBind(Intent intent) => null;

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            ((NotificationManager)GetSystemService(NotificationService)).CreateNotificationChannel(new NotificationChannel("broadcast", "Broadcast", NotificationImportance.Low));
            var notification = new Notification.Builder(this, "broadcast").SetContentTitle("Broadcasting the screen").SetSmallIcon(Android.Resource.Drawable.IcMenuShare);
            StartForeground(1, notification.Build(), Android.Content.PM.ForegroundService.TypeMediaProjection);
            // GetInt32 excludes its upper bound, so the id always has nine digits (100000000 to
            // 999999999) and the password six.
            _id = RandomNumberGenerator.GetInt32(100000000, 1000000000).ToString();
            _password = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
            IsBroadcasting = true;

            // The user's consent intent is read from the "projection" extra and passed with
            // Result.Ok as the result code.
            _projection = ((MediaProjectionManager)GetSystemService(MediaProjectionService)).GetMediaProjection((int)Result.Ok, (Intent)intent.GetParcelableExtra("projection"));
            _reader = ImageReader.NewInstance(720, 1280, (ImageFormatType)Format.Rgba8888, 2);
            // Registered before CreateVirtualDisplay, because recent Android versions refuse a
            // virtual display from a projection that has no callback.
            _projection.RegisterCallback(new ProjectionCallback(), null);
            _display = _projection.CreateVirtualDisplay("RemoteViewer", 720, 1280, 320, (DisplayFlags)VirtualDisplayFlags.AutoMirror, _reader.Surface, null, null);
            var started = DateTime.UtcNow;
            // The first tick comes after 1000 ms, then one each second; the long cast truncates,
            // so a tick 1.9 s after start sends 1.
            _timer = new Timer(_ => SendBroadcast(new Intent("UPDATE_TIMER").PutExtra("seconds", (long)(DateTime.UtcNow - started).TotalSeconds)), null, 1000, 1000);

            _idSyncReceiver = new IdSyncReceiver(this);
            RegisterReceiver(_idSyncReceiver, new IntentFilter("REQUEST_ID_SYNC"), ReceiverFlags.NotExported);
            // Sends the credentials once at start; later listeners get them again by sending
            // REQUEST_ID_SYNC.
            SendId();
            return StartCommandResult.NotSticky;
        }

        public override void OnDestroy()
        {
            IsBroadcasting = false;
            // Every field released here is set only in OnStartCommand, so this relies on a start
            // having run.
            _timer.Dispose();
            UnregisterReceiver(_idSyncReceiver);
            _display.Release();
            _reader.Close();
            _projection.Stop();
            base.OnDestroy();
        }

        /// <summary>
        /// SetPackage keeps the password-bearing broadcast within this app.
        /// </summary>
        void SendId() => SendBroadcast(new Intent("UPDATE_ID").SetPackage(PackageName).PutExtra("id", _id).PutExtra("password", _password));

        sealed class IdSyncReceiver : BroadcastReceiver
        {
            readonly ForegroundService _service;
            public IdSyncReceiver(ForegroundService service) { _service = service; }
            public override void OnReceive(Context context, Intent intent) => _service.SendId();
        }

        sealed class ProjectionCallback : MediaProjection.Callback { }
    }
}
