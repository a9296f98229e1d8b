/*
 * Checks that eltalorcheck's checkInstallation lists exactly the one file deleted from an
 * installed package version, and returns an empty list once that file is back.
 */
using System;
using System.IO;
using Xunit;

namespace EltaLor.Tests
{
    [Collection("environment")]
    public class EltalorcheckTests
    {
        [Fact]
        public void CheckFindsAMissingFileAndACompleteInstall()
        {
            string root = TestFolders.MakeInstalledLayout("55.1.2.4", "59.5.2.3");
            string missing = Path.Combine(root, "eltalor", "packages", "59.5.2.3", "eltalor.config");

            File.Delete(missing);
            Assert.Equal(new[] { missing }, global::eltalorcheck.eltalorcheck.checkInstallation());

            File.WriteAllText(missing, "sealed");
            Assert.Empty(global::eltalorcheck.eltalorcheck.checkInstallation());
        }
    }
}
