/*
 * Compares the installed version, read from the first line of a text resource, with the latest
 * version read from a web response. If the remote version is newer, it offers to run an updater.
 * CheckForUpdate starts the check, and the yes/no box calls back into Update. On yes, Update shuts
 * the application down and then starts the updater from the root path.
 */
using System;
using System.Net;
using System.Diagnostics;
using System.IO;
using Microsoft.DirectX;
using ShipHo.UI;

namespace ShipHo.Util
{
    public class UpdateCheck
    {
        ShipHo mainApp;
        private Version currentVersion;

        public UpdateCheck(ShipHo sh)
        {
            mainApp = sh;
        }

        /// <summary>
        /// Read once and cached; any read or parse failure leaves it null.
        /// </summary>
        private Version CurrentVersion
        {
            get 
            {
                try
                {
                    if (currentVersion == null)
                    {
                        StreamReader reader = Common.ResourceManager.DefaultManager.GetTextResource("version.stuff");

                        string currentVersionString = reader.ReadLine();
                        reader.Close();
                        currentVersion = new Version(currentVersionString);
                    }
                }
                catch { }

                return currentVersion;
            }
        }

        public void CheckForUpdate()
        {
            if (UpdateAvailable())
            {
                MessageBox.Show(MessageBoxType.YesNo, "An update for Ship Ho! is available. Do you wish\n" +
                    "to exit Ship Ho! and run the updater application?\n\n" +
                    "For more information visit http://www.gameupdates.example/shipho", new MessageBoxCallback(Update));
            }
        }

        private void Update(MessageBoxResult res)
        {
            if (res == MessageBoxResult.Yes)
            {

                mainApp.ShutDown();
                ProcessStartInfo info = new ProcessStartInfo(ShipHo.RootPath + "ShipHoUpdater.exe");
                info.UseShellExecute = true;
                Process.Start(info);

            }
        }

        private bool UpdateAvailable()
        {
            Version cv = CurrentVersion;

            try
            {

                WebRequest newReq = WebRequest.Create("http://www.gameupdates.example/shipho/LatestVersion.php");
                // Timeout is in milliseconds, so this call can block for up to five minutes.
                newReq.Timeout = 300000;
                WebResponse newResp = newReq.GetResponse();
                StreamReader read = new StreamReader(newResp.GetResponseStream());
                string latestString = read.ReadLine();
                read.Close();
                newResp.Close();

                Version latestVersion = new Version(latestString);
                // Version compares component by component, so 1.2.10 counts as newer than 1.2.9.
                if (latestVersion > cv)
                    return true;
            }
            catch
            { }

            // Network, read and parse failures all end here and report that no update is
            // available.
            return false;
        }

    }
}
