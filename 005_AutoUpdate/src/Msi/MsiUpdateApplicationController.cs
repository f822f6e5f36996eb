/*
 * Handles MSI packages: it downloads the installer, uninstalls the installed product and installs
 * the new package, and reinstalls a backup of the old package if the new install fails. Downloads
 * use the base WebClient path unless the config names an HTTP Method; in that case a blocking
 * HttpWebRequest is made, which falls back to SecondaryUri when the primary request throws a
 * WebException. Install steps run msiexec.exe silently through ExecuteProcess, and failures are
 * reported through the base class events. The download must have finished writing FileName before
 * UninstallAndInstall runs, because installing reads that path.
 */
namespace AutoUpdate.Msi
{
    using AutoUpdate.Enumerations;
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Net;
    using System.Net.Security;
    using System.Text;
    using WindowsInstaller;

    public class MsiUpdateApplicationController : UpdateApplicationController
    {
        public MsiUpdateApplicationController(IAutoUpdateView view)
            : base(view)
        {
        }

        public override void DownloadNewVersion()
        {
            // Without a Method, the download uses the base class's asynchronous WebClient path,
            // which checks IsValid first. The branch below does not call IsValid and finishes
            // before it returns.
            if (string.IsNullOrEmpty(view.Config.Method))
            {
                base.DownloadNewVersion();
                return;
            }

            Stream stream = null;
            // The response is copied in chunks of up to 10000 bytes.
            var bytesToRead = 10000;
            var buffer = new Byte[bytesToRead];
            try
            {
                try
                {
                    stream = GetResponseStream(view.Config.Uri);
                }
                catch (WebException primaryUriException)
                {
                    if (string.IsNullOrEmpty(view.Config.SecondaryUri))
                    {
                        RaiseDownloadFailedEvent(new UpdateApplicationErrorEventArgs(primaryUriException));
                        return;
                    }

                    try
                    {
                        stream = GetResponseStream(view.Config.SecondaryUri);
                    }
                    catch (Exception secondaryUriException)
                    {
                        RaiseDownloadFailedEvent(new UpdateApplicationErrorEventArgs(secondaryUriException));
                        return;
                    }
                }

                // FileMode.Create truncates any existing file, so an earlier partial download is
                // overwritten.
                using (Stream localStream = File.Open(view.Config.FileName, FileMode.Create))
                {
                    var numBytesRead = 0;
                    // The loop stops when Read returns 0 at the end of the stream, and that last
                    // pass writes nothing.
                    do
                    {
                        numBytesRead = stream.Read(buffer, 0, bytesToRead);
                        localStream.Write(buffer, 0, numBytesRead);
                        localStream.Flush();

                    }
                    while (numBytesRead > 0);
                    localStream.Flush();
                }

                RaiseDownloadCompletedEvent(new UpdateApplicationEventArgs($"File {view.Config.FileName} successfully downloaded from {view.Config.Uri}"));
            }
            catch (Exception e)
            {
                RaiseDownloadFailedEvent(new UpdateApplicationErrorEventArgs(e));
            }
            finally
            {
                // After the early returns the stream is still null, so only an opened response
                // stream is closed here.
                if (stream != null)
                    stream.Close();
            }
        }

        /// <summary>
        /// Sends one request with the configured Method and returns the response body stream, which
        /// the caller closes. The certificate callback applies to this request only: it accepts any
        /// certificate while IsDebugEnvironment is true, and otherwise only a certificate with no
        /// SSL policy errors.
        /// </summary>
        private Stream GetResponseStream(string uri)
        {
            var request = (HttpWebRequest)HttpWebRequest.Create(uri);
            request.ContentType = "application/octet-stream";
            request.Method = view.Config.Method;
            request.ServerCertificateValidationCallback = (s, certificate, chain, sslPolicyErrors) =>
            {
                return view.Config.IsDebugEnvironment || sslPolicyErrors == SslPolicyErrors.None;
            };

            // With Data set, the body is that text encoded as UTF-8 and sent as JSON.
            // ContentLength counts bytes, not characters: a Data of "ü" sets it to 2. The body is
            // written and closed before GetResponse sends the request.
            if (!string.IsNullOrEmpty(view.Config.Data))
            {
                var bytes = Encoding.UTF8.GetBytes(view.Config.Data);
                request.ContentType = "application/json";
                request.ContentLength = bytes.Length;

                var requestStream = request.GetRequestStream();
                requestStream.Write(bytes, 0, bytes.Length);
                requestStream.Close();
            }

            // GetResponse throws WebException on connection failures and on non-success HTTP
            // status codes, and that exception is what DownloadNewVersion's fallback catches.
            var response = (HttpWebResponse)request.GetResponse();

            return response.GetResponseStream();
        }

        /// <summary>
        /// Replaces the installed product in three stages: back up the cached package and uninstall
        /// the product, install FileName, and if that install fails, reinstall the backup. An
        /// invalid config or a config that isn't an MsiAutoUpdateConfig returns with no event.
        /// </summary>
        public override void UninstallAndInstall()
        {
            if (!view.Config.IsValid())
                return;

            try
            {
                var config = view.Config as MsiAutoUpdateConfig;
                if (config == null)
                    return;

                if (config.FileName != null)
                {
                    var ret = Constants.ERROR_SUCCESS;
                    string localPackagePath = string.Empty;
                    string backupMsi = string.Empty;

                    bool isUpdate = false;

                    // The uninstall runs only when the mode is not Install and a ProductCode is
                    // known. Otherwise ret stays ERROR_SUCCESS and the flow goes straight to a
                    // plain install.
                    if (config.InstallationType != InstallTypeEnum.Install && !string.IsNullOrEmpty(config.ProductCode))
                    {
                        // The installer object is created through COM by ProgID. If the ProgID
                        // can't be resolved, Activator receives null and throws, and the catch
                        // below reports UpdateFailed.
                        var winInstObj = Activator.CreateInstance(Type.GetTypeFromProgID("WindowsInstaller.Installer")) as WindowsInstaller.Installer;

                        // Install states at or above msiInstallStateLocal count as installed. An
                        // absent or advertised product skips the uninstall and is handled as a
                        // fresh install.
                        if (winInstObj.ProductState[config.ProductCode] >= MsiInstallState.msiInstallStateLocal)
                        {
                            isUpdate = true;
                            localPackagePath = winInstObj.ProductInfo[config.ProductCode, UpdateConstants.PRODUCTINFO_LOCALPACKAGE]; // This will give local msi path from where product has been installed

                            // eg: if the Msi file name is Moon_2.0.1.246.msi then the backup msi should be Moon_2.0.1.246.backup.msi.
                            backupMsi = Path.ChangeExtension(view.Config.FileName, UpdateConstants.BACKUP);

                            // Copying before the uninstall keeps a package to restore from;
                            // overwrite is on, so a backup left by an earlier run is replaced.
                            File.Copy(localPackagePath, backupMsi, true); //Copy the previous version msi to backupMsi
                            // For an uninstall the ProductCode takes the place of a path, so
                            // msiexec receives /x, the quoted code, /qn and the configured
                            // arguments.
                            ret = ExecuteMsiCommand(UpdateConstants.MSIEXEC_UNINSTALL, config.ProductCode, config.CommandLineParameters);
                        }
                    }

                    // Either of below case satisfies
                    // a) if it's Update and uninstalled successfully, then install the new version
                    // b) if it's an Install
                    if (ret == Constants.ERROR_SUCCESS)
                    {
                        // InstallNewVersion raises UpdateSuccess itself on success. On an
                        // exception it raises UpdateFailed and returns ERROR_INVALID_COMMAND, and
                        // this branch then raises UpdateFailed again.
                        ret = InstallNewVersion();
                        if (ret != Constants.ERROR_SUCCESS)
                        {
                            RaiseUpdateFailedEvent(new UpdateApplicationErrorEventArgs(new WarningException($"Updating version {config.Version} failed with error code {ret}")));

                            // Rollback runs only when an uninstall actually happened, which means
                            // an old version existed to restore.
                            if (isUpdate && !string.IsNullOrEmpty(config.ProductCode))
                            {
                                if (!string.IsNullOrEmpty(backupMsi) && File.Exists(backupMsi))
                                {
                                    ret = ExecuteMsiCommand(UpdateConstants.MSIEXEC_INSTALL, backupMsi, config.CommandLineParameters);
                                    if (ret == Constants.ERROR_SUCCESS && !string.IsNullOrEmpty(config.ProductCode))
                                    {
                                        RaiseRollBackSuccessEvent(new UpdateApplicationEventArgs($"Rollback succeded. Update {view.Config.Version} failed!"));
                                    }
                                    else
                                    {
                                        RaiseRollBackFailedEvent(new UpdateApplicationErrorEventArgs(new WarningException($"Rollback for product {config.ProductCode} failed with error code {ret}")));
                                    }
                                }
                                else
                                {
                                    RaiseRollBackFailedEvent(new UpdateApplicationErrorEventArgs(new FileNotFoundException($"Rollback msi not found for {config.ProductCode}")));
                                }
                            }
                        }
                    }
                    else
                    {
                        // After a failed uninstall the new package is not installed and no
                        // rollback is attempted.
                        RaiseUpdateFailedEvent(new UpdateApplicationErrorEventArgs(new WarningException($"Uninstalling old version failed with error code {ret}")));
                    }   
                }
            }
            catch (Exception e)
            {
                // Exceptions from COM creation, from reading product info or from the backup copy
                // end up here as UpdateFailed.
                RaiseUpdateFailedEvent(new UpdateApplicationErrorEventArgs(e));
            }
        }

        /// <summary>
        /// Runs msiexec /i on the downloaded FileName and returns its exit code. An invalid config
        /// returns ERROR_INVALID_COMMAND with no event. A non-zero exit code is returned without an
        /// event, so the caller decides what to report.
        /// </summary>
        public override int InstallNewVersion()
        {
            var ret = Constants.ERROR_INVALID_COMMAND;
            if (!view.Config.IsValid())
                return ret;

            try
            {
                ret = ExecuteMsiCommand(UpdateConstants.MSIEXEC_INSTALL, view.Config.FileName, view.Config.CommandLineParameters);
                if (ret == Constants.ERROR_SUCCESS)
                    RaiseUpdateSuccessEvent(new UpdateApplicationEventArgs($"Update successful on {view.Config.Version}"));
            }
            catch (Exception e)
            {
                RaiseUpdateFailedEvent(new UpdateApplicationErrorEventArgs(e));
                ret = Constants.ERROR_INVALID_COMMAND;
            }

            return ret;
        }

        /// <summary>
        /// Builds the msiexec argument string. For /i or /x the target is quoted and /qn is added,
        /// e.g. "/i", "app.msi", "ALLUSERS=1" gives /i "app.msi" /qn ALLUSERS=1. Any other command
        /// leaves the unquoted target followed by the extra arguments, with no switch.
        /// </summary>
        private int ExecuteMsiCommand(string msiCommand, string msiPath, string commandLineArgs)
        {
            string cmdLineArgs = $"{msiPath} {commandLineArgs}";
            switch (msiCommand)
            {
                case UpdateConstants.MSIEXEC_INSTALL:
                    cmdLineArgs = $"{UpdateConstants.MSIEXEC_INSTALL} \"{msiPath}\" {UpdateConstants.MSIEXEC_SILENT} {commandLineArgs}";
                    break;
                case UpdateConstants.MSIEXEC_UNINSTALL:
                    cmdLineArgs = $"{UpdateConstants.MSIEXEC_UNINSTALL} \"{msiPath}\" {UpdateConstants.MSIEXEC_SILENT} {commandLineArgs}";
                    break;
            }
            return ExecuteProcess.StartProcess(UpdateConstants.MSIEXEC_FILENAME, cmdLineArgs);

        }
    }
}
