/*
 * A console harness that links an Entry to a simulated UI through two connected in-process
 * connection ends. Typed lines drive the Entry: "ac" and "battery" set the power line, "notebook"
 * and "tablet" set the slate value, "unlock" unlocks, and "set" sends a mode request. Whatever the
 * UI end receives is decrypted and printed.
 */
using MIRIVO.Bg.BackgroundBasic;
using MIRIVO.Bg.EdnaModule;
using MIRIVO.Cross.CommonLib;
using MIRIVO.Cross.SystemControl;
using Microsoft.Win32;
using System;
using System.Security.Cryptography;
using System.Windows.Forms;
using Windows.ApplicationModel.AppService;

public static class Program
{
    public static void Main()
    {
        // A single 2048-bit key pair covers both directions: senders encrypt with the public XML
        // half and receivers decrypt with the private half, and BgConnection is given both halves.
        var rsa = new RSACryptoServiceProvider(2048);
        var moduleEnd = new AppServiceConnection();
        var uiEnd = new AppServiceConnection();
        // Once linked, a message sent on one end raises RequestReceived on the other.
        AppServiceConnection.Connect(moduleEnd, uiEnd);
        uiEnd.RequestReceived += (sender, args) => Console.WriteLine($"UI received {CryptographyHelper.DecryptCommand(args.Request.Message, rsa.ToXmlString(true))}");
        var entry = new Entry(new BgConnection(moduleEnd, rsa.ToXmlString(false), rsa.ToXmlString(true)));
        // The loop ends on "quit" or end of input, and any other line is ignored.
        for (var line = Console.ReadLine(); line != null && line != "quit"; line = Console.ReadLine())
        {
            if (line == "ac" || line == "battery")
            {
                SystemInformation.PowerStatus.PowerLineStatus = line == "ac" ? PowerLineStatus.Online : PowerLineStatus.Offline;
                entry.PowerStatusChanged();
            }
            else if (line == "notebook" || line == "tablet")
            {
                // Entry is not called here; the change reaches it only through
                // NotebookShapeObserver's one-second polling. A value of 0 reads as tablet and 1
                // as notebook.
                Registry.SetValue(NotebookShapeObserver.ShapeKey, "ConvertibleSlateMode", line == "tablet" ? 0 : 1);
            }
            else if (line == "unlock")
            {
                entry.UserUnlock();
            }
            else if (line == "set")
            {
                // The empty parameter still gets encrypted. Wait blocks until the request has been
                // handed to the module end's handlers.
                uiEnd.SendMessageAsync(CryptographyHelper.EncryptCommand("EdnaSystemControl.SetModeRequest", "", rsa.ToXmlString(false))).Wait();
            }
        }

        // Disposing the UI end raises ServiceClosed on the module end.
        uiEnd.Dispose();
    }
}
