using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// FtpUpdate reads its update folders from the working directory, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EocUpdateApp.Tests
{
    public sealed class FtpUpdateTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own GUID-named folder.
        /// </summary>
        private readonly string work = Path.Combine(Path.GetTempPath(), "fu-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string previousDirectory = Environment.CurrentDirectory;
        private readonly List<Device> devices = new List<Device>();
        private readonly List<(UpdataState State, string Msg)> states = new List<(UpdataState, string)>();

        public FtpUpdateTests()
        {
            Directory.CreateDirectory(work);
            // Relative paths written by the tests, such as eocupdate/fw.fhn.BIN or
            // eocupdate74/eocupdate, land inside work from here on.
            Environment.CurrentDirectory = work;
        }

        public void Dispose()
        {
            devices.ForEach(d => d.Dispose());
            Environment.CurrentDirectory = previousDirectory;
            Directory.Delete(work, true);
        }

        private Device StartDevice(string family, string version, params string[] folders)
        {
            // Device roots are named by how many devices this test has started so far: device0,
            // device1 and so on.
            Device device = new Device(family, version, Path.Combine(work, "device" + devices.Count));
            devices.Add(device);
            foreach (string folder in folders)
                Directory.CreateDirectory(device.PathOf(folder));
            return device;
        }

        // Set up as the start does: one FtpUpdate per address, ProgressShowOut collecting the states.
        private FtpUpdate Tool(Device device, bool active, params string[] families)
        {
            FtpUpdate update = active ? new FtpUpdate(device.Ip, true) : new FtpUpdate(device.Ip);
            update.ProgressShowOut = (curre, state, msg) => states.Add((state, msg));
            // A test that names no families leaves selectDev as FtpUpdate built it.
            update.selectDev.AddRange(families);
            return update;
        }

        private bool Has(UpdataState state, string msg = null)
        {
            return states.Any(s => s.State == state && (msg == null || s.Msg == msg));
        }

        private static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, text);
        }

        // A 74-family package: a tar.gz that holds etc/version.
        private string Package(string path, string version)
        {
            string source = Path.Combine(work, "package-" + version);
            Write(Path.Combine(source, "etc", "version"), version + "\n");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // The archive holds the etc tree of the source folder, so unpacking it on the device
            // rewrites etc/version with the package's version.
            Process.Start(new ProcessStartInfo("tar", "-czf " + Path.GetFullPath(path) + " -C " + source + " etc") { UseShellExecute = false }).WaitForExit();
            return path;
        }

        [Fact]
        public void RebootResetsOverSnmpAndCgi()
        {
            Device device = StartDevice("64", "V6.4");

            Tool(device, false).RunReboot();

            Assert.True(Has(UpdataState.Success));
            Assert.True(Has(UpdataState.Txt, "重启成功"));
            // The reboot is expected both as an SNMP set on this OID and as a request to
            // snmpset.cgi. The success text means "reboot succeeded".
            Assert.True(device.Saw("snmp set 1.3.6.1.4.1.17409.2.4.1.3.6.0"));
            Assert.True(device.Saw("reboot snmpset.cgi"));
        }

        [Fact]
        public void VersionIsReadOverSnmp()
        {
            Device device = StartDevice("74", "V7.4.1");
            string version = "";

            Assert.True(Tool(device, false).GetDeviceSWVersion(ref version));
            Assert.Equal("V7.4.1", version);
        }

        [Fact]
        public void Update74UploadsVerifiesRunsTheToolAndRestarts()
        {
            Device device = StartDevice("74", "V7.4-old", "update", "web/cgi-bin");
            Package("eocupdate74/eocupdate/pkg.tar.gz", "V7.4-new");
            Directory.CreateDirectory("eocupdate74/eoccheck");
            // The check copy is the very archive uploaded, so verification with isxiaoyan set has
            // to pass.
            File.Copy("eocupdate74/eocupdate/pkg.tar.gz", "eocupdate74/eoccheck/pkg.tar.gz");
            FtpUpdate update = Tool(device, true, "74");
            update.isxiaoyan = true;

            update.RunUpdate();

            Assert.Equal(File.ReadAllBytes("eocupdate74/eocupdate/pkg.tar.gz"), File.ReadAllBytes(device.PathOf("update/eoc_update.tar.gz")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Device.RepoRoot, "src", "Resources", "web_eoc_update_tools.cgi")),
                File.ReadAllBytes(device.PathOf("web/cgi-bin/web_eoc_update_tools.cgi")));
            // The device's version changing to the package's shows that the uploaded tool unpacked
            // the archive.
            Assert.Equal("V7.4-new\n", File.ReadAllText(device.PathOf("etc/version")));
            int xying = states.FindIndex(s => s.State == UpdataState.XYING);
            // XYING has to come before XYOK. If either is missing, FindIndex gives -1, and the
            // range check fails as well.
            Assert.InRange(xying, 0, states.FindIndex(s => s.State == UpdataState.XYOK) - 1);
            Assert.True(device.Saw("reboot web_eoc_restart_sys_set.cgi"));
        }

        [Fact]
        public void Update64ReplacesTheTreeVerifiesRestartsAndComparesTheVersion()
        {
            Device device = StartDevice("64", "V6.4", "bin", "web/sub", "net-snmp");
            Write(device.PathOf("web/sub/old.html"), "old");
            Write(device.PathOf("net-snmp/snmpd.log"), "log");
            Write(device.PathOf("upgrade.tar.gz"), "old image");
            Write("eocupdate/web/index.html", "<html>new</html>");
            Write("eocupdate/removeHeader", "rh");
            Write("eocupdate/upgrade.sh", "#!/bin/sh");
            Write("eocupdate/bririnorinitbot", "init");
            Write("eocupdate/fw.fhn.BIN", "new image");
            Write("eoccheck/web/index.html", "<html>new</html>");
            Write("eoccheck/upgrade.bin", "new image");
            FtpUpdate update = Tool(device, false, "64");
            update.isxiaoyan = true;
            update.m_UpdateVersion = "V6.5";

            update.RunUpdate();

            Assert.False(Directory.Exists(device.PathOf("web/sub")));
            Assert.False(File.Exists(device.PathOf("net-snmp/snmpd.log")));
            Assert.False(File.Exists(device.PathOf("upgrade.tar.gz")));
            Assert.Equal("<html>new</html>", File.ReadAllText(device.PathOf("web/index.html")));
            Assert.True(File.Exists(device.PathOf("bin/removeHeader")));
            Assert.True(File.Exists(device.PathOf("etc/upgrade.sh")));
            Assert.True(File.Exists(device.PathOf("etc/bririnorinitbot")));
            Assert.Equal("new image", File.ReadAllText(device.PathOf("upgrade.bin")));
            // With eoccheck holding both web/index.html and upgrade.bin, two verification passes
            // are expected.
            Assert.Equal(2, states.Count(s => s.State == UpdataState.XYING));
            Assert.True(device.Saw("reboot snmpset.cgi"));
            Assert.Equal((UpdataState.VerError, "V6.4"), states.Last());
        }

        [Fact]
        public void HeNanUpdateLogsInAsRootAndEndsWithTheVersion()
        {
            Device device = StartDevice("64", "V6.4");
            Write("eocupdate/fw.fhn.BIN", "new image");
            FtpUpdate update = Tool(device, false);
            update.m_UpdateVersion = "V6.4";

            update.RunHeNanUpdate();

            // The HeNan run is expected to log in over FTP as root.
            Assert.True(device.Saw("login root"));
            Assert.Equal("new image", File.ReadAllText(device.PathOf("upgrade.bin")));
            // The expected version equals the one the device reports, so the last state is Success
            // with that version.
            Assert.Equal((UpdataState.Success, "V6.4"), states.Last());
        }

        [Fact]
        public void UpdateRefusesAFamilyNotSelectedAndAnAddressWithoutFtp()
        {
            Device device = StartDevice("64", "V6.4");
            Write("eocupdate/fw.fhn.BIN", "new image");

            // The device is of the 64 family but only 74 is selected, so it is refused ("this
            // device has no permission to upgrade") and nothing is uploaded.
            Tool(device, false, "74").RunUpdate();

            Assert.True(Has(UpdataState.Txt, "该设备无权限升级"));
            Assert.False(File.Exists(device.PathOf("upgrade.bin")));

            states.Clear();
            FtpUpdate noFtp = new FtpUpdate("127.0.0.254");
            noFtp.ProgressShowOut = (curre, state, msg) => states.Add((state, msg));
            noFtp.selectDev.AddRange(new[] { "64", "74" });
            noFtp.RunUpdate();

            Assert.True(Has(UpdataState.Failure, "非法IP"));
        }

        [Fact]
        public void Update74SkipsADeviceAlreadyAtTheVersion()
        {
            Device device = StartDevice("74", "V7.4", "update", "web/cgi-bin");
            Package("eocupdate74/eocupdate/pkg.tar.gz", "V7.5");
            FtpUpdate update = Tool(device, false, "74");
            // The version given equals the device's, so the run stops before any upload: no
            // archive arrives and no Upload state is reported.
            update.version = "V7.4";

            update.RunUpdate();

            Assert.False(File.Exists(device.PathOf("update/eoc_update.tar.gz")));
            Assert.False(Has(UpdataState.Upload));

            // A device that does not answer the version query is not skipped.
            states.Clear();
            Device silent = StartDevice("74", "V7.4");
            File.Delete(silent.PathOf("etc/version"));
            FtpUpdate silentUpdate = Tool(silent, false);
            silentUpdate.version = "V7.4";

            silentUpdate.RunUpdate();

            // The refusal shows the run went past the version check: this tool selected no family,
            // so it stopped there instead of being skipped.
            Assert.True(Has(UpdataState.Txt, "该设备无权限升级"));
        }

        [Fact]
        public void FailedUploadOrVerificationStopsTheUpdate()
        {
            Device device64 = StartDevice("64", "V6.4");
            Write("eocupdate/fw.fhn.BIN", "new image");
            Write("eoccheck/upgrade.bin", "another image");
            FtpUpdate update64 = Tool(device64, false, "64");
            update64.isxiaoyan = true;

            update64.RunUpdate();

            // The check copy differs from the image sent, so verifying /upgrade.bin gives XYNO.
            // The image is not left on the device, and no reboot follows within 500 ms.
            Assert.True(Has(UpdataState.XYNO, "/upgrade.bin"));
            Assert.False(File.Exists(device64.PathOf("upgrade.bin")));
            Assert.False(device64.Saw("reboot snmp", 500));

            states.Clear();
            Device device74 = StartDevice("74", "V7.4", "update", "web/cgi-bin");
            Package("eocupdate74/eocupdate/pkg.tar.gz", "V7.5");
            Package("eocupdate74/eoccheck/pkg.tar.gz", "V7.6");
            FtpUpdate update74 = Tool(device74, false, "74");
            update74.isxiaoyan = true;

            update74.RunUpdate();

            Assert.True(Has(UpdataState.XYNO, "/update/eoc_update.tar.gz"));
            Assert.False(device74.Saw("reboot snmp", 500));
            // A wait of 0 checks once, which is enough here because the 500 ms wait just before
            // has already passed.
            Assert.False(device74.Saw("reboot web_eoc_restart_sys_set.cgi", 0));
            // The version is unchanged, so the failed verification stopped the run before the
            // package was unpacked.
            Assert.Equal("V7.4\n", File.ReadAllText(device74.PathOf("etc/version")));

            // A 64-family upload that fails twice (the device has no bin/) ends in Failure.
            states.Clear();
            Device noBin = StartDevice("64", "V6.4");
            Write("eocupdate/removeHeader", "rh");

            Tool(noBin, false, "64").RunUpdate();

            Assert.True(Has(UpdataState.Failure));
            Assert.False(Has(UpdataState.Success));
        }

        [Fact]
        public void UpdateToolOnTheDeviceIsNotUploadedAgain()
        {
            Device device = StartDevice("74", "V7.4", "update", "web/cgi-bin");
            string ownTool = "tar -xzf update/eoc_update.tar.gz && printf 'succes@' # the device's own\n";
            Write(device.PathOf("web/cgi-bin/web_eoc_update_tools.cgi"), ownTool);
            Package("eocupdate74/eocupdate/pkg.tar.gz", "V7.5");

            Tool(device, false, "74").RunUpdate();

            // The tool file keeps the device's own text, yet the version moved to V7.5. The run
            // therefore used the tool already present instead of uploading its own copy.
            Assert.Equal(ownTool, File.ReadAllText(device.PathOf("web/cgi-bin/web_eoc_update_tools.cgi")));
            Assert.Equal("V7.5\n", File.ReadAllText(device.PathOf("etc/version")));
        }
    }
}
