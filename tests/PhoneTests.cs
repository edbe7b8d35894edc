/*
 * Drives the simulated phone through Phone.Do and checks the printed screen. One test opens the
 * app and denies capture. The other runs a full broadcast and checks the id, password, timer tick,
 * restore after leaving the app, and stop. Phone keeps static state, so the constructor presses
 * back first to close any activity left open.
 */
using System.Text.RegularExpressions;
using System.Threading;
using Device;
using Xunit;

namespace Tests
{
    public class PhoneTests
    {
        const string MainScreen = "txtId: \ntxtPass: \ntxtConnectedTechs: Connected Technicians: 0\ntxtTimeConnected: Time Connected: 00:00:00\nidBroadcastBtn: Start Broadcast (Red)";

        public PhoneTests() => Phone.Do("back");

        static string Start(string answer)
        {
            Phone.Do("open");
            Assert.EndsWith("allow or deny", Phone.Do("tap idBroadcastBtn"));
            return Phone.Do(answer);
        }

        [Fact]
        public void OpenShowsTheMainScreenAndDenyStartsNothing()
        {
            Assert.Equal(MainScreen, Phone.Do("open"));
            Assert.Equal(MainScreen, Start("deny"));
        }

        [Fact]
        public void BroadcastShowsIdAndTimeComesBackAndStops()
        {
            var screen = Start("allow");
            Assert.Matches(@"^Notification: .+\ntxtId: \d+\ntxtPass: \d+\n.+\n.+\nidBroadcastBtn: Stop Broadcast \(DarkRed\)$", screen);
            // Polls up to 50 times at 100 ms, about five seconds, for the first timer tick to
            // appear.
            for (var i = 0; i < 50 && Phone.Do("").Contains("Time Connected: 00:00:00"); i++) Thread.Sleep(100);
            Assert.Matches("Time Connected: 00:00:0[1-9]", Phone.Do(""));
            Phone.Do("back");
            var back = Phone.Do("open");
            Assert.StartsWith(screen[..screen.IndexOf("\ntxtConnected")], back);
            Assert.EndsWith("Stop Broadcast (DarkRed)", back);
            // Any elapsed time shown is normalised to 00:00:00 so that the stopped screen can
            // equal the initial one.
            Assert.Equal(MainScreen, Regex.Replace(Phone.Do("tap idBroadcastBtn"), @"\d\d:\d\d:\d\d", "00:00:00"));
        }
    }
}
