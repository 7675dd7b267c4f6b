using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ModularDeploymentValidator.Tests
{
    /// <summary>The program run as a process on packages and WMI repository files that the tests make.</summary>
    [Collection(nameof(Fixture))]
    public class ProgramTests
    {
        private readonly Fixture _Fixture;

        public ProgramTests(Fixture fixture)
        {
            _Fixture = fixture;
        }

        private static string Wmi(string model = "Torritix P2M5421", string sku = "0C1A", string caption = "Intel64 Family 6", string systemType = "2", string thermal = "False", string sustaining = "False")
        {
            return $"Win32_ComputerSystem.Model={model}\nWin32_ComputerSystem.SystemSKUNumber={sku}\nWin32_ComputerSystem.PCSystemType={systemType}\n" +
                $"Win32_Processor.Caption={caption}\nTorritix_SystemInfo.SupportUserSelectableThermalTable={thermal}\nTorritix_SystemInfo.IsSustainingPrecisionPlatform={sustaining}\n";
        }

        private string Run(string wmi, System.Action<string> edit = null, int exitCode = 0)
        {
            (int code, string output) = _Fixture.Run(Fixture.Sign(_Fixture.Pack(edit), _Fixture.Torritix), wmi);
            Assert.True(exitCode == code, output);
            return output;
        }

        [Fact]
        public void PlatformBeatsProductLineBeatsDefaults()
        {
            string output = Run(Wmi());
            Assert.Contains("Source = Platform_0C1A\n", output);
            Assert.Contains("LineSource = ProLaptops\n", output);
            Assert.Contains("DefaultOnly = Default\n", output);
            Assert.Contains("Features = [Power, Audio]\n", output);
        }

        [Fact]
        public void LoadingFallsBackOrFailsAsTheCodeSays()
        {
            // An unknown model leaves out the product-line layer only.
            string output = Run(Wmi(model: "Unnamed 1"));
            Assert.Contains("Source = Platform_0C1A\n", output);
            Assert.Contains("LineSource = Default\n", output);

            // Without a "1.0" map the first map is taken.
            output = Run(Wmi(), folder => File.WriteAllText(Path.Combine(folder, "IndexConfig.xml"),
                "<IndexConfig ProductId=\"Atlas\"><ConfigMap AppVersion=\"0.8\">Config_1_0</ConfigMap><ConfigMap AppVersion=\"2.0\">Missing</ConfigMap></IndexConfig>"));
            Assert.Contains("Source = Platform_0C1A\n", output);

            output = Run(Wmi(), folder => File.Delete(Path.Combine(folder, "IndexConfig.xml")), 1);
            Assert.Contains("LoadAppConfig: Failed to load IndexConfig.xml", output);
        }

        [Fact]
        public void UnsignedPackageIsRefused()
        {
            (int code, string output) = _Fixture.Run(_Fixture.Pack(), Wmi());
            Assert.Equal(1, code);
            Assert.Contains("No valid signature found for", output);
        }

        [Theory]
        [InlineData("Torritix P2M5421", "TorritixProLaptops")]
        [InlineData("OptiPlex 7090", "OptiPlex")]
        [InlineData("", "Unknown")]
        public void ModelIdPicksProductLine(string model, string systemModel)
        {
            Assert.Contains($"Model: {systemModel}\n", Run(Wmi(model: model)));
        }

        [Theory]
        [InlineData("Atlas", "AMD64 Family 25", "Torritix P2M5421", "2", "False", "False", "Network: False|PresenceDetection: False|Power: True|Audio: True|Analytics: False")]
        [InlineData("Titan", "AMD64 Family 25", "Torritix P2M5421", "2", "False", "False", "Network: True|PresenceDetection: False")]
        [InlineData("Atlas", "Intel64 Family 6", "Vostro 3420", "2", "False", "False", "Network: False|PresenceDetection: True")]
        [InlineData("Atlas", "Intel64 Family 6", "OptiPlex 7090", "1", "False", "False", "Network: False|Power: False")]
        [InlineData("Atlas", "Intel64 Family 6", "Precision 3660", "1", "True", "True", "Network: False|Power: True|Audio: False|Analytics: True")]
        [InlineData("Atlas", "Intel64 Family 6", "Precision 5570", "2", "False", "False", "Network: True|Analytics: True")]
        [InlineData("Atlas", "Intel64 Family 6", "Torritix Latitude 7330 Rugged Extreme", "2", "False", "False", "Analytics: True")]
        public void HardwareChecksFollowTheirRules(string productId, string caption, string model, string systemType, string thermal, string sustaining, string expected)
        {
            string output = Run(Wmi(model, "0C1A", caption, systemType, thermal, sustaining),
                folder => File.WriteAllText(Path.Combine(folder, "IndexConfig.xml"), File.ReadAllText(Path.Combine(folder, "IndexConfig.xml")).Replace("Atlas", productId)));
            foreach (string check in expected.Split('|'))
            {
                Assert.Contains(check + "\n", output);
            }
        }

        [Fact]
        public void LogFileInWorkingDirectoryHoldsInfoAndNoDebugLines()
        {
            string workingDirectory = Directory.CreateDirectory(Path.Combine(_Fixture.Folder, "log")).FullName;
            (int code, string output) = _Fixture.Run(Fixture.Sign(_Fixture.Pack(), _Fixture.Torritix), Wmi(sku: "FFFF"), "--log-in-working-directory", workingDirectory);
            Assert.True(code == 0, output);

            string log = File.ReadAllText(Directory.GetFiles(workingDirectory, "ModularDeploymentValidator_*.log").Single());
            Assert.Matches(new Regex(@"^\W?\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] \{Info @ ModularDeploymentValidator\.ModularConfigManager\} LoadDefaultConfig: ProductId = Atlas\r?$", RegexOptions.Multiline), log);
            Assert.DoesNotContain("Debug", log);
        }
    }
}
