// Stands in for Cloo: the members that Program calls, over Silk.NET.OpenCL.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Silk.NET.OpenCL;
using static Cloo.ComputeException;

namespace Cloo;

public class ComputeException(int code) : Exception("OpenCL error " + code)
{
    internal static readonly CL Api = CL.GetApi();

    internal static void Check(int code)
    {
        if (code != 0)
            throw new ComputeException(code);
    }
}

public record ComputeDevice(nint Handle);

public unsafe record ComputePlatform(nint Handle)
{
    public static ReadOnlyCollection<ComputePlatform> Platforms
    {
        get
        {
            Check(Api.GetPlatformIDs(0, null, out uint count));
            var handles = new nint[count];
            Check(Api.GetPlatformIDs(count, handles, &count));
            return handles.Select(handle => new ComputePlatform(handle)).ToList().AsReadOnly();
        }
    }

    public ReadOnlyCollection<ComputeDevice> Devices
    {
        get
        {
            Check(Api.GetDeviceIDs(Handle, DeviceType.All, 0, null, out uint count));
            var handles = new nint[count];
            Check(Api.GetDeviceIDs(Handle, DeviceType.All, count, handles, &count));
            return handles.Select(handle => new ComputeDevice(handle)).ToList().AsReadOnly();
        }
    }
}

public unsafe class ComputeContext
{
    internal readonly ReadOnlyCollection<ComputeDevice> Devices;
    internal readonly nint Handle;

    /// <summary>
    /// The properties and notify arguments are ignored in this stub, so the context is created with
    /// no property list and no callback, unlike Cloo, which passes both to clCreateContext.
    /// </summary>
    public ComputeContext(ReadOnlyCollection<ComputeDevice> devices, object properties, object notify, IntPtr userData)
    {
        int error;
        Devices = devices;
        Handle = Api.CreateContext((nint*)null, (uint)devices.Count, devices.Select(device => device.Handle).ToArray(), null, (void*)userData, &error);
        Check(error);
    }
}

public unsafe class ComputeProgram : IDisposable
{
    readonly ComputeContext context;
    readonly nint handle;

    public ComputeProgram(ComputeContext context, string source)
    {
        int error;
        this.context = context;
        handle = Api.CreateProgramWithSource(context.Handle, 1, new[] { source }, null, &error);
        Check(error);
    }

    /// <summary>
    /// The notify argument is ignored here, unlike Cloo, which passes it to clBuildProgram as the
    /// build callback.
    /// </summary>
    public void Build(ReadOnlyCollection<ComputeDevice> devices, string options, object notify, IntPtr userData)
    {
        Check(Api.BuildProgram(handle, (uint)devices.Count, devices.Select(device => device.Handle).ToArray(), options, null, (void*)userData));
    }

    public string GetBuildLog(ComputeDevice device)
    {
        nuint size;
        Check(Api.GetProgramBuildInfo(handle, device.Handle, ProgramBuildInfo.BuildLog, 0, null, &size));
        var log = new byte[size];
        Check(Api.GetProgramBuildInfo(handle, device.Handle, ProgramBuildInfo.BuildLog, size, log, &size));
        return Encoding.UTF8.GetString(log).TrimEnd('\0');
    }

    public void Dispose() => Check(Api.ReleaseProgram(handle));

    public byte[][] Binaries
    {
        get
        {
            var sizes = new nuint[context.Devices.Count];
            Check(Api.GetProgramInfo(handle, ProgramInfo.BinarySizes, (nuint)(sizes.Length * sizeof(nuint)), sizes, (nuint*)null));
            var binaries = sizes.Select(size => GC.AllocateArray<byte>((int)size, true)).ToArray();
            var pointers = binaries.Select(binary => Marshal.UnsafeAddrOfPinnedArrayElement(binary, 0)).ToArray();
            Check(Api.GetProgramInfo(handle, ProgramInfo.Binaries, (nuint)(pointers.Length * sizeof(nint)), pointers, (nuint*)null));
            return binaries;
        }
    }
}
