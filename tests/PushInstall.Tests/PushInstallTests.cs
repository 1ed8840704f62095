/*
 * Integration tests run PushInstall.exe under Mono against manifests in the repository and check
 * the installed files, the last printed line and the certificates left in the X509 stores; other
 * tests call CertificateHelper directly. Every test class derives from StoreTest, which records
 * the store contents when the test object is built and removes whatever the test added when xUnit
 * disposes it. Parallelization is off for the assembly because all tests share the same machine
 * and user stores, so one test's additions would otherwise leak into another's snapshot or
 * cleanup.
 */
using BRIVOVIK.Desktop.App.PushInstall.Properties;
using BRIVOVIK.Desktop.Shared.Certificates;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRIVOVIK.Desktop.App.PushInstall.Tests
{
    // Removes, after each test, every certificate that the test added to the stores that the program writes.
    public abstract class StoreTest : IDisposable
    {
        protected const string RootName = "BRIVOVIK Desktop CA SHA2 V2.0";

        private static readonly StoreName[] StoreNames = { StoreName.My, StoreName.Root, StoreName.TrustedPublisher };
        private static readonly StoreLocation[] StoreLocations = { StoreLocation.LocalMachine, StoreLocation.CurrentUser };

        /// <summary>
        /// Built per test, since xUnit creates a new instance for each test: one key for every
        /// certificate in the six name and location pairs before the test ran.
        /// </summary>
        private readonly HashSet<string> _before = new HashSet<string>(
            from name in StoreNames
            from location in StoreLocations
            from certificate in Certificates(name, location)
            select Key(name, location, certificate));

        protected static string Repo(string path)
        {
            // Climbs five directory levels from the folder the test binaries run in and resolves
            // path from there, so it relies on the build output sitting that deep under the
            // repository root.
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../..", path));
        }

        protected static X509Certificate2[] Certificates(StoreName name, StoreLocation location)
        {
            var store = new X509Store(name, location);
            store.Open(OpenFlags.ReadOnly);
            var certificates = store.Certificates.OfType<X509Certificate2>().ToArray();
            store.Close();
            return certificates;
        }

        protected X509Certificate2[] Added(StoreName name, StoreLocation location)
        {
            // Compares by Key, so a certificate already in one store but newly put into another
            // still counts as added there.
            return Certificates(name, location).Where(c => !_before.Contains(Key(name, location, c))).ToArray();
        }

        protected static bool IsSsl(X509Certificate2 certificate, string issuer)
        {
            return certificate.GetNameInfo(X509NameType.SimpleName, false) == "127.0.0.1" &&
                   certificate.GetNameInfo(X509NameType.SimpleName, true) == issuer;
        }

        private static string Key(StoreName name, StoreLocation location, X509Certificate2 certificate)
        {
            return name + "/" + location + "/" + certificate.Thumbprint;
        }

        public virtual void Dispose()
        {
            foreach (var name in StoreNames)
            foreach (var location in StoreLocations)
            {
                // Only certificates absent from the snapshot are removed; a certificate that a
                // test deleted is not put back.
                var added = Added(name, location);
                var store = new X509Store(name, location);
                store.Open(OpenFlags.ReadWrite);
                foreach (var certificate in added)
                    store.Remove(certificate);
                store.Close();
            }
        }
    }

    public class PushInstallTests : StoreTest
    {
        /// <summary>
        /// A fresh random folder per test, passed to the child as XDG_DATA_HOME; on Mono,
        /// LocalApplicationData resolves there, so the Apps folder lands under it.
        /// </summary>
        private readonly string _dataHome = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        private string[] Run(params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PushInstall.exe");
            var start = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["XDG_DATA_HOME"] = _dataHome;

            using (var process = Process.Start(start))
            {
                // Output is read to its end before WaitForExit so the child cannot block on a full
                // pipe; lines split on newline only, with empty ones dropped.
                var lines = process.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                process.WaitForExit();
                // Exit code 0 is required even in the failure cases, which judge the outcome from
                // the last printed line.
                Assert.Equal(0, process.ExitCode);
                return lines;
            }
        }

        [Fact]
        public void InstallsCertificatesAndApplication()
        {
            var lines = Run(new Uri(Repo("stubs/installer-site/SampleApp.application")).AbsoluteUri);

            Assert.Equal("Application installed and ready to run.", lines.Last());
            Assert.True(File.Exists(Path.Combine(_dataHome, "Apps/SampleApp/SampleApp.exe")));
            Assert.True(File.Exists(Path.Combine(_dataHome, "Apps/SampleApp/Content/readme.txt")));
            Assert.Contains(new X509Certificate2(Resources.clickonce_20200110_cer),
                Certificates(StoreName.TrustedPublisher, StoreLocation.LocalMachine));
            Assert.Contains(Certificates(StoreName.My, StoreLocation.LocalMachine), c => IsSsl(c, RootName));
        }

        [Theory]
        [InlineData(null, "You must pass the URL")]
        [InlineData("Data/None.application", "Error downloading manifest: ")]
        [InlineData("Data/NewerRuntime.application", "Error verifying application requirements: ")]
        public void PrintsWhyItDoesNotInstall(string manifest, string message)
        {
            // A null manifest runs the program with no arguments at all, not with an empty one.
            var lines = manifest == null
                ? Run()
                : Run(new Uri(Repo("tests/PushInstall.Tests/" + manifest)).AbsoluteUri);

            Assert.StartsWith(message, lines.Last());
            // Each failure must come before any file is written, since not even the Apps folder
            // may exist.
            Assert.False(Directory.Exists(Path.Combine(_dataHome, "Apps")));
        }

        public override void Dispose()
        {
            base.Dispose();
            if (Directory.Exists(_dataHome))
                Directory.Delete(_dataHome, true);
        }
    }

    public class CertificateHelperTests : StoreTest
    {
        private readonly CertificateHelper _helper =
            new CertificateHelper(Resources.clickonce_20200110_cer, Resources.websocket_SHA256_20270426);

        [Fact]
        public void FindOrInstallRemovesOldCertificateAndInstalls()
        {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            // Added during the test, so it is absent from the snapshot and Dispose removes it if
            // the helper leaves it behind.
            store.Add(new X509Certificate2(Repo("tests/PushInstall.Tests/Data/old-root-ssl.cer")));
            store.Close();

            // Asked for CurrentUser, yet the test expects the old certificate gone from
            // LocalMachine My and a new one with a private key in CurrentUser My.
            var certificate = _helper.FindOrInstallWebSocketSslCertificate(StoreLocation.CurrentUser);

            Assert.DoesNotContain(Certificates(StoreName.My, StoreLocation.LocalMachine),
                c => IsSsl(c, "BRIVOVIK Desktop CA SHA2"));
            Assert.True(IsSsl(certificate, RootName));
            Assert.True(certificate.HasPrivateKey);
            Assert.Contains(certificate, Added(StoreName.My, StoreLocation.CurrentUser));
        }

        [Fact]
        public void FindOrInstallReturnsTheCertificateWhenOneIsInstalled()
        {
            _helper.InstallWebSocketCertificate(StoreLocation.LocalMachine);

            // With a certificate already installed in LocalMachine, the test expects it to be
            // returned and nothing added to CurrentUser My.
            var certificate = _helper.FindOrInstallWebSocketSslCertificate(StoreLocation.CurrentUser);

            Assert.True(IsSsl(certificate, RootName));
            Assert.Empty(Added(StoreName.My, StoreLocation.CurrentUser));
        }

        [Fact]
        public void InstallWebSocketCertificatePutsRootCertificateIntoRoot()
        {
            var helper = new CertificateHelper(null, File.ReadAllBytes(Repo("tests/PushInstall.Tests/Data/root-ca.pfx")));

            // The test expects null back for this pfx and its root certificate to land in
            // LocalMachine Root.
            Assert.Null(helper.InstallWebSocketCertificate(StoreLocation.LocalMachine));
            Assert.Contains(Added(StoreName.Root, StoreLocation.LocalMachine),
                c => c.GetNameInfo(X509NameType.SimpleName, false) == RootName);
        }
    }
}
