/*
 * xUnit tests of RegistryScanner through a subclass that only sets Keys. MakeScanner rebuilds a
 * tree under HKEY_CURRENT_USER for each test. Key A holds three string values and key B one DWORD,
 * and the scanner covers A, a key that doesn't exist and B, with the value name kept excluded.
 */
using System.Collections.Generic;
using Alvolia;
using Microsoft.Win32;
using Xunit;

namespace Security.Tests {
    public class RegistryScannerTests {
        private const string Root = @"Software\SecurityTests";

        private class TestScanner : RegistryScanner {
            public TestScanner(params string[] keys) {
                Keys = new List<string>(keys);
            }
        }

        private static TestScanner MakeScanner() {
            // Passing false lets the delete succeed when the tree isn't there yet, as on a first
            // run.
            Registry.CurrentUser.DeleteSubKeyTree(Root, false);
            using (var a = Registry.CurrentUser.CreateSubKey(Root + @"\A")) {
                a.SetValue("one", "1");
                a.SetValue("two", "2");
                a.SetValue("kept", "3");
            }
            using (var b = Registry.CurrentUser.CreateSubKey(Root + @"\B"))
                b.SetValue("three", 3);
            var scanner = new TestScanner(Root + @"\A", Root + @"\Missing", Root + @"\B");
            scanner.ExcludedList.Add("kept");
            return scanner;
        }

        [Fact]
        public void AnalyseFindsValuesLessExcludedAndSkipsMissingKeys() {
            var scanner = MakeScanner();
            // A second Analyse still counts three (one, two and three), so results aren't added
            // twice, kept is left out and the missing key is skipped.
            Assert.True(scanner.Analyse());
            Assert.True(scanner.Analyse());
            Assert.Equal(3, scanner.Count);
            Assert.Equal(3, scanner.Records.Count);
        }

        [Fact]
        public void HandlerAnsweringFalseStopsTheScan() {
            var scanner = MakeScanner();
            // Answering false once count reaches 2 makes Analyse return false with two records
            // kept.
            scanner.ItemCollected += count => count < 2;
            Assert.False(scanner.Analyse());
            Assert.Equal(2, scanner.Records.Count);
        }

        [Fact]
        public void DeleteRemovesTheValuesLessExcludedAndClearEmpties() {
            var scanner = MakeScanner();
            scanner.Analyse();
            scanner.Clear();
            Assert.Empty(scanner.Records);
            Assert.Equal(0, scanner.Count);

            // Delete still removes three values after Clear, so it does not rely on results left
            // by Analyse; kept stays in A.
            Assert.Equal(3, scanner.Delete());
            Assert.Equal(0, scanner.Count);
            using (var a = Registry.CurrentUser.OpenSubKey(Root + @"\A"))
                Assert.Equal(new[] { "kept" }, a.GetValueNames());
            using (var b = Registry.CurrentUser.OpenSubKey(Root + @"\B"))
                Assert.Empty(b.GetValueNames());
        }
    }
}
