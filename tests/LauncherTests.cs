/*
 * Tests the launcher end to end by running the copied executable under mono inside a temporary
 * folder. HOME and MONO_REGISTRY_PATH point into that folder, so the launcher's registry lookups
 * read files the tests write. Each test puts shell-script msedge.exe files in chosen places with
 * Place, starts the launcher, and then reads the log those scripts append to. The constructor
 * builds the folder layout and Dispose deletes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using Xunit;

namespace CFPBLoanEstimateLauncher.Tests
{
    // Runs the built launcher under Mono from another folder, with its own registry folders and a
    // recording msedge.exe in place of Edge.
    [SupportedOSPlatform("linux")]
    public class LauncherTests : IDisposable
    {
        // Program.FindEdge's search order; the last two are also the variables' names.
        private static readonly string[] Places = { "user", "machine", "ProgramFiles(x86)", "ProgramFiles" };
        /// <summary>
        /// Climbs from the test output directory to the launcher's Debug net48 build, which
        /// supplies the exe and app/index.html.
        /// </summary>
        private static readonly string Built = Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48");

        private readonly string tmp = Directory.CreateTempSubdirectory("launcher").FullName;
        private readonly string folder;
        private readonly string log;
        private readonly ProcessStartInfo launcher = new ProcessStartInfo("mono");

        public LauncherTests()
        {
            // The space in this folder name is why the expected URL contains %20.
            folder = Path.Combine(tmp, "Loan Estimate");
            log = Path.Combine(tmp, "ran.log");
            Directory.CreateDirectory(Path.Combine(folder, "app"));
            File.Copy(Path.Combine(Built, "CFPBLoanEstimateLauncher.exe"), Path.Combine(folder, "CFPBLoanEstimateLauncher.exe"));
            launcher.ArgumentList.Add(Path.Combine(folder, "CFPBLoanEstimateLauncher.exe"));
            // The working directory is tmp, not the launcher's folder, so the launcher must locate
            // app/index.html from its own path.
            launcher.WorkingDirectory = tmp;
            launcher.Environment["HOME"] = Path.Combine(tmp, "home");
            launcher.Environment["MONO_REGISTRY_PATH"] = Path.Combine(tmp, "machine");
            // With both variables removed, only the places a test adds with Place are visible to
            // the launcher.
            launcher.Environment.Remove("ProgramFiles");
            launcher.Environment.Remove("ProgramFiles(x86)");
        }

        public void Dispose()
        {
            Directory.Delete(tmp, true);
        }

        [Fact]
        public void OpensThePageInEdgesAppWindow()
        {
            CopyPage();
            Place("ProgramFiles");

            Assert.Equal(0, Exit(Process.Start(launcher)));
            // The log's first line is the place name and each later line is one argument passed to
            // msedge.exe.
            Assert.Equal(new[] { "ProgramFiles", "--app=file://" + tmp + "/Loan%20Estimate/app/index.html", "--start-maximized" }, Ran());
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        public void RunsTheFirstEdgeInSearchOrder(int k)
        {
            CopyPage();
            // Only the places from k onward get an msedge.exe, so Places[k] is the earliest one
            // present; with k = 2, both ProgramFiles entries exist and the first line logged must
            // be ProgramFiles(x86).
            for (int i = k; i < Places.Length; i++)
            {
                Place(Places[i]);
            }

            // The exit code is not awaited here; Ran polls the log instead.
            Process.Start(launcher);
            Assert.Equal(Places[k], Ran()[0]);
        }

        // A missing page, and an msedge.exe that can't be run, each show an error dialog.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ShowsTheErrorDialog(bool startFails)
        {
            Place("ProgramFiles");
            // When startFails is false, no page is copied, so the missing page triggers the
            // dialog; when it is true, the page exists but msedge.exe loses its execute bit.
            if (startFails)
            {
                CopyPage();
                File.SetUnixFileMode(Path.Combine(tmp, "ProgramFiles/Microsoft/Edge/Application/msedge.exe"), UnixFileMode.UserRead);
            }

            Process started = Process.Start(launcher);
            // xdotool waits for the dialog window and presses Return to close it; timeout bounds
            // the wait at 30 seconds so a missing dialog gives a nonzero exit.
            Assert.Equal(0, Exit(Process.Start("timeout", new[] { "30", "xdotool", "search", "--sync", "--onlyvisible",
                "--name", "CFPB Loan Estimate Modern", "key", "--window", "%1", "Return" })));
            Assert.Equal(0, Exit(started));
            // No log means no msedge.exe script ran.
            Assert.False(File.Exists(log));
        }

        private void CopyPage()
        {
            File.Copy(Path.Combine(Built, "app/index.html"), Path.Combine(folder, "app/index.html"));
        }

        // Puts an msedge.exe where the launcher looks in that place; it logs its place and arguments.
        private void Place(string place)
        {
            string dir = Path.Combine(tmp, place);
            if (place == "user" || place == "machine")
            {
                // The current-user registry lives under HOME and the machine registry under
                // MONO_REGISTRY_PATH, mirroring the App Paths key for msedge.exe.
                string key = Path.Combine(tmp, place == "user" ? "home/.mono/registry/CurrentUser" : "machine/LocalMachine",
                    "software/microsoft/windows/currentversion/app paths/msedge.exe");
                Directory.CreateDirectory(key);
                File.WriteAllText(Path.Combine(key, "values.xml"),
                    "<values><value name=\"\" type=\"string\">" + dir + "/msedge.exe</value></values>");
            }
            else
            {
                // For these places the variable names the root, and the exe sits under
                // Microsoft/Edge/Application.
                launcher.Environment[place] = dir;
                dir = Path.Combine(dir, "Microsoft/Edge/Application");
            }

            Directory.CreateDirectory(dir);
            // printf repeats its format for each argument, writing the place and then every
            // argument on its own line.
            File.WriteAllText(Path.Combine(dir, "msedge.exe"), "#!/bin/sh\nprintf '%s\\n' '" + place + "' \"$@\" >> '" + log + "'\n");
            File.SetUnixFileMode(Path.Combine(dir, "msedge.exe"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        }

        private static int Exit(Process process)
        {
            // The 40-second limit exceeds the xdotool timeout, so that command fails first.
            Assert.True(process.WaitForExit(40000), "It did not exit.");
            return process.ExitCode;
        }

        // The stand-in runs apart from the launcher, so its log is waited for.
        private string[] Ran()
        {
            // SpinUntil gives up after 10 seconds, after which ReadAllLines throws if the log was
            // never written.
            SpinWait.SpinUntil(() => File.Exists(log) && new FileInfo(log).Length > 0, 10000);
            return File.ReadAllLines(log);
        }
    }
}
