/*
 * Scans with the camera named by the first argument: by default it polls for a single read, and
 * with a second argument of "continuous" it prints every read from an event until Enter is
 * pressed. Either way it then saves a preview and destroys the scanner.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using ScanAndDecodeCsapi;

// Usage: example <cameraID> [continuous]
NativeLibrary.SetDllImportResolver(typeof(ScanAndDecodeCsapiClass).Assembly,
    (name, assembly, path) => NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libScanAndDecode.so")));
// Also bounds the poll loop below: timeout * 10 + 5 polls of 100 ms each, so 5 gives 55 polls,
// about 5.5 seconds.
int timeout = 5;
bool continuous = args.Length > 1 && args[1] == "continuous";
var scanner = new ScanAndDecodeCsapiClass();
scanner.Create();
scanner.LogsEnable(1);
scanner.Init(timeout, continuous, true, 100, 100, 640, 480, Int32.Parse(args[0]));
scanner.SetEanSupport(true);
Console.WriteLine("Library version: " + scanner.GetCurrentVersion());
if (continuous)
{
    scanner.continuousEvent += (data, format, appData) => Console.WriteLine(format + ": " + data);
    scanner.SetContinuousModeCb(IntPtr.Zero);
    scanner.StartContinuous();
    Console.WriteLine("Scanning; press Enter to stop.");
    Console.ReadLine();
    scanner.Stop();
}
else
{
    scanner.StartNormal();
    string data = "";
    for (int i = 0; i < timeout * 10 + 5 && data == ""; i++)
    {
        Thread.Sleep(100);
        data = scanner.GetBarCodeData();
    }
    Console.WriteLine(data == "" ? "No code was read." : scanner.GetBarCodeFormat() + ": " + data);
}
scanner.GetCurrentPreview("preview.pgm");
scanner.Destroy();
