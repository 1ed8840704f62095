// Stand-in for the .NET Framework's ClickOnce library (System.Deployment.dll), which Mono does not have.
// It holds only what PushInstall calls. With WebClient (http and file URIs), on a worker thread, it downloads
// the deployment manifest, the application manifest named by it and every file that the application manifest
// lists, into Apps/<application name>/ under LocalApplicationData. Signatures and hashes are not checked.
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;

namespace System.Deployment.Application
{
    public class GetManifestCompletedEventArgs : AsyncCompletedEventArgs
    {
        /// <summary>
        /// Carries only the error; the real class also exposes details read from the manifests,
        /// such as the application identity and version.
        /// </summary>
        internal GetManifestCompletedEventArgs(Exception error) : base(error, false, null)
        {
        }
    }

    public class DownloadApplicationCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal DownloadApplicationCompletedEventArgs(Exception error) : base(error, false, null)
        {
        }
    }

    public class InPlaceHostingManager
    {
        private readonly Uri _deploymentUri;
        private Uri _applicationUri;
        private XDocument _deploymentManifest;
        private XDocument _applicationManifest;

        public event EventHandler<GetManifestCompletedEventArgs> GetManifestCompleted;
        public event EventHandler<DownloadApplicationCompletedEventArgs> DownloadApplicationCompleted;

        /// <summary>
        /// launchInHostProcess is ignored in this stub; the real class uses it to choose whether
        /// the application runs inside the host process.
        /// </summary>
        public InPlaceHostingManager(Uri deploymentManifest, bool launchInHostProcess)
        {
            _deploymentUri = deploymentManifest;
        }

        public void GetManifestAsync()
        {
            RunAsync(() =>
            {
                _deploymentManifest = DownloadManifest(_deploymentUri);
                var codebase = (string)DependentAssemblies(_deploymentManifest).First().Attribute("codebase");
                _applicationUri = new Uri(_deploymentUri, codebase.Replace('\\', '/'));
                _applicationManifest = DownloadManifest(_applicationUri);
            }, error => GetManifestCompleted?.Invoke(this, new GetManifestCompletedEventArgs(error)));
        }

        /// <summary>
        /// Checks only the runtime version; the real method also checks platform requirements and
        /// the trust the application asks for.
        /// </summary>
        public void AssertApplicationRequirements()
        {
            if (_applicationManifest == null)
                throw new InvalidOperationException("The manifests have not been downloaded.");

            var runtime = DependentAssemblies(_applicationManifest)
                .Where(x => (string)x.Attribute("dependencyType") == "preRequisite")
                .Select(x => x.Elements().First(e => e.Name.LocalName == "assemblyIdentity"))
                .FirstOrDefault(x => (string)x.Attribute("name") == "Microsoft.Windows.CommonLanguageRuntime");

            if (runtime != null && new Version((string)runtime.Attribute("version")) > Environment.Version)
                throw new InvalidOperationException("The application requires runtime " +
                                                    runtime.Attribute("version").Value + "; this one is " +
                                                    Environment.Version + ".");
        }

        public void DownloadApplicationAsync()
        {
            RunAsync(() =>
            {
                var mapFileExtensions = (string)Descendants(_deploymentManifest, "deployment").First()
                    .Attribute("mapFileExtensions") == "true";
                var identity = _deploymentManifest.Root.Elements().First(e => e.Name.LocalName == "assemblyIdentity");
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Apps", Path.GetFileNameWithoutExtension((string)identity.Attribute("name")));

                var files = DependentAssemblies(_applicationManifest)
                    .Where(x => (string)x.Attribute("dependencyType") == "install")
                    .Select(x => (string)x.Attribute("codebase"))
                    .Concat(Descendants(_applicationManifest, "file").Select(x => (string)x.Attribute("name")));

                using (var client = new WebClient())
                {
                    foreach (var file in files.Select(x => x.Replace('\\', '/')))
                    {
                        var target = Path.Combine(folder, file);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        client.DownloadFile(new Uri(_applicationUri, mapFileExtensions ? file + ".deploy" : file), target);
                    }
                }
            }, error => DownloadApplicationCompleted?.Invoke(this, new DownloadApplicationCompletedEventArgs(error)));
        }

        private static void RunAsync(Action work, Action<Exception> completed)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Exception error = null;
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    error = ex;
                }

                // The completion event is raised on the thread-pool thread, while the real class
                // posts it through the caller's synchronization context.
                completed(error);
            });
        }

        private static XDocument DownloadManifest(Uri uri)
        {
            using (var client = new WebClient())
            using (var stream = client.OpenRead(uri))
                return XDocument.Load(stream);
        }

        private static IEnumerable<XElement> DependentAssemblies(XDocument manifest)
        {
            return Descendants(manifest, "dependentAssembly");
        }

        private static IEnumerable<XElement> Descendants(XDocument manifest, string localName)
        {
            return manifest.Descendants().Where(e => e.Name.LocalName == localName);
        }
    }
}
