/*
 * Tests of the bundled upgrade packages as Window1 uses them through e64Context: unpacking and
 * listing them, extracting the chosen one into the upload folder, and deleting both folders.
 */
using System;
using System.IO;
using Xunit;

using Bratazo.Tools;

namespace e64UpgradeTool.Tests
{
    public class PackageTests
    {
        [Fact]
        public void NewContextUnpacksAndListsTheBundledPackages()
        {
            // Each test makes its own context and clears it in finally, so the unpacked folders
            // are removed even when an assertion throws.
            e64Context context = new e64Context();
            try
            {
                String[] upgrades = context.Upgrades;
                // Sorted because the order of Upgrades is not relied on; each name is a bundled
                // .zip without its extension, as the check on BRATAZO_NCI_Firmware.zip shows.
                Array.Sort(upgrades);
                Assert.Equal(new String[] { "BRATAZO_NCI_Firmware", "BRATAZO_NCI_Firmware_partial" }, upgrades);
                Assert.True(File.Exists(context.UpgradePath + "\\BRATAZO_NCI_Firmware.zip"));
            }
            finally
            {
                context.Clear();
            }
        }

        [Fact]
        public void ExtractReplacesTheUploadFolderWithThePackagesParts()
        {
            e64Context context = new e64Context();
            try
            {
                // A leftover file is planted first, so the single name asserted below proves that
                // extraction replaces the folder's contents instead of adding to them.
                Directory.CreateDirectory(context.UploadPath);
                File.WriteAllText(context.UploadPath + "\\left_over.bin", "old");
                context.upgradeFile = context.upgradePath + "\\" + "BRATAZO_NCI_Firmware" + ".zip";
                // The package's bytes are read before extraction so they can be compared after it.
                Byte[] package = File.ReadAllBytes(context.upgradeFile);

                Assert.True(new ExtractUpgradeFile(context).Execute());
                String[] files = Directory.GetFiles(context.UploadPath);
                Assert.Equal(new String[] { "nci_firmware.bin" }, Array.ConvertAll(files, Path.GetFileName));
                // The package is only read, never written back.
                Assert.Equal(package, File.ReadAllBytes(context.upgradeFile));

                // A package name with no bundled file makes Execute return false instead of
                // throwing.
                context.upgradeFile = context.upgradePath + "\\" + "BRATAZO_NCI_Missing" + ".zip";
                Assert.False(new ExtractUpgradeFile(context).Execute());
            }
            finally
            {
                context.Clear();
            }
        }

        [Fact]
        public void ClearDeletesBothFolders()
        {
            e64Context context = new e64Context();
            // The paths are kept before Clear, and the upload folder is made by hand because the
            // constructor alone does not create it, so both deletions are tested.
            String upgradePath = context.UpgradePath;
            String uploadPath = context.UploadPath;
            Directory.CreateDirectory(uploadPath);

            context.Clear();

            Assert.False(Directory.Exists(upgradePath));
            Assert.False(Directory.Exists(uploadPath));
        }
    }
}
