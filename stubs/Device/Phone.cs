// Stand-in for the phone: runs MainActivity and prints its screen after each typed line.
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android_Remote_Viewer;

namespace Device
{
    public static class Phone
    {
        static Activity _activity;

        public static void Main()
        {
            for (var line = "open"; line != "quit"; line = Console.ReadLine() ?? "quit") Console.WriteLine(Do(line));
        }

        public static string Do(string line)
        {
            if (line == "open" && _activity == null) (_activity = new MainActivity()).Launch();
            if (line == "back")
            {
                _activity?.Destroy();
                _activity = null;
            }
            if (line.StartsWith("tap ") && typeof(Resource.Id).GetField(line[4..])?.GetValue(null) is int id) _activity?.FindViewById<View>(id)?.PerformClick();
            if (line is "allow" or "deny" && _activity?.Request != null) _activity.Answer(line == "allow");
            while (Looper.MainLooper.Queue.TryDequeue(out var action)) action();
            return Screen();
        }

        static string Screen()
        {
            var lines = Context.Services.Values.Where(s => s.Notification != null).Select(s => "Notification: " + s.Notification.Title).ToList();
            lines.AddRange(_activity?.Views.Select(v => $"{v.Name}: {v.Text}{(v.BackgroundTintList == null ? "" : $" ({v.BackgroundTintList.Color})")}") ?? new[] { "(home screen)" });
            if (_activity?.Request != null) lines.Add("Allow screen capture? allow or deny");
            return string.Join("\n", lines);
        }
    }
}
