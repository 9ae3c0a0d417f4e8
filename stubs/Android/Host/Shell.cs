// Host part of the Android stand-in (not an Android API): one command a line for a running device, as the
// launcher reads them from stdin. Every command answers with the screen (Device.Describe).
using System;
using System.Globalization;

namespace AndroidStandIn
{
    public sealed class Shell
    {
        public const string Help =
            "commands: show | tap ID [N] | longtap ID [N] | type ID TEXT | enter ID | select ID POS | seek ID VALUE | back | menu ID | dialog N | wait [SECONDS]\n" +
            "  ID is an id name from the screen (N picks the N-th view with that id, from 0); menu home is the up/drawer button;\n" +
            "  dialog 1/2/3 presses the positive/negative/neutral button.";

        readonly Device device;
        public Shell(Device device) { this.device = device; }

        /// <summary>Runs one command line, waits until the app is idle, and returns the screen (or the error).</summary>
        public string Execute(string line)
        {
            var parts = (line ?? "").Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return "";
            try
            {
                string Arg(int i) => parts.Length > i ? parts[i] : throw new ArgumentException("missing argument; " + Help);
                int Index() => parts.Length > 2 ? int.Parse(parts[2], CultureInfo.InvariantCulture) : 0;
                int quietMs = 300, timeoutMs = 20000;
                switch (parts[0])
                {
                    case "show": break;
                    case "tap": device.Tap(Arg(1), Index()); break;
                    case "longtap": device.LongTap(Arg(1), Index()); break;
                    case "type": device.Type(Arg(1), parts.Length > 2 ? parts[2] : ""); break;
                    case "enter": device.PressImeAction(Arg(1)); break;
                    case "select": device.Select(Arg(1), int.Parse(Arg(2), CultureInfo.InvariantCulture)); break;
                    case "seek": device.Seek(Arg(1), int.Parse(Arg(2), CultureInfo.InvariantCulture)); break;
                    case "back": device.Back(); break;
                    case "menu": device.Menu(Arg(1)); break;
                    case "dialog": device.DialogButton(int.Parse(Arg(1), CultureInfo.InvariantCulture)); break;
                    case "wait":
                        quietMs = 1000;
                        timeoutMs = parts.Length > 1 ? (int)(double.Parse(parts[1], CultureInfo.InvariantCulture) * 1000) : 60000;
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
