/*
 * Exercises SchemaUpdater.Update against zip archives built in a fresh temporary folder, each
 * holding a doc.xml and sometimes script, link or data files. Each test builds an archive with
 * MakeArchive, may place values.dat files in sibling folders with WriteData, and calls Update. It
 * then reads entries back with ReadEntry and RefOf to check that page-scoped refs such as box2_1
 * became running refs such as box4, with the old ref kept in orig_ref. The failure tests compare
 * raw bytes before and after a false result, proving the archive and data files are untouched and
 * no .bak files remain.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Ionic.Zip;
using Xunit;

namespace BoxingSchemaUpdater.Tests
{
    /// <summary>
    /// xUnit creates a new instance for every test, so the constructor and Dispose give each test
    /// its own directory and delete it recursively afterwards.
    /// </summary>
    public class SchemaUpdaterTests : IDisposable
    {
        // The password that SchemaUpdater applies to encrypted archives.
        private const string Password = "ZIP_PASSWORD_PLACEHOLDER";

        // Page 1 ends at box3, so page 2 starts at box4.
        private const string OldXml =
            "<form><page ref=\"pg1\"><text ref=\"box1_1\"/><pdf417 ref=\"box1_3\"/><text ref=\"box1_65535\"/><image ref=\"box1_2\"/></page>" +
            "<page ref=\"pg2\"><int2of5 ref=\"box2_1\"/><code39 ref=\"box2_2\"/></page>" +
            "<page ref=\"pg3\"><qrcode ref=\"box3_1\"/></page></form>";

        /// <summary>
        /// A GUID in "N" format, without hyphens, keeps each instance's directory apart from every
        /// other's.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "schema-" + Guid.NewGuid().ToString("N"));
        private readonly string zipFile;

        public SchemaUpdaterTests()
        {
            Directory.CreateDirectory(dir);
            // The archive name starts with ABCD, and the data folders test_abcd_1 and appd_abcdX
            // used below are the ones rewritten, while test_wxyz is not.
            zipFile = Path.Combine(dir, "ABCD1234_form.zip");
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Reads namesAndTexts as name, text pairs, so an odd count throws on i + 1. With a null
        /// password the archive is plain; otherwise Password and Encryption are set before any
        /// AddEntry, so every entry is encrypted with PkzipWeak.
        /// </summary>
        private static void MakeArchive(string path, string password, params string[] namesAndTexts)
        {
            using (ZipFile zip = new ZipFile())
            {
                if (password != null)
                {
                    zip.Password = password;
                    zip.Encryption = EncryptionAlgorithm.PkzipWeak;
                }
                for (int i = 0; i < namesAndTexts.Length; i += 2)
                {
                    zip.AddEntry(namesAndTexts[i], Encoding.UTF8.GetBytes(namesAndTexts[i + 1]));
                }
                zip.Save(path);
            }
        }

        /// <summary>
        /// Extracts one entry into memory; a null password serves for unencrypted entries.
        /// </summary>
        private static string ReadEntry(string path, string name, string password = null)
        {
            using (ZipFile zip = ZipFile.Read(path))
            {
                MemoryStream ms = new MemoryStream();
                zip[name].ExtractWithPassword(ms, password);
                // Rewinds after extraction, because the stream sits at its end and ReadToEnd would
                // otherwise return an empty string.
                ms.Position = 0;
                return new StreamReader(ms).ReadToEnd();
            }
        }

        /// <summary>
        /// Returns the new ref of the one element of this tag whose orig_ref equals origRef; Single
        /// throws when none or several match, so a missing or doubled conversion fails the test.
        /// </summary>
        private static string RefOf(XDocument doc, string tag, string origRef)
        {
            return doc.Descendants(tag).Single(e => (string)e.Attribute("orig_ref") == origRef).Attribute("ref").Value;
        }

        /// <summary>
        /// Creates the folder beside the archive and writes values.dat in it, returning the file
        /// path for later reads.
        /// </summary>
        private string WriteData(string folder, string text)
        {
            Directory.CreateDirectory(Path.Combine(dir, folder));
            string file = Path.Combine(dir, folder, "values.dat");
            File.WriteAllText(file, text);
            return file;
        }

        /// <summary>
        /// Page 1's highest index is 3 (box1_3), so box1_1 and box1_3 become box1 and box3, page 2
        /// continues at box4 and box5, and page 3 at box6. next_box_num is one past the last, 7.
        /// </summary>
        [Fact]
        public void DocXmlRefsBecomeRunningRefs()
        {
            MakeArchive(zipFile, null, "doc.xml", OldXml);

            Assert.True(SchemaUpdater.Update(zipFile));

            XDocument doc = XDocument.Parse(ReadEntry(zipFile, "doc.xml"));
            Assert.Equal("box1", RefOf(doc, "text", "box1_1"));
            Assert.Equal("box3", RefOf(doc, "pdf417", "box1_3"));
            Assert.Equal("box4", RefOf(doc, "int2of5", "box2_1"));
            Assert.Equal("box5", RefOf(doc, "code39", "box2_2"));
            Assert.Equal("box6", RefOf(doc, "qrcode", "box3_1"));
            Assert.Equal("7", doc.Root.Attribute("next_box_num").Value);
            // box1_65535 and the image box1_2 keep their refs and gain no orig_ref.
            Assert.Single(doc.Descendants("text"), e => e.Attribute("ref").Value == "box1_65535" && e.Attribute("orig_ref") == null);
            Assert.Null(doc.Descendants("image").Single(e => e.Attribute("ref").Value == "box1_2").Attribute("orig_ref"));
        }

        /// <summary>
        /// Only refs found in the mapping change: box9_9 and box1_65535 stay as written, even
        /// inside a script comment, and .js and .rb are treated alike.
        /// </summary>
        [Fact]
        public void ScriptRefsAreRewritten()
        {
            string script = "x = box1_1 + box2_1; // box9_9 box1_65535\n";
            MakeArchive(zipFile, null, "doc.xml", OldXml, "doc.js", script, "doc.rb", script);

            Assert.True(SchemaUpdater.Update(zipFile));

            Assert.Equal("x = box1 + box4; // box9_9 box1_65535\n", ReadEntry(zipFile, "doc.js"));
            Assert.Equal("x = box1 + box4; // box9_9 box1_65535\n", ReadEntry(zipFile, "doc.rb"));
        }

        [Fact]
        public void LinkRefsAreRewritten()
        {
            // box3_1 and box2_2 map to box6 and box5, while the unknown box7_7 and the separators
            // are kept.
            MakeArchive(zipFile, null, "doc.xml", OldXml, "doc.link", "box3_1=box2_2;box7_7");

            Assert.True(SchemaUpdater.Update(zipFile));

            Assert.Equal("box6=box5;box7_7", ReadEntry(zipFile, "doc.link"));
        }

        [Fact]
        public void DataFilesBesideTheArchiveAreRewritten()
        {
            MakeArchive(zipFile, null, "doc.xml", OldXml);
            string test = WriteData("test_abcd_1", "I2_1=5\nO2_2=6\nI8_8=0\n");
            string appd = WriteData("appd_abcdX", "O1_3=1");
            string other = WriteData("test_wxyz", "I2_1=5");

            Assert.True(SchemaUpdater.Update(zipFile));

            Assert.Equal("I4=5\nO5=6\nI8_8=0\n", File.ReadAllText(test));
            Assert.Equal("O3=1", File.ReadAllText(appd));
            Assert.Equal("I2_1=5", File.ReadAllText(other));
            // A successful run leaves no .bak backups anywhere under the directory.
            Assert.Empty(Directory.GetFiles(dir, "*.bak", SearchOption.AllDirectories));
        }

        [Fact]
        public void EncryptedArchiveStaysEncrypted()
        {
            MakeArchive(zipFile, Password, "doc.xml", OldXml, "doc.js", "box2_1");

            Assert.True(SchemaUpdater.Update(zipFile));

            using (ZipFile zip = ZipFile.Read(zipFile))
            {
                // Every rewritten entry must still be PkzipWeak-encrypted and readable with the
                // same password.
                Assert.All(zip.Entries, e => Assert.Equal(EncryptionAlgorithm.PkzipWeak, e.Encryption));
            }
            Assert.Equal("box4", RefOf(XDocument.Parse(ReadEntry(zipFile, "doc.xml", Password)), "int2of5", "box2_1"));
            Assert.Equal("box4", ReadEntry(zipFile, "doc.js", Password));
        }

        /// <summary>
        /// The second run finds no page-scoped refs left, yet still builds its mapping from
        /// orig_ref, so the data file written in between gets I2_2 turned into I5 and doc.xml stays
        /// identical.
        /// </summary>
        [Fact]
        public void RerunMapsAgainFromOrigRef()
        {
            MakeArchive(zipFile, null, "doc.xml", OldXml);
            Assert.True(SchemaUpdater.Update(zipFile));
            string converted = ReadEntry(zipFile, "doc.xml");
            string data = WriteData("test_abcd", "I2_2=1");

            Assert.True(SchemaUpdater.Update(zipFile));

            Assert.Equal("I5=1", File.ReadAllText(data));
            Assert.Equal(converted, ReadEntry(zipFile, "doc.xml"));
        }

        /// <summary>
        /// box7 is already the highest running number, so the remaining old boxes continue at box8
        /// and box9 and next_box_num becomes 10. In the script, box1_1 maps through its existing
        /// orig_ref to box1.
        /// </summary>
        [Fact]
        public void OldBoxesBesideConvertedOnesAreNumberedOnFromTheHighest()
        {
            string xml = "<form><page ref=\"pg1\"><text ref=\"box1\" orig_ref=\"box1_1\"/><text ref=\"box7\"/><text ref=\"box1_2\"/></page>" +
                "<page ref=\"pg2\"><text ref=\"box2_1\"/></page></form>";
            MakeArchive(zipFile, null, "doc.xml", xml, "doc.js", "box1_1 box1_2 box2_1");

            Assert.True(SchemaUpdater.Update(zipFile));

            XDocument doc = XDocument.Parse(ReadEntry(zipFile, "doc.xml"));
            Assert.Equal("box8", RefOf(doc, "text", "box1_2"));
            Assert.Equal("box9", RefOf(doc, "text", "box2_1"));
            Assert.Equal("10", doc.Root.Attribute("next_box_num").Value);
            Assert.Equal("box1 box8 box9", ReadEntry(zipFile, "doc.js"));
        }

        [Fact]
        public void FailedRunsRollBackFromThisRunsBackups()
        {
            MakeArchive(zipFile, Password, "doc.xml", OldXml);
            // Adds doc.js under a different password, so the run cannot read every entry with its
            // own password and must return false.
            using (ZipFile zip = ZipFile.Read(zipFile))
            {
                zip.Password = "another";
                zip.Encryption = EncryptionAlgorithm.PkzipWeak;
                zip.AddEntry("doc.js", Encoding.UTF8.GetBytes("box2_1"));
                zip.Save();
            }
            string data = WriteData("appd_abcd", "I2_1=5");
            // Byte comparison proves a failed run leaves the archive exactly as it was.
            byte[] original = File.ReadAllBytes(zipFile);

            Assert.False(SchemaUpdater.Update(zipFile));

            Assert.Equal(original, File.ReadAllBytes(zipFile));
            Assert.Equal("I2_1=5", File.ReadAllText(data));
            Assert.Empty(Directory.GetFiles(dir, "*.bak", SearchOption.AllDirectories));

            // doc.xml cannot be rewritten, because an old box already carries orig_ref.
            string badDoc = Path.Combine(dir, "EFGH5678_form.zip");
            MakeArchive(badDoc, null, "doc.xml", "<form><page ref=\"pg1\"><text ref=\"box1_1\" orig_ref=\"x\"/></page></form>");
            string badData = WriteData("test_efgh", "I1_1=5");
            original = File.ReadAllBytes(badDoc);

            Assert.False(SchemaUpdater.Update(badDoc));

            Assert.Equal(original, File.ReadAllBytes(badDoc));
            Assert.Equal("I1_1=5", File.ReadAllText(badData));
            Assert.Empty(Directory.GetFiles(dir, "*.bak", SearchOption.AllDirectories));

            // Backups left by an earlier run are neither restored nor in the way.
            MakeArchive(zipFile, null, "doc.xml", OldXml);
            // Stale .bak files from an earlier run must neither be restored over the new results
            // nor block this run.
            File.WriteAllText(zipFile + ".bak", "stale");
            File.WriteAllText(data + ".bak", "stale");

            Assert.True(SchemaUpdater.Update(zipFile));

            Assert.Equal("box4", RefOf(XDocument.Parse(ReadEntry(zipFile, "doc.xml")), "int2of5", "box2_1"));
            Assert.Equal("I4=5", File.ReadAllText(data));
            Assert.Empty(Directory.GetFiles(dir, "*.bak", SearchOption.AllDirectories));
        }

        [Fact]
        public void UnusableArchivesReturnFalseAndStayAsTheyWere()
        {
            // Four archives that must each make Update return false: a short name, no doc.xml, a
            // doc.xml with no page-scoped refs to convert, and an old ref used twice.
            string shortName = Path.Combine(dir, "AB12.zip");
            string noDoc = Path.Combine(dir, "EFGH5678_form.zip");
            string noRefs = Path.Combine(dir, "IJKL9012_form.zip");
            MakeArchive(shortName, null, "doc.xml", OldXml);
            MakeArchive(noDoc, null, "doc.js", "box2_1");
            MakeArchive(noRefs, null, "doc.xml", "<form><page ref=\"pg1\"><text ref=\"box1\"/><text ref=\"box1_65535\"/></page></form>");
            // A duplicate ref leaves no mapping at all, not one cut short.
            string duplicate = Path.Combine(dir, "MNOP3456_form.zip");
            MakeArchive(duplicate, null, "doc.xml", OldXml.Replace("<code39 ref=\"box2_2\"/>", "<code39 ref=\"box2_2\"/><text ref=\"box2_2\"/>"));
            // This data folder matches the duplicate archive's name, so its unchanged text shows
            // no partial mapping was applied.
            string data = WriteData("test_mnop", "I2_1=5");

            // Each archive's bytes are compared around its own call, so any rewrite on a false
            // result is caught.
            foreach (string file in new[] { shortName, noDoc, noRefs, duplicate })
            {
                byte[] original = File.ReadAllBytes(file);
                Assert.False(SchemaUpdater.Update(file));
                Assert.Equal(original, File.ReadAllBytes(file));
            }
            Assert.Equal("I2_1=5", File.ReadAllText(data));
            Assert.Empty(Directory.GetFiles(dir, "*.bak", SearchOption.AllDirectories));
        }
    }
}
