/*
 * Each test writes a device description to one temporary file, points the ADL_DEVICE variable at
 * it through libc setenv, then creates an AdlWrapper and checks what its getters return. The
 * device text has one keyword per line followed by its values, and an adapter line starts a new
 * adapter that the following lines belong to. The theories pin down edge cases: the display bits
 * behind IsApu, the OverdriveN version threshold, how fan readings are picked and scaled, and the
 * load range for activity.
 */
using System.IO;
using System.Runtime.InteropServices;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Xunit;

namespace Torritix.TechHub.Plugins.Tests
{
    /// <summary>
    /// Runs AdlWrapper on the native ADL stand-in (stubs/adl), each test with a device file of its
    /// own. The tests share one native library and one environment, so this class runs them one at a
    /// time.
    /// </summary>
    public class AdlWrapperTests
    {
        /// <summary>
        /// A fixed path reused by every Open, which overwrites it before each wrapper is created.
        /// </summary>
        private static readonly string DevicePath = Path.Combine(Path.GetTempPath(), "adl-wrapper-tests-device.txt");

        // .NET's Environment.SetEnvironmentVariable does not reach the native getenv on Linux.
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        /// <summary>
        /// Creates the wrapper as the host does, on the given device; null means no device.
        /// </summary>
        private static AdlWrapper Open(string? device)
        {
            // For null the file is emptied and ADL_DEVICE set to the empty string, so the wrapper
            // is given no device path at all.
            File.WriteAllText(DevicePath, device ?? "");
            // Overwrite 1 replaces the value left by the previous test.
            setenv("ADL_DEVICE", device == null ? "" : DevicePath, 1);
            return new AdlWrapper(new StandardErrorLog());
        }

        [Fact]
        public void Session_IsInitializedWithADevice_AndDisposeReleasesIt()
        {
            var adl = Open("driver 1.0\nadapter A\noverdrive 1 1 7");
            Assert.True(adl.IsInitialized);
            // After Dispose the getter answers null as if uninitialized, and a second wrapper on
            // new text then reads the new driver, so create works again after a release.
            adl.Dispose();
            Assert.Null(adl.GetDriverVersion());
            using var again = Open("driver 2.0");
            Assert.Equal("2.0", again.GetDriverVersion());
        }

        [Fact]
        public void Session_WithoutDevice_IsNotInitialized_AndEveryGetterAnswersEmpty()
        {
            // Without a device no getter throws; each answers null, zero or false.
            using var adl = Open(null);
            Assert.False(adl.IsInitialized);
            Assert.Null(adl.GetDriverVersion());
            Assert.Equal(0, adl.GetNumberOfAdapters());
            Assert.Null(adl.GetAdapterInfoArray(1));
            Assert.False(adl.IsApu());
            Assert.False(adl.IsAdapterActive(0));
            Assert.False(adl.IsOverdriveNSupported());
            Assert.Null(adl.GetBiosVersion(0));
            Assert.Null(adl.GetTemperature(0));
            Assert.Null(adl.GetFanPercentage(0));
            Assert.Null(adl.GetFramebufferMB(0));
            Assert.Null(adl.GetActivity(0));
            Assert.Null(adl.GetParameters(0));
        }

        [Fact]
        public void DriverVersion_IsTheDevicesVersionString()
        {
            using var adl = Open("driver 31.0.21921.1000");
            Assert.Equal("31.0.21921.1000", adl.GetDriverVersion());
        }

        [Fact]
        public void Adapters_AreCountedDescribedAndActiveOrNot_AndAnIndexBeyondThemIsNot()
        {
            using var adl = Open("""
                adapter Radeon A
                udid UDID-A
                bus 3 0 0 4098 1 1 0
                active 1
                adapter Radeon B
                udid UDID-B
                bus 7 0 0 4098 1 1 1
                active 0
                """);
            Assert.Equal(2, adl.GetNumberOfAdapters());
            // The second adapter listed gets AdapterIndex 1, so indexes follow the order of the
            // adapter lines.
            var adapters = adl.GetAdapterInfoArray(2)!.Value.ADLAdapterInfo;
            Assert.Equal((1, "Radeon B", "UDID-B", 7), (adapters[1].AdapterIndex, adapters[1].AdapterName, adapters[1].Udid, adapters[1].BusNumber));
            Assert.True(adl.IsAdapterActive(0));
            Assert.False(adl.IsAdapterActive(1));
            // Index 2 lies past both adapters and reads as not active rather than failing.
            Assert.False(adl.IsAdapterActive(2));
        }

        /// <summary>
        /// In row 1 each display has 0x10000 in only one of mask and value, so the result is true.
        /// In rows 2 and 3 a display with the bit in both gives false. Row 4 shows such a display
        /// on adapter B also counts, and row 5, with no displays at all, gives false.
        /// </summary>
        [Theory]
        [InlineData("display a\ndisplay_type 0 0 0 0x10000 0\ndisplay b\ndisplay_type 0 0 0 0 0x10000", "", true)]
        [InlineData("display a\ndisplay_type 0 0 0 0x10000 0x10000\ndisplay b\ndisplay_type 0 0 0 0x10000 0x10000", "", false)]
        [InlineData("display a\ndisplay_type 0 0 0 0x10000 0\ndisplay b\ndisplay_type 0 0 0 0x10000 0x10000", "", false)]
        [InlineData("display a\ndisplay_type 0 0 0 0x10000 0", "display b\ndisplay_type 0 0 0 0x10000 0x10000", false)]
        [InlineData("", "", false)]
        public void IsApu_OnlyWhenNoDisplayOfAnyAdapterHasTheNStretch1GpuBit(string adapter0Displays, string adapter1Displays, bool expected)
        {
            using var adl = Open($"adapter A\n{adapter0Displays}\nadapter B\n{adapter1Displays}");
            Assert.Equal(expected, adl.IsApu());
        }

        /// <summary>
        /// Only the version field changes, so the rows bracket the threshold: 6 is below it, while
        /// 7 and 8 pass.
        /// </summary>
        [Theory]
        [InlineData(6, false)]
        [InlineData(7, true)]
        [InlineData(8, true)]
        public void OverdriveN_IsSupportedFromVersion7(int version, bool expected)
        {
            using var adl = Open($"adapter A\noverdrive 1 1 {version}");
            Assert.Equal(expected, adl.IsOverdriveNSupported());
        }

        [Fact]
        public void BiosVersion_IsTheDevicesVersionString()
        {
            using var adl = Open("adapter A\nbios_part 113-D7020100-102\nbios_version 022.001.002.008.000001");
            Assert.Equal("022.001.002.008.000001", adl.GetBiosVersion(0));
        }

        [Fact]
        public void Temperature_IsInDegrees()
        {
            // 45500 thousandths divide by 1000 to 45.5, compared to three decimal places.
            using var adl = Open("adapter A\ntemperature 45500");
            Assert.Equal(45.5f, adl.GetTemperature(0)!.Value, 3);
        }

        /// <summary>
        /// With fan_percent 37 and fan_rpm 1500 fixed: Flags 1 yields 37 directly; Flags 0 yields
        /// 1500/3000 = 50; 1500/1200 = 125 is clamped to 100; a 0..0 RPM or 0..0 percent range
        /// yields null even with Flags 1.
        /// </summary>
        [Theory]
        [InlineData("1 0 100 0 3000", 37f)]
        [InlineData("0 0 100 0 3000", 50f)]
        [InlineData("0 0 100 0 1200", 100f)]
        [InlineData("1 0 100 0 0", null)]
        [InlineData("1 0 0 0 3000", null)]
        public void FanPercentage_ReadsPercentOrScalesRpm_AndIsNullForAnEmptyRange(string fanInfo, float? expected)
        {
            using var adl = Open($"adapter A\nfan_info {fanInfo}\nfan_percent 37\nfan_rpm 1500");
            Assert.Equal(expected, adl.GetFanPercentage(0));
        }

        [Fact]
        public void Framebuffer_IsInWholeMiB()
        {
            // 4294967296 bytes / 1048576 = 4096 MiB.
            using var adl = Open("adapter A\nmemory 4294967296 256000 GDDR6");
            Assert.Equal(4096UL, adl.GetFramebufferMB(0));
        }

        [Fact]
        public void Activity_ComesBack_UnlessTheLoadIsOutside0To100()
        {
            using var adl = Open("adapter A\nactivity 250000 125000 1100 87 2 16000 16 16\nadapter B\nactivity 250000 125000 1100 101 2 16000 16 16");
            var activity = adl.GetActivity(0)!.Value;
            Assert.Equal((250000, 125000, 87), (activity.EngineClock, activity.MemoryClock, activity.ActivityPercent));
            // Adapter B reports load 101, one past the range, so its activity is null.
            Assert.Null(adl.GetActivity(1));
        }

        [Fact]
        public void OdParameters_ClockRangesComeBackInKHz()
        {
            // Fields follow ADLODParameters: 3 levels, reporting 1, discrete 0, then engine
            // 50000..300000 step 100, memory 9600..125000 step 100, vddc 700..1200 step 5; the
            // clock values come back ten times larger.
            using var adl = Open("adapter A\nod 3 1 0 50000 300000 100 9600 125000 100 700 1200 5");
            var parameters = adl.GetParameters(0)!.Value;
            Assert.Equal((500000, 3000000, 1000), (parameters.EngineClock.Min, parameters.EngineClock.Max, parameters.EngineClock.Step));
            Assert.Equal((96000, 1250000, 1000), (parameters.MemoryClock.Min, parameters.MemoryClock.Max, parameters.MemoryClock.Step));
        }
    }
}
