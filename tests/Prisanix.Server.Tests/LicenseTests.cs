/*
 * Checks when the server needs a licence. A fresh database of the demo configuration reports
 * NotRequired and counts as licensed. A work folder with 30 extra document types requires a
 * licence and cancels saving a document. Installing a licence whose signature does not verify is
 * refused, and the licence file is not written.
 */
using System.Text;
using Prisanix.Licensing;
using Prisanix.Server.Licensing;
using Xunit;

namespace Prisanix.Server.Tests;

[Collection("server")]
public class LicenseTests
{
    [Theory]
    [InlineData("SQLite")]
    [InlineData("PostgreSQL")]
    public void AFreshDatabaseOfTheConfigurationNeedsNoLicence(string provider)
    {
        var cs = ServerFixture.NewConnectionString(provider);
        if (cs == null) return;
        var context = ServerFixture.Start(cs);

        // The snapshot's Status is compared as text, here NotRequired.
        var snapshot = ServerLicense.GetSnapshot(context);

        Assert.Equal("NotRequired", snapshot.Status);
        Assert.True(context.IsLicensed);
        Assert.False(context.RequiresLicense);
    }

    [Fact]
    public void ALargeConfigurationWithoutASignedLicenceIsUnlicensedAndDocumentsAreReadOnly()
    {
        // 30 more document types than the demo configuration's one.
        var folder = ServerFixture.CopyConfig();
        // Each generated description gets its own name, table and TypeId, Doc1 with doc_d1 through
        // Doc30 with doc_d30.
        var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><ParametrizedData>");
        for (var i = 1; i <= 30; i++)
            xml.Append($"<DocumentObjectDescription Name=\"Doc{i}\" LocalName=\"Doc{i}\" TableName=\"doc_d{i}\" TypeId=\"Doc{i}\" />");
        File.WriteAllText(Path.Combine(folder, "Many.object"), xml.Append("</ParametrizedData>").ToString());
        var context = ServerFixture.Start(ServerFixture.NewSqliteConnectionString(), folder);

        Assert.True(context.RequiresLicense);
        Assert.False(context.IsLicensed);
        var doc = context.Repository.CreateDocument("Income");
        // Without a licence, saving is canceled and reported through Canceled rather than by an
        // exception.
        Assert.True(context.Repository.SaveChanges(doc).Canceled);

        // A licence file with no valid signature is refused and not kept.
        var unsigned = ServerLicense.Install(context, "<License><Type>Hardware</Type><HardwareId>" + HardwareIdProvider.GetCurrent() + "</HardwareId><Signature>AAAA</Signature></License>");
        // The hardware id is the current machine's, so the signature is the only check that fails.
        Assert.Equal("InvalidSignature", unsigned.Status);
        Assert.False(unsigned.IsLicensed);
        // A refused install leaves nothing at the licence store's path.
        Assert.False(File.Exists(LicenseFileStore.GetPath()));
    }
}
