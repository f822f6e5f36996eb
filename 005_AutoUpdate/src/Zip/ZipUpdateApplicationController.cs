/*
 * Controller chosen for configs that are not MSI configs. It downloads through the base WebClient
 * path with a per-request certificate check that passes when IsDebugEnvironment is set or when the
 * certificate has no policy errors. Its install step returns ERROR_SUCCESS, and its reinstall step
 * returns at once.
 */
using System.Net;
using System.Net.Security;

namespace AutoUpdate.Zip
{
    public class ZipUpdateApplicationController : UpdateApplicationController
    {
        public ZipUpdateApplicationController(IAutoUpdateView view) : base(view)
        {
        }

        public override void DownloadNewVersion()
        {
            // The callback reads view.Config on each handshake, so the current IsDebugEnvironment
            // value applies.
            certificateValidation = (s, certificate, chain, sslPolicyErrors) =>
            {
                return view.Config.IsDebugEnvironment || sslPolicyErrors == SslPolicyErrors.None;
            };

            base.DownloadNewVersion();
        }

        public override int InstallNewVersion()
        {
            return Constants.ERROR_SUCCESS;
        }

        public override void UninstallAndInstall()
        {
            return;
        }
    }
}
