/*
 * Exercises the agent's foundation services in isolation: loading configuration and reporting
 * faults in it, filtering traces by level and cleaning up trace files, removing cache folders, and
 * tracking external processes. The class implements IMessageBox, so NwbcConfiguration.Initialize
 * reports problems into the _shown list instead of a dialog, and the first test can count those
 * reports. Several tests change process-wide state, such as app settings through TestSettings and
 * LogInfrastructure.TraceLevel. They restore it in finally blocks and rerun Initialize or
 * StartLogging, so later tests start from the default state. The process tests start the external
 * sleep program directly.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.desktopagent.controlcenter;
using com.sap.nw.nwbc.uiutil.api;
using com.sap.nw.nwbc.util.cache;
using com.sap.nw.nwbc.util.trace;
using Xunit;

namespace DesktopAgent.Tests
{
    public class FoundationTests : IMessageBox
    {
        /// <summary>
        /// Collects every text passed to ShowMessage. xUnit creates a new instance of the class for
        /// each test, so the list starts empty in every test.
        /// </summary>
        private readonly List<string> _shown = new List<string>();

        void IMessageBox.ShowMessage(string text)
        {
            _shown.Add(text);
        }

        [Fact]
        public void UnusableConfigurationIsReportedOnceAndDefaulted()
        {
            const string mode = "CHROMIUM_PARALLEL_CACHE_MODE";
            // Keeps the current landscape setting so the finally block can put it back.
            string landscape = ConfigurationManager.AppSettings["LandscapeFile"];
            // The GUID in the name ensures the file does not exist, which is the second
            // configuration fault this test expects to be reported.
            string missing = Path.Combine(TestSettings.DataFolder, "missing-" + Guid.NewGuid() + ".xml");
            try
            {
                TestSettings.Set(mode, "ENABLED");
                // With a valid mode and the normal landscape, initialization reports nothing and
                // the enum is parsed from the setting text.
                NwbcConfiguration.Initialize(this);
                Assert.Empty(_shown);
                Assert.Equal(ChromiumParallelCacheMode.ENABLED, NwbcConfiguration.Instance.GetChromiumSettingsValue<ChromiumParallelCacheMode>(CfgEnums.CHROMIUM_PARALLEL_CACHE_MODE));

                // Two faults at once: an enum text that is not a member, and a landscape file that
                // does not exist.
                TestSettings.Set(mode, "SOMETIMES");
                TestSettings.Set("LandscapeFile", missing);
                NwbcConfiguration.Initialize(this);
                // Single plus the two Contains checks on the same message show that both faults
                // are reported together in one message, not shown one by one.
                Assert.Single(_shown);
                Assert.Contains("SOMETIMES", _shown[0]);
                Assert.Contains(missing, _shown[0]);
                // The unparsable mode falls back to DISABLED, and the missing landscape leaves
                // LandscapeFile null.
                Assert.Equal(ChromiumParallelCacheMode.DISABLED, NwbcConfiguration.Instance.GetChromiumSettingsValue<ChromiumParallelCacheMode>(CfgEnums.CHROMIUM_PARALLEL_CACHE_MODE));
                Assert.Null(NwbcConfiguration.Instance.LandscapeFile);
            }
            finally
            {
                // Restores both settings and initializes again, because NwbcConfiguration.Instance
                // is shared with the other tests.
                TestSettings.Set(mode, null);
                TestSettings.Set("LandscapeFile", landscape);
                NwbcConfiguration.Initialize(this);
            }
        }

        [Fact]
        public void TracesOnlyUpToTheTraceLevel()
        {
            // GUID texts are unique, so the file checks cannot match trace output written earlier.
            string below = Guid.NewGuid().ToString(), at = Guid.NewGuid().ToString();
            try
            {
                // At Info level the test expects Log.Verbose to be dropped and Log.Debug to be
                // written.
                LogInfrastructure.TraceLevel = TraceLevel.Info;
                Log.StartLogging();
                Log.Verbose(below);
                Log.Debug(at);
                // StartLogging is called again before the trace file is read, and the assertions
                // depend on the messages written so far being in the file at that point.
                Log.StartLogging();
                string text = File.ReadAllText(LogInfrastructure.TraceFile);
                Assert.DoesNotContain(below, text);
                Assert.Contains(at, text);
            }
            finally
            {
                // Resets the shared trace level to Off and restarts logging with it.
                LogInfrastructure.TraceLevel = TraceLevel.Off;
                Log.StartLogging();
            }
        }

        [Fact]
        public void DeleteTracesKeepsOwnFileUnlessAsked()
        {
            // own is the current trace file; other is a second, trace-like file in the same
            // folder.
            string own = LogInfrastructure.TraceFile, other = Path.Combine(LogInfrastructure.TraceFolder, "DesktopAgent_0.trc");
            try
            {
                LogInfrastructure.TraceLevel = TraceLevel.Error;
                // Logging an error at Error level ensures the own file exists before the cleanup
                // runs.
                Log.Error("own");
                File.WriteAllText(other, "other");
                // With false, the trace file in use is kept and the other file is deleted.
                LogInfrastructure.DeleteTraces(false);
                Assert.True(File.Exists(own));
                Assert.False(File.Exists(other));

                // With true, the own file goes as well, and the next Error call creates it again,
                // so logging keeps working after the deletion.
                LogInfrastructure.DeleteTraces(true);
                Assert.False(File.Exists(own));
                Log.Error("again");
                Assert.True(File.Exists(own));
            }
            finally
            {
                LogInfrastructure.TraceLevel = TraceLevel.Off;
                Log.StartLogging();
            }
        }

        [Fact]
        public void CacheCleanupsDeleteTheirFolders()
        {
            // Creates the three cache folders under the data folder, each holding one file, so
            // every cleanup has to remove a non-empty directory.
            string data = TestSettings.DataFolder, parallel = Path.Combine(data, "ChromiumCache", "Parallel");
            foreach (string dir in new[] { parallel, Path.Combine(data, "Cache"), Path.Combine(data, "EdgeCache") })
            {
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "entry"), "");
            }

            // In DISABLED mode, CleanUp leaves the parallel folder in place. In ENABLED mode it
            // removes that folder but keeps its parent, which the check below confirms.
            ChromiumCache.CleanUp(ChromiumParallelCacheMode.DISABLED);
            Assert.True(Directory.Exists(parallel));
            ChromiumCache.CleanUp(ChromiumParallelCacheMode.ENABLED);
            Assert.False(Directory.Exists(parallel));
            Assert.True(Directory.Exists(Path.Combine(data, "ChromiumCache")));

            // Each factory cleanup removes a whole cache folder, including the parent folder that
            // ChromiumCache.CleanUp kept.
            CacheManagerFactory.CleanUpLocalCache();
            CacheManagerFactory.CleanUpEdgeCache();
            CacheManagerFactory.CleanUpChromiumCache();
            Assert.False(Directory.Exists(Path.Combine(data, "Cache")));
            Assert.False(Directory.Exists(Path.Combine(data, "EdgeCache")));
            Assert.False(Directory.Exists(Path.Combine(data, "ChromiumCache")));
        }

        [Fact]
        public void TracksAProcessUntilItExits()
        {
            var handler = new NwbcProcHandler();
            var exited = new ManualResetEventSlim();
            // The handler signals only when the count has dropped to zero, so an exit that still
            // leaves a process tracked does not end the wait.
            handler.NwbcProcessExited += () => { if (handler.GetProcessCount() == 0) exited.Set(); };
            // int.MaxValue is expected to match no running process, so registration fails and
            // returns false.
            Assert.False(handler.AddNwbcProcess(int.MaxValue));
            // UseShellExecute = false starts the sleep program directly; it exits after half a
            // second.
            using (Process child = Process.Start(new ProcessStartInfo("sleep", "0.5") { UseShellExecute = false }))
            {
                Assert.True(handler.AddNwbcProcess(child.Id));
                Assert.Equal(1, handler.GetProcessCount());
                // Allows up to five seconds for the handler to see the exit and drop its count to
                // zero.
                Assert.True(exited.Wait(5000));
            }
        }

        [Fact]
        public void KeepsTrackWhileProcessesExitDuringRegistration()
        {
            var handler = new NwbcProcHandler();
            var children = new List<Process>();
            // Handle 1 only gives RemoveWindowFromProcess a window to remove; the window is not
            // registered anywhere.
            var window = new WndData { WndHandle = new IntPtr(1) };
            var watch = Stopwatch.StartNew();
            // For two seconds, starts very short-lived children. After each start it removes the
            // window from every child registered so far, so registrations and removals overlap
            // with processes that are already exiting.
            while (watch.ElapsedMilliseconds < 2000)
            {
                Process child = Process.Start(new ProcessStartInfo("sleep", "0.01") { UseShellExecute = false });
                children.Add(child);
                handler.AddNwbcProcess(child.Id);
                foreach (Process registered in children)
                {
                    handler.RemoveWindowFromProcess(registered.Id, window);
                }
            }
            // However exits and removals interleaved, the handler must end up tracking no process
            // once every child is gone.
            SpinWait.SpinUntil(() => handler.GetProcessCount() == 0, 5000);
            Assert.Equal(0, handler.GetProcessCount());
            // Releases the Process objects collected in the loop.
            children.ForEach(child => child.Dispose());
        }
    }
}
