using System;
using System.IO;
using System.Reflection;
using AndroidStandIn;

namespace Launcher
{
    /// <summary>
    /// Makes the data folder, starts the app (its [Application] class, then the activity with MainLauncher = true)
    /// and prints the screen after each command read from stdin.
    /// Usage: Launcher [--data FOLDER]   (default: ./appdata)
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string data = Path.Combine(Environment.CurrentDirectory, "appdata");
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "--data")
                    data = args[i + 1];
            Directory.CreateDirectory(data);

            var app = Assembly.Load("BooruNav");
            Device device;
            try
            {
                device = Device.Start(app, data);
            }
            catch (InvalidOperationException e)
            {
                Console.Error.WriteLine("launcher: " + e.Message);
                return 1;
            }
            var shell = new Shell(device);
            Console.Write(device.Describe());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "quit" || line.Trim() == "exit")
                    break;
                Console.Write(shell.Execute(line));
                Console.Out.Flush();
            }
            device.Dispose();
            return 0;
        }
    }
}
