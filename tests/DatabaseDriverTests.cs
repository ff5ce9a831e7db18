/*
 * xUnit tests that drive DatabaseDriver against its real files, each test opening the database
 * that the constructor creates with the password "secret" and Dispose closing it. Categories 1, 2
 * and 3 are Bin, Work and Home, in the order given to the driver, with Bin also the recycle bin.
 * Id 0 stands for the root, and records get ids 1, 2 and so on in the order they are added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Alvolia.Manager;
using Newtonsoft.Json.Linq;
using Setup;
using Util.CryptoTools;
using Xunit;

namespace Security.Tests {
    public class DatabaseDriverTests : IDisposable {
        private const string Bin = "Bin";
        private const string BinTip = "Deleted items";
        private readonly DatabaseDriver _db = new DatabaseDriver(new[] { Bin, "Work", "Home" }, Bin, BinTip);

        public DatabaseDriverTests() {
            // Deleting Security_Backup and Security_Temp first means no backup or temp data from
            // an earlier test reaches this one.
            foreach (var folder in new[] { "_Backup", "_Temp" }) {
                var path = Path.Combine(DatabaseDriver.LocalAppData, LabelSetup.LabelNameNoSpace + folder);
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
            }
            Assert.True(DatabaseDriver.CreateDatabase("secret"));
        }

        public void Dispose() {
            _db.Close();
        }

        private void Add(int categoryId, string title) {
            // After the category id come title, login, email, password and url, then a text no
            // test reads back, then the values returned as UserElement and PassElement.
            _db.AddRecord(categoryId, title, "login", "mail@example.org", "pw", "https://example.org", "about", "user", "pass");
        }

        [Fact]
        public void CreateAndOpen() {
            Assert.False(_db.Open("wrong"));
            Assert.True(_db.Open("secret"));
            Assert.Equal(new[] { Bin, "Work", "Home" }, _db.Categories.Select(c => c.Name));
            Assert.Equal(1, _db.DeletedID);
            Assert.True(_db.Open(DatabaseDriver.DatabaseFile, "secret", "me@example.org"));
            Assert.Equal("me@example.org", _db.RescueEmail);
        }

        [Fact]
        public void CloseKeepsABackupThatOpenRestores() {
            _db.Open("secret");
            Add(2, "Work");
            // Close leaves a backup behind. With the database file deleted, Open with the same
            // password still succeeds and finds the record again under id 1.
            _db.Close();
            File.Delete(DatabaseDriver.DatabaseFile);
            Assert.True(_db.Open("secret"));
            Assert.Equal("Work", _db.GetRecord(1).Title);
        }

        [Fact]
        public void ChangePasswordWhileOpenAndWhileClosed() {
            _db.Open("secret");
            // ChangePassword takes the new password first and the old one second. It works on an
            // open database and on a closed one, and the closed change leaves the driver closed.
            _db.ChangePassword("second", "secret");
            _db.Close();
            Assert.False(_db.Open("secret"));
            _db.ChangePassword("third", "second");
            Assert.False(_db.IsOpen);
            Assert.False(_db.Open("second"));
            Assert.True(_db.Open("third"));
        }

        [Fact]
        public void CategoryTree() {
            _db.Open("secret");
            // AddCategory returns the new id, and parent 0 is the root. GetCategory hands back
            // objects whose Parent and Children links point at each other.
            var mail = _db.AddCategory("Mail", "tip", 0);
            var sub = _db.AddCategory("Sub", "tip", mail);
            var parent = _db.GetCategory(mail);
            Assert.True(parent.HasChildren);
            Assert.Same(parent, Assert.Single(parent.Children).Parent);

            // The three UpdateCategory forms tried here change name and tooltip, also move the
            // category under a new parent (0 for the root), or only move it.
            _db.UpdateCategory(sub, "Renamed", "new tip");
            Assert.Equal("new tip", _db.GetCategory(sub).ToolTip);
            _db.UpdateCategory(sub, "Top", "tip", 0);
            Assert.True(_db.HasCategory("Top"));
            _db.UpdateCategory(sub, mail);
            Assert.Equal(mail, _db.GetCategory(sub).Parent.Id);
            _db.MoveCategory(sub, 2);
            Assert.Equal("Work", _db.GetCategory(sub).Parent.Name);
            _db.DeleteCategory(sub);
            Assert.Null(_db.GetCategory(sub));

            var kept = _db.AddCategory("Kept", "", 3);
            Add(kept, "record");
            // Work and Mail hold nothing and go. Home stays because its child Kept holds a record,
            // and Bin stays though empty. Kept shows only as Home's child, so Categories lists
            // top-level ones.
            _db.RemoveEmptyCategories();
            Assert.Equal(new[] { Bin, "Home" }, _db.Categories.Select(c => c.Name));
            Assert.Equal("Kept", Assert.Single(_db.GetCategory(3).Children).Name);
        }

        [Fact]
        public void Records() {
            _db.Open("secret");
            Add(0, "Root");
            Add(2, "Work");
            // This UpdateRecord form sets one field by name. The longer form below takes title,
            // login, password, email and url, with password before email, unlike AddRecord.
            _db.UpdateRecord(2, "title", "Job");
            Assert.Equal(2, _db.GetTotalRecordCount());
            var job = _db.GetLastRecord();
            Assert.Equal(("Job", "2", "user", "pass"), (job.Title, job.CategoryId, job.UserElement, job.PassElement));
            _db.UpdateRecord(1, "Top", "me", "pw2", "me@example.org", "https://top", "");
            Assert.Equal(("Top", "me", "pw2"), (_db.GetRecord(1).Title, _db.GetRecord(1).Login, _db.GetRecord(1).Password));

            var all = new List<string>();
            _db.BeginRecordRead();
            while (_db.GetNextRecord())
                all.Add(_db.CurrentRecord.Title);
            Assert.Equal(new[] { "Job", "Top" }, all.OrderBy(t => t));
            _db.BeginReadFromCategory(2);
            Assert.True(_db.GetNextFromCategory());
            Assert.Equal("Job", _db.CurrentRecord.Title);
            Assert.False(_db.GetNextFromCategory());

            _db.MoveRecord(2, 3);
            Assert.Equal("3", _db.GetRecord(2).CategoryId);
            _db.DeleteRecord(2);
            Assert.Null(_db.GetRecord(2));
            Add(3, "Home");
            _db.DeleteAllRecordsFromCategory(3);
            _db.DeleteAllRecords();
            Assert.Equal(0, _db.GetTotalRecordCount());
        }

        [Fact]
        public void RecycleBin() {
            _db.Open("secret");
            Add(2, "Work");
            var old = _db.AddCategory("Old", "", 0);
            // The bin is category 1 here, so a binned record reads "1". A category added under a
            // binned category counts as deleted, while an ordinary one does not.
            _db.MoveRecordToBin(1);
            Assert.Equal("1", _db.GetRecord(1).CategoryId);
            _db.MoveCategoryToBin(old);
            var sub = _db.AddCategory("Sub", "", old);
            Assert.True(_db.IsDeleted(sub));
            Assert.False(_db.IsDeleted(2));

            // Deleting the bin does not stop later bin moves. The record lands under the current
            // DeletedID, and a category moved later gets a bin with the constructor's name and
            // tooltip.
            _db.DeleteCategory(1);
            _db.MoveRecordToBin(1);
            var bin = _db.DeletedID;
            Assert.Equal(bin.ToString(), _db.GetRecord(1).CategoryId);
            Assert.Equal(1, _db.GetRecordCount(bin, true));
            _db.DeleteCategory(bin);
            _db.MoveCategoryToBin(2);
            var parent = _db.GetCategory(2).Parent;
            Assert.Equal((_db.DeletedID, Bin, BinTip), (parent.Id, parent.Name, parent.ToolTip));
        }

        [Fact]
        public void Counts() {
            _db.Open("secret");
            // One record sits at the root, two in Work and one in Sub. Category 2 alone counts 2,
            // with true it counts 3, and the root with true counts all 4.
            var sub = _db.AddCategory("Sub", "", 2);
            Add(0, "Root");
            Add(2, "Work");
            Add(2, "Work too");
            Add(sub, "Sub");
            Assert.Equal(2, _db.GetRecordCount(2));
            Assert.Equal(3, _db.GetRecordCount(2, true));
            Assert.Equal(4, _db.GetRecordCount(0, true));
            Assert.Equal(4, _db.GetTotalRecordCount());
            Assert.Equal(1, _db.GetCategoryCount(0));
            Assert.Equal(2, _db.GetCategoryCount(2));
        }

        [Fact]
        public void RescueDataOutlivesClose() {
            _db.Open("secret");
            _db.RescueEmail = "me@example.org";
            _db.Question = "Pet?";
            _db.Answer = "Cat";
            _db.Close();
            Assert.False(_db.Open("wrong"));
            // The static ReadRescueData returns the stored values after Close without any
            // password. Its result only needs to be above zero.
            Assert.True(DatabaseDriver.ReadRescueData(out var password, out var email, out var question, out var answer, false) > 0);
            Assert.Equal(("secret", "me@example.org", "Pet?", "Cat"), (password, email, question, answer));
            Assert.True(_db.Open("secret"));

            // Longer than the 255 bytes that one length byte can tell.
            _db.Question = "What was the name of the street where you lived when you were ten years old, and the house number?";
            _db.Answer = "Elm Street, house number twelve, Springfield";
            _db.Close();
            Assert.True(_db.Open("secret"));
            Assert.Equal(("secret", "me@example.org", "Elm Street, house number twelve, Springfield"), (_db.Password, _db.RescueEmail, _db.Answer));
        }

        [Fact]
        public void BackupMessageCarriesEveryRecordEncrypted() {
            _db.Open("secret");
            Add(0, "Root");
            Add(2, "Work");
            // DataToJson yields a JSON message whose data field holds the encrypted records.
            var message = JObject.Parse(_db.DataToJson());
            Assert.Equal("SetBackup", (string)message["cmd"]);

            // OpenSSL's salted format: "Salted__", salt, then AES-256-CBC with key and IV from MD5 rounds.
            var raw = Convert.FromBase64String((string)message["data"]);
            Assert.Equal("Salted__", Encoding.ASCII.GetString(raw, 0, 8));
            // The key material is the passphrase, then the 8 salt bytes at offsets 8 to 15. Three
            // chained MD5 rounds give 48 bytes: d1 and d2 form the 32-byte key and d3 the 16-byte
            // IV, and the cipher text starts at offset 16.
            var material = Encoding.UTF8.GetBytes(Crypto.BackupPassphrase).Concat(raw.Skip(8).Take(8)).ToArray();
            var md5 = MD5.Create();
            var d1 = md5.ComputeHash(material);
            var d2 = md5.ComputeHash(d1.Concat(material).ToArray());
            var d3 = md5.ComputeHash(d2.Concat(material).ToArray());
            var aes = Aes.Create();
            var plain = aes.CreateDecryptor(d1.Concat(d2).ToArray(), d3).TransformFinalBlock(raw, 16, raw.Length - 16);
            var records = JArray.Parse(Encoding.UTF8.GetString(plain));
            Assert.Equal(new[] { "Root", "Work" }, records.Select(r => (string)r["Title"]).OrderBy(t => t));
        }
    }
}
