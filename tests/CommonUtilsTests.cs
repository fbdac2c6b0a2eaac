/*
 * Checks OSUtil's process and architecture probes and PropertiesFile's load and save on a Linux
 * host. Real processes are started with sleep and python3, and the state of a child process is
 * read from /proc. is64bit is driven by setting PROCESSOR_ARCHITECTURE for this process. A
 * temporary properties file is written, loaded, changed, saved, reloaded and then deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Zaldenor.Common.Utils;
using Xunit;

namespace SelsaNix.Tests
{
    // OSUtil and PropertiesFile.
    public class CommonUtilsTests
    {
        [Fact]
        public void HasExitedFollowsAProcessThroughProc()
        {
            Process process = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false });

            // The process is still sleeping for 30 seconds here, so it must not count as exited.
            Assert.False(OSUtil.HasExited(process, true));
            process.Kill();
            // WaitForExit makes sure the kill has completed before HasExited is asked again.
            process.WaitForExit();
            Assert.True(OSUtil.HasExited(process, true));
        }

        [Fact]
        public void Is64BitReadsTheProcessorArchitectureAndIsFalseWithout()
        {
            Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", "AMD64");
            Assert.True(OSUtil.is64bit());
            // Setting the variable to null removes it from this process's environment, and is64bit
            // then reports false.
            Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", null);
            Assert.False(OSUtil.is64bit());
        }

        [Fact]
        public void ZombieChildCountsAsExitedOnlyWhenAskedFor()
        {
            // The parent forks a child that exits at once and is never reaped.
            Process parent = Process.Start(new ProcessStartInfo("python3",
                "-c \"import os,time; pid=os.fork(); pid or os._exit(0); print(pid, flush=True); time.sleep(30)\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                // The parent prints the child's PID as its first line, and the child has already
                // exited by then.
                int zombie = int.Parse(parent.StandardOutput.ReadLine());
                // Polls up to 50 times at 100 ms each, about 5 seconds, until /proc reports the
                // child's state as zombie.
                for (int i = 0; i < 50 && !File.ReadAllText("/proc/" + zombie + "/status").Contains("zombie"); i++)
                    Thread.Sleep(100);

                // With true an unreaped child counts as exited, and with false it does not.
                Assert.True(OSUtil.HasExited(zombie, true));
                Assert.False(OSUtil.HasExited(zombie, false));
            }
            finally
            {
                // Killing the parent lets the zombie child be reaped.
                parent.Kill();
            }
        }

        [Fact]
        public void PropertiesFileKeepsEqualsInValuesAndSavesChanges()
        {
            string path = Path.GetTempFileName();
            // The url value contains a second '=', one line has no separator at all, and name
            // appears twice.
            File.WriteAllLines(path, new[] { "url=http://host/?a=b", "a line without separator", "name=first", "name=second" });
            PropertiesFile properties = new PropertiesFile();
            properties.Load(path);

            Assert.Equal("http://host/?a=b", properties["url"]);
            // The later of two duplicate keys wins, and a missing key reads as null rather than
            // throwing.
            Assert.Equal("second", properties["name"]);
            Assert.Null(properties["missing"]);

            properties["added"] = "x=y";
            // Remose drops name, so the save leaves it out and the reloaded file reads it as null.
            properties.Remose("name");
            properties.Save(path);
            PropertiesFile reloaded = new PropertiesFile();
            reloaded.Load(path);

            Assert.Equal("http://host/?a=b", reloaded["url"]);
            Assert.Equal("x=y", reloaded["added"]);
            Assert.Null(reloaded["name"]);
            File.Delete(path);
        }
    }
}
