/*
 * Shows a screen-sharing control screen. The Start button asks the system for screen-capture
 * consent, and that result starts ForegroundService. Broadcast receivers registered in OnStart
 * fill in the ID, password, technician count and connection time from UPDATE_ID, UPDATE_TECH_COUNT
 * and UPDATE_TIMER broadcasts. The button's state mirrors the static
 * ForegroundService.IsBroadcasting flag, which is read again on each resume.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using Android.Views;
using Android.Graphics;
using Android.Content.Res;
using System;
using System.Net.Sockets;
using System.Text.Json;

namespace Android_Remote_Viewer
{
    /// <summary>
    /// SingleTop reuses the running instance when it is already on top, so relaunching does not
    /// stack a second copy with its own receivers.
    /// </summary>
    [Activity(Label = "Remote Viewer", MainLauncher = true, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
    public class MainActivity : Activity
    {
        EditText _id, _pass;
        IdReceiver _idReceiver;
        TextView _connectedTechs;
        BroadcastReceiver _techReceiver;

        /// <summary>
        /// Matches the consent result in OnActivityResult to the request made in RequestCapture.
        /// </summary>
        const int REQ_CAPTURE = 1001;
        TextView _timeConnected;

        Button _btnBroadcast;
        /// <summary>
        /// Local copy of ForegroundService.IsBroadcasting. The click handler uses it to choose
        /// between stopping and requesting capture.
        /// </summary>
        bool _isBroadcasting;
        BroadcastReceiver _timerReceiver;

        protected override void OnResume()
        {
            base.OnResume();
            // OnStart runs before OnResume, so the UPDATE_ID receiver is already registered when
            // this sync request goes out. The broadcast flag is then read because the service may
            // have started or stopped while the activity was hidden.
            SendBroadcast(new Intent("REQUEST_ID_SYNC"));
            _isBroadcasting = ForegroundService.IsBroadcasting;
            SetBroadcastButtonState(_isBroadcasting);

            // check once more after service has had time to start
            new Android.OS.Handler(Android.OS.Looper.MainLooper).PostDelayed(() =>
            {
                bool now = ForegroundService.IsBroadcasting;
                // The button is redrawn only if the flag changed during the 800 ms wait. This
                // catches a service started from OnActivityResult that had not yet set the flag.
                if (now != _isBroadcasting)
                {
                    _isBroadcasting = now;
                    SetBroadcastButtonState(_isBroadcasting);
                }
            }, 800);
        }

        void SetBroadcastButtonState(bool broadcasting)
        {
            // OnResume can call this even if the layout has no broadcast button.
            if (_btnBroadcast == null) return;
            if (broadcasting)
            {
                _btnBroadcast.Text = "Stop Broadcast";
                // DarkRed marks the active state and Red the idle one, so the colour follows the
                // same flag as the label.
                _btnBroadcast.BackgroundTintList = Android.Content.Res.ColorStateList.ValueOf(Android.Graphics.Color.DarkRed);
            }
            else
            {
                _btnBroadcast.Text = "Start Broadcast";
                _btnBroadcast.BackgroundTintList = Android.Content.Res.ColorStateList.ValueOf(Android.Graphics.Color.Red);
            }
        }
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_main);

            _id = FindViewById<EditText>(Resource.Id.txtId);
            _pass = FindViewById<EditText>(Resource.Id.txtPass);
            _connectedTechs = FindViewById<TextView>(Resource.Id.txtConnectedTechs);
            _timeConnected = FindViewById<TextView>(Resource.Id.txtTimeConnected);

            _btnBroadcast = FindViewById<Button>(Resource.Id.idBroadcastBtn);
            if (_btnBroadcast != null)
            {
                _btnBroadcast.Click += (s, e) =>
                {
                    // _isBroadcasting does not become true on a successful consent. It turns true
                    // only when a later resume check sees the service flag.
                    if (_isBroadcasting) StopBroadcast();
                    else RequestCapture();
                };
            }
            // The button starts in the idle state until OnResume reads the service flag.
            SetBroadcastButtonState(false);
        }

        void StopBroadcast()
        {
            // Stops the service, then resets every displayed field to its idle value. The time
            // label is left as it is.
            StopService(new Intent(this, typeof(ForegroundService)));
            _id?.SetText(string.Empty, TextView.BufferType.Normal);
            _pass?.SetText(string.Empty, TextView.BufferType.Normal);
            _connectedTechs?.SetText("Connected Technicians: 0", TextView.BufferType.Normal);
            SetBroadcastButtonState(false);
            _isBroadcasting = false;
        }

        protected override void OnStart()
        {
            base.OnStart();
            // Each Register method returns early if its receiver already exists. Receivers are
            // removed only in OnDestroy, so repeated OnStart calls do not register them twice.
            RegisterIdReceiver();
            RegisterTechReceiver();
            RegisterTimerReceiver();
        }
        protected override void OnDestroy()
        {
            if (_techReceiver != null)
            {
                // Any exception from unregistering is swallowed, and the field is still cleared.
                try { UnregisterReceiver(_techReceiver); } catch { }
                _techReceiver = null;
            }
            if (_idReceiver != null)
            {
                try { UnregisterReceiver(_idReceiver); } catch { }
                _idReceiver = null;
            }
            if (_timerReceiver != null)
            {
                try { UnregisterReceiver(_timerReceiver); } catch { }
                _timerReceiver = null;
            }
            base.OnDestroy();
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // A cancelled consent returns a non-Ok result or null data, and that takes the else
            // branch below.
            if (requestCode == REQ_CAPTURE && resultCode == Result.Ok && data != null)
            {
                var serviceIntent = new Intent(this, typeof(ForegroundService));
                // The consent Intent is passed whole to the service under the "projection" key.
                serviceIntent.PutExtra("projection", data);
                // Android 8.0 (API 26) and later need StartForegroundService to start a service
                // that will run in the foreground.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                    StartForegroundService(serviceIntent);
                else
                    StartService(serviceIntent);
            }
            else if (requestCode == REQ_CAPTURE)
            {
                // Keeps the button idle when the user declines capture.
                SetBroadcastButtonState(false);
                _isBroadcasting = false;
            }
        }

        void RegisterIdReceiver()
        {
            if (_idReceiver != null) return;
            _idReceiver = new IdReceiver(this);
            var intentFilter = new IntentFilter("UPDATE_ID");
            // On API 33 and later the receiver is registered as not exported, so other apps cannot
            // deliver UPDATE_ID to it.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu)
                RegisterReceiver(_idReceiver, intentFilter, ReceiverFlags.NotExported);
            else
                RegisterReceiver(_idReceiver, intentFilter);
        }

        void RegisterTechReceiver()
        {
            if (_techReceiver != null) return;
            _techReceiver = new TechCountReceiver(this);
            var intentFilter = new IntentFilter("UPDATE_TECH_COUNT");
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu)
                RegisterReceiver(_techReceiver, intentFilter, ReceiverFlags.NotExported);
            else
                RegisterReceiver(_techReceiver, intentFilter);
        }

        void RequestCapture()
        {
            var mgr = (Android.Media.Projection.MediaProjectionManager)GetSystemService(MediaProjectionService);
            // The system's consent screen replies through OnActivityResult with REQ_CAPTURE.
            StartActivityForResult(mgr.CreateScreenCaptureIntent(), REQ_CAPTURE);
        }

        void RegisterTimerReceiver()
        {
            if (_timerReceiver != null) return;
            _timerReceiver = new TimerReceiver(this);
            var intentFilter = new IntentFilter("UPDATE_TIMER");
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu)
                RegisterReceiver(_timerReceiver, intentFilter, ReceiverFlags.NotExported);
            else
                RegisterReceiver(_timerReceiver, intentFilter);
        }

        sealed class TechCountReceiver : BroadcastReceiver
        {
            readonly MainActivity _activity;
            public TechCountReceiver(MainActivity activity) { _activity = activity; }
            public override void OnReceive(Context context, Intent intent)
            {
                // Counts that arrive while the service flag is false are dropped, so a late update
                // cannot replace the "0" text set by StopBroadcast.
                if (!ForegroundService.IsBroadcasting) return;
                // A null intent or a missing extra shows 0.
                int count = intent?.GetIntExtra("count", 0) ?? 0;
                _activity.RunOnUiThread(() =>
                {
                  _activity._connectedTechs?.SetText($"Connected Technicians: {count}", TextView.BufferType.Normal);
                 });
            }
        }

        sealed class IdReceiver : BroadcastReceiver
        {
            readonly MainActivity _activity;
            public IdReceiver(MainActivity activity) { _activity = activity; }
            public override void OnReceive(Context context, Intent intent)
            {
                if (intent == null) return;
                // A missing extra becomes an empty string, so the field is cleared rather than
                // left as it was.
                string id = intent.GetStringExtra("id") ?? "";
                string pass = intent.GetStringExtra("password") ?? "";

                _activity.RunOnUiThread(() =>
                {
                    _activity._id?.SetText(id, TextView.BufferType.Normal);
                    _activity._pass?.SetText(pass, TextView.BufferType.Normal);
                });
            }
        }
        sealed class TimerReceiver : BroadcastReceiver
        {
            readonly MainActivity _activity;
            public TimerReceiver(MainActivity activity) => _activity = activity;

            public override void OnReceive(Context context, Intent intent)
            {
                // The seconds extra defaults to 0. As an example, 3725 seconds becomes a TimeSpan
                // of 1 h 2 min 5 s and is shown as "Time Connected: 01:02:05".
                var s = intent?.GetLongExtra("seconds", 0) ?? 0;
                var ts = TimeSpan.FromSeconds(s);

                _activity.RunOnUiThread(() =>
                _activity._timeConnected?.SetText($"Time Connected: {ts:hh\\:mm\\:ss}",
                                               TextView.BufferType.Normal));
            }
        }
    }
}
