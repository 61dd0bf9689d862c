// Replaces the LibUsbDotNet NuGet package (not served by any registry here) for 023's
// UsbDirectPrinterAdapter: only the members that adapter calls, working over the system's
// libusb-1.0 (Debian: libusb-1.0-0) through P/Invoke. Written from the adapter's calls.
using System.Reflection;
using System.Runtime.InteropServices;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    /// <summary>libusb return codes (libusb_error).</summary>
    public enum Error
    {
        /// <summary>
        /// This enum names only these six libusb codes, whereas LibUsbDotNet's Error also names the
        /// other libusb_error values (Io, InvalidParam, Overflow, Pipe, Interrupted, NoMem,
        /// NotSupported, Other); any other code cast from libusb here has no name.
        /// </summary>
        Success = 0,
        Access = -3,
        NoDevice = -4,
        NotFound = -5,
        Busy = -6,
        Timeout = -7,
    }

    public sealed class UsbException : Exception
    {
        public UsbException(Error errorCode) : base($"libusb error {errorCode}") => ErrorCode = errorCode;

        public Error ErrorCode { get; }
    }

    /// <summary>Writes to one OUT endpoint of an open device.</summary>
    public sealed class UsbEndpointWriter
    {
        private readonly LibUsb.UsbDevice _device;
        private readonly byte _endpoint;

        internal UsbEndpointWriter(LibUsb.UsbDevice device, byte endpoint)
        {
            _device = device;
            _endpoint = endpoint;
        }

        /// <summary>
        /// One bulk transfer of the whole buffer (libusb splits it into packets); returns the
        /// libusb result and the bytes actually transferred, also when the transfer failed.
        /// </summary>
        public Task<(Error Error, int TransferLength)> WriteAsync(ReadOnlyMemory<byte> data, int timeout)
        {
            var buffer = data.ToArray();
            return Task.Run(() =>
            {
                var handle = _device.Handle;
                if (handle == IntPtr.Zero)
                    throw new ObjectDisposedException(nameof(UsbEndpointWriter));
                var rc = Native.libusb_bulk_transfer(handle, _endpoint, buffer, buffer.Length, out var transferred, (uint)Math.Max(0, timeout));
                return ((Error)rc, transferred);
            });
        }
    }

    internal static class Native
    {
        private const string Lib = "libusb-1.0";

        static Native() => NativeLibrary.SetDllImportResolver(typeof(Native).Assembly, Resolve);

        // Debian's runtime package holds only libusb-1.0.so.0 (the bare .so comes with -dev).
        private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? path)
        {
            if (name != Lib) return IntPtr.Zero;
            foreach (var candidate in new[] { "libusb-1.0.so.0", "libusb-1.0.0.dylib", "libusb-1.0" })
                if (NativeLibrary.TryLoad(candidate, assembly, path, out var handle)) return handle;
            return IntPtr.Zero;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct DeviceDescriptor
        {
            public byte bLength, bDescriptorType;
            public ushort bcdUSB;
            public byte bDeviceClass, bDeviceSubClass, bDeviceProtocol, bMaxPacketSize0;
            public ushort idVendor, idProduct, bcdDevice;
            public byte iManufacturer, iProduct, iSerialNumber, bNumConfigurations;
        }

        [DllImport(Lib)] internal static extern int libusb_init(out IntPtr ctx);
        [DllImport(Lib)] internal static extern void libusb_exit(IntPtr ctx);
        [DllImport(Lib)] internal static extern nint libusb_get_device_list(IntPtr ctx, out IntPtr list);
        [DllImport(Lib)] internal static extern void libusb_free_device_list(IntPtr list, int unrefDevices);
        [DllImport(Lib)] internal static extern int libusb_get_device_descriptor(IntPtr dev, out DeviceDescriptor desc);
        [DllImport(Lib)] internal static extern IntPtr libusb_ref_device(IntPtr dev);
        [DllImport(Lib)] internal static extern void libusb_unref_device(IntPtr dev);
        [DllImport(Lib)] internal static extern int libusb_open(IntPtr dev, out IntPtr handle);
        [DllImport(Lib)] internal static extern void libusb_close(IntPtr handle);
        [DllImport(Lib)] internal static extern int libusb_get_configuration(IntPtr handle, out int config);
        [DllImport(Lib)] internal static extern int libusb_set_configuration(IntPtr handle, int config);
        [DllImport(Lib)] internal static extern int libusb_set_auto_detach_kernel_driver(IntPtr handle, int enable);
        [DllImport(Lib)] internal static extern int libusb_claim_interface(IntPtr handle, int iface);
        [DllImport(Lib)] internal static extern int libusb_release_interface(IntPtr handle, int iface);
        [DllImport(Lib)] internal static extern int libusb_bulk_transfer(IntPtr handle, byte endpoint, byte[] data, int length, out int transferred, uint timeout);

        internal static void Check(int rc)
        {
            if (rc < 0) throw new UsbException((Error)rc);
        }
    }
}

namespace LibUsbDotNet.Main
{
    public sealed class UsbDeviceFinder
    {
        public int Vid { get; set; }
        public int Pid { get; set; }
    }

    /// <summary>OUT endpoint address (1..15).</summary>
    public enum WriteEndpointID : byte
    {
    }

    public enum EndpointType
    {
        /// <summary>
        /// Only Bulk is defined here, while LibUsbDotNet's EndpointType also has Control,
        /// Isochronous and Interrupt.
        /// </summary>
        Bulk = 2,
    }
}

namespace LibUsbDotNet.LibUsb
{
    /// <summary>A libusb session; disposing it releases the devices it found.</summary>
    public sealed class UsbContext : IDisposable
    {
        private IntPtr _ctx;
        private readonly List<UsbDevice> _devices = [];

        public UsbContext() => Native.Check(Native.libusb_init(out _ctx));

        /// <summary>The first attached device with the finder's vendor and product id, or null.</summary>
        public IUsbDevice? Find(UsbDeviceFinder finder)
        {
            var count = (int)Native.libusb_get_device_list(_ctx, out var list);
            Native.Check(count);
            try
            {
                for (var i = 0; i < count; i++)
                {
                    var dev = Marshal.ReadIntPtr(list, i * IntPtr.Size);
                    if (Native.libusb_get_device_descriptor(dev, out var desc) < 0) continue;
                    if (desc.idVendor != finder.Vid || desc.idProduct != finder.Pid) continue;
                    var device = new UsbDevice(Native.libusb_ref_device(dev));
                    _devices.Add(device);
                    return device;
                }
                return null;
            }
            finally
            {
                Native.libusb_free_device_list(list, 1);
            }
        }

        public void Dispose()
        {
            if (_ctx == IntPtr.Zero) return;
            foreach (var device in _devices) device.Release();
            _devices.Clear();
            Native.libusb_exit(_ctx);
            _ctx = IntPtr.Zero;
        }
    }

    public interface IUsbDevice
    {
        bool IsOpen { get; }
        void Open();
        void SetConfiguration(int config);
        bool ClaimInterface(int interfaceID);
        UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID, EndpointType endpointType);
        void Close();
    }

    internal sealed class UsbDevice : IUsbDevice
    {
        private IntPtr _dev;
        private readonly List<int> _claimed = [];

        internal UsbDevice(IntPtr dev) => _dev = dev;

        internal IntPtr Handle { get; private set; }

        public bool IsOpen => Handle != IntPtr.Zero;

        public void Open()
        {
            if (IsOpen) return;
            Native.Check(Native.libusb_open(_dev, out var handle));
            Handle = handle;
            // Linux binds usblp to printers; libusb detaches it on claim and gives it back on release.
            Native.libusb_set_auto_detach_kernel_driver(handle, 1);
        }

        /// <summary>Left as is when the device already runs that configuration, since setting it
        /// again resets the device and fails while a kernel driver holds an interface.</summary>
        public void SetConfiguration(int config)
        {
            if (Native.libusb_get_configuration(Handle, out var current) == 0 && current == config) return;
            Native.Check(Native.libusb_set_configuration(Handle, config));
        }

        public bool ClaimInterface(int interfaceID)
        {
            if (Native.libusb_claim_interface(Handle, interfaceID) < 0) return false;
            _claimed.Add(interfaceID);
            return true;
        }

        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID, EndpointType endpointType)
            => new(this, (byte)writeEndpointID);

        public void Close()
        {
            if (!IsOpen) return;
            foreach (var iface in _claimed) Native.libusb_release_interface(Handle, iface);
            _claimed.Clear();
            Native.libusb_close(Handle);
            Handle = IntPtr.Zero;
        }

        internal void Release()
        {
            Close();
            if (_dev != IntPtr.Zero) Native.libusb_unref_device(_dev);
            _dev = IntPtr.Zero;
        }
    }
}
