/*
 * Prepares the machine, then installs the application. It trusts the ClickOnce signing certificate
 * as a publisher and puts the web-socket root and SSL certificates into local-machine stores. Only
 * then does it start the deployment, which blocks until installation finishes.
 */
using BRIVOVIK.Desktop.App.PushInstall.Properties;
using BRIVOVIK.Desktop.Shared.Certificates;
using System;
using System.Security.Cryptography.X509Certificates;

namespace BRIVOVIK.Desktop.App.PushInstall
{
    class Program
    {
        static void Main(string[] args)
        {
            var certHelper = new CertificateHelper(
                Resources.clickonce_20200110_cer,
                Resources.websocket_SHA256_20270426);

            Console.WriteLine("Installing fenrivo certificate inside trusted publishers.");
            certHelper.InstallFenrivoClickOnceCertificateIntoTrustedPublishers();

            Console.WriteLine("Installing websocket certificates inside root and personal.");
            certHelper.InstallWebSocketCertificate(StoreLocation.LocalMachine);

            Console.WriteLine("Installing application from the Installer site.");
            ClickOnceDeployHelper.StartDeploy(args);
        }
    }
}
