/*
 * Tests the configuration, settings and system-user workers through a proxy from the shared
 * fixture, and tests device registration separately. Configuration tests build XML documents with
 * a chosen number of lineitem elements, save them against a new quote, and check them both through
 * the worker and straight from the exp_configuration and exp_configurationchunk records. Chunks
 * are rejoined by exp_seqno. Settings tests prefix names with a fresh GUID so that rows other
 * tests leave in the shared organization are filtered out. Role tests count systemuserroles rows.
 * DeviceRegistrationTests runs in its own collection with parallelization disabled, because it
 * changes the process-wide current directory.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using CrmStandIn;
using Microsoft.Xrm.Sdk;
using Renlerio.MPC.Common.Documents;
using Renlerio.MPC.Common.Integration.MSCrm;
using Renlerio.MSCrm.Core.Sdk.Crm50.Sys;
using Renlerio.MSCrm.Core.Sys;
using Xunit;

namespace Renlerio.MSCrm.Core.Sdk.Crm50.Tests
{
    /// <summary>
    /// The configuration, settings and system user workers against the stand-in organization.
    /// </summary>
    [Collection(StandInCollection.Name)]
    public class WorkerTests
    {
        /// <summary>
        /// This is the chunk length the tests expect the worker to split stored text at. For
        /// example, a 200001-character document is stored as chunks of 100000, 100000 and 1.
        /// </summary>
        private const int ChunkSize = 100000;
        private static readonly CrmName _quote = new CrmName("quote");
        private readonly CrmOrganization _org;
        private readonly ICrmServiceProxy _proxy;
        /// <summary>
        /// These workers are created per test instance and get the proxy on every call rather than
        /// holding it.
        /// </summary>
        private readonly IConfigurationWorker _configurations = new ConfigurationWorkerImpl();
        private readonly ISettingsWorker _settings = new SettingsWorkerImpl();
        private readonly ISystemUserWorker _users = new SystemUserWorkerImpl();

        public WorkerTests(StandIn standIn)
        {
            _org = standIn.Organization;
            _proxy = standIn.Connect();
        }

        private Guid newQuote()
        {
            return _org.Add(new Entity("quote") { ["name"] = "Configured" });
        }

        // A configuration document with the given line items, padded to the given length.
        private static string document(int lineItems, int length = 0, string data = "")
        {
            // The document has lineItems lineitem elements, numbered from 0, followed by a data
            // element holding the given text.
            var xml = "<mpcconfiguration>" + string.Concat(Enumerable.Range(0, lineItems).Select(i => "<lineitem id=\"" + i + "\" />")) + "<data>" + data + "</data></mpcconfiguration>";
            // Padding of 'x' goes right after <data> so the result is exactly length characters
            // long. A document already that long or longer is returned unchanged, so length 0
            // means no padding.
            return xml.Length < length ? xml.Replace("<data>", "<data>" + new string('x', length - xml.Length)) : xml;
        }

        private Entity[] stored(Guid quoteId)
        {
            // Configurations are matched to a quote only through the exp_ref_quoteid lookup, and
            // records without it are skipped.
            return _org.All("exp_configuration").Where(c => c.GetAttributeValue<EntityReference>("exp_ref_quoteid")?.Id == quoteId).ToArray();
        }

        private string[] chunks(Guid configurationId)
        {
            // Chunk rows are ordered by their integer exp_seqno, so concatenating the result
            // rebuilds the stored text.
            return _org.All("exp_configurationchunk").Where(c => c.GetAttributeValue<EntityReference>("exp_configurationid")?.Id == configurationId)
                .OrderBy(c => (int)c["exp_seqno"]).Select(c => (string)c["exp_chunkdata"]).ToArray();
        }

        [Fact]
        public void SavesAndReadsBackAConfiguration()
        {
            var quoteId = newQuote();
            var xml = document(3);
            // The last argument asks for compression. The assertions below show the header's
            // RawConfiguration is the stored, compressed text, and its length is CompressedLength.
            _configurations.SaveConfiguration(_proxy, _quote, quoteId, xml, true);

            Assert.Equal(xml, _configurations.GetConfiguration(_proxy, _quote, quoteId));
            Assert.Equal(xml, _configurations.GetConfigurationEx(_proxy, _quote, quoteId, out var header));
            var config = Assert.Single(stored(quoteId));
            // The saved configuration is owned by the organization's user.
            Assert.Equal(_org.UserId, ((EntityReference)config["ownerid"]).Id);
            Assert.Equal(string.Concat(chunks(config.Id)), header.RawConfiguration);
            Assert.Equal(header.RawConfiguration.Length, header.CompressedLength);
            // The expected values are TotalLength as the xml length, revision 1 for a first save,
            // ConfigCount 3 for the three line items, and a single chunk.
            Assert.Equal(new[] { xml.Length, 1, 3, 1 }, new[] { header.TotalLength, header.RevisionNumber, header.ConfigCount, header.ChunkCount });
            // GetConfigurationHeader must report the same counts as GetConfigurationEx without
            // returning the document.
            var plain = _configurations.GetConfigurationHeader(_proxy, _quote, quoteId);
            Assert.Equal(new[] { header.CompressedLength, xml.Length, 1, 3, 1 }, new[] { plain.CompressedLength, plain.TotalLength, plain.RevisionNumber, plain.ConfigCount, plain.ChunkCount });

            _configurations.DeleteConfiguration(_proxy, _quote, quoteId);
            // After the delete, reading gives null rather than an empty string, and no
            // configuration record is left.
            Assert.Null(_configurations.GetConfiguration(_proxy, _quote, quoteId));
            Assert.Empty(stored(quoteId));
        }

        [Fact]
        public void SplitsLongConfigurationsIntoChunksCompressedOrNot()
        {
            var plainId = newQuote();
            // The document is padded to 200001 characters and saved without compression, so it
            // splits into 3 chunks, and CompressedLength stays 0.
            var xml = document(2, 2 * ChunkSize + 1);
            _configurations.SaveConfiguration(_proxy, _quote, plainId, xml, false);

            Assert.Equal(xml, _configurations.GetConfigurationEx(_proxy, _quote, plainId, out var header));
            Assert.Equal(new[] { 0, 3, 2 }, new[] { header.CompressedLength, header.ChunkCount, header.ConfigCount });
            var parts = chunks(Assert.Single(stored(plainId)).Id);
            Assert.Equal(new[] { ChunkSize, ChunkSize, 1 }, parts.Select(p => p.Length));
            Assert.Equal(xml, string.Concat(parts));

            var random = new Random(7);
            // The noise is 150000 random bytes written as 300000 hex characters, which compresses
            // poorly enough to still need more than one chunk. The fixed seed keeps it the same on
            // every run.
            var noise = string.Concat(Enumerable.Range(0, 3 * ChunkSize / 2).Select(i => random.Next(256).ToString("x2")));
            var compressedId = newQuote();
            var big = document(2, 0, noise);
            _configurations.SaveConfiguration(_proxy, _quote, compressedId, big, true);

            Assert.Equal(big, _configurations.GetConfigurationEx(_proxy, _quote, compressedId, out header));
            Assert.True(header.ChunkCount > 1);
            // The chunk count is the ceiling of the compressed length over ChunkSize. For example,
            // 250000 characters gives (250000 + 99999) / 100000 = 3.
            Assert.Equal((header.CompressedLength + ChunkSize - 1) / ChunkSize, header.ChunkCount);
            Assert.Equal(header.RawConfiguration, string.Concat(chunks(Assert.Single(stored(compressedId)).Id)));
        }

        [Fact]
        public void SavingAgainRaisesTheRevisionAndKeepsOnlyTheNewest()
        {
            var quoteId = newQuote();
            _configurations.SaveConfiguration(_proxy, _quote, quoteId, document(1));
            // The second save, made without the compression flag, is checked below to have stored
            // compressed text (CompressedLength above 0).
            _configurations.SaveConfiguration(_proxy, _quote, quoteId, document(2), 3);
            Assert.True(_configurations.GetConfigurationHeader(_proxy, _quote, quoteId).CompressedLength > 0);
            var xml = document(4);
            // Saving with revision 3 and no compression still leaves a single configuration
            // record, at revision 3 with one uncompressed chunk.
            _configurations.SaveConfiguration(_proxy, _quote, quoteId, xml, false, 3);

            var config = Assert.Single(stored(quoteId));
            Assert.Equal(3, config["exp_revisionnumber"]);
            Assert.Equal(0, config["exp_compressedlength"]);
            Assert.Equal(xml, _configurations.GetConfiguration(_proxy, _quote, quoteId));
            Assert.Equal(new[] { xml }, chunks(config.Id));
        }

        [Fact]
        public void NoLineItemsOrDeleteRemovesTheConfiguration()
        {
            var quoteId = newQuote();
            _configurations.SaveConfiguration(_proxy, _quote, quoteId, document(1));
            // A document with no line items removes the saved configuration instead of storing it.
            _configurations.SaveConfiguration(_proxy, _quote, quoteId, document(0));

            Assert.Empty(stored(quoteId));
            Assert.Null(_configurations.GetConfigurationEx(_proxy, _quote, quoteId, out var header));
            // Even with no configuration, the out header is filled, and every count is zero.
            Assert.Equal(new[] { 0, 0, 0, 0 }, new[] { header.TotalLength, header.RevisionNumber, header.ConfigCount, header.ChunkCount });

            _configurations.SaveConfiguration(_proxy, _quote, quoteId, document(1));
            // The DeleteConfiguration overload with the extra argument also removes the record.
            _configurations.DeleteConfiguration(_proxy, _quote, quoteId, 3);
            Assert.Empty(stored(quoteId));
            Assert.Null(_configurations.GetConfiguration(_proxy, _quote, quoteId));
        }

        [Fact]
        public void SavingForAMissingRecordThrowsArgumentException()
        {
            var missing = Guid.NewGuid();
            var ex = Assert.Throws<ArgumentException>(() => _configurations.SaveConfiguration(_proxy, _quote, missing, document(1)));
            // The error message carries the quote id in braced "B" format.
            Assert.Contains(missing.ToString("B"), ex.Message);
        }

        /// <summary>
        /// Legacy data is raw deflate of the UTF-8 text, then Base64. The records are inserted
        /// straight into the organization, so reading them does not depend on how the worker itself
        /// writes.
        /// </summary>
        [Fact]
        public void ReadsConfigurationsCompressedTheLegacyWay()
        {
            var xml = document(2);
            string legacy;
            using (var output = new MemoryStream())
            {
                using (var deflate = new DeflateStream(output, CompressionMode.Compress))
                {
                    var bytes = Encoding.UTF8.GetBytes(xml);
                    deflate.Write(bytes, 0, bytes.Length);
                }
                legacy = Convert.ToBase64String(output.ToArray());
            }
            var quoteId = newQuote();
            // The header fields stored here are what the read must echo back: revision 4, two
            // configs, one chunk and the Base64 length.
            var configId = _org.Add(new Entity("exp_configuration")
            {
                ["exp_ref_quoteid"] = new EntityReference("quote", quoteId), ["exp_chunkcount"] = 1, ["exp_revisionnumber"] = 4,
                ["exp_totallength"] = xml.Length, ["exp_compressedlength"] = legacy.Length, ["exp_configcount"] = 2
            });
            _org.Add(new Entity("exp_configurationchunk")
            {
                ["exp_configurationid"] = new EntityReference("exp_configuration", configId), ["exp_seqno"] = 0, ["exp_chunkdata"] = legacy, ["exp_revisionnumber"] = 4
            });

            Assert.Equal(xml, _configurations.GetConfigurationEx(_proxy, _quote, quoteId, out var header));
            Assert.Equal(new[] { legacy.Length, xml.Length, 4, 2, 1 }, new[] { header.CompressedLength, header.TotalLength, header.RevisionNumber, header.ConfigCount, header.ChunkCount });
        }

        [Fact]
        public void CommitsNewSettingsAndLoadsThem()
        {
            var tag = Guid.NewGuid().ToString("N");
            var settings = new Settings();
            // Guid.Empty marks these settings as new, so the commit creates them and gives each an
            // id, which the next lookup by s.Id relies on.
            settings.Add(new Setting(Guid.Empty, tag + "a", "1"));
            settings.Add(new Setting(Guid.Empty, tag + "b", "2"));
            _settings.CommitSettings(_proxy, settings, out var affected);

            Assert.Equal(2, affected);
            Assert.All(settings.EnumSettings(), s => Assert.Equal(s.Value, _org.Get("exp_setting", s.Id)?["exp_value"]));
            // Only settings with this test's tag are compared, ordered by name so that "a" comes
            // before "b" as in the committed set.
            var loaded = _settings.LoadSettings(_proxy).EnumSettings().Where(s => s.Name.StartsWith(tag)).OrderBy(s => s.Name);
            Assert.Equal(settings.EnumSettings().Select(s => s.Id + s.Name + s.Value), loaded.Select(s => s.Id + s.Name + s.Value));
        }

        [Fact]
        public void CommitUpdatesChangedSettingsAndDeletesMarkedOnes()
        {
            var tag = Guid.NewGuid().ToString("N");
            // Sorted by name, "changed", "deleted" and "kept" come back in the same order as ids,
            // so mine[i] matches ids[i].
            var ids = new[] { "changed", "deleted", "kept" }.Select(n => _org.Add(new Entity("exp_setting") { ["exp_name"] = tag + n, ["exp_value"] = "old" })).ToArray();
            var settings = _settings.LoadSettings(_proxy);
            var mine = settings.EnumSettings().Where(s => s.Name.StartsWith(tag)).OrderBy(s => s.Name).ToArray();
            mine[0].Value = "new";
            mine[1].MarkForDeletion();
            // modifiedon is captured before the commit to prove the untouched setting is not
            // rewritten.
            var modified = _org.Get("exp_setting", ids[2])["modifiedon"];
            _settings.CommitSettings(_proxy, settings, out var affected);

            // Two rows are affected, one update and one delete, and the kept setting does not
            // count.
            Assert.Equal(2, affected);
            Assert.Equal("new", _org.Get("exp_setting", ids[0])["exp_value"]);
            Assert.Equal(ids[0], mine[0].Id);
            Assert.Null(_org.Get("exp_setting", ids[1]));
            // Committing a deletion also drops the setting from the in-memory collection.
            Assert.DoesNotContain(mine[1], settings.EnumSettings());
            Assert.Equal(modified, _org.Get("exp_setting", ids[2])["modifiedon"]);
        }

        [Fact]
        public void RetrieveSettingConvertsOrGivesTheDefault()
        {
            var tag = Guid.NewGuid().ToString("N");
            _org.Add(new Entity("exp_setting") { ["exp_name"] = tag + "number", ["exp_value"] = "42" });
            _org.Add(new Entity("exp_setting") { ["exp_name"] = tag + "text", ["exp_value"] = "forty-two" });

            // "42" converts to the requested int type. A missing name and text that won't convert
            // ("forty-two") both give the default of -1.
            Assert.Equal(42, _settings.RetrieveSetting(_proxy, tag + "number", -1));
            Assert.Equal(-1, _settings.RetrieveSetting(_proxy, tag + "missing", -1));
            Assert.Equal(-1, _settings.RetrieveSetting(_proxy, tag + "text", -1));
        }

        private Guid newRole(string name)
        {
            // Each role gets its own root role, set as its parentrootroleid.
            var root = _org.Add(new Entity("role") { ["name"] = name + " root" });
            return _org.Add(new Entity("role") { ["name"] = name, ["parentrootroleid"] = new EntityReference("role", root) });
        }

        private int held(Guid userId, Guid roleId)
        {
            // Counts the user's links to the role, so 0 means not held and 1 means held once.
            return _org.All("systemuserroles").Count(r => (Guid)r["systemuserid"] == userId && (Guid)r["roleid"] == roleId);
        }

        [Fact]
        public void AssociatesAndDisassociatesASecurityRole()
        {
            var roleId = newRole("Salesperson");
            // The default flags still give a user object that association can work with.
            var user = _proxy.Helper.WhoAmI(_org.UserId, CrmWhoAmIFlags.Default);

            _users.AssociateUserWithSecurityRole(_proxy, user, roleId);
            Assert.Equal(1, held(user.UserId, roleId));
            _users.DisassociateUserFromSecurityRole(_proxy, user, roleId);
            Assert.Equal(0, held(user.UserId, roleId));
        }

        [Fact]
        public void RoleChangesThatAreAlreadyInPlaceSendNothing()
        {
            var heldId = newRole("Held");
            var lackedId = newRole("Lacked");
            var userId = _org.UserId;
            _org.Add(new Entity("systemuserroles") { ["systemuserid"] = userId, ["roleid"] = heldId });

            // For both flag sets, associating a role already held and disassociating one never
            // held must leave the counts as they were.
            foreach (var flags in new[] { CrmWhoAmIFlags.Default, CrmWhoAmIFlags.IncludeRolesInfo })
            {
                var user = _proxy.Helper.WhoAmI(userId, flags);
                _users.AssociateUserWithSecurityRole(_proxy, user, heldId);
                _users.DisassociateUserFromSecurityRole(_proxy, user, lackedId);
                Assert.Equal(1, held(userId, heldId));
                Assert.Equal(0, held(userId, lackedId));
            }

            // With roles info loaded, disassociating a role that is held does remove it.
            var informed = _proxy.Helper.WhoAmI(userId, CrmWhoAmIFlags.IncludeRolesInfo);
            _users.DisassociateUserFromSecurityRole(_proxy, informed, heldId);
            Assert.Equal(0, held(userId, heldId));

            // A null user is rejected with ArgumentNullException whose ParamName is "user".
            Assert.Equal("user", Assert.Throws<ArgumentNullException>(() => _users.AssociateUserWithSecurityRole(_proxy, null, heldId)).ParamName);
            Assert.Equal("user", Assert.Throws<ArgumentNullException>(() => _users.DisassociateUserFromSecurityRole(_proxy, null, heldId)).ParamName);
        }
    }

    /// <summary>
    /// Parallelization is disabled because these tests change Environment.CurrentDirectory, which
    /// is shared by the whole process.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class DeviceFileCollection
    {
        public const string Name = "device file";
    }

    /// <summary>
    /// DeviceRegistration, in a fresh current directory (the device file is relative to it under Mono).
    /// </summary>
    [Collection(DeviceFileCollection.Name)]
    public sealed class DeviceRegistrationTests : IDisposable
    {
        private readonly string _previous = Environment.CurrentDirectory;
        /// <summary>
        /// A new uniquely named temp folder is used for each test instance, so no device file from
        /// an earlier test is present.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string _file;

        public DeviceRegistrationTests()
        {
            Directory.CreateDirectory(_folder);
            Environment.CurrentDirectory = _folder;
            // GetFullPath resolves any relative result against the current directory set just
            // above, which is why the directory is changed first.
            _file = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), @"Renlerio\DeviceInfo.xml"));
        }

        public void Dispose()
        {
            // The previous directory is restored before the folder is deleted, so the process is
            // not left in a removed directory.
            Environment.CurrentDirectory = _previous;
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void RegistersReadsAndUnregistersTheDevice()
        {
            Assert.False(DeviceRegistration.IsRegistered);
            DeviceRegistration.Register();

            Assert.True(File.Exists(_file));
            Assert.True(DeviceRegistration.IsRegistered);
            var info = DeviceRegistration.GetRegistrationInformation();
            Assert.StartsWith("11", info.Id);
            Assert.NotEmpty(info.Password);
            Assert.Contains(info.Password, File.ReadAllText(_file));
            var again = DeviceRegistration.GetRegistrationInformation();
            // A second read returns the same id and password as the first, rather than registering
            // again.
            Assert.Equal((info.Id, info.Password), (again.Id, again.Password));

            DeviceRegistration.Unregister();
            Assert.False(File.Exists(_file));
            Assert.False(DeviceRegistration.IsRegistered);
        }

        [Fact]
        public void GetRegistrationInformationRegistersFirstWhenThereIsNoFile()
        {
            // With no device file present, this call registers first and writes the file that
            // holds the returned id.
            var info = DeviceRegistration.GetRegistrationInformation();

            Assert.True(File.Exists(_file));
            Assert.Contains(info.Id, File.ReadAllText(_file));
            Assert.NotEmpty(info.Password);
        }
    }
}
