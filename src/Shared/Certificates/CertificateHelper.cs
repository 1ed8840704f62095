/*
 * Installs and finds the certificates a local web-socket endpoint and a ClickOnce publisher use,
 * working on Windows certificate stores. The constructor keeps two raw blobs: one certificate for
 * Trusted Publishers, and a password-protected PFX that holds both a root and an SSL certificate.
 * InstallWebSocketCertificate splits the PFX by subject, adding the root to Root and the SSL
 * certificate to My. FindOrInstallWebSocketSslCertificate first removes SSL certificates issued by
 * older roots. It then returns a copy loaded from the PFX if either My store already has a current
 * one, and installs the certificates otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace BRIVOVIK.Desktop.Shared.Certificates
{
    internal class CertificateHelper
    {
        /// <summary>
        /// Matched as a substring of the full Subject when importing, but compared exactly with an
        /// issuer's simple name when searching stores.
        /// </summary>
        private const string WebSocketRootCertificateName = "BRIVOVIK Desktop CA SHA2 V2.0";

        /// <summary>
        /// Issuer names of earlier roots. Loopback SSL certificates in My that were issued by any
        /// of these are removed before the lookup.
        /// </summary>
        private List<string> OldRootCertificateNames = new List<string> { "BRIVOVIK Desktop CA SHA2" };
        private const string WebSocketSslCertificateName = "127.0.0.1";
        private const string WebSocketSslCertificatePassword = "<pfx-password>";

        private readonly byte[] _sslCertificateBytes;
        private readonly byte[] _clickOnceCertificateBytes;

        public CertificateHelper(byte[] clickOnceCertificateBytes, byte[] sslCertificateBytes)
        {
            _sslCertificateBytes = sslCertificateBytes;
            _clickOnceCertificateBytes = clickOnceCertificateBytes;
        }

        public void InstallFenrivoClickOnceCertificateIntoTrustedPublishers()
        {
            // Opening a LocalMachine store for writing normally needs administrator rights, and
            // Open throws without them.
            var certStore = new X509Store(StoreName.TrustedPublisher, StoreLocation.LocalMachine);

            certStore.Open(OpenFlags.ReadWrite);
            certStore.Add(new X509Certificate2(_clickOnceCertificateBytes));
            certStore.Close();
        }

        public X509Certificate2 InstallWebSocketCertificate(StoreLocation storeLocation)
        {
            // MachineKeySet with PersistKeySet keeps the imported private key in the machine key
            // container after this collection is gone, so the certificate added to My keeps a
            // usable key.
            var certificates = new X509Certificate2Collection();
            // Import PFX with both private key and public certificate data.
            certificates.Import(
                _sslCertificateBytes, WebSocketSslCertificatePassword,
                X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);

            var certs = certificates.OfType<X509Certificate2>().ToArray();

            // Takes the first PFX entry whose subject contains the root name. If none matches,
            // nothing is added to Root and the SSL step still runs.
            var rootCertificate = certs.FirstOrDefault(x => x.Subject.Contains(WebSocketRootCertificateName));

            if (rootCertificate != null)
                AddWebSocketCertificate(StoreName.Root, storeLocation, rootCertificate);

            var sslCertificate = certs.FirstOrDefault(x => x.Subject.Contains(WebSocketSslCertificateName));

            // Returns the imported SSL certificate, or null when the PFX has no such subject, even
            // if the root was already installed.
            if (sslCertificate != null)
            {
                AddWebSocketCertificate(StoreName.My, storeLocation, sslCertificate);
                return sslCertificate;
            }

            return null;
        }

        private static void AddWebSocketCertificate(StoreName storeName, StoreLocation storeLocation, X509Certificate2 cert)
        {
            var certStore = new X509Store(storeName, storeLocation);

            certStore.Open(OpenFlags.ReadWrite);
            certStore.Add(cert);
            certStore.Close();
        }

        public X509Certificate2 FindOrInstallWebSocketSslCertificate(StoreLocation installStoreLocation)
        {
            // Cleanup runs first, so SSL certificates from an old root are gone before the check
            // below.
            RemoveOldRootCertificates();

            // Both stores are checked whatever installStoreLocation is, and a match in either one
            // skips installation. The one-argument calls bind to the one-parameter overload,
            // because C# prefers the candidate that needs no default arguments.
            if (StoreHasSslCertificate(StoreLocation.LocalMachine) ||
                StoreHasSslCertificate(StoreLocation.CurrentUser))
            {
                // Builds a fresh certificate from the PFX bytes rather than returning the store's
                // instance.
                return new X509Certificate2(_sslCertificateBytes, ToSecureString(WebSocketSslCertificatePassword));
            }

            return InstallWebSocketCertificate(installStoreLocation);
        }
       
        /// <summary>
        /// For each old root name, the My store is checked in LocalMachine and then CurrentUser. In
        /// each store, only the first loopback certificate issued by that root is removed.
        /// </summary>
        private void RemoveOldRootCertificates()
        {
            foreach (var oldRootCertificateName in OldRootCertificateNames)
            {
                // The old name goes in as rootCertificateName, and sslCertificateName stays empty,
                // so it falls back to the loopback name.
                if (StoreHasSslCertificate(StoreLocation.LocalMachine, oldRootCertificateName))
                {
                    var certStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);

                    certStore.Open(OpenFlags.ReadWrite);

                    var oldCertificate = certStore.Certificates.OfType<X509Certificate2>().FirstOrDefault(
                        certificate =>
                            CertificateMatches(certificate, WebSocketSslCertificateName, oldRootCertificateName));

                    if (oldCertificate != null)
                        certStore.Remove(oldCertificate);

                    certStore.Close();
                }

                if (StoreHasSslCertificate(StoreLocation.CurrentUser, oldRootCertificateName))
                {
                    var certStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);

                    certStore.Open(OpenFlags.ReadWrite);

                    var oldCertificate = certStore.Certificates.OfType<X509Certificate2>().FirstOrDefault(
                        certificate =>
                            CertificateMatches(certificate, WebSocketSslCertificateName, oldRootCertificateName));

                    if (oldCertificate != null)
                        certStore.Remove(oldCertificate);

                    certStore.Close();
                }
            }
        }

        /// <summary>
        /// An empty password yields an empty SecureString, while a null one throws on Length.
        /// </summary>
        private static SecureString ToSecureString(string strPassword)
        {
            var secureStr = new SecureString();
            if (strPassword.Length > 0)
            {
                foreach (var c in strPassword.ToCharArray())
                    secureStr.AppendChar(c);
            }

            return secureStr;
        }

        //If StoreHasSslCertificate is false then we need to install it again.
        private static bool StoreHasSslCertificate(StoreLocation storeLocation)
        {
            // A certificate counts only if its subject is the loopback name and its issuer is the
            // current root, so one issued by an old root counts as absent.
            var certStore = new X509Store(StoreName.My, storeLocation);
            certStore.Open(OpenFlags.ReadOnly);

            var hasCertificate = certStore.Certificates.OfType<X509Certificate2>().Any(
                certificate =>
                    CertificateMatches(certificate, WebSocketSslCertificateName,
                        WebSocketRootCertificateName));

            certStore.Close();
            return hasCertificate;
        }

        /// <summary>
        /// Empty strings mean "use the default name". For example, an old root name with an empty
        /// SSL name compares the subject to the loopback name and the issuer to that old root.
        /// </summary>
        private static bool StoreHasSslCertificate(StoreLocation storeLocation, string rootCertificateName = "",string sslCertificateName = ""  )
        {
            var certStore = new X509Store(StoreName.My, storeLocation);
            certStore.Open(OpenFlags.ReadOnly);

            var hasCertificate = certStore.Certificates.OfType<X509Certificate2>().Any(
                certificate =>
                    CertificateMatches(certificate, sslCertificateName !=  string.Empty ? 
                    sslCertificateName : WebSocketSslCertificateName,
                    rootCertificateName != string.Empty ? rootCertificateName : WebSocketRootCertificateName ));

            certStore.Close();
            return hasCertificate;
        }

        private static bool CertificateMatches(X509Certificate2 certificate, string simpleName, string issuerName)
        {
            // GetNameInfo reads the subject's simple name with false and the issuer's with true.
            // Both comparisons ignore case and must match the whole name, unlike the Contains
            // checks used at import.
            var subject = certificate.GetNameInfo(X509NameType.SimpleName, false);
            var issuer = certificate.GetNameInfo(X509NameType.SimpleName, true);

            return
                string.Equals(subject, simpleName, StringComparison.InvariantCultureIgnoreCase) &&
                string.Equals(issuer, issuerName, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
