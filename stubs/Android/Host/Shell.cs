// Host part of the Android stand-in (not an Android API): one command a line for a running device, as the
// launcher reads them from stdin. Every command answers with the screen (Device.Describe).
using System;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace AndroidStandIn
{
    /// <summary>
    /// Parses one space-separated command, calls the matching Device method, then waits for the app
    /// to go quiet and returns Device.Describe(). Argument, state and number-format errors come
    /// back as "error: " text rather than as exceptions; the text after the id in "type" keeps its
    /// inner spaces.
    /// </summary>
    public sealed class Shell
    {
        public const string Help =
            "commands: show | tap ID [N [TIMES]] | longtap ID [N] | touch ID [N] | doubletap ID [N] | pinch ID FACTOR | scroll ID DY |\n" +
            "  type ID TEXT | enter ID | select ID POS | seek ID VALUE | back | menu ID [TIMES] | dialog N | wait [SECONDS]\n" +
            "  ID is an id name from the screen, or a number shown there, or - for a view shown without one (N picks the N-th\n" +
            "  view with that id, from 0); TIMES repeats the tap or menu pick at once, as a quick double tap does; menu home is\n" +
            "  the up/drawer button; touch, doubletap and pinch are fingers on the screen; scroll moves a list by DY pixels;\n" +
            "  wait SECONDS sleeps that long, then waits for the app to settle;\n" +
            "  dialog 1/2/3 presses the positive/negative/neutral button.";

        readonly Device device;
        public Shell(Device device) { this.device = device; }

        /// <summary>Runs one command line, waits until the app is idle, and returns the screen (or the error).</summary>
        public string Execute(string line)
        {
            var parts = (line ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return "";
            try
            {
                string Arg(int i) => parts.Length > i ? parts[i] : throw new ArgumentException("missing argument; " + Help);
                int Number(int i, int orElse = 0) => parts.Length > i ? int.Parse(parts[i], CultureInfo.InvariantCulture) : orElse;
                int quietMs = 300, timeoutMs = 20000;
                switch (parts[0])
                {
                    case "show": break;
                    case "tap": for (int i = Number(3, 1); i > 0; i--) device.Tap(Arg(1), Number(2)); break;
                    case "longtap": device.LongTap(Arg(1), Number(2)); break;
                    // The single tap is confirmed once the double-tap time has passed.
                    case "touch": device.Touch(Arg(1), Number(2)); quietMs = 800; break;
                    case "doubletap": device.DoubleTap(Arg(1), Number(2)); break;
                    case "pinch": device.Pinch(Arg(1), float.Parse(Arg(2), CultureInfo.InvariantCulture)); break;
                    case "scroll": device.Scroll(Arg(1), Number(2)); break;
                    case "type": device.Type(Arg(1), line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(2) ?? ""); break;
                    case "enter": device.PressImeAction(Arg(1)); break;
                    case "select": device.Select(Arg(1), int.Parse(Arg(2), CultureInfo.InvariantCulture)); break;
                    case "seek": device.Seek(Arg(1), int.Parse(Arg(2), CultureInfo.InvariantCulture)); break;
                    case "back": device.Back(); break;
                    case "menu": for (int i = Number(2, 1); i > 0; i--) device.Menu(Arg(1)); break;
                    case "dialog": device.DialogButton(int.Parse(Arg(1), CultureInfo.InvariantCulture)); break;
                    case "wait":
                        Thread.Sleep(TimeSpan.FromSeconds(parts.Length > 1 ? double.Parse(parts[1], CultureInfo.InvariantCulture) : 0));
                        quietMs = 1000;
                        timeoutMs = 60000;
                        break;
                    case "help": return Help + "\n";
                    default: return "error: unknown command '" + parts[0] + "'\n" + Help + "\n";
                }
                device.WaitIdle(quietMs, timeoutMs);
                return device.Describe();
            }
            catch (Exception e) when (e is ArgumentException || e is InvalidOperationException || e is FormatException)
            {
                return "error: " + e.Message + "\n";
            }
        }
    }
}
