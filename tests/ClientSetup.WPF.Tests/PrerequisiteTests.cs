/*
 * Tests that InstallationHelper.CheckPrerequisite requests the two Prereq_VCRedist packages and
 * none of the three Prereq_WI packages, with the expected states tied to a 64-bit machine that is
 * neither version 5.1 nor 5.2.
 */
using System;

using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

using RalviVik.Setup;

using Xunit;

namespace ClientSetup.WPF.Tests
{
    public class PrerequisiteTests
    {
        [Fact]
        public void OnlyThePrerequisitesThisMachineNeedsArePlanned()
        {
            // This machine is 64-bit and neither Windows XP (5.1) nor Server 2003 (5.2).
            Version os = Environment.OSVersion.Version;
            // If either assert fails, the test stops here, so the state checks below run only on
            // the kind of machine they are written for.
            Assert.True(Environment.Is64BitOperatingSystem);
            Assert.False(os.Major == 5 && (os.Minor == 1 || os.Minor == 2));

            // Present requests the package; None leaves it out of the plan.
            Assert.Equal(RequestState.Present, InstallationHelper.CheckPrerequisite("Prereq_VCRedist11_x86"));
            Assert.Equal(RequestState.Present, InstallationHelper.CheckPrerequisite("Prereq_VCRedist10_x64"));
            Assert.Equal(RequestState.None, InstallationHelper.CheckPrerequisite("Prereq_WI_200364"));
            Assert.Equal(RequestState.None, InstallationHelper.CheckPrerequisite("Prereq_WI_200332"));
            Assert.Equal(RequestState.None, InstallationHelper.CheckPrerequisite("Prereq_WI_XP32"));
        }
    }
}
