/*
 * Supplies what a background entry is built on. BgConnection bundles an app-service connection
 * with an RSA key pair in XML form. BaseEntry unpacks that bundle into protected fields and offers
 * empty power and unlock hooks for derived entries to override. A console logger and a
 * logging-level enum complete the file.
 */
using MIRIVO.Cross.Logging;
using System;
using Windows.ApplicationModel.AppService;
using Windows.Foundation;

namespace MIRIVO.Bg.BackgroundBasic
{
    public class BgConnection
    {
        public BgConnection(AppServiceConnection appServiceConnection, string publicKey, string privateKey)
        {
            (AppServiceConnection, PublicKey, PrivateKey) = (appServiceConnection, publicKey, privateKey);
        }

        public AppServiceConnection AppServiceConnection { get; }
        public string PublicKey { get; }
        public string PrivateKey { get; }

        public void AddRequestHandler(TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> handler) => AppServiceConnection.RequestReceived += handler;

        /// <summary>
        /// The reason for closing is dropped, so every close reaches the handler as
        /// AppServiceUnavailable. Each call adds one more subscription.
        /// </summary>
        public void AddCloseConnectionHandler(Action<AppServiceConnectionStatus> handler) => AppServiceConnection.ServiceClosed += (sender, args) => handler(AppServiceConnectionStatus.AppServiceUnavailable);
    }

    public abstract class BaseEntry
    {
        protected readonly BgConnection _connection;
        protected readonly string _publicKey;
        protected readonly string _privateKey;
        /// <summary>
        /// The base class never assigns this, so it stays at the enum's default of 0 until a
        /// derived entry sets it.
        /// </summary>
        protected AppServiceConnectionStatus _connectionStatus;

        /// <summary>
        /// initObj must be a BgConnection. Any other type makes the cast throw
        /// InvalidCastException, and null fails when PublicKey is read.
        /// </summary>
        protected BaseEntry(object initObj)
        {
            _connection = (BgConnection)initObj;
            _publicKey = _connection.PublicKey;
            _privateKey = _connection.PrivateKey;
        }

        /// <summary>
        /// These are empty hooks, so a derived entry overrides only the events it handles.
        /// </summary>
        public virtual void PowerStatusChanged() { }

        public virtual void UserUnlock() { }
    }
}

namespace MIRIVO.Bg.CommonLib
{
    public interface IBackgroundAppService { void PowerStatusChanged(); void UserUnlock(); }
}

namespace MIRIVO.Bg.CommonHelper
{
    public static class BgLoggingHelper
    {
        /// <summary>
        /// The "T" format is the current culture's long time pattern, so the output carries no
        /// date.
        /// </summary>
        public static void Log(string message, LoggingLevel level = LoggingLevel.Info) => Console.WriteLine($"{DateTime.Now:T} [{level}] {message}");
    }
}

namespace MIRIVO.Cross.Logging
{
    public enum LoggingLevel { Info, Error }
}
