/*
 * Tests of the upgrade run: the program's steps in Window1's order, run by a Sequence against the
 * device stand-in (stubs/device.py, started here on loopback) or against a device that does not
 * answer. The test answers the two prompts as Window1's timer does. UploadFiles stays out, since
 * it calls WPF's MessageBox, which Mono cannot load.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

using Bratazo.Tools;

namespace e64UpgradeTool.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test and calls Dispose after it, so every test gets its
    /// own context and device process.
    /// </summary>
    public class UpgradeRunTests : IDisposable
    {
        e64Context context = new e64Context();
        Process device = null;
        /// <summary>
        /// Values seen at the prompts, copied so later changes to the context's arrays do not alter
        /// what was recorded.
        /// </summary>
        Byte[] checkedVersion, checkedManufacturer, verifiedVersion;
        Int32 checkPrompts = 0, verifyPrompts = 0;

        public UpgradeRunTests()
        {
            // As Window_Loaded and button1_Click set it up; a short wait for the restart.
            context.manufacturerCheckEnabled = true;
            context.waitTime = 100;
            context.upgradeFile = context.upgradePath + "\\" + "BRATAZO_NCI_Firmware" + ".zip";
        }

        public void Dispose()
        {
            if (device != null)
            {
                // The first test has already killed the process, so Kill runs only when it is
                // still alive.
                if (!device.HasExited)
                    device.Kill();
                device.Dispose();
            }
            context.Clear();
        }

        /// <summary>
        /// The check step comes first, so a no at its prompt ends the run before
        /// ExtractUpgradeFile, as the second test asserts.
        /// </summary>
        Sequence UpgradeSequence()
        {
            Sequence sequence = new Sequence();
            sequence.Add(new HttpCheckFirmware(context));
            sequence.Add(new ExtractUpgradeFile(context));
            sequence.Add(new HttpReset(context));
            sequence.Add(new WaitRestart(context));
            sequence.Add(new HttpVerifyFirmwareVersion(context));
            return sequence;
        }

        static Byte[] Copy(Byte[] bytes)
        {
            return bytes == null ? null : (Byte[])bytes.Clone();
        }

        void Run(Sequence sequence, Boolean answer)
        {
            // Polls as Window1's timer does until the sequence stops, and fails the test after 60
            // seconds so a hung run cannot block the suite.
            DateTime end = DateTime.Now.AddSeconds(60);
            sequence.Start();
            while (sequence.IsActive())
            {
                Assert.True(DateTime.Now < end, "the run did not end");
                if (context.checkVersion)
                {
                    checkPrompts++;
                    checkedVersion = Copy(context.Version);
                    checkedManufacturer = Copy(context.Manufacturer);
                    // The reply is yes only when a yes was asked for and the version is valid, so
                    // with no version, as from the silent device, even a yes run answers no. The
                    // exact prompt counts the tests assert rely on answering clearing the flag.
                    context.VersionChecked(answer && context.versionValid);
                }
                if (context.verifyVersion)
                {
                    verifyPrompts++;
                    verifiedVersion = Copy(context.Version);
                    context.VersionVerified(answer && context.versionValid);
                }
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Starts the stand-in on free loopback ports and returns its HTTP address.
        /// </summary>
        String StartDevice()
        {
            // Four levels up from the test binaries' folder.
            String script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..",
                                         "stubs", "device.py");
            // Port 0 lets the system pick free ports; version 04020305 and manufacturer 00CE are
            // the bytes {04,02,03,05} and {00,CE} that the first test expects.
            ProcessStartInfo start = new ProcessStartInfo("/usr/bin/python3",
                "\"" + script + "\" --http-port 0 --ftp-port 0 --version 04020305 --manufacturer 00CE");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            device = Process.Start(start);
            // ReadLine waits for the first output line, so the address is known before the run
            // starts; the group takes what follows "HTTP on " up to the comma.
            return Regex.Match(device.StandardOutput.ReadLine(), "HTTP on (\\S+),").Groups[1].Value;
        }

        [Fact]
        public void UpgradeRunEndsWithTheDevicesVersionAndThePackageUnpacked()
        {
            context.address = StartDevice();
            Sequence sequence = UpgradeSequence();
            Run(sequence, true);

            String error = null;
            Assert.False(sequence.GetCurrentError(ref error), error);
            // Full progress shows that every step finished.
            Assert.Equal(100.0, sequence.GetProgress());
            Assert.Equal(new Byte[] { 0x04, 0x02, 0x03, 0x05 }, checkedVersion);
            Assert.Equal(new Byte[] { 0x00, 0xCE }, checkedManufacturer);
            Assert.Equal(new Byte[] { 0x04, 0x02, 0x03, 0x05 }, verifiedVersion);
            Assert.True(File.Exists(context.UploadPath + "\\nci_firmware.bin"));
            device.Kill();
            device.WaitForExit();
            // After the kill the remaining output is exactly "reset", so the reset request reached
            // the device.
            Assert.Equal("reset", device.StandardOutput.ReadToEnd().Trim());
        }

        [Fact]
        public void NoAtTheCheckPromptStopsTheRunBeforeUnpacking()
        {
            context.address = StartDevice();
            Sequence sequence = UpgradeSequence();
            Run(sequence, false);

            String error = null;
            Assert.True(sequence.GetCurrentError(ref error));
            Assert.Equal("failed to check version/manufacturer", error);
            Assert.Equal(1, checkPrompts);
            Assert.Equal(0, verifyPrompts);
            // No upload folder means ExtractUpgradeFile never ran.
            Assert.False(Directory.Exists(context.UploadPath));
        }

        [Fact]
        public void SilentDeviceIsAskedAboutWithNoVersionAndVerifiedThreeTimes()
        {
            // A device that takes each connection and closes it without an answer.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Int32 connections = 0;
            // Accepts until listener.Stop in finally makes AcceptTcpClient throw a
            // SocketException, which ends the thread so that Join returns.
            Thread accepter = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        Interlocked.Increment(ref connections);
                        client.Close();
                    }
                }
                catch (SocketException) { }
            });
            accepter.Start();
            try
            {
                // The real port is read back because port 0 was asked for.
                context.address = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
                // A version is set beforehand, yet the prompt sees null, so the check step clears
                // it when the device gives no reply.
                context.VersionFromString("04010203");
                Run(UpgradeSequence(), true);
                Assert.Equal(1, checkPrompts);
                Assert.Null(checkedVersion);
                Assert.Equal(0, verifyPrompts);

                // The count restarts so only the verify step's connections are seen: three
                // attempts, then one prompt with no version.
                Interlocked.Exchange(ref connections, 0);
                context.VersionFromString("04010203");
                Sequence verify = new Sequence();
                verify.Add(new HttpVerifyFirmwareVersion(context));
                Run(verify, true);
                Assert.Equal(3, connections);
                Assert.Equal(1, verifyPrompts);
                Assert.Null(verifiedVersion);
            }
            finally
            {
                listener.Stop();
                accepter.Join();
            }
        }
    }
}
