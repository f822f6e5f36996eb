/*
 * Shared base for update controllers. A factory picks the MSI controller or the generic one from
 * the config type, and the base supplies an asynchronous WebClient download plus the events that
 * report each result. Subclasses implement install and reinstall, and they may set
 * certificateValidation before calling the base download to control certificate checks on its
 * requests. Download results arrive later through the WebClient callbacks, not when
 * DownloadNewVersion returns.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using AutoUpdate.Zip;
using AutoUpdate.Msi;
using System.Net.Security;
using System.Security;

namespace AutoUpdate
{
    public abstract class UpdateApplicationController : IUpdateApplicationController
    {
        /// <summary>
        /// Config is read through the view on each access rather than cached, so each step uses
        /// whatever the view returns at that moment.
        /// </summary>
        protected readonly IAutoUpdateView view;
        protected string installFolder = string.Empty;
        /// <summary>
        /// ZipUpdateApplicationController assigns this just before the base download.
        /// MsiUpdateApplicationController does not assign it, so its WebClient requests get a null
        /// callback.
        /// </summary>
        protected RemoteCertificateValidationCallback certificateValidation;

        public UpdateApplicationController(IAutoUpdateView view)
        {
            this.view = view;
        }

        /// <summary>
        /// The MSI check comes first because an MsiAutoUpdateConfig is also an AutoUpdateConfig and
        /// would otherwise get the zip controller. A null view or a null Config yields null.
        /// </summary>
        public static UpdateApplicationController CreateController(IAutoUpdateView view)
        {
            if (view != null)
            {
                if (view.Config is MsiAutoUpdateConfig)
                {
                    return new MsiUpdateApplicationController(view);
                }

                if (view.Config != null)
                {
                    return new ZipUpdateApplicationController(view);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns silently on an invalid config, with no event. Only Config.Uri is used here, and
        /// SecondaryUri is not tried.
        /// </summary>
        public virtual void DownloadNewVersion()
        {
            if (!view.Config.IsValid())
                return;

            try
            {
                // This setting is process-wide: it limits every later ServicePointManager
                // connection to TLS 1.2, not only this download.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                var wc = new UpdateWebClient { CertificateValidation = certificateValidation };

                wc.DownloadProgressChanged += wc_DownloadProgressChanged;
                wc.DownloadFileCompleted += wc_DownloadFileCompleted;
                // DownloadFileAsync returns at once. A failure to start, such as a malformed Uri,
                // is caught below, while transfer errors arrive through wc_DownloadFileCompleted.
                wc.DownloadFileAsync(new Uri(view.Config.Uri), view.Config.FileName);
            }
            catch (Exception e)
            {
                RaiseDownloadFailedEvent(new UpdateApplicationErrorEventArgs(e));
            }
        }

        protected virtual void wc_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            RaiseDownloadProgressEvent(new UpdateApplicationEventArgs($"Download progress {e.ProgressPercentage}% "));
        }

        protected virtual void wc_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // The error is checked first, so a failed transfer never also raises DownloadSuccess.
            if (e.Error != null)
            {
                RaiseDownloadFailedEvent(new UpdateApplicationErrorEventArgs(e.Error));
                return;
            }

            RaiseDownloadCompletedEvent(new UpdateApplicationEventArgs($"File {view.Config.FileName} successfully downloaded from {view.Config.Uri}"));
        }

        public abstract void UninstallAndInstall();

        public abstract int InstallNewVersion();

        public event EventHandler<UpdateApplicationEventArgs> DownloadProgress;
        public event EventHandler<UpdateApplicationEventArgs> DownloadSuccess;
        public event EventHandler<UpdateApplicationErrorEventArgs> DownloadFailed;
        public event EventHandler<UpdateApplicationEventArgs> UpdateSuccess;
        public event EventHandler<UpdateApplicationErrorEventArgs> UpdateFailed;
        public event EventHandler<UpdateApplicationEventArgs> RollbackSuccess;
        public event EventHandler<UpdateApplicationErrorEventArgs> RollbackFailed;
        /// <summary>
        /// Each Raise method calls the subscribers synchronously on the calling thread and does
        /// nothing when there are none.
        /// </summary>
        protected void RaiseDownloadProgressEvent(UpdateApplicationEventArgs e)
        {
            if (DownloadProgress != null)
            {
                this.DownloadProgress(this, e);
            }
        }
        protected void RaiseDownloadCompletedEvent(UpdateApplicationEventArgs e)
        {
            if (DownloadSuccess != null)
            {
                this.DownloadSuccess(this, e);
            }
        }
        protected void RaiseDownloadFailedEvent(UpdateApplicationErrorEventArgs e)
        {
            if (DownloadFailed != null)
            {
                this.DownloadFailed(this, e);
            }
        }
        protected void RaiseUpdateSuccessEvent(UpdateApplicationEventArgs e)
        {
            if (UpdateSuccess != null)
            {
                this.UpdateSuccess(this, e);
            }
        }
        protected void RaiseRollBackSuccessEvent(UpdateApplicationEventArgs e)
        {
            if (RollbackSuccess != null)
            {
                this.RollbackSuccess(this, e);
            }
        }
        protected void RaiseUpdateFailedEvent(UpdateApplicationErrorEventArgs e)
        {
            if (UpdateFailed != null)
            {
                this.UpdateFailed(this, e);
            }
        }
        protected void RaiseRollBackFailedEvent(UpdateApplicationErrorEventArgs e)
        {
            if (RollbackFailed != null)
            {
                this.RollbackFailed(this, e);
            }
        }

        /// <summary>
        /// Checks the server certificate of its own requests only, with the controller's check.
        /// </summary>
        private class UpdateWebClient : WebClient
        {
            public RemoteCertificateValidationCallback CertificateValidation;

            protected override WebRequest GetWebRequest(Uri address)
            {
                var request = base.GetWebRequest(address);
                var httpRequest = request as HttpWebRequest;
                // Only HTTP(S) requests get the callback; other WebRequest kinds are returned
                // unchanged.
                if (httpRequest != null)
                    httpRequest.ServerCertificateValidationCallback = CertificateValidation;
                return request;
            }
        }
    }
}
