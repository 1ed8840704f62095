/*
 * Runs a ClickOnce install from a single command-line URL and blocks the calling thread until the
 * install ends. StartDeploy starts the asynchronous manifest download and then waits on a shared
 * AutoResetEvent. Each completion handler starts the next step (the requirements check, then the
 * application download) on the same InPlaceHostingManager, which is kept in a static field. Once
 * the download has started, each handler exit path writes a console message and sets the event,
 * which lets the wait return.
 */
using System;
using System.Deployment.Application;
using System.Threading;

namespace BRIVOVIK.Desktop.App.PushInstall
{
    internal class ClickOnceDeployHelper
    {
        /// <summary>
        /// Created unsignaled, so WaitOne blocks until a handler calls Set. Because it resets
        /// automatically, one Set releases one waiter.
        /// </summary>
        private static readonly AutoResetEvent ClickOnceAutoResetEvent = new AutoResetEvent(false);

        /// <summary>
        /// Static so that the completion handlers, which receive only sender and event args, can
        /// continue with the manager that fetched the manifest.
        /// </summary>
        private static InPlaceHostingManager _clickOnceInPlaceHostingManager;

        internal static void StartDeploy(string[] args)
        {
            string deploymentUrl;

            // A missing or blank URL returns before anything starts or waits, so the process exits
            // instead of hanging.
            if (!TryGetDeploymentUrl(args, out deploymentUrl))
            {
                Console.WriteLine("You must pass the URL for the ClickOnce application you want to install");
                return;
            }

            PushInstallApp(deploymentUrl);
            // Without this wait the caller, and so Main, would return before the asynchronous
            // callbacks run.
            ClickOnceAutoResetEvent.WaitOne();
        }

        private static bool TryGetDeploymentUrl(string[] args, out string deploymentUrl)
        {
            deploymentUrl = null;

            // Exactly one argument is accepted, so a URL followed by any extra argument is
            // rejected like no argument at all.
            if (args.Length != 1)
                return false;

            deploymentUrl = args[0];

            return !string.IsNullOrWhiteSpace(deploymentUrl);
        }

        private static void PushInstallApp(string deploymentUrl)
        {
            try
            {
                // A malformed URL makes the Uri constructor throw into the catch below, which sets
                // the event so StartDeploy does not block forever.
                _clickOnceInPlaceHostingManager = new InPlaceHostingManager(new Uri(deploymentUrl), false);
                // Subscribed before GetManifestAsync so the completion cannot fire with no handler
                // attached.
                _clickOnceInPlaceHostingManager.GetManifestCompleted += OnManifestDownloadDone;
                _clickOnceInPlaceHostingManager.GetManifestAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error initiating manifest download: " + ex.GetType() + " - " + ex.Message);
                ClickOnceAutoResetEvent.Set();
            }
        }

        private static void OnManifestDownloadDone(object sender, GetManifestCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null)
                {
                    Console.WriteLine("Error downloading manifest: " + e.Error.GetType() + " - " + e.Error.Message);
                    ClickOnceAutoResetEvent.Set();
                    return;
                }

                try
                {
                    // Throws when this machine cannot meet the application's requirements. It is
                    // caught on its own so the message names the stage that failed.
                    _clickOnceInPlaceHostingManager.AssertApplicationRequirements();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error verifying application requirements: " + ex.GetType() + " - " +
                                      ex.Message);
                    ClickOnceAutoResetEvent.Set();
                    return;
                }

                // The application download starts only after the manifest has arrived and the
                // requirements have passed.
                _clickOnceInPlaceHostingManager.DownloadApplicationCompleted += OnAppDownloadCompleted;
                _clickOnceInPlaceHostingManager.DownloadApplicationAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error initiating application download: " + ex.GetType() + " - " + ex.Message);
                ClickOnceAutoResetEvent.Set();
            }
        }

        private static void OnAppDownloadCompleted(object sender, DownloadApplicationCompletedEventArgs e)
        {
            // Both download and install failures arrive through e.Error. Success and failure both
            // set the event and release StartDeploy.
            if (e.Error != null)
            {
                Console.WriteLine("Error installing application: " + e.Error.GetType() + " - " + e.Error.Message);
                ClickOnceAutoResetEvent.Set();
                return;
            }

            Console.WriteLine("Application installed and ready to run.");
            ClickOnceAutoResetEvent.Set();
        }
    }
}
