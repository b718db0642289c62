/*
 * Shared helpers. Command and parameter strings are RSA-encrypted into a ValueSet and decrypted
 * back. Settings types are stored as JSON in the app's local folder. A method is invoked on a BIOS
 * WMI object. The convertible slate registry value is polled for shape changes. The remaining
 * types hold the system-control and Edna mode settings.
 */
using MIRIVO.Cross.CommonLib.AppData;
using MIRIVO.Cross.SystemControl.DptfWithPowerSaver;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation.Collections;
using Windows.Storage;

namespace MIRIVO.Cross.CommonLib
{
    public static class CryptographyHelper
    {
        /// <summary>
        /// Each string is encrypted on its own with OAEP padding (the true argument), so each has
        /// to fit in one RSA block. For a 2048-bit key with OAEP-SHA1 that limit is 256 − 42 = 214
        /// UTF-8 bytes. The results are stored as Base64 text.
        /// </summary>
        public static ValueSet EncryptCommand(string command, string parameter, string publicKey)
        {
            var rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(publicKey);
            string Encrypt(string text) => Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(text), true));
            return new ValueSet { ["Command"] = Encrypt(command), ["Parameter"] = Encrypt(parameter) };
        }

        /// <summary>
        /// The key must include the private part. A value encrypted under a different public key
        /// throws CryptographicException.
        /// </summary>
        public static KeyValuePair<string, string> DecryptCommand(ValueSet message, string privateKey)
        {
            var rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(privateKey);
            string Decrypt(string key) => Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String((string)message[key]), true));
            return new KeyValuePair<string, string>(Decrypt("Command"), Decrypt("Parameter"));
        }
    }
}

namespace MIRIVO.Cross.CommonLib.AppData
{
    public class StorageDataHelper<T> where T : new()
    {
        /// <summary>
        /// Each type gets its own file, named after the type's simple name, so EdnaStorageData
        /// gives EdnaStorageData.json.
        /// </summary>
        private static string FilePath => Path.Combine(ApplicationData.Current.LocalFolder.Path, typeof(T).Name + ".json");

        /// <summary>
        /// A missing file yields a new T with default values and writes nothing. A file holding
        /// only JSON null yields null.
        /// </summary>
        public static T GetStorageInfo() => File.Exists(FilePath) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(FilePath)) : new T();

        /// <summary>
        /// This replaces the whole file and takes no lock.
        /// </summary>
        public static void SetStorageInfo(T info) => File.WriteAllText(FilePath, JsonConvert.SerializeObject(info));
    }
}

namespace MIRIVO.Cross.CommonLib.SysInfoHsaClient.Wmi
{
    public interface IWmiFunctionsInterface { uint BiosWmiCmd_Set(byte function, byte command, byte[] data); }

    public class WmiFunctions : IWmiFunctionsInterface
    {
        public uint BiosWmiCmd_Set(byte function, byte command, byte[] data)
        {
            // A new WMI object is bound on every call and disposed once the call returns.
            using (var bios = new ManagementObject(@"root\WMI:BiosWmi.InstanceName='ACPI\PNP0C14\0_0'"))
            {
                // The result is unboxed as uint, so a return value of any other type throws
                // InvalidCastException.
                return (uint)bios.InvokeMethod("BiosWmiCmd_Set", new object[] { function, command, data });
            }
        }
    }
}

namespace MIRIVO.Cross.SystemControl
{
    public enum NotebookShape { Unknown, Notebook, Tablet }

    // Windows raises no event for this value, so it is polled.
    public static class NotebookShapeObserver
    {
        public const string ShapeKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\PriorityControl";
        /// <summary>
        /// Static initializers run in textual order, so this field is read before the timer exists.
        /// Changes are reported relative to this value, and the starting state raises no event.
        /// Reading the const ShapeKey does not run these initializers.
        /// </summary>
        private static NotebookShape _shape = ReadShape();
        /// <summary>
        /// The first tick comes after 1000 ms and then one every 1000 ms on a pool thread, so a
        /// change that is undone within a second can go unreported. The event receives a null
        /// sender along with the new shape.
        /// </summary>
        private static readonly Timer _timer = new Timer(_ =>
        {
            var shape = ReadShape();
            if (shape != _shape)
            {
                ShapeChangedEventHandler?.Invoke(null, _shape = shape);
            }
        }, null, 1000, 1000);

        public static event EventHandler<NotebookShape> ShapeChangedEventHandler;

        /// <summary>
        /// This reads the registry every time instead of returning the cached _shape.
        /// </summary>
        public static Task<NotebookShape> GetShapeAsync() => Task.FromResult(ReadShape());

        /// <summary>
        /// A value of 0 gives Tablet and any other integer gives Notebook. A missing key or value,
        /// or a value that is not a DWORD, gives Unknown.
        /// </summary>
        private static NotebookShape ReadShape() => Registry.GetValue(ShapeKey, "ConvertibleSlateMode", null) is int slate
            ? slate == 0 ? NotebookShape.Tablet : NotebookShape.Notebook
            : NotebookShape.Unknown;
    }

    public class SystemControlStorageData { public bool isElpOn; }

    public class SystemControlStorageDataHelper : StorageDataHelper<SystemControlStorageData> { }
}

namespace MIRIVO.Cross.SystemControl.DptfWithPowerSaver
{
    public enum DptfMode { BalanceMode, PowerSaverMode }
}

namespace MIRIVO.Cross.SystemControl.Edna
{
    public enum PowerStatus { PowerMode, BatteryMode }

    public class EdnaModeData { public DptfMode LastSelectedNonPowerSaverMode; public bool IsPowerSaverModeInLastDC; }

    public class EdnaStorageData
    {
        /// <summary>
        /// Both fields start initialized, so a stored file that lacks one of them keeps the
        /// defaults for it. The test file, for example, omits TabletMode.
        /// </summary>
        public EdnaModeData NotebookMode = new EdnaModeData();
        public EdnaModeData TabletMode = new EdnaModeData();
    }

    public class EdnaStorageDataHelper : StorageDataHelper<EdnaStorageData> { }

    public class NotifyEdnaUiSettings
    {
        /// <summary>
        /// By default Newtonsoft writes these enums as numbers, in field order, and that is the
        /// form the tests expect.
        /// </summary>
        public PowerStatus PowerStatus;
        public DptfMode NotebookShapeMode;
        public DptfMode TabletShapeMode;
    }
}
