/*
 * xUnit tests that drive a real Entry over stub connections. Assertions check the BIOS arguments
 * recorded by the WMI stub and the notifications the UI end decrypts. The static constructor
 * writes stored settings once per run. Each test then builds a fresh connection pair and a
 * ProbeEntry on battery power, which exposes the protected connection status.
 */
using MIRIVO.Bg.BackgroundBasic;
using MIRIVO.Bg.EdnaModule;
using MIRIVO.Cross.CommonLib;
using MIRIVO.Cross.SystemControl;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Windows.ApplicationModel.AppService;
using Windows.Storage;
using Xunit;

// One class: Entry's lock, the shape observer and the stand-ins are static.
public class EntryTests
{
    private static readonly RSA _rsa = new RSACryptoServiceProvider(2048);
    /// <summary>
    /// The flag is set by any DataChanged signal and never cleared.
    /// </summary>
    private static bool _dataChanged;
    private readonly AppServiceConnection _ui = new AppServiceConnection();
    private readonly List<string> _received = new List<string>();
    private readonly ProbeEntry _entry;

    /// <summary>
    /// XDG_DATA_HOME has to be set before ApplicationData.Current is first used, because the stub
    /// fixes LocalFolder when it is created.
    /// </summary>
    static EntryTests()
    {
        // Own settings: notebook mode 2, power saver on battery; tablet mode 0.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.GetTempPath());
        // Newtonsoft accepts these unquoted names. TabletMode is absent, so its stored mode is the
        // default of 0.
        File.WriteAllText(ApplicationData.Current.LocalFolder.Path + "/EdnaStorageData.json",
            "{NotebookMode:{LastSelectedNonPowerSaverMode:2,IsPowerSaverModeInLastDC:true}}");
        ApplicationData.Current.DataChanged += (sender, args) => _dataChanged = true;
        Shape(1);
    }

    public EntryTests()
    {
        // Battery is set before construction, because LoadAppliesStoredMode checks the BIOS call
        // made while the Entry is being built.
        Power(PowerLineStatus.Offline);
        var module = new AppServiceConnection();
        AppServiceConnection.Connect(module, _ui);
        _ui.RequestReceived += (sender, args) => _received.Add(CryptographyHelper.DecryptCommand(args.Request.Message, _rsa.ToXmlString(true)).ToString());
        _entry = new ProbeEntry(new BgConnection(module, _rsa.ToXmlString(false), _rsa.ToXmlString(true)));
    }

    private class ProbeEntry : Entry
    {
        public ProbeEntry(object initObj) : base(initObj) { }

        public AppServiceConnectionStatus Status => _connectionStatus;
    }

    /// <summary>
    /// This is the first data byte of the most recent BIOS call across every test.
    /// </summary>
    private static int Mode => ((byte[])ManagementObject.LastArgs[2])[0];

    private static void Shape(int slate) => Registry.SetValue(NotebookShapeObserver.ShapeKey, "ConvertibleSlateMode", slate);

    private static void Power(PowerLineStatus line) => SystemInformation.PowerStatus.PowerLineStatus = line;

    private void Send(string command, RSA rsa) => _ui.SendMessageAsync(CryptographyHelper.EncryptCommand(command, "", rsa.ToXmlString(false))).Wait();

    private void AssertNotified(int count, int power, int notebook, int mode)
    {
        // Notifications arrive on another thread, so the check polls for up to five seconds.
        Assert.True(SpinWait.SpinUntil(() => _received.Count == count, 5000));
        // KeyValuePair.ToString renders the pair as "[key, value]".
        Assert.Equal($"[EdnaSystemControl.NotifyUiUpdate, {{\"PowerStatus\":{power},\"NotebookShapeMode\":{notebook},\"TabletShapeMode\":0}}]", _received[count - 1]);
        Assert.Equal(mode, Mode);
    }

    [Fact]
    public void LoadAppliesStoredMode()
    {
        // On battery with power saver stored, construction is expected to send function 2, command
        // 0x4c and data 1,0,0,0.
        Assert.Equal(new object[] { (byte)2, (byte)0x4c, new byte[] { 1, 0, 0, 0 } }, ManagementObject.LastArgs);
        Assert.True(SystemControlStorageDataHelper.GetStorageInfo().isElpOn && _dataChanged);
    }

    [Fact]
    public void SetModeRequestAppliesStoredMode()
    {
        Power(PowerLineStatus.Online);
        Send("EdnaSystemControl.Other", _rsa);
        // This request is encrypted for a different key, and it is expected to leave mode 1 from
        // construction in place.
        Send("EdnaSystemControl.SetModeRequest", new RSACryptoServiceProvider());
        Assert.Equal(1, Mode);
        Send("EdnaSystemControl.SetModeRequest", _rsa);
        Assert.Equal(2, Mode);
        Assert.Empty(_received);
    }

    [Fact]
    public void PowerStatusChangedAppliesModeOfPowerLineAndNotifiesUi()
    {
        Power(PowerLineStatus.Online);
        _entry.PowerStatusChanged();
        // On AC power the expected values are power 0, notebook mode 2 from the stored file, and
        // BIOS mode 2. On battery they become power 1, notebook mode 1 and BIOS mode 1.
        AssertNotified(1, 0, 2, 2);
        Power(PowerLineStatus.Offline);
        _entry.PowerStatusChanged();
        AssertNotified(2, 1, 1, 1);
    }

    [Fact]
    public void ShapeChangeAppliesModeOfShapeAndNotifiesUi()
    {
        // Slate value 0 means tablet, so the stored tablet mode of 0 is expected within the
        // polling interval.
        Shape(0);
        AssertNotified(1, 1, 1, 0);
        Shape(1);
        AssertNotified(2, 1, 1, 1);
    }

    [Fact]
    public void UserUnlockAppliesStoredMode()
    {
        Power(PowerLineStatus.Online);
        _entry.UserUnlock();
        Assert.Equal(2, Mode);
    }

    [Fact]
    public void ClosedConnectionIsRecorded()
    {
        // Disposing the UI end raises ServiceClosed on the module end that the Entry subscribed
        // to.
        _ui.Dispose();
        Assert.Equal(AppServiceConnectionStatus.AppServiceUnavailable, _entry.Status);
    }
}
