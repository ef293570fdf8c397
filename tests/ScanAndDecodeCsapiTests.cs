/*
 * Exercises the native scanner wrapper end to end against cameras 0 and 1, checking a QR read,
 * continuous reads through the event, EAN handling, brightness, and a mirrored preview compared
 * pixel by pixel with camera0.pgm. Each test builds its scanner with Scanner, which calls Create
 * then Init, and ends with Destroy. Single reads go through ScanOnce, which treats an empty string
 * as no result yet.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using ScanAndDecodeCsapi;
using Xunit;

public class ScanAndDecodeCsapiTests
{
    const string QrText = "Hello from camera 0";

    /// <summary>
    /// SetDllImportResolver throws if it is called twice for one assembly, so the static
    /// constructor registers it once for all tests.
    /// </summary>
    static ScanAndDecodeCsapiTests()
    {
        NativeLibrary.SetDllImportResolver(typeof(ScanAndDecodeCsapiClass).Assembly,
            (name, assembly, path) => NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libScanAndDecode.so")));
    }

    static ScanAndDecodeCsapiClass Scanner(int cameraID)
    {
        var scanner = new ScanAndDecodeCsapiClass();
        scanner.Create();
        scanner.Init(5, false, false, 0, 0, 320, 240, cameraID);
        return scanner;
    }

    /// <summary>
    /// Polls up to 20 times at 100 ms, about 2 seconds, and returns "" when nothing was read.
    /// </summary>
    static string ScanOnce(ScanAndDecodeCsapiClass scanner)
    {
        scanner.StartNormal();
        string data = "";
        for (int i = 0; i < 20 && data == ""; i++)
        {
            Thread.Sleep(100);
            data = scanner.GetBarCodeData();
        }
        return data;
    }

    [Fact]
    public void SingleScanReadsQrCodeAndReadingClearsOnlyData()
    {
        var scanner = Scanner(0);
        Assert.Equal(QrText, ScanOnce(scanner));
        Assert.NotEmpty(scanner.GetCurrentVersion());
        // Reading the data left the format in place; the next two reads show both are empty
        // afterwards.
        Assert.Equal("QR-Code", scanner.GetBarCodeFormat());
        Assert.Equal("", scanner.GetBarCodeData());
        Assert.Equal("", scanner.GetBarCodeFormat());
        scanner.Destroy();
    }

    [Fact]
    public void ContinuousScanHandsEachReadToTheEventUntilStop()
    {
        var scanner = Scanner(0);
        int reads = 0;
        string data = null, format = null;
        IntPtr appData = IntPtr.Zero;
        // Interlocked is used because the handler may run on another thread while the test polls
        // reads.
        scanner.continuousEvent += (d, f, a) => { data = d; format = f; appData = a; Interlocked.Increment(ref reads); };
        scanner.SetScanInterval(0);
        // The pointer given here comes back as the event's third argument, asserted below as 42.
        scanner.SetContinuousModeCb(new IntPtr(42));
        scanner.StartContinuous();
        for (int i = 0; i < 30 && reads < 2; i++) Thread.Sleep(100);
        scanner.Stop();
        Assert.True(reads >= 2);
        Assert.Equal((QrText, "QR-Code", new IntPtr(42)), (data, format, appData));
        // Checks that no event fires after Stop returns.
        int stopped = reads;
        Thread.Sleep(300);
        Assert.Equal(stopped, reads);
        scanner.Destroy();
    }

    [Fact]
    public void EanIsReadOnlyWithSupportOnAndFullBrightnessHidesTheCode()
    {
        var scanner = Scanner(1);
        scanner.SetTimeOut(1);
        // With EAN support still off, camera 1 yields no read.
        Assert.Equal("", ScanOnce(scanner));
        scanner.SetEanSupport(true);
        Assert.Equal("5901234123457", ScanOnce(scanner));
        Assert.Equal("EAN-13", scanner.GetBarCodeFormat());
        scanner.Destroy();
        scanner = Scanner(0);
        scanner.UpdateBrightness(255);
        Assert.Equal("", ScanOnce(scanner));
        scanner.Destroy();
    }

    [Fact]
    public void PreviewIsTheMirroredFrameWithBrightnessAdded()
    {
        var scanner = Scanner(0);
        scanner.SetPreviewMirror(true);
        scanner.UpdateBrightness(10);
        string path = Path.Combine(AppContext.BaseDirectory, "test-preview.pgm");
        scanner.GetCurrentPreview(path);
        scanner.Destroy();
        var (header, camera) = ReadPgm("camera0.pgm");
        var (previewHeader, preview) = ReadPgm(path);
        Assert.Equal(header, previewHeader);
        int width = int.Parse(header.Split()[1]);
        // For index i, the row is i / width and the column is i % width; the source pixel is taken
        // from the same row at column width - 1 - column, then 10 is added and the result clamped
        // to 255. With width 320, i = 0 maps to camera[319].
        var expected = camera.Select((_, i) => (byte)Math.Min(255, camera[i / width * width + width - 1 - i % width] + 10));
        Assert.Equal(expected, preview);
    }

    static (string, byte[]) ReadPgm(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        int start = 0;
        // Counts three newline bytes; after the loop, start sits just past the third one, so the
        // header is assumed to be exactly three lines.
        for (int lines = 0; lines < 3; start++) if (bytes[start] == '\n') lines++;
        return (System.Text.Encoding.ASCII.GetString(bytes, 0, start), bytes[start..]);
    }
}
