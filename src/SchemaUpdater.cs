/*
 * Converts box references in an archive from the two-number form boxP_N, where P is taken as the
 * page and N as the box on that page, to a single running form boxN, and rewrites the I/O
 * references in matching .dat files beside the archive in the same way. Update reads doc.xml from
 * the zip, GetBoxMapping derives one old-to-new map from it, and that map then drives every
 * rewrite. The .dat files are rewritten first, then the doc.xml, doc.js, doc.rb and doc.link
 * entries, and the archive is saved once at the end. Each rewrite is a pair of calls: a
 * NeedsUpdate check, then an Update that returns false instead of throwing. Backups of the archive
 * and of each rewritten .dat file let the catch block in Update roll everything back, and the
 * finally block deletes those backups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Xml.Linq;
using Ionic.Zip;

namespace BoxingSchemaUpdater
{
    /// <summary>
    /// Stateless apart from an unused static field. Every method works on values passed in, so
    /// calls for different archives share nothing.
    /// </summary>
    public static class SchemaUpdater
    {
        private static Dictionary<string, string> BoxMap = new Dictionary<string, string>();
        /// <summary>
        /// Returns true when doc.xml exists and yields a non-empty mapping, and the run then
        /// completes, even if nothing needed rewriting. It returns false without touching files
        /// when doc.xml is missing or the mapping is empty. Any exception restores the backups and
        /// returns false.
        /// </summary>
        public static bool Update(string zipFile)
        {
            bool bResult = false;
            bool bChanged = false;

            // Declared outside the try so the catch and finally blocks can reach the same folder
            // lists. They stay null when the run fails before the folders are enumerated, and the
            // cleanup methods then skip the data folders.
            IEnumerable<string> test_data_dirs = null;
            IEnumerable<string> appd_data_dirs = null;

            try
            {
                MemoryStream ms = new MemoryStream();

                FileInfo fileInfo = new FileInfo(zipFile);
                // Example: "ABCDEFGH123.zip" gives "ABCDEFGH123", then "ABCDEFGH", then
                // "abcdefgh", and uidTruncated is "abcd". A name shorter than eight characters
                // before the extension makes Substring throw, which sends the run to the catch
                // block.
                string uid = fileInfo.Name.Remove(fileInfo.Name.Length - fileInfo.Extension.Length).Substring(0, 8).ToLower();
                string uidTruncated = uid.Substring(0, 4);

                // Data folders are matched beside the archive by the first four characters of its
                // name only. For "abcd", any folder named test_abcd… or appd_abcd… is included.
                string testDirNameConvention = "test_" + uidTruncated + "*";
                string appdDirNameConvention = "appd_" + uidTruncated + "*";

                // The whole archive is copied before anything is written, so the catch block can
                // copy it back. A backup left by an earlier run is overwritten. The finally block
                // always deletes this copy, whether the run succeeded or failed.
                File.Copy(zipFile, zipFile + ".bak", true);
                // The zip stays open until the end of this block. Entries replaced through
                // UpdateEntry reach the disk only when zip.Save runs at the end.
                using (ZipFile zip = ZipFile.Read(zipFile))
                {
                    ZipEntry zipEntry = zip["doc.xml"];
                    if(zipEntry != null)
                    {
                        bool bIsPasswordSet = false;

                        // Only PkzipWeak encryption is detected here. The flag is reused below to
                        // set the same password for reading the other entries and for writing
                        // replacements.
                        if (zipEntry.Encryption == EncryptionAlgorithm.PkzipWeak)
                        {
                            bIsPasswordSet = true;
                            zipEntry.Password = "ZIP_PASSWORD_PLACEHOLDER";
                        }

                        // The memory stream is still empty at this point, so ToArray yields
                        // exactly the bytes of doc.xml.
                        zipEntry.Extract(ms);
                        byte[] xml = ms.ToArray();

                        // The mapping is computed once, from the unmodified doc.xml. The data
                        // files and all four entries are rewritten from this single map, so they
                        // stay consistent with each other.
                        Dictionary<string, string> dBoxMap = GetBoxMapping(xml);
                        if (dBoxMap.Count > 0)
                        {
                            // Update the data files located in the test and appd directories
                            try
                            {
                                // Both calls return lazy sequences. The cleanup methods enumerate
                                // them again later, so they see the folders as they exist at that
                                // time. A failure here leaves the lists null and skips data-file
                                // processing.
                                test_data_dirs = Directory.EnumerateDirectories(fileInfo.DirectoryName, testDirNameConvention);
                                appd_data_dirs = Directory.EnumerateDirectories(fileInfo.DirectoryName, appdDirNameConvention);
                            }
                            catch
                            {
                            }

                            if (test_data_dirs != null)
                            {
                                foreach (string testDir in test_data_dirs)
                                {
                                    if (Directory.Exists(testDir))
                                    {
                                        // Only files directly in each folder are searched, not
                                        // subfolders.
                                        foreach (string file in Directory.GetFiles(testDir, "*.dat"))
                                        {
                                            string test_data = File.ReadAllText(file);
                                            // NeedsUpdateTestData is true only if the text holds
                                            // at least one I- or O-prefixed pair reference. This
                                            // guarantees that UpdateTestData runs its loop, and
                                            // that loop appends the trailing text.
                                            if (NeedsUpdateTestData(test_data))
                                            {
                                                // A data file is backed up only when its text was
                                                // actually rewritten. Restore and delete later act
                                                // on every ".dat.bak" in these folders.
                                                if (UpdateTestData(dBoxMap, ref test_data))
                                                {
                                                    // A ".bak" left by an earlier run is overwritten,
                                                    // so a rollback restores this run's copy.
                                                    File.Copy(file, file + ".bak", true);
                                                    File.WriteAllText(file, test_data);
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            if (appd_data_dirs != null)
                            {
                                foreach (string appdDir in appd_data_dirs)
                                {
                                    if (Directory.Exists(appdDir))
                                    {
                                        foreach (string file in Directory.GetFiles(appdDir, "*.dat"))
                                        {
                                            string appd_data = File.ReadAllText(file);
                                            // Same handling as the test folders. Appd files share
                                            // both the test-data pattern and the rewrite.
                                            if (NeedsUpdateTestData(appd_data))
                                            {
                                                if (UpdateTestData(dBoxMap, ref appd_data))
                                                {
                                                    File.Copy(file, file + ".bak", true);
                                                    File.WriteAllText(file, appd_data);
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Update the doc.xml
                            if (NeedsUpdateBoxXml(xml))
                            {
                                // This branch runs only when doc.xml still holds old-form refs. An
                                // archive that has already been converted keeps its doc.xml
                                // unchanged, while its data files and scripts can still be
                                // remapped through the orig_ref pairs.
                                if (UpdateBoxXml(dBoxMap, ref xml))
                                {
                                    if (bIsPasswordSet)
                                    {
                                        // With DotNetZip, the archive-level password applies to
                                        // entries added or updated after it is set. Setting it
                                        // here makes the replacement doc.xml encrypted like the
                                        // entry it replaces.
                                        zip.Password = "ZIP_PASSWORD_PLACEHOLDER";
                                    }
                                    // Entries are replaced only in the open ZipFile instance.
                                    // Nothing is written to disk until zip.Save runs.
                                    zip.UpdateEntry("doc.xml", xml);
                                    bChanged = true;
                                }
                                else
                                {
                                    // The data files are already rewritten, so the run is rolled back.
                                    throw new InvalidDataException("doc.xml could not be updated");
                                }
                            }

                            // Get the doc.js file if it exists and update box references
                            zipEntry = zip["doc.js"];
                            // A missing doc.js is skipped. If UpdateCalculations returns false,
                            // the entry is left unchanged, and unlike doc.xml this does not
                            // trigger a rollback.
                            if(zipEntry != null)
                            {
                                if (bIsPasswordSet)
                                {
                                    zipEntry.Password = "ZIP_PASSWORD_PLACEHOLDER";
                                }
                                // A fresh stream is needed because the previous one still holds
                                // the doc.xml bytes, and Extract would append to them.
                                ms = new MemoryStream();
                                zipEntry.Extract(ms);
                                // The entry is decoded as UTF-8, and UpdateEntry with a string
                                // stores the rewritten text back.
                                string js = Encoding.UTF8.GetString(ms.ToArray());
                                if (NeedsUpdateCalculations(js))
                                {
                                    if (UpdateCalculations(dBoxMap, ref js))
                                    {
                                        if (bIsPasswordSet)
                                        {
                                            zip.Password = "ZIP_PASSWORD_PLACEHOLDER";
                                        }
                                        zip.UpdateEntry("doc.js", js);
                                        bChanged = true;
                                    }
                                }
                            }

                            // Get the doc.rb file if it exists and update box references
                            zipEntry = zip["doc.rb"];
                            if(zipEntry != null)
                            {
                                if (bIsPasswordSet)
                                {
                                    zipEntry.Password = "ZIP_PASSWORD_PLACEHOLDER";
                                }
                                ms = new MemoryStream();
                                zipEntry.Extract(ms);
                                // The Ruby script is handled exactly like doc.js, with the same
                                // reference pattern and the same mapping.
                                string ruby = Encoding.UTF8.GetString(ms.ToArray());
                                if (NeedsUpdateCalculations(ruby))
                                {
                                    if (UpdateCalculations(dBoxMap, ref ruby))
                                    {
                                        if (bIsPasswordSet)
                                        {
                                            zip.Password = "ZIP_PASSWORD_PLACEHOLDER";
                                        }
                                        zip.UpdateEntry("doc.rb", ruby);
                                        bChanged = true;
                                    }
                                }
                            }

                            // Get the doc.link file if it exists and update box references
                            zipEntry = zip["doc.link"];
                            if(zipEntry != null)
                            {
                                if (bIsPasswordSet)
                                {
                                    zipEntry.Password = "ZIP_PASSWORD_PLACEHOLDER";
                                }
                                ms = new MemoryStream();
                                zipEntry.Extract(ms);
                                // Link text is processed through NeedsUpdateLinking and
                                // UpdateLinking, which forward to the same pattern and rewrite
                                // used for the scripts.
                                string linking = Encoding.UTF8.GetString(ms.ToArray());
                                if (NeedsUpdateLinking(linking))
                                {
                                    if (UpdateLinking(dBoxMap, ref linking))
                                    {
                                        if (bIsPasswordSet)
                                        {
                                            zip.Password = "ZIP_PASSWORD_PLACEHOLDER";
                                        }
                                        zip.UpdateEntry("doc.link", linking);
                                        bChanged = true;
                                    }
                                }
                            }

                            // The archive file is rewritten only when at least one entry was
                            // replaced. Data-file changes have already been written directly to
                            // disk.
                            if (bChanged)
                            {
                                zip.Save();
                            }

                            // Reached only when every step above finished without throwing. A
                            // failed Save lands in the catch block instead.
                            bResult = true;
                        }
                    }
                }
            }
            catch
            {
                // Restores every .dat.bak in the matched folders and the archive .bak. Its return
                // value is ignored, so a partial restore still reports only false.
                RestoreBackupFiles(zipFile, test_data_dirs, appd_data_dirs);

                bResult = false;
            }
            finally
            {
                // Runs on success and on failure. On success, the backups simply stop existing.
                // After a rollback they are removed once they have been copied back.
                DeleteBackupFiles(zipFile, test_data_dirs, appd_data_dirs);
            }

            return bResult;
        }
        /// <summary>
        /// Three independent try blocks: a failure while restoring one group does not stop the
        /// others. The method returns false if any group failed.
        /// </summary>
        private static bool RestoreBackupFiles(string zipFile, IEnumerable<string> test_data_dirs, IEnumerable<string> appd_data_dirs)
        {
            bool bResult = true;

            try
            {
                if (test_data_dirs != null)
                {
                    foreach (string testDir in test_data_dirs)
                    {
                        if (Directory.Exists(testDir))
                        {
                            foreach (string file in Directory.GetFiles(testDir, "*.dat.bak"))
                            {
                                // Removing the last four characters strips ".bak". For example,
                                // "x.dat.bak" is copied back over "x.dat".
                                File.Copy(file, file.Remove(file.Length - 4), true);
                            }
                        }
                    }
                }
            }
            catch
            {
                bResult = false;
            }

            try
            {
                if (appd_data_dirs != null)
                {
                    foreach (string appdDir in appd_data_dirs)
                    {
                        if (Directory.Exists(appdDir))
                        {
                            foreach (string file in Directory.GetFiles(appdDir, "*.dat.bak"))
                            {
                                File.Copy(file, file.Remove(file.Length - 4), true);
                            }
                        }
                    }
                }
            }
            catch
            {
                bResult = false;
            }

            try
            {
                // The archive copy is restored last. If the backup copy at the start never ran,
                // only a .bak that already existed would be copied back.
                if (File.Exists(zipFile + ".bak"))
                {
                    File.Copy(zipFile + ".bak", zipFile, true);
                }
            }
            catch
            {
                bResult = false;
            }

            return bResult;
        }
        /// <summary>
        /// Mirrors RestoreBackupFiles with the same three independent groups. Any .dat.bak in the
        /// matched folders is deleted, including one this run did not create.
        /// </summary>
        private static bool DeleteBackupFiles(string zipFile, IEnumerable<string> test_data_dirs, IEnumerable<string> appd_data_dirs)
        {
            bool bResult = true;

            try
            {
                if (test_data_dirs != null)
                {
                    foreach (string testDir in test_data_dirs)
                    {
                        if (Directory.Exists(testDir))
                        {
                            foreach (string file in Directory.GetFiles(testDir, "*.dat.bak"))
                            {
                                File.Delete(file);
                            }
                        }
                    }
                }
            }
            catch
            {
                bResult = false;
            }

            try
            {
                if (appd_data_dirs != null)
                {
                    foreach (string appdDir in appd_data_dirs)
                    {
                        if (Directory.Exists(appdDir))
                        {
                            foreach (string file in Directory.GetFiles(appdDir, "*.dat.bak"))
                            {
                                File.Delete(file);
                            }
                        }
                    }
                }
            }
            catch
            {
                bResult = false;
            }

            try
            {
                if (File.Exists(zipFile + ".bak"))
                {
                    File.Delete(zipFile + ".bak");
                }
            }
            catch
            {
                bResult = false;
            }

            return bResult;
        }
        /// <summary>
        /// Builds the map from old refs to new refs. Only text, pdf417, int2of5, code39 and qrcode
        /// elements with a ref are considered. If anything throws, for example a duplicate ref
        /// making Add fail or a page without a ref, the exception is swallowed and an empty
        /// mapping is returned, so nothing is converted.
        /// </summary>
        private static Dictionary<string, string> GetBoxMapping(byte[] xml)
        {
            Dictionary<string, string> mapping = new Dictionary<string, string>();

            // An empty byte array returns the empty mapping without parsing.
            if (xml.Length > 0)
            {
                try
                {
                    MemoryStream ms = new MemoryStream();
                    ms.Write(xml, 0, xml.Length);
                    ms.Seek(0, SeekOrigin.Begin);
                    XDocument doc = XDocument.Load(ms);

                    // Only these element names carry box refs that are renumbered. Every query in
                    // this file repeats the same list.
                    List<string> AllowedElements = new List<string>() { "text", "pdf417", "int2of5", "code39", "qrcode" };

                    // Holds the number that the next assigned box builds on. A digit run too large
                    // for int makes int.Parse throw, which ends in the empty mapping.
                    int next_box_num = 0;
                    string old_schema_pattern = @"^box(\d)+_(\d)+$";
                    Regex old_schema_rgx = new Regex(old_schema_pattern);
                    // Only whether any old-form ref exists decides the branch. box1_65535 is never
                    // counted, mapped or rewritten anywhere in this file.
                    if (doc.Descendants()
                        .Where(e => AllowedElements.Contains(e.Name.ToString()) && e.HasAttributes && e.Attribute("ref") != null && old_schema_rgx.IsMatch(e.Attribute("ref").Value) && e.Attribute("ref").Value != "box1_65535")
                        .OrderBy(p => int.Parse(p.Attribute("ref").Value.Substring(3, p.Attribute("ref").Value.IndexOf('_') - 3))) // Boxes are sorted by page
                            .ThenBy(r => int.Parse(r.Attribute("ref").Value.Substring(r.Attribute("ref").Value.IndexOf('_') + 1))).Count() > 0) // Boxes are then sorted by box on page
                    {
                        string new_schema_pattern = @"^box(\d)+$";
                        Regex new_schema_rgx = new Regex(new_schema_pattern);
                        bool bContainsNewSchemaBoxes = false;
                        var new_schema_boxes = doc.Descendants()
                            .Where(e => AllowedElements.Contains(e.Name.ToString()) && e.HasAttributes && e.Attribute("ref") != null && new_schema_rgx.IsMatch(e.Attribute("ref").Value))
                                .OrderBy(r => int.Parse(r.Attribute("ref").Value.Substring(3))); // Boxes are sorted by ID
                        // When some boxes already have the new form, their orig_ref pairs are
                        // kept, and all old-form boxes are numbered after the highest existing
                        // one. For example, with box1 to box7 present, the first old box becomes
                        // box8.
                        if(new_schema_boxes.Count() > 0)
                        {
                            foreach(XElement e in new_schema_boxes)
                            {
                                if(e.Attribute("orig_ref") != null)
                                {
                                    mapping.Add(e.Attribute("orig_ref").Value, e.Attribute("ref").Value);
                                }
                            }

                            // The sequence is sorted numerically, so Last gives the largest
                            // number. For example, box10 sorts after box9 even though it sorts
                            // before it as text.
                            next_box_num = int.Parse(new_schema_boxes.Last().Attribute("ref").Value.Substring(3)) + 1;
                            bContainsNewSchemaBoxes = true;
                        }

                        // Pages are ordered by their ref with the first two characters removed,
                        // parsed as int. A page without a ref throws here. Boxes are grouped by
                        // the page element that contains them, not by the page number inside their
                        // ref.
                        var old_schema_page_elements = doc.Descendants().Where(e => e.Name == "page").OrderBy(page => int.Parse(page.Attribute("ref").Value.Substring(2)));
                        for (int i = 0; i < old_schema_page_elements.Count(); i++)
                        {
                            // Within a page, boxes are ordered by the number after the underscore.
                            var boxes_on_page = old_schema_page_elements.ElementAt(i).Descendants()
                                .Where(e => AllowedElements.Contains(e.Name.ToString()) && e.HasAttributes && e.Attribute("ref") != null && old_schema_rgx.IsMatch(e.Attribute("ref").Value) && e.Attribute("ref").Value != "box1_65535") // Exclude box1_65535 because it appears on older boxing schemas, but has no function
                                    .OrderBy(r => int.Parse(r.Attribute("ref").Value.Substring(r.Attribute("ref").Value.IndexOf('_') + 1))); // Boxes are then sorted by box on page

                            for (int j = 0; j < boxes_on_page.Count(); j++)
                            {
                                XElement box = boxes_on_page.ElementAt(j);

                                if (bContainsNewSchemaBoxes)
                                {
                                    // In this case every old box gets the next free number in page
                                    // order, then in box order, with no gaps.
                                    mapping.Add(box.Attribute("ref").Value, "box" + next_box_num++);
                                }
                                else
                                {
                                    string new_ref = "";
                                    // The first page in sorted order keeps its box numbers as they
                                    // are. Later pages add the running offset. For example, page
                                    // one holds box1_1 to box1_3, which become box1 to box3, and
                                    // page two's box2_1 and box2_2 become box4 and box5.
                                    if (i == 0)
                                    {
                                        new_ref = string.Format("box{0}", int.Parse(box.Attribute("ref").Value.Substring(box.Attribute("ref").Value.IndexOf('_') + 1)));
                                    }
                                    else
                                    {
                                        new_ref = string.Format("box{0}", next_box_num + int.Parse(box.Attribute("ref").Value.Substring(box.Attribute("ref").Value.IndexOf('_') + 1)));
                                    }
                                    mapping.Add(box.Attribute("ref").Value, new_ref);

                                    // The offset moves only after the last box of a page: it
                                    // becomes that box's new number. Gaps survive: if page one
                                    // ends with box1_5, page two starts at box6. A page with no
                                    // old boxes leaves the offset unchanged.
                                    if (j == boxes_on_page.Count() - 1)
                                    {
                                        next_box_num = int.Parse(new_ref.Substring(3));
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // No old-form refs remain, so the mapping comes only from the orig_ref
                        // pairs written by an earlier conversion. This still lets data files and
                        // scripts that were left behind be remapped.
                        string new_schema_pattern = @"^box(\d)+$";
                        Regex new_schema_rgx = new Regex(new_schema_pattern);
                        var new_schema_boxes = doc.Descendants()
                            .Where(e => AllowedElements.Contains(e.Name.ToString()) && e.HasAttributes && e.Attribute("ref") != null && new_schema_rgx.IsMatch(e.Attribute("ref").Value))
                                .OrderBy(r => int.Parse(r.Attribute("ref").Value.Substring(3))); // Boxes are sorted by ID
                        if (new_schema_boxes.Count() > 0)
                        {
                            foreach (XElement e in new_schema_boxes)
                            {
                                if (e.Attribute("orig_ref") != null)
                                {
                                    mapping.Add(e.Attribute("orig_ref").Value, e.Attribute("ref").Value);
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // Clearing discards any entries added before the failure, so callers see
                    // either the complete mapping or none.
                    mapping.Clear();
                }
            }

            return mapping;
        }
        /// <summary>
        /// Returns true when doc.xml has at least one old-form ref in an allowed element other than
        /// box1_65535. Empty input and parse failures both give false.
        /// </summary>
        private static bool NeedsUpdateBoxXml(byte[] xml)
        {
            bool bResult = false;

            try
            {
                if (xml.Length > 0)
                {
                    MemoryStream ms = new MemoryStream();
                    ms.Write(xml, 0, xml.Length);
                    ms.Seek(0, SeekOrigin.Begin);
                    XDocument doc = XDocument.Load(ms);

                    List<string> AllowedElements = new List<string>() { "text", "pdf417", "int2of5", "code39", "qrcode" };

                    string old_schema_pattern = @"^box(\d)+_(\d)+$";
                    Regex old_schema_rgx = new Regex(old_schema_pattern);
                    if (doc.Descendants()
                        .Where(e => AllowedElements.Contains(e.Name.ToString()) && e.HasAttributes && e.Attribute("ref") != null && old_schema_rgx.IsMatch(e.Attribute("ref").Value) && e.Attribute("ref").Value != "box1_65535").Count() > 0) // Exclude box1_65535 because it appears on older boxing schemas, but has no function
                    {
                        bResult = true;
                    }
                }
            }
            catch
            {
            }

            return bResult;
        }
        /// <summary>
        /// Returns true only after the document was rewritten and reserialised into xml. Any
        /// exception leaves xml as it was and returns false, which makes Update roll back.
        /// </summary>
        private static bool UpdateBoxXml(Dictionary<string, string> BoxMapping, ref byte[] xml)
        {
            bool bResult = false;

            try
            {
                if (xml.Length > 0)
                {
                    MemoryStream ms = new MemoryStream();
                    ms.Write(xml, 0, xml.Length);
                    ms.Seek(0, SeekOrigin.Begin);
                    XDocument doc = XDocument.Load(ms);

                    List<string> AllowedElements = new List<string>() { "text", "pdf417", "int2of5", "code39", "qrcode" };

                    string old_schema_pattern = @"^box(\d)+_(\d)+$";
                    Regex old_schema_rgx = new Regex(old_schema_pattern);

                    // Old refs without an entry in the mapping keep their value and get no
                    // orig_ref.
                    foreach (XElement e in doc.Descendants()
                            .Where(e => AllowedElements.Contains(e.Name.ToString()) && e.HasAttributes && e.Attribute("ref") != null && old_schema_rgx.IsMatch(e.Attribute("ref").Value) && e.Attribute("ref").Value != "box1_65535")
                                .OrderBy(p => int.Parse(p.Attribute("ref").Value.Substring(3, p.Attribute("ref").Value.IndexOf('_') - 3))) // Boxes are sorted by page
                                    .ThenBy(r => int.Parse(r.Attribute("ref").Value.Substring(r.Attribute("ref").Value.IndexOf('_') + 1)))) // Boxes are then sorted by box on page
                    {
                        if (BoxMapping.ContainsKey(e.Attribute("ref").Value))
                        {
                            // The old value is saved as orig_ref before ref is replaced, and
                            // GetBoxMapping reads these pairs on later runs. An element that
                            // already has orig_ref makes Add throw, so the whole update returns
                            // false.
                            e.Add(new XAttribute("orig_ref", e.Attribute("ref").Value));
                            e.Attribute("ref").Value = BoxMapping[e.Attribute("ref").Value];
                        }
                    }

                    // This needs a non-empty mapping, which the caller guarantees. For example, if
                    // the values run from box1 to box12, next_box_num is 13. orig_ref pairs count
                    // as well, because their values are new-form refs too.
                    int next_box_num = int.Parse(BoxMapping.OrderBy(b => int.Parse(b.Value.Substring(3))).Last().Value.Substring(3)) + 1; // The next available box number is just the last box number + 1

                    // The count is stored on the document root, either as a new attribute or by
                    // overwriting the existing value.
                    if (doc.Root.Attribute("next_box_num") == null)
                    {
                        doc.Root.Add(new XAttribute("next_box_num", next_box_num));
                    }
                    else
                    {
                        doc.Root.Attribute("next_box_num").Value = next_box_num.ToString();
                    }

                    // The modified document is written to a new buffer, and that buffer replaces
                    // the caller's array through ref.
                    ms = new MemoryStream();
                    doc.Save(ms);
                    xml = ms.ToArray();

                    bResult = true;
                }
            }
            catch
            {
            }

            return bResult;
        }
        /// <summary>
        /// True when the text has at least one boxP_N-style match other than box1_65535. Text
        /// holding only box1_65535 gives false.
        /// </summary>
        private static bool NeedsUpdateCalculations(string calcs)
        {
            bool bResult = false;

            try
            {
                // The pattern is not anchored, so matches are also found inside longer
                // identifiers. For example, "mybox2_3x" contains the match box2_3.
                string pattern = @"box\d+_\d+";
                int matches = 0;

                for (Match match = Regex.Match(calcs, pattern); match.Success; match = match.NextMatch())
                {
                    if (match.Value != "box1_65535") // Exclude box1_65535 because it appears on older boxing schemas, but has no function
                    {
                        matches++;
                    }
                }

                if (matches > 0)
                {
                    bResult = true;
                }
            }
            catch
            {
            }

            return bResult;
        }
        /// <summary>
        /// Rebuilds the text piece by piece: the text before each match, then the mapped ref or the
        /// original one. Example: with box1_2 mapped to box4, "a=box1_2+1" becomes "a=box4+1".
        /// </summary>
        private static bool UpdateCalculations(Dictionary<string, string> BoxMapping, ref string calcs)
        {
            bool bResult = false;
            string updCalcs = "";

            try
            {
                string pattern = @"box\d+_\d+";
                MatchCollection matches = Regex.Matches(calcs, pattern);

                int lastIndex = 0;
                for(int m = 0; m < matches.Count; m++)
                {
                    Match match = matches[m];
                    // lookBehind is the text between the end of the previous match and the start
                    // of this one. Matches are in order and never overlap, so the length is never
                    // negative.
                    string lookBehind = calcs.Substring(lastIndex, match.Index - lastIndex);
                    string matchRef = "";

                    // Refs missing from the mapping, including box1_65535, are copied through
                    // unchanged.
                    if (BoxMapping.ContainsKey(match.Value))
                    {
                        matchRef = BoxMapping[match.Value];
                    }
                    else
                    {
                        matchRef = match.Value;
                    }

                    updCalcs += lookBehind + matchRef;
                    lastIndex = match.Index + match.Length;

                    // Text after the final match is appended only inside the loop, so input with
                    // no matches would end up empty. Callers avoid this by running the NeedsUpdate
                    // check first.
                    if (m == matches.Count - 1) // Logic to snag the look behind on the last match
                    {
                        updCalcs += calcs.Substring(lastIndex);
                    }
                }

                calcs = updCalcs;
                bResult = true;
            }
            catch
            {
            }

            return bResult;
        }
        /// <summary>
        /// Link files use the same reference pattern as the scripts.
        /// </summary>
        private static bool NeedsUpdateLinking(string linking)
        {
            return NeedsUpdateCalculations(linking);
        }
        private static bool UpdateLinking(Dictionary<string, string> BoxMapping, ref string linking)
        {
            return UpdateCalculations(BoxMapping, ref linking);
        }
        private static bool NeedsUpdateTestData(string test_data)
        {
            bool bResult = false;

            try
            {
                string pattern = @"[IO]\d+_\d+";
                int matches = Regex.Matches(test_data, pattern).Count;

                if (matches > 0)
                {
                    bResult = true;
                }
            }
            catch
            {
            }

            return bResult;
        }
        private static bool UpdateTestData(Dictionary<string, string> BoxMapping, ref string test_data)
        {
            bool bResult = false;
            string updTestData = "";

            try
            {
                string pattern = @"[IO]\d+_\d+";
                MatchCollection matches = Regex.Matches(test_data, pattern);

                int lastIndex = 0;
                for (int m = 0; m < matches.Count; m++)
                {
                    Match match = matches[m];
                    string lookBehind = test_data.Substring(lastIndex, match.Index - lastIndex);
                    string matchRef = "";

                    // The pair is reused as a mapping key. For example, "O2_1" becomes "box2_1".
                    string matchKey = "box" + match.Value.Substring(1);
                    if (BoxMapping.ContainsKey(matchKey))
                    {
                        // The "box" part of the new ref is dropped. For example, "O2_1" with
                        // box2_1 mapped to box4 becomes "O4". "I1_65535" is never a key, so it
                        // stays unchanged.
                        matchRef = match.Value.Substring(0, 1) + BoxMapping[matchKey].Substring(3);
                    }
                    else
                    {
                        matchRef = match.Value;
                    }

                    updTestData += lookBehind + matchRef;
                    lastIndex = match.Index + match.Length;

                    if (m == matches.Count - 1) // Logic to snag the look behind on the last match
                    {
                        updTestData += test_data.Substring(lastIndex);
                    }
                }

                // The rebuilt text replaces the caller's string. An exception leaves it as it was
                // and returns false, and Update then skips writing that file.
                test_data = updTestData;
                bResult = true;
            }
            catch
            {
            }

            return bResult;
        }
    }
}
