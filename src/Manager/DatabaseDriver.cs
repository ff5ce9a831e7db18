/*
 * Keeps a password-protected SQLite vault of categories and credential records in the user's local
 * application data folder. CreateDatabase builds the file and seeds its categories. Open strips an
 * appended rescue trailer (encrypted password, email, question and answer) from the file before
 * connecting, and Close appends that trailer back and copies the file to a temp location, which
 * Open restores from when the main file is missing. While a file is open, one shared command
 * carries most queries, and a shared reader serves row-by-row iteration that a Begin method starts
 * and a GetNext method drains. A cached category tree is rebuilt after each category change, and a
 * bin category, tracked by its ID, receives records and categories moved there.
 */
#region

using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Text;
using AutomatsManager.Enums;
using Setup;
using Util;
using Util.CryptoTools;

#endregion

namespace Alvolia.Manager {
    /// <summary>
    /// One instance holds at most one open connection at a time: Open closes any previous one
    /// first, and every query method expects Open to have succeeded, since they all use the command
    /// it creates.
    /// </summary>
    public class DatabaseDriver {
        /// <summary>
        /// Root folder for both the vault file and the temp copy made by CreateBackup.
        /// </summary>
        public static readonly string LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        /// <summary>
        /// This one instance transforms the password in CreateDatabase, Open and both branches of
        /// ChangePassword, so SQLite always sees the transformed key while _password keeps the
        /// plain text.
        /// </summary>
        private readonly static Crypto _crypto = new Crypto(4026);

        /// <summary>
        /// Names of the data table's first nine columns in CREATE TABLE order, so each index equals
        /// the reader ordinal used when a Record is built; ordinals 9 to 13 (deleted_category_id
        /// onward) are not listed here.
        /// </summary>
        private static readonly string[] _columns = {
            // 0
            "ID", 
            // 1
            "category_id", 
            // 2
            "title",
            // 3
            "login",    
            // 4
            "email",            
            // 5
            "password",         
            // 6
            "url",              
            // 7
            "create_time",      
            // 8
            "modified_time"
        };

        /// <summary>
        /// The main vault sits in a folder ending in _Backup, while CreateBackup's copy goes to
        /// _Temp; the path is recomputed on each access from LocalAppData and the label name.
        /// </summary>
        public static string DatabaseFile {
            get { return Path.Combine(LocalAppData, LabelSetup.LabelNameNoSpace + "_Backup", LabelSetup.LabelNameNoSpace + "_Vault.db"); }
        }

        /// <summary>
        /// Creates the _Temp folder first so that File.Create in CreateBackup can't fail on a
        /// missing directory; the copy keeps the vault's file name.
        /// </summary>
        private static string CreatePath() {
            var p = Path.Combine(LocalAppData, LabelSetup.LabelNameNoSpace + "_Temp");
            if (!Directory.Exists(p))
                Directory.CreateDirectory(p);
            return Path.Combine(LocalAppData, LabelSetup.LabelNameNoSpace + "_Temp", LabelSetup.LabelNameNoSpace + "_Vault.db");
        }

        /// <summary>
        /// Name and tooltip given to the bin category when MoveCategoryToBin has to create it.
        /// </summary>
        private readonly string _CATEGORY_DELETED;
        private readonly string _TOOLTIP_CATEGORY_DELETED;

        /// <summary>
        /// Set by Open and cleared by Close; while empty or null, Close skips both the rescue
        /// trailer and the backup copy, and WriteRescue appends to this path.
        /// </summary>
        private string _openFileName = string.Empty;

        /// <summary>
        /// Static and replaced by every constructor call, because the static CreateDatabase seeds
        /// its categories from it and GetCategoryList renames ID 1 to its first entry.
        /// </summary>
        private static string[] _categoryNames;
        private SQLiteConnection _connection;
        private SQLiteCommand _command;
        /// <summary>
        /// Shared reader for iteration; BeginReadFromCategory and BeginRecordRead open it, and the
        /// GetNext methods close it and set it to null once no rows remain.
        /// </summary>
        private SQLiteDataReader _reader;
        /// <summary>
        /// Plain-text password once Open succeeds; before that ReadRescueData may fill it from the
        /// trailer, and WriteRescue encrypts it back into the trailer on Close.
        /// </summary>
        private string _password;
        public string _email;
        public string _question;
        public string _answer;
        /// <summary>
        /// ID of the bin category, or 0 when there is none; Open sets it from category 1, and the
        /// MoveToBin methods create a bin and store its ID when it is 0.
        /// </summary>
        private int _deletedID;
        private Record _currentRecord;
        private List<Category> _categories;

        public DatabaseDriver(string[] categorys, string groupDeleted, string toolTipNodeDeleted) {
            _categoryNames = categorys;
            _CATEGORY_DELETED = groupDeleted;
            _TOOLTIP_CATEGORY_DELETED = toolTipNodeDeleted;
        }

        public string Password {
            get { return _password; }
        }

        public string RescueEmail {
            get { return _email; }
            set { _email = value; }
        }

        public string Question {
            get { return _question; }
            set { _question = value; }
        }

        public string Answer {
            get { return _answer; }
            set { _answer = value; }
        }

        public int DeletedID {
            get { return _deletedID; }
        }

        /// <summary>
        /// Returns null once the shared reader is closed, so a record is handed out only while an
        /// iteration is still going.
        /// </summary>
        public Record CurrentRecord {
            get {
                if (_reader.IsClosed)
                    return null;
                return _currentRecord;
            }
        }

        public List<Category> Categories {
            get { return _categories; }
        }

        /// <summary>
        /// True from the moment Open assigns a connection until Close sets it back to null; a
        /// failed Open also ends in Close.
        /// </summary>
        public bool IsOpen {
            get { return _connection != null; }
        }
        
        public string[] Columns {
            get { return _columns; }
        }

        public int ColumnCount {
            get { return _columns.Length; }
        }

        private static void SetParameters(SQLiteCommand command, params string[] namesAndValues) {
            command.Parameters.Clear();
            for (var i = 0; i + 1 < namesAndValues.Length; i += 2)
                command.Parameters.AddWithValue(namesAndValues[i], namesAndValues[i + 1] ?? string.Empty);
        }

        /// <summary>
        ///     Creates a new database file with the specified password.
        /// </summary>
        /// <param name="password">The password to protect the file with.</param>
        public static bool CreateDatabase(string password) {
            SQLiteConnection connection = null;
            var fileName = DatabaseFile;
            try {
                // Creates the _Backup folder and an empty file there before connecting, so the
                // first Open on it sets the password.
                Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                SQLiteConnection.CreateFile(fileName);

                // The same Xor transform is applied in Open and ChangePassword, so a file made
                // here opens only through this class's transform.
                password = _crypto.Xor(password);
                var connectionString = string.Format("data source={0};Read Only=False;legacy format=True;UseUTF16Encoding=False;Password={1};", fileName, password);
                connection = new SQLiteConnection(connectionString);
                connection.Open();

                // In categories, parent_id stays NULL for root entries, children is a 0/1 flag,
                // and priority orders siblings.
                var sql = "CREATE TABLE categories (ID INTEGER PRIMARY KEY, name TEXT NOT NULL, tooltip TEXT, children INTEGER NOT NULL, priority int, parent_id INTEGER)";
                var cmd = new SQLiteCommand(sql, connection);
                cmd.ExecuteNonQuery();
                // Ordinals 0 to 8 match _columns, ordinal 9 is deleted_category_id, and 10 and 11
                // are the two case-sensitive columns that readers pass as the last Record
                // arguments. about and priority (12 and 13) are never read back into a Record, and
                // category_id is TEXT, so readers use GetString on it.
                cmd.CommandText = "CREATE TABLE data (ID INTEGER PRIMARY KEY, category_id TEXT DEFAULT 0, title TEXT, login TEXT, email TEXT, password TEXT, url TEXT, create_time INTEGER, modified_time INTEGER, deleted_category_id INTEGER, caseSensitiveUsername TEXT, caseSensitivePassword TEXT, about TEXT, priority INTEGER)";
                cmd.ExecuteNonQuery();
                // Each configured name becomes a root category whose tooltip is its name; in the
                // new empty table the first one gets ID 1, which Open treats as the bin and
                // GetCategoryList renames.
                foreach (var item in _categoryNames) {
                    cmd.CommandText = "INSERT INTO categories (name, tooltip, children,priority) VALUES (@name, @name,0,0)";
                    SetParameters(cmd, "@name", item);
                    cmd.ExecuteNonQuery();
                }
                cmd.Dispose();
            } catch (Exception e) {
                Logger.Write(e.Message, e.StackTrace);
                return false;
            } finally {
                if (connection != null)
                    connection.Close();
            }

            return true;
        }

        /// <summary>
        /// When already open, the live connection is rekeyed; otherwise the file is opened with the
        /// old password, rekeyed, and closed, and that Close writes the rescue trailer holding the
        /// new _password and takes a backup copy. When Open fails, nothing changes and no error
        /// reaches the caller.
        /// </summary>
        public void ChangePassword(string newPassword, string oldPassword) {
            if (IsOpen) {
                _connection.ChangePassword(_crypto.Xor(newPassword));
                _password = newPassword;
            } else if (Open(oldPassword)) {
                _connection.ChangePassword(_crypto.Xor(newPassword));
                _password = newPassword;
                Close();
            }
        }

        public List<Category> GetCategoryList() {
            // Returns a flat list in priority order with no parent links resolved; BuildTree does
            // the linking.
            _command.CommandText = "SELECT ID, name, tooltip, children, parent_id FROM categories ORDER BY priority";
            var reader = _command.ExecuteReader();
            var result = new List<Category>();
            try {
                while (reader.Read()) {
                    var id = reader.GetInt32(0);
                    var name = reader.GetString(1);
                    var toolTip = reader.GetString(2);
                    var children = reader.GetBoolean(3);
                    // A NULL parent_id becomes 0, which BuildTree treats as a root.
                    var parentId = reader.IsDBNull(4) ? 0 : reader.GetInt32(4);

                    if (id == 1 && _categoryNames != null)
                        name = _categoryNames[0]; // Sets the CATEGORY_DELETED on import, no need for double import
                    result.Add(new Category(id, name, toolTip, children, parentId));
                }
                reader.Close();
            } catch (Exception e) {
                Logger.Write(e.Message, e.StackTrace);
                throw;
            }
            return result;
        }

        /// <summary>
        /// The existing list object is cleared rather than replaced, so a caller holding the
        /// reference from Categories sees the reloaded tree.
        /// </summary>
        private void LoadCategory() {
            if (_categories == null)
                _categories = new List<Category>();
            else
                _categories.Clear();
            BuildTree(GetCategoryList(), 0);
        }

        /// <summary>
        /// Only root entries are checked, because _categories holds roots alone; the match is exact
        /// and case-sensitive.
        /// </summary>
        public bool HasCategory(string text) {
            foreach (var cat in _categories)
                if (cat.Name == text)
                    return true;
            return false;
        }

        public void UpdateCategory(int categoryId, string name, string tooltip) {
            try {
                // Each UpdateCategory overload reloads the tree after writing, so the cached
                // Category objects are replaced by fresh ones.
                _command.CommandText = string.Format("UPDATE categories SET name = @name, tooltip = @tooltip WHERE ID = {0}", categoryId);
                SetParameters(_command, "@name", name, "@tooltip", tooltip);
                _command.ExecuteNonQuery();
                LoadCategory();
            } catch (Exception e) {
                Logger.Write(e.Message, e.StackTrace);
                throw;
            }
        }

        public void UpdateCategory(int categoryId, string name, string tooltip, int parentId) {
            try {
                _command.CommandText = string.Format("UPDATE categories SET name = @name, tooltip = @tooltip, parent_id={0} WHERE ID = {1}", parentId, categoryId);
                SetParameters(_command, "@name", name, "@tooltip", tooltip);
                _command.ExecuteNonQuery();
                LoadCategory();
            } catch (Exception e) {
                Logger.Write(e.Message, e.StackTrace);
                throw;
            }
        }

        public void UpdateCategory(int categoryId, int parentId) {
            try {
                // A parentId of 0 is stored as NULL, which GetCategoryList reads back as 0, so the
                // category becomes a root.
                _command.CommandText = parentId != 0 ? string.Format("UPDATE categories SET parent_id={0} WHERE ID={1}", parentId, categoryId) : string.Format("UPDATE categories SET parent_id=NULL WHERE ID={0}", categoryId);
                _command.ExecuteNonQuery();
                LoadCategory();
            } catch (Exception e) {
                Logger.Write(e.Message, e.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Visits the flat list one index per recursive call, so the call depth equals the number
        /// of categories. Roots go into _categories; every other entry is linked to the first entry
        /// whose Id matches its ParentId, and an entry with no such parent ends up in neither.
        /// Example: [A(Id 2, Parent 0), B(Id 3, Parent 2)] puts A in _categories and B in
        /// A.Children with Parent set to A.
        /// </summary>
        private void BuildTree(List<Category> list, int index) {
            if (index == list.Count) return;

            var category = list[index];
            if (category.ParentId == 0) {
                _categories.Add(category);
            } else {
                foreach (var p in list) {
                    if (category.ParentId != p.Id) continue;
                    category.Parent = p;
                    p.Children.Add(category);
                    break;
                }
            }
            BuildTree(list, index + 1);
        }

        /// <summary>
        /// Copies the vault to the temp path in 1 KB chunks, replacing any earlier copy, and does
        /// nothing when the vault is missing; Close calls it after WriteRescue, so the copy
        /// includes the trailer.
        /// </summary>
        private void CreateBackup() {
            if (File.Exists(DatabaseFile)) {
                using (var input = File.OpenRead(DatabaseFile))
                using (var output = File.Create(CreatePath())) {
                    var buffer = new byte[1024];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        output.Write(buffer, 0, read);
                }
            }
        }
        /// <summary>
        /// Reverse of CreateBackup; true only when a temp copy existed and was copied over the
        /// vault path.
        /// </summary>
        private bool RestoreBackup() {
            if (File.Exists(CreatePath())) {
                using (var input = File.OpenRead(CreatePath()))
                using (var output = File.Create(DatabaseFile)) {
                    var buffer = new byte[1024];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        output.Write(buffer, 0, read);
                }
                return true;
            }
            return false;
        }

        public bool Open(string password, bool skipInfo=false) {
            var fileName = DatabaseFile;
            try {
                // A missing vault is restored from the temp copy and opened again; after a restore
                // the file exists, so the retry can't take this branch a second time.
                if (!File.Exists(fileName)) {
                    if (RestoreBackup())
                       return Open(password);
                    return false;
                }

                // Reading the rescue data also cuts the trailer off the file (removeInfo defaults
                // to true), so SQLite opens the plain database; Close appends it again. When there
                // is no trailer, all four fields become null.
                if (!skipInfo) // NORMAL OPENING NEW FILE NORMALLY
                    ReadRescueData(out _password, out _email, out _question,out _answer);

                // Close(true) skips writing a trailer to the file being replaced, and its backup
                // copy is taken of the vault as it stands after the trailer was cut above.
                if (IsOpen)
                    Close(true); // Closes the previous and creates the backup 
                _openFileName = fileName;

                var connectionString = string.Format("data source={0};Read Only=False;legacy format=True;UseUTF16Encoding=False;Password={1};", fileName, _crypto.Xor(password));
                _connection = new SQLiteConnection(connectionString);
                _connection.Open();

                // This command is created once per open and reused by nearly every method below.
                _command = _connection.CreateCommand();
                // Probes for category 1, the bin made by CreateDatabase. When no row exists,
                // ExecuteScalar yields null and Convert.ToInt32(null) gives 0, so _deletedID
                // becomes 0 either way.
                _command.CommandText = "SELECT ID FROM categories WHERE ID = 1";
                var scalar = _command.ExecuteScalar();

                // Stored only after the connection and the first query succeed, replacing any
                // value ReadRescueData loaded.
                _password = password;

                if (scalar != DBNull.Value)
                    _deletedID = Convert.ToInt32(scalar);
                else
                    _deletedID = 0;

                LoadCategory();

                return true;
            } catch (Exception) {
                Close(skipInfo);
            }
            
            return false;
        }

        /// <summary>
        /// isNew is passed as skipInfo, so a new file skips reading a trailer; the email is stored
        /// only on success, so the next Close can write it into the trailer.
        /// </summary>
        public bool Open(string fileName, string password, string email, bool isNew=false) {
            var result=Open(password, isNew);
            if (result)
                _email = email;
            return result;
        }

        /// <summary>
        /// Order matters: the command, connection and reader are released first, then the trailer
        /// is appended to the file, and the backup copy is taken last, so the copy includes the
        /// trailer.
        /// </summary>
        public void Close(bool skipInfo = false, bool skipBackup=false) {
            if (_connection == null) return;

            if (_command != null)
                _command.Dispose();
            _connection.Close();
            _connection.Dispose();
            _connection = null;
            _command = null;

            if (_reader != null) {
                _reader.Close();
                _reader = null;
            }
            if (string.IsNullOrEmpty(_openFileName)) return; // Not open any file

            if (!skipInfo)
                WriteRescue();

            _openFileName = null;
            if (!skipBackup)
                CreateBackup();
        }

        /// <summary>
        /// Priority is one more than the highest existing value, or 0 via IFNULL when there is
        /// none. For a root insert the maximum is taken over all categories; for a child it is
        /// taken over its siblings, so siblings at 0 and 2 give 3. A child insert also sets the
        /// parent's children flag. The new ID is read as MAX(ID), and -1 is returned on any
        /// failure.
        /// </summary>
        public int AddCategory(string name, string tooltip, int parentId) {
            var result = -1;
            try {
                SetParameters(_command, "@name", name, "@tooltip", tooltip);
                if (parentId == 0) {
                    _command.CommandText = "INSERT INTO categories (name, tooltip,children,priority) VALUES (@name, @tooltip,0,(SELECT IFNULL( (SELECT (MAX(priority)+1) FROM categories),0)))";
                    _command.ExecuteNonQuery();
                } else {
                    _command.CommandText = string.Format("INSERT INTO categories (name, tooltip, parent_id,children,priority) VALUES (@name, @tooltip, {0},0,(SELECT IFNULL( (SELECT (MAX(priority)+1) FROM categories WHERE parent_id={0}),0)))", parentId);
                    _command.ExecuteNonQuery();
                    _command.CommandText = string.Format("UPDATE categories SET children = 1 WHERE ID = {0}", parentId);
                    _command.ExecuteNonQuery();
                }

                _command.CommandText = "SELECT MAX(ID) FROM categories";
                result = Convert.ToInt32(_command.ExecuteScalar());

                LoadCategory();
            } catch (Exception e) {
                Logger.Write(e.Message, e.StackTrace);
                return -1;
            }
            return result;
        }

        /// <summary>
        /// Both timestamps are the same DateTime.Now.ToBinary value, stored as INTEGER and turned
        /// back with FromBinary when read. Priority is one more than the highest in the target
        /// category, so under ORDER BY priority DESC the newest record comes first.
        /// </summary>
        public void AddRecord(int categoryId, string title, string login, string email, string password, string url, string about,string userElement,string passElement) {
            try {
                var now = DateTime.Now.ToBinary();

                // For the root, category_id isn't set and keeps its default 0, which the root
                // queries match together with NULL.
                if (categoryId == 0) {
                    var priority = "(SELECT IFNULL( (SELECT (MAX(priority)+1) FROM data WHERE category_id is null OR category_id=0),0))";
                  
                    _command.CommandText = string.Format("INSERT INTO  data (title, login,email, password, url, about, create_time, modified_time,caseSensitiveUsername,caseSensitivePassword,priority) VALUES (@title, @login, @email, @password, @url, @about, {0}, {1},@userElement,@passElement,{2})", now, now, priority);
                } else {
                    var priority = string.Format("(SELECT IFNULL( (SELECT (MAX(priority)+1) FROM data WHERE category_id={0}      ),0))", categoryId);
                    
                    _command.CommandText = string.Format("INSERT INTO  data (title, login,email, password, url, about, create_time, modified_time,category_id ,caseSensitiveUsername,caseSensitivePassword,priority) VALUES (@title, @login, @email, @password, @url, @about, {0}, {1}, {2},@userElement,@passElement,{3})", now, now, categoryId, priority);
                }
                // Null arguments become empty strings here, so records added this way have no NULL
                // text columns for the GetString calls in the readers to hit. A failure below is
                // only logged, and the caller gets no signal.
                SetParameters(_command, "@title", title, "@login", login, "@email", email, "@password", password, "@url", url, "@about", about, "@userElement", userElement, "@passElement", passElement);
                _command.ExecuteNonQuery();
            } catch (Exception e) {
                Logger.Write(e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Only the category row is deleted; its records and child rows keep their IDs. Deleting
        /// the bin resets _deletedID, so the next MoveToBin call creates a new bin.
        /// </summary>
        public void DeleteCategory(int categoryId) {
            try {
                _command.CommandText = string.Format("DELETE FROM categories WHERE ID = {0}", categoryId);
                _command.ExecuteNonQuery();
                if (categoryId == _deletedID)
                    _deletedID = 0;
                LoadCategory();
            } catch (Exception e) {
                Logger.Write(e.Message, e.StackTrace);
            }
        }

        public void RemoveEmptyCategories() {
            try {
                // Deletes every category other than the bin that no record and no child category
                // points at. A parent whose only child is empty survives this call, because the
                // child still names it; the parent goes on the next call. Example: A holding only
                // an empty B loses B now and A the next time.
                _command.CommandText = "DELETE FROM categories WHERE ID <> @bin AND ID NOT IN (SELECT category_id FROM data WHERE category_id IS NOT NULL) AND ID NOT IN (SELECT parent_id FROM categories WHERE parent_id IS NOT NULL)";
                SetParameters(_command, "@bin", _deletedID.ToString());
                _command.ExecuteNonQuery();
                LoadCategory();
            } catch (Exception e) {
                Logger.Write(e.Message, e.StackTrace);
            }
        }

        public void DeleteRecord(int id) {
            try {
                _command.CommandText = string.Format("DELETE FROM data WHERE ID = {0}", id);
                _command.ExecuteNonQuery();
            } catch (Exception e) {
                Logger.Write(e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// The column name goes into the SQL text, so it has to be a data column such as one from
        /// Columns; modified_time is also refreshed. While the shared reader is open, a separate
        /// command runs the update, leaving the shared command that backs the reader untouched.
        /// </summary>
        public void UpdateRecord(int id, string column, string newValue) {
            try {
                var sql = string.Format("UPDATE data SET {0} = @newValue, modified_time = {1} WHERE ID = {2}", column, DateTime.Now.ToBinary(), id);
                if (_reader != null && !_reader.IsClosed) {
                    var cmd = new SQLiteCommand(sql, _connection);
                    SetParameters(cmd, "@newValue", newValue);
                    cmd.ExecuteNonQuery();
                    cmd.Dispose();
                } else {
                    _command.CommandText = sql;
                    SetParameters(_command, "@newValue", newValue);
                    _command.ExecuteNonQuery();
                }
            } catch (Exception e) {
                Logger.Write(e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Updates every editable text field and modified_time in one statement; the category and
        /// the two case-sensitive columns are left as they are.
        /// </summary>
        public void UpdateRecord(int id, string newTitle,string newLogin,string newPassword, string newEmail, string newUrl, string newAbout) {
            try {
                _command.CommandText = string.Format("UPDATE data SET title=@title, login=@login, password=@password, email=@email, url=@url, about=@about, modified_time={0} WHERE ID={1}", DateTime.Now.ToBinary(), id);
                SetParameters(_command, "@title", newTitle, "@login", newLogin, "@password", newPassword, "@email", newEmail, "@url", newUrl, "@about", newAbout);
                _command.ExecuteNonQuery();
            } catch (Exception e) {
                Logger.Write(e.Message, e.StackTrace);
            }
        }

        public void MoveRecord(int dataId, int newCategoryId) {
            try {
                // Moving to the root sets category_id to 0 and clears deleted_category_id; any
                // other move changes only category_id. The category tree isn't reloaded, since no
                // category row changes.
                _command.CommandText = newCategoryId == 0 ? string.Format("UPDATE data SET category_id =0,deleted_category_id=null WHERE ID = {0}", dataId) : string.Format("UPDATE data SET category_id = {0} WHERE ID = {1}", newCategoryId, dataId);
                _command.ExecuteNonQuery();
            } catch (Exception e) {
                Logger.Write(e.Message, e.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Same statements as UpdateCategory(int, int), but exceptions are rethrown after logging;
        /// a parent's children flag isn't changed here.
        /// </summary>
        public void MoveCategory(int categoryId, int newParentId) {
            try {
                if (newParentId == 0)
                    _command.CommandText = string.Format("UPDATE categories SET parent_id=NULL WHERE ID={0}", categoryId);
                else
                    _command.CommandText = string.Format("UPDATE categories SET parent_id={0} WHERE ID={1}", newParentId, categoryId);
                _command.ExecuteNonQuery();
                LoadCategory();
            } catch (Exception e) {
                Logger.Write(e.Message, e.StackTrace);
                throw;
            }
        }

        public void DeleteAllRecords() {
            try {
                // Removes only root-level records (category 0 or NULL); records inside categories
                // stay.
                _command.CommandText = "DELETE FROM data WHERE category_id = 0 OR category_id IS NULL";
                _command.ExecuteNonQuery();
            } catch (Exception e) {
                Logger.Write(e.Message, e.StackTrace);
                throw;
            }
        }

        public void DeleteAllRecordsFromCategory(int categoryId) {
            try {
                _command.CommandText = string.Format("DELETE FROM data WHERE category_id = {0}", categoryId);
                _command.ExecuteNonQuery();
            } catch (Exception e) {
                Logger.Write(e.Message, e.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// The bin is created on first use as a root with priority 0 and the configured labels; its
        /// ID is read back as MAX(ID), and MoveCategory then reloads the tree.
        /// </summary>
        public void MoveCategoryToBin(int categoryId) {
            try {
                if (_deletedID != 0) {
                    MoveCategory(categoryId, _deletedID);
                } else {
                    _command.CommandText = "INSERT INTO categories (name, tooltip, children, priority) VALUES (@name, @tooltip, 0, 0)";
                    SetParameters(_command, "@name", _CATEGORY_DELETED, "@tooltip", _TOOLTIP_CATEGORY_DELETED);
                    _command.ExecuteNonQuery();
                    _command.CommandText = "SELECT MAX(ID) FROM categories";
                    _deletedID = Convert.ToInt32(_command.ExecuteScalar());

                    MoveCategory(categoryId, _deletedID);
                }
            } catch (Exception e) {
                Logger.Write(e.Message, e.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Same as MoveCategoryToBin for a record, except the tooltip equals the name; the tree is
        /// reloaded here because MoveRecord doesn't reload it.
        /// </summary>
        public void MoveRecordToBin(int dataId) {
            try {
                if (_deletedID != 0) {
                    MoveRecord(dataId, _deletedID);
                } else {
                    _command.CommandText = "INSERT INTO categories (name, tooltip, children, priority) VALUES (@name, @name, 0, 0)";
                    SetParameters(_command, "@name", _CATEGORY_DELETED);
                    _command.ExecuteNonQuery();

                    _command.CommandText = "SELECT MAX(ID) FROM categories";
                    _deletedID = Convert.ToInt32(_command.ExecuteScalar());
                    LoadCategory();

                    MoveRecord(dataId, _deletedID);
                }
            } catch (Exception e) {
                Logger.Write(e.Message, e.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Opens the shared reader over one category's records, highest priority first; drain it
        /// with GetNextFromCategory. Category 0 matches both NULL and 0.
        /// </summary>
        public void BeginReadFromCategory(int categoryId) {
            if (categoryId == 0)
                _command.CommandText = "SELECT * FROM data WHERE category_id IS NULL OR category_id = 0 ORDER BY priority DESC";
            else
                _command.CommandText = string.Format("SELECT * FROM data WHERE category_id = {0} ORDER BY priority DESC", categoryId);
            try {
                _reader = _command.ExecuteReader();
            } catch (Exception e) {
                Logger.Write(e.Message, e.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Does nothing when no file is open, since _command is null then; drain the reader with
        /// GetNextRecord, which skips binned records.
        /// </summary>
        public void BeginRecordRead() {
           
            try {
                if (_command == null) return;
                
                _command.CommandText = "SELECT * FROM data ORDER BY priority DESC";
                _reader = _command.ExecuteReader();
            } catch (Exception e) {
                Logger.Write(e.Message, e.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Walks up the parent chain until it reaches the bin (true) or a root (false). Example
        /// with bin 1: category 7 has parent 5, and 5 has parent 1, so IsDeleted(7) becomes
        /// IsDeleted(5), then IsDeleted(1), which is true. A missing row yields null, which
        /// converts to 0 and ends the walk with false.
        /// </summary>
        public bool IsDeleted(int categoryId) {
            if (categoryId == 0)
                return false;

            if (_deletedID == 0)
                return false;

            if (categoryId == _deletedID)
                return true;

            _command.CommandText = string.Format("SELECT IFNULL(parent_id ,0) FROM categories WHERE ID = {0}", categoryId);
            var parentId = _command.ExecuteScalar();
            try {
                return IsDeleted(Convert.ToInt32(parentId));
            } catch {
                return false;
            }
        }

        public bool GetNextRecord() {
            if (_reader == null || _reader.IsClosed)
                return false;
            try {
                // Just read a bunch of records that are fetched from the database.
                if (!_reader.Read()) {
                    _reader.Close();
                    _reader = null;
                    return false;
                }
                
                // Filtering uses ordinal 9, deleted_category_id, not category_id; each skipped row
                // adds one recursive call.
                var deletedCategoryId = _reader.IsDBNull(9) ? 0 : _reader.GetInt32(9);

                if (IsDeleted(deletedCategoryId))
                    return GetNextRecord();
                
                
                // Ordinals follow the CREATE TABLE order; category_id is declared TEXT, which is
                // why ordinal 1 is read with GetString.
                _currentRecord = new Record(
                    _reader.GetInt32(0),    // Int32    _ID
                    _reader.GetString(1),   // Int32    _category_id
                    _reader.GetString(2),   // string   _title
                    _reader.GetString(3),   // string   _login
                    _reader.GetString(4),   // string   _email
                    _reader.GetString(5),   // string   _password
                    _reader.GetString(6),   // string   _url
                    DateTime.FromBinary(_reader.GetInt64(7)),  // DateTime _create_time
                    DateTime.FromBinary(_reader.GetInt64(8)),  // DateTime _modified_time
                    deletedCategoryId,      // Int32    _deletedCategory_id
                     _reader.GetString(10),
                    _reader.GetString(11)
                    );
            } catch (Exception e) {
                Logger.Write(e.Message, e.StackTrace);
                throw;
            }
            return true;
        }

        /// <summary>
        /// Must follow BeginReadFromCategory, because it reads _reader directly. Unlike
        /// GetNextRecord, it doesn't filter out binned rows.
        /// </summary>
        public bool GetNextFromCategory() {
            // Just read a bunch of records that are fetched from the database.
            // There is no need to fetch a complete category again, the data is
            // not going to change until the next command is executed.
            try {
                if (!_reader.Read()) {
                    _reader.Close();
                    _reader = null;
                    return false;
                }
                _currentRecord = new Record(
                    _reader.GetInt32(0), //Int32 _ID
                    _reader.GetString(1), //Int32 _category_id
                    _reader.GetString(2), //string _title
                    _reader.GetString(3), //string _login
                    _reader.GetString(4), //string _email
                    _reader.GetString(5), //string _password
                    _reader.GetString(6), //string _url
                    DateTime.FromBinary(_reader.GetInt64(7)), //DateTime _create_time
                    DateTime.FromBinary(_reader.GetInt64(8)), //DateTime _modified_time
                    _reader.IsDBNull(9) ? 0 : _reader.GetInt32(9),
                _reader.GetString(10),
                _reader.GetString(11)
                    );
            } catch (Exception e) {
                Logger.Write(e.Message, e.StackTrace);
                throw;
            }
            return true;
        }

        /// <summary>
        /// Uses its own reader, disposed by using, and returns null when no row has that ID.
        /// </summary>
        public Record GetRecord(int id) {
            Record record = null;
            try {
                _command.CommandText = string.Format("SELECT * FROM data WHERE ID = {0}", id);
                using (var reader = _command.ExecuteReader()) {
                    if (reader.Read())
                        record = new Record(
                            reader.GetInt32(0), //Int32 _ID
                            reader.GetString(1), //Int32 _category_id
                            reader.GetString(2), //string _title
                            reader.GetString(3), //string _login
                            reader.GetString(4), //string _email
                            reader.GetString(5), //string _password
                            reader.GetString(6), //string _url
                            DateTime.FromBinary(reader.GetInt64(7)), //DateTime _create_time
                            DateTime.FromBinary(reader.GetInt64(8)), //DateTime _modified_time
                            reader.IsDBNull(9) ? 0 : reader.GetInt32(9),
                            reader.GetString(10),
                            reader.GetString(11)
                            );
                }
            } catch (Exception e) {
                Logger.Write(e.Message, e.StackTrace);
                throw;
            }
            return record;
        }

        /// <summary>
        /// Depth-first search that writes the match through found; IDs are unique primary keys, so
        /// the search continuing after a deeper match can't overwrite it with another category.
        /// </summary>
        private void FindInTree(int id, Category c, ref Category found) {
            if (c == null) return;
            if (c.Id == id) {
                found = c;
                return;
            }
            foreach (var child in c.Children) {
                if (child.Id == id) {
                    found = child;
                    return;
                }
                FindInTree(id, child, ref found);
            }
        }

        /// <summary>
        /// Searches only the cached tree, so it returns null for an ID missing from the table or
        /// for an entry BuildTree couldn't link.
        /// </summary>
        public Category GetCategory(int id) {
            Category category = null;
            foreach (var c in _categories) {
                FindInTree(id, c, ref category);
                if (category != null) break;
            }
            return category;
        }

        /// <summary>
        ///     Gets the last edited record from the database.
        /// </summary>
        /// <returns>
        ///     The <see cref="Record" /> instance according to the ID;
        /// </returns>
        public Record GetLastRecord() {
            Record record = null;
            try {
                // modified_time holds ToBinary values written by every insert and update path, and
                // the newest of these is taken as the last edit.
                _command.CommandText = "SELECT * FROM data ORDER BY modified_time DESC LIMIT 1";
                using (var reader = _command.ExecuteReader()) {
                    if (reader.Read())
                        record = new Record(
                            reader.GetInt32(0), //Int32 _ID
                            reader.GetString(1), //Int32 _category_id
                            reader.GetString(2), //string _title
                            reader.GetString(3), //string _login
                            reader.GetString(4), //string _email
                            reader.GetString(5), //string _password
                            reader.GetString(6), //string _url
                            DateTime.FromBinary(reader.GetInt64(7)), //DateTime _create_time
                            DateTime.FromBinary(reader.GetInt64(8)), //DateTime _modified_time
                            reader.IsDBNull(9) ? 0 : reader.GetInt32(9),
                            reader.GetString(10),
                            reader.GetString(11)
                            );
                }
            } catch (Exception e) {
                Logger.Write(e.Message, e.StackTrace);
                throw;
            }
            return record;
        }

        /// <summary>
        /// Sums direct counts over the whole cached subtree. Example: 3 records in the category, 2
        /// in a child and 1 in a grandchild give 6.
        /// </summary>
        public int GetRecordCount(Category category, bool includeSubcategories) {
            var c = CountRecords(category.Id);
            if (includeSubcategories)
                foreach (var child in category.Children) {
                    c += GetRecordCount(child, true);
                }
            return c;
        }

        public int GetRecordCount(int categoryId, bool includeSubcategories = false) {
            // For the root with subcategories, the total of all records is returned, the bin's
            // included.
            if ((categoryId == 0) && includeSubcategories) // GET RECORDS COUNT FOR THE ROOT CATEGORY
                return GetTotalRecordCount();
            if (includeSubcategories)
                return GetRecordCount(GetCategory(categoryId), true);
            return CountRecords(categoryId);
        }

        private int CountRecords(int categoryId) {
            try {
                // Category 0 counts rows whose category_id is NULL or 0, matching the root queries
                // used elsewhere.
                _command.CommandText = categoryId == 0 ? "SELECT COUNT(*) FROM data WHERE category_id IS NULL OR category_id = 0" : $"SELECT COUNT(*) FROM data WHERE category_id={categoryId}";
                var scalar = _command.ExecuteScalar();
                if (scalar != DBNull.Value)
                    return Convert.ToInt32(scalar);
                return 0;
            } catch (Exception e) {
                Logger.Write(e.Message, e.StackTrace);
                throw;
            }
        }

        public int GetTotalRecordCount() {
            try {
                _command.CommandText = "SELECT COUNT(*) FROM data";
                var scalar = _command.ExecuteScalar();
                if (scalar != DBNull.Value)
                    return Convert.ToInt32(scalar);
                return 0;
            } catch (Exception e) {
                Logger.Write(e.Message, e.StackTrace);
                throw;
            }
        }

        // GROUP COUNT in the CategorySelectForm List 
        public int GetCategoryCount(int categoryId) {
            try {
                _command.CommandText = categoryId == 0 ? "SELECT COUNT(*) FROM data WHERE category_id = 0 OR category_id IS NULL" : $"SELECT COUNT(*) FROM data WHERE category_id={categoryId}";
                var scalar = _command.ExecuteScalar();
                if (scalar != DBNull.Value)
                    return Convert.ToInt32(scalar);
                return 0;
            } catch (Exception e) {
                Logger.Write(e.Message, e.StackTrace);
                throw;
            }
        }

        /// <summary>
        ///     Read rescue data like <see cref="_password" />, <see cref="_question" />, <see cref="_answer" />
        /// </summary>
        /// <param name="password">out string password</param>
        /// <param name="email">out string email</param>
        /// <param name="question">out string question</param>
        /// <param name="answer">out string answer</param>
        /// <param name="removeInfo">bool removeInfo whether removing from file</param>
        /// <returns>
        ///     1. 0-> No required informations;
        ///     2. &gt;0-> The length of the required informations in btyes;
        /// </returns>
        public static int ReadRescueData(out string password, out string email, out string question, out string answer, bool removeInfo = true) {
            string[] dataArray;
            password = email = question = answer = null;

            try {
                int length, tail = 1;
                using (var fs = new FileStream(DatabaseFile, FileMode.Open, FileAccess.ReadWrite)) {
                    fs.Seek(-1, SeekOrigin.End);
                    length = fs.ReadByte(); //length of the length
                    if (length == 0) { // A length above byte.MaxValue stands in the four bytes before the 0
                        var bytes = new byte[4];
                        fs.Seek(-5, SeekOrigin.End);
                        fs.Read(bytes, 0, 4);
                        length = BitConverter.ToInt32(bytes, 0);
                        tail = 5;
                    }
                    if (length <= 0)
                        return 0; //There is no data available

                    fs.Seek(-length - tail, SeekOrigin.End);
                    var buffer = new byte[length];
                    fs.Read(buffer, 0, length);

                    // A payload split into fewer than two parts counts as no data, and in that
                    // case the file isn't truncated.
                    dataArray = Encoding.UTF8.GetString(buffer).Split(new[] { @"|||" }, StringSplitOptions.RemoveEmptyEntries);
                    if (dataArray.Length < 2)
                        return 0;
                    // Cuts exactly length + tail bytes, restoring the file to what SQLite wrote.
                    if (removeInfo)
                        fs.SetLength(fs.Length - (length + tail));
                }

                password = Crypto.DecryptStringAes(dataArray[0]);
                email = Crypto.DecryptStringAes(dataArray[1]);
                question = Crypto.DecryptStringAes(dataArray[2]);
                answer = Crypto.DecryptStringAes(dataArray[3]);

                return length+tail;
            } catch (Exception) {
                return 0;
            }
        }

        /// <summary>
        /// Writes nothing unless all four fields are non-empty, so Open's reading of a trailer-less
        /// file leaves no trailer to write back.
        /// </summary>
        private void WriteRescue() { // WRITE TO FILE
            if (_password == null || _email == null || _password.Length == 0 ||  _email.Length == 0 || _question == null || _answer==null || _question.Length == 0 || _answer.Length == 0)
                return;

            // Each field is encrypted on its own and joined with the same separator that
            // ReadRescueData splits on, in the order that maps parts 0 to 3 back to password,
            // email, question and answer.
            var rescueData = Crypto.EncryptStringAes(_password) + @"|||" + Crypto.EncryptStringAes(_email) + @"|||" + Crypto.EncryptStringAes(_question) + @"|||" + Crypto.EncryptStringAes(_answer);

            var toWrite = Encoding.UTF8.GetBytes(rescueData);
            using (var fs = new FileStream(_openFileName, FileMode.Append, FileAccess.Write)) {
                fs.Write(toWrite, 0, toWrite.Length);
                // Mirror of the reader: 255 bytes is written as a single length byte of 255, while
                // 256 bytes is written as four bytes holding 256 followed by a 0 byte.
                if (toWrite.Length > byte.MaxValue) // Too long for one byte: four bytes, then 0 in its place
                    fs.Write(BitConverter.GetBytes(toWrite.Length), 0, 4);
                fs.WriteByte((byte)(toWrite.Length > byte.MaxValue ? 0 : toWrite.Length));
            }
        }

        /// <summary>
        /// Returns an empty string when no file is open or when any step fails.
        /// </summary>
        public string DataToJson() {
            if (!IsOpen) return string.Empty;

            try {
                var data = new List<Record>();
                var categories = GetCategoryList();
                // A pseudo category with ID 0 is put first so that root records are read as well;
                // records whose category_id matches no category row aren't collected.
                categories.Insert(0, new Category(0, null, null, false, 0)); // the root's records
                foreach (var category in categories) {
                    // GetNextFromCategory doesn't filter, so records in the bin are exported too.
                    BeginReadFromCategory(category.Id);
                    while (GetNextFromCategory())
                        data.Add(CurrentRecord);
                }

                var json = Serializer.SerializeObject(data);
                // The serialized record list is encrypted before being wrapped in the message.
                var encrypted = Crypto.EncryptStringAES_CryptoJS_Formated(json);

                var message = new BackupMessage
                {
                    cmd = CommandId.SetBackup,
                    data = encrypted
                };
                return Serializer.SerializeObject(message);
            }
            catch (Exception e) {
                Logger.Write("System error", 1195, e.Message, e.StackTrace);
            }

            return string.Empty;
        }

        /// <summary>
        /// Holds the command and the encrypted payload that DataToJson serializes as its returned
        /// string.
        /// </summary>
        internal sealed class BackupMessage {
            public string cmd;
            public string data;
        }
    }
}
