/*
 * Wraps a native scanning-and-decoding library in an instance class. Create gets an opaque handle
 * from qr_create_gateway, and each other method passes that handle to one matching Cdecl export in
 * the nested Interop class. Create must run first, because it also builds the callback delegate
 * that SetContinuousModeCb gives to native code. Results pushed through that callback reach
 * subscribers through DataCb, which raises continuousEvent. The string getters copy a native ANSI
 * string into managed memory and then call qr_clear_db with a code that differs per getter.
 */
using System;
using System.Runtime.InteropServices;

namespace ScanAndDecodeCsapi
{
    /// <summary>
    /// Signature the native side calls back with. Its two strings are marshaled from native
    /// character pointers into managed strings before DataCb sees them.
    /// </summary>
    public delegate void CallBackDelegate(String data, String format, IntPtr Apdata);
    public class ScanAndDecodeCsapiClass
    {
        /// <summary>
        /// Opaque native handle. It is IntPtr.Zero until Create runs, and every wrapper method
        /// passes it as the first argument.
        /// </summary>
        private IntPtr nHandler;
        /// <summary>
        /// Kept in a field so the delegate stays reachable for as long as this object does;
        /// otherwise the garbage collector could reclaim it while native code still holds its
        /// function pointer.
        /// </summary>
        private CallBackDelegate dataCallback;
        public virtual event CallBackDelegate continuousEvent;
        /// <summary>
        /// Target of the native callback. It forwards each result to continuousEvent, and the
        /// null-conditional call drops the result when nobody is subscribed.
        /// </summary>
        void DataCb(string data, string format, IntPtr Appdata)
        {
            continuousEvent?.Invoke(data, format, Appdata);
        }
        public void Create()
        {

            nHandler = Interop.InteropScanAndDecode.qr_create_gateway();
            // Built once so SetContinuousModeCb always registers the same instance. If that method
            // ran before Create, it would pass a null delegate.
            dataCallback = new CallBackDelegate(DataCb);
        }
        /// <summary>
        /// The bool arguments use default P/Invoke marshaling, which sends them as 4-byte values.
        /// </summary>
        public void Init(Int32 timeout, bool isContinous, bool isPreviewON, Int32 locX, Int32 locY, Int32 winSizeX, Int32 winSizeY, Int32 cameraID)
        {
            Interop.InteropScanAndDecode.qr_gateway_init(nHandler, timeout, isContinous, isPreviewON, locX, locY, winSizeX, winSizeY, cameraID);

        }
        /// <summary>
        /// Registers DataCb with the native side, and continuousEvent can only fire after this
        /// call. Appdata is passed through without being read here.
        /// </summary>
        public void SetContinuousModeCb(IntPtr Appdata)
        {
            Interop.InteropScanAndDecode.qr_set_continous_mode_callback(nHandler, dataCallback, Appdata);
        }
        public void UpdateBrightness(Int32 value)
        {
            Interop.InteropScanAndDecode.qr_update_brightness(nHandler, value);
        }
        public void SetPreviewMirror(bool value)
        {
            Interop.InteropScanAndDecode.qr_set_preview_mirror(nHandler, value);
        }
        public void SetTimeOut(Int32 value)
        {
            Interop.InteropScanAndDecode.qr_set_timeout(nHandler, value);
        }
        public void SetScanInterval(Int32 value)
        {
            Interop.InteropScanAndDecode.qr_set_scan_interval(nHandler, value);
        }
        public void SetEanSupport(bool value)
        {
            Interop.InteropScanAndDecode.qr_set_ean_support(nHandler, value);
        }

        public void StartNormal()
        {
            Interop.InteropScanAndDecode.qr_start_normal(nHandler);
        }
        public void StartContinuous()
        {
            Interop.InteropScanAndDecode.qr_start_continous(nHandler);
        }
        public void Stop()
        {
            Interop.InteropScanAndDecode.qr_stop(nHandler);
        }
        public void LogsEnable(Int32 value)
        {
            Interop.InteropScanAndDecode.qr_logs_enable(nHandler, value);
        }
        public void Destroy()
        {
            // The handle field is overwritten with the value the native destroy call returns, so
            // any later call uses that value rather than the old handle.
            nHandler = Interop.InteropScanAndDecode.qr_destroy_gateway(nHandler);
        }
        public String GetBarCodeData()
        {
            // PtrToStringAnsi copies the text into a managed string before qr_clear_db runs, so
            // the returned value does not depend on the native buffer afterwards. A null pointer
            // yields null.
            string BarcodeData = Marshal.PtrToStringAnsi(Interop.InteropScanAndDecode.qr_get_barcode_data(nHandler));
            Interop.InteropScanAndDecode.qr_clear_db(nHandler, 1);
            return BarcodeData;
        }
        public String GetBarCodeFormat()
        {
            string BarcodeFormat = Marshal.PtrToStringAnsi(Interop.InteropScanAndDecode.qr_get_barcode_format(nHandler));
            // Same read-then-clear order as GetBarCodeData, but with code 2.
            Interop.InteropScanAndDecode.qr_clear_db(nHandler, 2);
            return BarcodeFormat;
        }
        public void GetCurrentPreview(String filePath)
        {
            // filePath is marshaled as a native ANSI string, and nothing is returned to the
            // caller.
            Interop.InteropScanAndDecode.qr_get_current_preview(nHandler, filePath);
        }
        public string GetCurrentVersion()
        {
            string Version = Marshal.PtrToStringAnsi(Interop.InteropScanAndDecode.qr_get_current_version(nHandler));
            // Same read-then-clear order as the barcode getters, with code 0.
            Interop.InteropScanAndDecode.qr_clear_db(nHandler, 0);
            return Version;
        }
    }
    static class Interop
    {
        internal static class InteropScanAndDecode
        {
            /// <summary>
            /// Absolute path shared by every import, so the library must be present at exactly this
            /// location when the first call loads it.
            /// </summary>
            const string dllPath = @"C:\Program Files\Quavilor\ScanAndDecode\bin\ScanAndDecode.dll";

            /// <summary>
            /// Each import declares Cdecl, under which the caller cleans up the stack. This must
            /// match how the native exports are built.
            /// </summary>
            [DllImport(dllPath, CallingConvention = CallingConvention.Cdecl)]
            internal static extern
             IntPtr qr_create_gateway();

            [DllImport(dllPath, CallingConvention = CallingConvention.Cdecl)]
            internal static extern
             void qr_gateway_init(IntPtr handle, Int32 timeout, bool isContinous, bool isPreviewON, Int32 locX, Int32 locY, Int32 winSizeX, Int32 winSizeY, Int32 cameraID);

            [DllImport(dllPath, CallingConvention = CallingConvention.Cdecl)]
            internal static extern
             void qr_set_continous_mode_callback(IntPtr handler, CallBackDelegate callBack, IntPtr cb_obj);

            [DllImport(dllPath, CallingConvention = CallingConvention.Cdecl)]
            internal static extern
             void qr_update_brightness(IntPtr handler, Int32 value);

            [DllImport(dllPath, CallingConvention = CallingConvention.Cdecl)]
            internal static extern
             void qr_set_preview_mirror(IntPtr handler, bool value);

            [DllImport(dllPath, CallingConvention = CallingConvention.Cdecl)]
            internal static extern
             void qr_set_timeout(IntPtr handler, Int32 timeout = 20);

            [DllImport(dllPath, CallingConvention = CallingConvention.Cdecl)]
            internal static extern
             void qr_set_scan_interval(IntPtr handler, Int32 scan_interval = 5);

            [DllImport(dllPath, CallingConvention = CallingConvention.Cdecl)]
            internal static extern
             void qr_set_ean_support(IntPtr handler, bool value = false);

            [DllImport(dllPath, CallingConvention = CallingConvention.Cdecl)]
            internal static extern
            void qr_start_normal(IntPtr handle);

            [DllImport(dllPath, CallingConvention = CallingConvention.Cdecl)]
            internal static extern
            void qr_start_continous(IntPtr handle);

            [DllImport(dllPath, CallingConvention = CallingConvention.Cdecl)]
            internal static extern
            void qr_stop(IntPtr handler);

            [DllImport(dllPath, CallingConvention = CallingConvention.Cdecl)]
            internal static extern
            void qr_logs_enable(IntPtr handler, Int32 option = 0);

            [DllImport(dllPath, CallingConvention = CallingConvention.Cdecl)]
            internal static extern
            IntPtr qr_destroy_gateway(IntPtr handler);

            [DllImport(dllPath, CallingConvention = CallingConvention.Cdecl)]
            internal static extern
            IntPtr qr_get_barcode_data(IntPtr handle);

            [DllImport(dllPath, CallingConvention = CallingConvention.Cdecl)]
            internal static extern
            IntPtr qr_get_barcode_format(IntPtr handle);


            [DllImport(dllPath, CallingConvention = CallingConvention.Cdecl)]
            internal static extern
            void qr_get_current_preview(IntPtr handle, string filepath);

            [DllImport(dllPath, CallingConvention = CallingConvention.Cdecl)]
            internal static extern
            IntPtr qr_get_current_version(IntPtr handle);

            [DllImport(dllPath, CallingConvention = CallingConvention.Cdecl)]
            internal static extern
            void qr_clear_db(IntPtr handle, Int32 type);
        }
    }

}
