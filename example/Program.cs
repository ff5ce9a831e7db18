/*
 * Command-line entry with two modes picked by the first argument, each needing a second argument.
 * "vault" creates the database file with the given password only when it is missing, opens it, may
 * add one record, and lists counts and records. "scan" runs a one-key registry scan and may delete
 * what it found. Exit code 0 means success, 1 a wrong password and 2 bad arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Alvolia;
using Alvolia.Manager;

namespace Example {
    // The caller's part: opens the vault or scans a registry key, as the README shows.
    internal static class Program {
        /// <summary>
        /// Narrows the inherited Keys list to the one key from the command line, a path under
        /// HKEY_CURRENT_USER.
        /// </summary>
        private class KeyScanner : RegistryScanner {
            public KeyScanner(string key) {
                Keys = new List<string> { key };
            }
        }

        private static int Main(string[] args) {
            if (args.Length >= 2 && args[0] == "vault")
                return Vault(args);
            if (args.Length >= 2 && args[0] == "scan")
                return Scan(args[1], args.Length > 2 && args[2] == "delete");
            Console.Error.WriteLine("usage: Example.exe vault <password> [<title> <login> <record password> <url>]");
            Console.Error.WriteLine("       Example.exe scan <key under HKEY_CURRENT_USER> [delete]");
            return 2;
        }

        private static int Vault(string[] args) {
            var vault = new DatabaseDriver(new[] { "Recycle bin", "Personal", "Work" }, "Recycle bin", "Deleted records");
            if (!File.Exists(DatabaseDriver.DatabaseFile))
                DatabaseDriver.CreateDatabase(args[1]);
            if (!vault.Open(args[1])) {
                Console.Error.WriteLine("Wrong password.");
                return 1;
            }
            // Six arguments add a record at root id 0. The AddRecord order here is title, login,
            // email, password and url, so the email and the last three fields stay empty.
            if (args.Length >= 6)
                vault.AddRecord(0, args[2], args[3], string.Empty, args[4], args[5], string.Empty, string.Empty, string.Empty);

            Console.WriteLine("(root): {0} records", vault.GetRecordCount(0));
            // The true flag also counts records in subcategories, unlike the root line above, as
            // the counts test shows.
            foreach (var category in vault.Categories)
                Console.WriteLine("{0}: {1} records", category.Name, vault.GetRecordCount(category.Id, true));
            vault.BeginRecordRead();
            while (vault.GetNextRecord())
                Console.WriteLine("{0}  {1}  {2}", vault.CurrentRecord.Title, vault.CurrentRecord.Login, vault.CurrentRecord.Url);
            vault.Close();
            return 0;
        }

        private static int Scan(string key, bool delete) {
            var scanner = new KeyScanner(key);
            scanner.ItemCollected += count => {
                Console.WriteLine("found {0}", count);
                return true;
            };
            scanner.Analyse();
            Console.WriteLine("values: {0}", scanner.Count);
            if (delete)
                Console.WriteLine("deleted: {0}", scanner.Delete());
            return 0;
        }
    }
}
