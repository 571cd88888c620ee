/*
 * Tests the license-file helpers and the license key against a fresh folder under the system temp
 * path. The constructor creates the folder and points both static onException hooks at the
 * instance's errors list, so file and key failures are collected there rather than thrown. Tests
 * assert that the list is empty or holds an exact count. Dispose clears both hooks and deletes the
 * folder with everything in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SOLNOTEC.License;
using Xunit;

public class LicenseFilesTests : IDisposable
{
    /// <summary>
    /// The GUID in "N" format makes the name unique, so each test instance writes to its own
    /// folder.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "lic-" + Guid.NewGuid().ToString("N"));
    private readonly List<Exception> errors = new List<Exception>();

    public LicenseFilesTests()
    {
        Directory.CreateDirectory(folder);
        // The hooks are static, so each new instance replaces the previous instance's handlers
        // with its own list.
        SOLNOTECLicenseFiles.onException = (where, ex) => errors.Add(ex);
        SOLNOTECLicenseKey.onException = (where, ex) => errors.Add(ex);
    }

    public void Dispose()
    {
        SOLNOTECLicenseFiles.onException = null;
        SOLNOTECLicenseKey.onException = null;
        Directory.Delete(folder, true);
    }

    [Fact]
    public void EntriesAreWrittenListedAndDeletedByName()
    {
        // Traced: the key " ab-12 " is trimmed and upper-cased to "AB-12", the id "my-id_01" loses
        // '-' and '_' to become "myid01", and " v1.2-beta3 " keeps only digits and dots to become
        // "1.23". The fields are joined with '~' in the order key, sku, id, version.
        string entry = SOLNOTECLicenseFiles.entryName("S", " ab-12 ", "my-id_01", " v1.2-beta3 ");
        Assert.Equal("AB-12~S~myid01~1.23", entry);
        SOLNOTECLicenseFiles.writeFlag(folder, entry);
        SOLNOTECLicenseFiles.writeFlag(folder, "plainfile.txt");

        // Sorting on isEntry puts the parsed entry first, so the assertions do not depend on the
        // order in which the folder lists its files.
        var listed = SOLNOTECLicenseFiles.list(folder).OrderByDescending(e => e.isEntry).ToList();
        Assert.Equal(2, listed.Count);
        Assert.Equal(("S", "AB-12", "myid01", "1.23", true), (listed[0].sku, listed[0].key, listed[0].id, listed[0].version, listed[0].isEntry));
        // A name that is not an entry keeps the whole file name in sku.
        Assert.Equal(("plainfile.txt", false), (listed[1].sku, listed[1].isEntry));

        SOLNOTECLicenseFiles.delete(folder, entry);
        Assert.Equal("plainfile.txt", Assert.Single(SOLNOTECLicenseFiles.list(folder)).sku);
        SOLNOTECLicenseFiles.clearFolder(folder);
        Assert.Empty(SOLNOTECLicenseFiles.list(folder));
        // No write, list, delete or clear reported an exception.
        Assert.Empty(errors);
    }

    [Fact]
    public void NamesCleanTheirFields()
    {
        // An empty id is kept as an empty field because a version follows it.
        Assert.Equal("AB12~S~~1.0", SOLNOTECLicenseFiles.entryName("S", "AB12", "", "1.0"));
        // An empty key is written as "NO-KEY", and the bundle becomes a fifth field.
        Assert.Equal("NO-KEY~S~myid01~1.23~Toolkit", SOLNOTECLicenseFiles.entryName("S", "", "my-id_01", " v1.2-beta3 ", "Toolkit"));
        // A key of "xyz" or of 65 characters is replaced by "INVALID-KEY", and the omitted id and
        // version add no fields.
        Assert.Equal("INVALID-KEY~S", SOLNOTECLicenseFiles.entryName("S", "xyz"));
        Assert.Equal("INVALID-KEY~S", SOLNOTECLicenseFiles.entryName("S", new string('A', 65)));
        // The lower-case bundle "toolkit" is not appended, and with nothing after them the empty
        // id and version are dropped too.
        Assert.Equal("AB~S", SOLNOTECLicenseFiles.entryName("S", "AB", "", "", "toolkit"));
        Assert.Equal("FREE~S~id~2.0", SOLNOTECLicenseFiles.freeName("S", "id", "2.0"));
        Assert.Equal("AB~SOLNOTEC.SOLNOTEC.Site", SOLNOTECLicenseFiles.siteName("AB"));
        Assert.Equal("AB~SOLNOTEC.SOLNOTEC.Toolkit", SOLNOTECLicenseFiles.bundleName("Toolkit", "AB"));
        // bundleOfSku strips the dotted prefix that bundleName adds, and gives "" for the site
        // sku.
        Assert.Equal("Toolkit", SOLNOTECLicenseFiles.bundleOfSku("SOLNOTEC.SOLNOTEC.Toolkit"));
        Assert.Equal("", SOLNOTECLicenseFiles.bundleOfSku("SOLNOTEC.SOLNOTEC.Site"));
    }

    [Fact]
    public void ParseAcceptsTwoToFiveFields()
    {
        var noKey = SOLNOTECLicenseFiles.parse("NO-KEY~S~ID");
        Assert.Equal(("S", "", "ID", true), (noKey.sku, noKey.key, noKey.id, noKey.isEntry));
        Assert.True(SOLNOTECLicenseFiles.isFree(SOLNOTECLicenseFiles.parse("FREE~S~id~2.0")));
        // The FREE marker is matched by case, so "free" is not free.
        Assert.False(SOLNOTECLicenseFiles.isFree(SOLNOTECLicenseFiles.parse("free~S")));
        Assert.Equal("Toolkit", SOLNOTECLicenseFiles.parse("K~S~i~1~Toolkit").bundle);
        var six = SOLNOTECLicenseFiles.parse("a~b~c~d~e~f");
        // Six fields are too many: the name is not an entry and the whole name lands in sku.
        Assert.Equal(("a~b~c~d~e~f", false), (six.sku, six.isEntry));
        Assert.False(SOLNOTECLicenseFiles.parse("single").isEntry);
    }

    [Fact]
    public void FileFailuresAreReportedNotThrown()
    {
        // The subfolder is never created, so every file call below fails.
        string missing = Path.Combine(folder, "missing");
        Assert.Empty(SOLNOTECLicenseFiles.list(missing));
        SOLNOTECLicenseFiles.clearFolder(missing);
        SOLNOTECLicenseFiles.writeFlag(missing, "AB~S");
        // Each of the three calls reported exactly one exception and none of them threw. Listing
        // the missing folder reports DirectoryNotFoundException first.
        Assert.Equal(3, errors.Count);
        Assert.IsType<DirectoryNotFoundException>(errors[0]);
    }

    [Fact]
    public void FlagsCountTheirOwnNameOrAll()
    {
        Assert.False(SOLNOTECLicenseFiles.flagExists(folder, "S"));
        // A flag file named "ALL" satisfies the check for any sku.
        SOLNOTECLicenseFiles.writeFlag(folder, "ALL");
        Assert.True(SOLNOTECLicenseFiles.flagExists(folder, "S"));
    }

    [Fact]
    public void KeyIsBoundToDllAndMac()
    {
        const string expected = "4C80-617C-E12A-4777-5527-15D4-9B64";
        // The key does not change with the case of either the name or the MAC, while changing one
        // MAC byte gives a different key.
        Assert.Equal(expected, SOLNOTECLicenseKey.getKey("mine", "00.10.7F.AA.BB.CC"));
        Assert.Equal(expected, SOLNOTECLicenseKey.getKey("MINE", "00.10.7f.aa.bb.cc"));
        Assert.NotEqual(expected, SOLNOTECLicenseKey.getKey("mine", "00.10.7F.AA.BB.CD"));
        // This machine's adapter, upper-cased as on a controller (empty on a machine without one).
        Assert.Matches(new Regex("^(([0-9A-F]{2}\\.){5}[0-9A-F]{2})?$"), SOLNOTECLicenseKey.MAC());

        // A null name gives "" and reports a NullReferenceException through onException, which is
        // the only error this test collects.
        Assert.Equal("", SOLNOTECLicenseKey.getKey(null, "00.10.7F.AA.BB.CC"));
        Assert.IsType<NullReferenceException>(Assert.Single(errors));
    }
}
