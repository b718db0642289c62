/*
 * Keeps a firmware mode in step with the device's shape and power source: at construction, on
 * shape or power changes, at user unlock and on a set-mode request, LoadSettingAndSetToBios reads
 * the current shape and power line status, picks a mode from per-shape stored settings, and writes
 * it through a WMI call. It also records in system-control storage whether power saver mode was
 * chosen. Shape and power changes then push an encrypted summary to the UI over the app service
 * connection. NotifyUI reads the shape and power fields that LoadSettingAndSetToBios caches, so it
 * is always called after it.
 */
using MIRIVO.Bg.BackgroundBasic;
using MIRIVO.Bg.CommonHelper;
using MIRIVO.Bg.CommonLib;
using MIRIVO.Cross.CommonLib;
using MIRIVO.Cross.CommonLib.AppData;
using MIRIVO.Cross.CommonLib.SysInfoHsaClient.Wmi;
using MIRIVO.Cross.Logging;
using MIRIVO.Cross.SystemControl;
using MIRIVO.Cross.SystemControl.DptfWithPowerSaver;
using MIRIVO.Cross.SystemControl.Edna;
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Windows.ApplicationModel.AppService;
using Windows.Storage;
using PowerStatus = MIRIVO.Cross.SystemControl.Edna.PowerStatus;

namespace MIRIVO.Bg.EdnaModule
{
    public class Entry : BaseEntry, IBackgroundAppService
    {
        private readonly IWmiFunctionsInterface _wmi;
        /// <summary>
        /// Cached by LoadSettingAndSetToBios under the lock; NotifyUI reads _powerLineStatus
        /// instead of querying again.
        /// </summary>
        private NotebookShape _notebookShape = NotebookShape.Unknown;
        private PowerLineStatus _powerLineStatus = PowerLineStatus.Unknown;

        /// <summary>
        /// Handlers are registered before the first apply, so a shape change during startup also
        /// triggers a reapply.
        /// </summary>
        public Entry(object initObj) : base(initObj)
        {
            BgLoggingHelper.Log($"{ModuleInfo.ModuleName} loading");

            _wmi = new WmiFunctions();

            _connection.AddCloseConnectionHandler(ConnectionCloseHandler);
            _connection.AddRequestHandler(ReceivedRequestHandler);
            NotebookShapeObserver.ShapeChangedEventHandler += NotebookShapeChangedEventHandler;

            LoadSettingAndSetToBios();
            BgLoggingHelper.Log($"{ModuleInfo.ModuleName} loaded");
        }

        /// <summary>
        /// Reapplies first so that NotifyUI reports the freshly cached power status.
        /// </summary>
        private void NotebookShapeChangedEventHandler(object sender, NotebookShape shape)
        {
            BgLoggingHelper.Log($"{ModuleInfo.ModuleName} NotebookShapeChangedEventHandler start");
            LoadSettingAndSetToBios();
            NotifyUI();
            BgLoggingHelper.Log($"{ModuleInfo.ModuleName} NotebookShapeChangedEventHandler end");
        }

        /// <summary>
        /// Static with a count and maximum of one, so only one apply runs at a time across all
        /// Entry instances.
        /// </summary>
        private static readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Example: tablet on battery with TabletMode.IsPowerSaverModeInLastDC true gives
        /// PowerSaverMode; the same tablet on AC gives TabletMode.LastSelectedNonPowerSaverMode
        /// whatever the flag says.
        /// </summary>
        public void LoadSettingAndSetToBios()
        {
            BgLoggingHelper.Log($"{ModuleInfo.ModuleName} LoadSettingAndSetToBios start");
            var mode = DptfMode.BalanceMode;
            _lock.Wait();
            try
            {
                _notebookShape = GetShape();
                _powerLineStatus = SystemInformation.PowerStatus.PowerLineStatus;
                var storage = EdnaStorageDataHelper.GetStorageInfo();
                // Any shape other than Tablet, Unknown included, uses the notebook settings.
                var shapeMode = _notebookShape == NotebookShape.Tablet ? storage.TabletMode : storage.NotebookMode;
                if (_powerLineStatus == PowerLineStatus.Offline && shapeMode.IsPowerSaverModeInLastDC)
                {
                    mode = DptfMode.PowerSaverMode;
                }
                else
                {
                    mode = shapeMode.LastSelectedNonPowerSaverMode;
                }

                // The mode goes in the first byte of a four-byte payload; the other three bytes
                // stay zero.
                _wmi.BiosWmiCmd_Set(0x02, 0x4c, new byte[] { (byte)mode, 0, 0, 0 });

                var setting = SystemControlStorageDataHelper.GetStorageInfo();
                // isElpOn is true only when power saver mode was written.
                setting.isElpOn = mode == DptfMode.PowerSaverMode;
                SystemControlStorageDataHelper.SetStorageInfo(setting);
                // Raises the app data DataChanged event so other instances sharing this app data
                // can reload it.
                ApplicationData.Current.SignalDataChanged();
            }
            catch (Exception exception)
            {
                BgLoggingHelper.Log($"{ModuleInfo.ModuleName}.Entry.LoadSettingAndSetToBios error {exception.Message}", LoggingLevel.Error);
            }
            finally
            {
                // Released in finally so a failing WMI or storage call does not leave later
                // applies blocked.
                _lock.Release();
                BgLoggingHelper.Log($"{ModuleInfo.ModuleName} LoadSettingAndSetToBios end");
            }
        }

        /// <summary>
        /// Builds the mode for both shapes, not only the current one, using the same rule as
        /// LoadSettingAndSetToBios.
        /// </summary>
        private void NotifyUI()
        {
            try
            {
                var storage = EdnaStorageDataHelper.GetStorageInfo();
                var settings = new NotifyEdnaUiSettings
                {
                    PowerStatus = _powerLineStatus == PowerLineStatus.Offline ? PowerStatus.BatteryMode : PowerStatus.PowerMode,
                    NotebookShapeMode = _powerLineStatus == PowerLineStatus.Offline && storage.NotebookMode.IsPowerSaverModeInLastDC ? DptfMode.PowerSaverMode : storage.NotebookMode.LastSelectedNonPowerSaverMode,
                    TabletShapeMode = _powerLineStatus == PowerLineStatus.Offline && storage.TabletMode.IsPowerSaverModeInLastDC ? DptfMode.PowerSaverMode : storage.TabletMode.LastSelectedNonPowerSaverMode,
                };

                // The command name and the JSON settings are encrypted together with _publicKey.
                var message = CryptographyHelper.EncryptCommand("EdnaSystemControl.NotifyUiUpdate", JsonConvert.SerializeObject(settings), _publicKey);

                // Blocks until the send finishes; any failure is logged and not rethrown.
                _connection.AppServiceConnection.SendMessageAsync(message).AsTask().Wait();
            }
            catch (Exception exception)
            {
                BgLoggingHelper.Log($"{ModuleInfo.ModuleName}.Entry.NotifyUI error {exception.Message}", LoggingLevel.Error);
            }
        }

        /// <summary>
        /// Runs the async shape query on the thread pool and waits for it; a failure surfaces as an
        /// exception that the caller's catch logs.
        /// </summary>
        private NotebookShape GetShape()
        {
            var task = Task.Run(async () => await NotebookShapeObserver.GetShapeAsync());
            task.Wait();
            return task.Result;
        }

        public override void PowerStatusChanged()
        {
            BgLoggingHelper.Log($"{ModuleInfo.ModuleName} PowerStatusChanging");
            LoadSettingAndSetToBios();
            NotifyUI();
            BgLoggingHelper.Log($"{ModuleInfo.ModuleName} PowerStatusChanged");
        }

        /// <summary>
        /// Reapplies the stored mode but sends no UI notification.
        /// </summary>
        public override void UserUnlock()
        {
            BgLoggingHelper.Log($"{ModuleInfo.ModuleName} UserUnlocking");

            LoadSettingAndSetToBios();           

            BgLoggingHelper.Log($"{ModuleInfo.ModuleName} UserUnlocked");
        }

        /// <summary>
        /// Only records the status; the connection is not reopened here.
        /// </summary>
        public void ConnectionCloseHandler(AppServiceConnectionStatus status)
        {
            _connectionStatus = status;
        }       

        /// <summary>
        /// Decrypts with _privateKey and dispatches on the command key; unknown commands are
        /// ignored. A set-mode request reapplies from stored settings rather than from the message
        /// content, and no reply is sent.
        /// </summary>
        public async void ReceivedRequestHandler(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
            BgLoggingHelper.Log($"{ModuleInfo.ModuleName} ReceivedRequestHandler start");
            try
            {
                var result = CryptographyHelper.DecryptCommand(args.Request.Message, _privateKey);
                string mainCommand = result.Key;
                switch (mainCommand)
                {
                    case "EdnaSystemControl.SetModeRequest":
                        BgLoggingHelper.Log("Set Mode Start");
                        LoadSettingAndSetToBios();
                        BgLoggingHelper.Log("Set Mode End");
                        break;
                }
            }

            catch (Exception exception)
            {
                BgLoggingHelper.Log($"{ModuleInfo.ModuleName}.Entry.ReceivedRequestHandler error {exception.Message}", LoggingLevel.Error);
            }

            BgLoggingHelper.Log($"{ModuleInfo.ModuleName} ReceivedRequestHandler end");
        }
    }
}
