using System.Runtime.InteropServices;

namespace PelteTo.Media.Desktop;

/// <summary>
/// The screen ffmpeg captures, as the DXGI adapter index (for -init_hw_device d3d11va=dd:N) and the output index within
/// that adapter (for ddagrab=output_idx=N).
/// </summary>
public sealed partial record DesktopCaptureTarget(DesktopCaptureTarget.Location Output)
{
    /// <summary>One DXGI output and the GDI device name (such as \\.\DISPLAY2) it shows.</summary>
    public sealed record Location(int AdapterIndex, int OutputIndex, string DeviceName);

    private static readonly Guid FactoryIid = new("770AAE78-F26F-4DBA-A829-253C83D1B387"); // IDXGIFactory1
    private const int DxgiErrorNotFound = unchecked((int)0x887A0002);

    // Vtable slots. IUnknown is 0-2 and IDXGIObject adds 3-6 (SetPrivateData, SetPrivateDataInterface, GetPrivateData,
    // GetParent). IDXGIFactory adds 7-11 (EnumAdapters, MakeWindowAssociation, GetWindowAssociation, CreateSwapChain,
    // CreateSoftwareAdapter), so IDXGIFactory1::EnumAdapters1 is 12. IDXGIAdapter's first method, EnumOutputs, is 7
    // (IDXGIAdapter1 only appends GetDesc1), and IDXGIOutput's first method, GetDesc, is 7.
    private const int EnumAdapters1Slot = 12, EnumOutputsSlot = 7, GetDescSlot = 7;

    /// <summary>DXGI_OUTPUT_DESC.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct OutputDesc
    {
        public fixed char DeviceName[32];
        public int Left, Top, Right, Bottom;
        public int AttachedToDesktop;
        public int Rotation;
        public nint Monitor;
    }

    /// <summary>
    /// The output named by <see cref="DesktopCaptureOptions.Monitor"/>, or the primary one when none is named or a secure
    /// desktop shows (the login screen and permission prompts appear on the primary screen). Throws
    /// InvalidOperationException when that output is not attached: the topology is changing and the caller retries.
    /// </summary>
    public static DesktopCaptureTarget Resolve(DesktopCaptureOptions options, bool secureDesktop)
    {
        bool primary = secureDesktop || string.IsNullOrEmpty(options.Monitor);
        foreach (var (location, isPrimary) in AttachedOutputs())
        {
            if (primary ? isPrimary : location.DeviceName.Equals(options.Monitor, StringComparison.OrdinalIgnoreCase))
                return new DesktopCaptureTarget(location);
        }
        throw new InvalidOperationException(primary ? "No primary display output is attached" : $"Display {options.Monitor} is not attached");
    }

    /// <summary>Every output attached to the desktop; the primary one is where the desktop's origin (0,0) lies.</summary>
    private static unsafe List<(Location Location, bool Primary)> AttachedOutputs()
    {
        var outputs = new List<(Location, bool)>();
        var iid = FactoryIid;
        int hr = CreateDXGIFactory1(in iid, out nint factory);
        if (hr < 0) throw new InvalidOperationException($"CreateDXGIFactory1 failed (0x{hr:X8})");
        try
        {
            for (uint a = 0; ; a++)
            {
                nint adapter;
                hr = ((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Slot(factory, EnumAdapters1Slot))(factory, a, &adapter);
                if (hr == DxgiErrorNotFound) break;
                if (hr < 0) throw new InvalidOperationException($"EnumAdapters1 failed (0x{hr:X8})");
                try
                {
                    for (uint o = 0; ; o++)
                    {
                        nint output;
                        hr = ((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Slot(adapter, EnumOutputsSlot))(adapter, o, &output);
                        if (hr == DxgiErrorNotFound) break;
                        if (hr < 0) throw new InvalidOperationException($"EnumOutputs failed (0x{hr:X8})");
                        try
                        {
                            OutputDesc desc;
                            hr = ((delegate* unmanaged[Stdcall]<nint, OutputDesc*, int>)Slot(output, GetDescSlot))(output, &desc);
                            if (hr < 0) throw new InvalidOperationException($"IDXGIOutput::GetDesc failed (0x{hr:X8})");
                            // ddagrab cannot capture an output that is not part of the desktop.
                            if (desc.AttachedToDesktop == 0) continue;
                            var name = new ReadOnlySpan<char>(desc.DeviceName, 32);
                            int end = name.IndexOf('\0');
                            var location = new Location((int)a, (int)o, (end < 0 ? name : name[..end]).ToString());
                            bool isPrimary = desc.Left <= 0 && desc.Right > 0 && desc.Top <= 0 && desc.Bottom > 0;
                            outputs.Add((location, isPrimary));
                        }
                        finally { Marshal.Release(output); }
                    }
                }
                finally { Marshal.Release(adapter); }
            }
        }
        finally { Marshal.Release(factory); }
        return outputs;
    }

    private static unsafe nint Slot(nint comObject, int slot) => (*(nint**)comObject)[slot];

    [LibraryImport("dxgi.dll")]
    private static partial int CreateDXGIFactory1(in Guid riid, out nint factory);
}
