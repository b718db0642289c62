// Stand-ins for Windows only APIs: the Windows Runtime, WMI with the BIOS behind it, Windows Forms.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Foundation.Collections
{
    public class ValueSet : Dictionary<string, object> { }
}

namespace Windows.ApplicationModel.AppService
{
    public enum AppServiceConnectionStatus { AppServiceUnavailable = 3 }

    public class AppServiceResponse { }

    public class AppServiceRequest { public ValueSet Message { get; set; } }

    public class AppServiceRequestReceivedEventArgs { public AppServiceRequest Request { get; set; } }

    public class AppServiceConnection : IDisposable
    {
        private AppServiceConnection _other;

        public event TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived;
        public event TypedEventHandler<AppServiceConnection, object> ServiceClosed;

        /// <summary>
        /// This pairing has no counterpart in Windows, where a connection is opened to a named app
        /// service.
        /// </summary>
        public static void Connect(AppServiceConnection one, AppServiceConnection other) => (one._other, other._other) = (other, one);

        public Task<AppServiceResponse> SendMessageAsync(ValueSet message) => Task.Run(() =>
        {
            _other.RequestReceived?.Invoke(_other, new AppServiceRequestReceivedEventArgs { Request = new AppServiceRequest { Message = message } });
            return new AppServiceResponse();
        });

        public void Dispose() => _other.ServiceClosed?.Invoke(_other, null);
    }

    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<T> AsTask<T>(this Task<T> task) => task;
    }
}

namespace Windows.Storage
{
    public class StorageFolder { public string Path { get; set; } }

    public class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        public StorageFolder LocalFolder { get; } = new StorageFolder
        {
            Path = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Edna")).FullName,
        };

        public event TypedEventHandler<ApplicationData, object> DataChanged;

        public void SignalDataChanged() => DataChanged?.Invoke(this, null);
    }
}

namespace System.Management
{
    public class ManagementObject : IDisposable
    {
        public ManagementObject(string path) { }

        public static object[] LastArgs { get; set; }

        public object InvokeMethod(string methodName, object[] args)
        {
            // Unlike WMI, this stub ignores the path, records the arguments for tests, and always
            // returns 0.
            LastArgs = args;
            Console.WriteLine($"BIOS {methodName}: {args[0]:X2} {args[1]:X2} {BitConverter.ToString((byte[])args[2]).Replace('-', ' ')}");
            return 0u;
        }

        public void Dispose() { }
    }
}

namespace System.Windows.Forms
{
    public enum PowerLineStatus { Offline = 0, Online = 1, Unknown = 255 }

    /// <summary>
    /// In Windows Forms PowerLineStatus is read-only and reflects the hardware, whereas this stub
    /// lets callers set it.
    /// </summary>
    public class PowerStatus { public PowerLineStatus PowerLineStatus { get; set; } = PowerLineStatus.Unknown; }

    public static class SystemInformation
    {
        public static PowerStatus PowerStatus { get; } = new PowerStatus();
    }
}
