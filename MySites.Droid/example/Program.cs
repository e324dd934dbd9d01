using System;
using AndroidDevice;

namespace MySites.Device
{
    /// <summary>
    /// Starts the app on the Android stand-in's console device. The argument names the device's
    /// data folder, so that two devices can run side by side.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var dataFolder = args.Length > 0 ? args[0] : "device-data";
            new AndroidDevice.Device(typeof(Droid.Main).Assembly, dataFolder, Console.Out).RunConsole(Console.In, Console.IsInputRedirected);
        }
    }
}
