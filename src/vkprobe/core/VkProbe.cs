/*
 * Loads a d3d9 DLL given on the command line, walks its COM vtables by raw slot index through
 * unmanaged delegates, and records each step's outcome as a single-line JSON object in the result
 * file. Main runs the stages in order (load, export, create, adapter count, identifier, device,
 * clear, present), and each failure stops with its own exit code. Every exit path after the
 * argument check goes through Done, which writes the JSON and returns the code. Done reads the
 * result path from the shared static field, so that field must be set first.
 */
using System;
using System.Runtime.InteropServices;

// Stand-alone self-test of a d3d9 DLL:
// Direct3DCreate9 -> GetAdapterIdentifier -> CreateDevice on an off-screen
// 64x64 form -> Clear -> Present.
// Usage: vkprobe <d3d9 DLL> <result file>. Exit codes:
//   0 all step results returned
//   2 missing arguments (no result file written)
//   10 LoadLibrary failed (payload bad / wrong VC++ runtime)
//   11 Direct3DCreate9 export missing
//   12 Direct3DCreate9 returned null
//   13 GetAdapterCount == 0 (no adapter visible)
//   14 CreateDevice failed (result has HR)
//   15 managed exception
internal static class VkProbe {
    /// <summary>
    /// Assigned from the second argument before any call to Done, which reads it as the output
    /// path.
    /// </summary>
    private static string resultFile;

    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    private static extern IntPtr LoadLibraryExW(string file, IntPtr reserved, uint flags);
    [DllImport("kernel32.dll", CharSet=CharSet.Ansi, ExactSpelling=true)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);

    /// <summary>
    /// Each delegate mirrors one vtable entry, with the interface pointer passed explicitly as the
    /// first argument.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr Create9(uint sdk);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint CountFn(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint ReleaseFn(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int IdentFn(IntPtr self, uint adapter, uint flags, IntPtr ident);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateDeviceFn(IntPtr self, uint adapter, uint type, IntPtr hwnd, uint flags, IntPtr pp, out IntPtr dev);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int ClearFn(IntPtr self, uint count, IntPtr rects, uint flags, uint color, float z, uint stencil);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int PresentFn(IntPtr self, IntPtr a, IntPtr b, IntPtr c, IntPtr d);

    /// <summary>
    /// Reads the object's first pointer-sized field as its vtable, then reads entry i from it; for
    /// example, i = 4 on a 64-bit process reads offset 32.
    /// </summary>
    private static IntPtr Slot(IntPtr obj, int i) {
        return Marshal.ReadIntPtr(Marshal.ReadIntPtr(obj), i * IntPtr.Size);
    }
    /// <summary>
    /// The double cast through object lets the non-generic result be returned as the generic
    /// delegate type T.
    /// </summary>
    private static T Fn<T>(IntPtr obj, int i) where T : class {
        return (T)(object)Marshal.GetDelegateForFunctionPointer(Slot(obj, i), typeof(T));
    }

    private static string Esc(string s) {
        var b = new System.Text.StringBuilder();
        foreach (var c in (s ?? "")) {
            if (c == '"' || c == '\\') b.Append('\\').Append(c);
            else if (c < 32 || c > 126) b.Append("\\u").Append(((int)c).ToString("x4"));
            else b.Append(c);
        }
        return b.ToString();
    }

    /// <summary>
    /// The extra value must be empty or begin with a comma, because it is spliced in right after
    /// the stage field. The file is UTF-8 without a BOM. Write errors are swallowed, so the exit
    /// code still reports the result when the file cannot be written.
    /// </summary>
    private static int Done(int code, string stage, string extra) {
        var json = "{\"ok\":" + (code == 0 ? "true" : "false")
            + ",\"code\":" + code + ",\"stage\":\"" + Esc(stage) + "\"" + (extra ?? "") + "}";
        try {
            System.IO.File.WriteAllText(resultFile, json + "\n",
                new System.Text.UTF8Encoding(false));
        } catch {}
        return code;
    }

    [STAThread]
    private static int Main(string[] args) {
        // Returns before resultFile is set, so no file is written in this case.
        if (args.Length < 2) return 2;
        resultFile = args[1];
        try {
            var mod = LoadLibraryExW(args[0], IntPtr.Zero, 0x00000008 /* LOAD_WITH_ALTERED_SEARCH_PATH */);
            // GetLastWin32Error is meaningful here only because the import declares
            // SetLastError=true.
            if (mod == IntPtr.Zero) return Done(10, "load", ",\"win32\":" + Marshal.GetLastWin32Error());
            var fp = GetProcAddress(mod, "Direct3DCreate9");
            if (fp == IntPtr.Zero) return Done(11, "export", null);
            var create = (Create9)Marshal.GetDelegateForFunctionPointer(fp, typeof(Create9));
            var d3d = create(32); // D3D_SDK_VERSION
            if (d3d == IntPtr.Zero) return Done(12, "create9", null);

            uint adapters = Fn<CountFn>(d3d, 4 /* GetAdapterCount */)(d3d);
            // The object is released before reporting so that it does not outlive the probe.
            if (adapters == 0) { Fn<ReleaseFn>(d3d, 2)(d3d); return Done(13, "adapters", null); }

            // D3DADAPTER_IDENTIFIER9: Driver[512] @0, Description[512] @512,
            // DeviceName[32] @1024, DriverVersion LARGE_INTEGER @1056,
            // VendorId @1064, DeviceId @1068. Total struct 1104.
            IntPtr ident = Marshal.AllocHGlobal(1104);
            string adapter = "", vendor = "", device = "", driver = "";
            try {
                // Queries adapter 0 with no flags. On any non-zero HRESULT all four fields stay
                // empty strings, and the probe continues.
                if (Fn<IdentFn>(d3d, 5 /* GetAdapterIdentifier */)(d3d, 0, 0, ident) == 0) {
                    adapter = Marshal.PtrToStringAnsi(new IntPtr(ident.ToInt64() + 512));
                    long dv = Marshal.ReadInt64(ident, 1056);
                    driver = ((dv >> 48) & 0xffff) + "." + ((dv >> 32) & 0xffff) + "."
                           + ((dv >> 16) & 0xffff) + "." + (dv & 0xffff);
                    int vid = Marshal.ReadInt32(ident, 1064);
                    // Formats as at least four lowercase hex digits, so 255 becomes "00ff".
                    vendor = vid.ToString("x4");
                    int did = Marshal.ReadInt32(ident, 1068);
                    device = did.ToString("x4");
                }
            } finally { Marshal.FreeHGlobal(ident); }

            string info = ",\"adapter\":\"" + Esc(adapter) + "\",\"vendor\":\"" + vendor
                + "\",\"device\":\"" + device + "\",\"driver\":\"" + driver + "\"";

            // Off-screen device window; it is never shown.
            var form = new System.Windows.Forms.Form();
            try {
                form.ShowInTaskbar = false;
                form.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
                form.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                form.Location = new System.Drawing.Point(-32000, -32000);
                form.ClientSize = new System.Drawing.Size(64, 64);
                // Reading Handle creates the native window without showing the form.
                var hwnd = form.Handle;

                // D3DPRESENT_PARAMETERS (32-bit layout, 56 bytes): 64x64 X8R8G8B8,
                // one back buffer, DISCARD, hDeviceWindow, windowed, immediate.
                IntPtr pp = Marshal.AllocHGlobal(56);
                try {
                    // Fourteen 32-bit values fill the 56 bytes in order; unlisted fields are
                    // written as zero.
                    uint[] vals = { 64, 64, 22, 1, 0, 0,
                                    1 /* DISCARD */, (uint)hwnd.ToInt32(), 1 /* windowed */,
                                    0, 0, 0, 0, 0x80000000 };
                    for (int z = 0; z < vals.Length; z++) Marshal.WriteInt32(pp, z * 4, (int)vals[z]);
                    IntPtr dev;
                    int hr = Fn<CreateDeviceFn>(d3d, 16 /* CreateDevice */)(d3d,
                        0, 1 /* HAL */, hwnd, 32 /* SOFTWARE_VERTEXPROCESSING */, pp, out dev);
                    // Only the interface object needs releasing here, since no usable device was
                    // returned. The HRESULT is formatted as eight hex digits, so -1 becomes
                    // "0xFFFFFFFF".
                    if (hr != 0 || dev == IntPtr.Zero) {
                        Fn<ReleaseFn>(d3d, 2)(d3d);
                        return Done(14, "device", info + ",\"hr\":\"0x" + hr.ToString("X8") + "\"");
                    }
                    // Clears the render target to 0xFF000000 with depth 1.0. This result and the
                    // Present result are recorded but do not change the exit code, which stays 0.
                    int hrClear = Fn<ClearFn>(dev, 43 /* Clear */)(dev, 0, IntPtr.Zero, 1 /* TARGET */, 0xFF000000, 1.0f, 0);
                    int hrPresent = Fn<PresentFn>(dev, 17 /* Present */)(dev, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                    // The device is released before the object that created it.
                    Fn<ReleaseFn>(dev, 2)(dev);
                    Fn<ReleaseFn>(d3d, 2)(d3d);
                    return Done(0, "device", info + ",\"clear\":\"0x" + hrClear.ToString("X8")
                        + "\",\"present\":\"0x" + hrPresent.ToString("X8") + "\"");
                } finally { Marshal.FreeHGlobal(pp); }
            } finally { form.Dispose(); }
        } catch (Exception e) {
            // Only the exception type name is recorded, not its message.
            return Done(15, "exception", ",\"error\":\"" + Esc(e.GetType().Name) + "\"");
        }
    }
}
