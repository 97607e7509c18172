/*
 * Tests MikroConsoleApp.exe as a separate process run under mono, each test in its own temporary
 * folder. A test writes an input XML there, passes database, user, password, a file base name and
 * a mode, then checks three things: the JSON line printed to standard output, the log and error
 * text files written beside the input, and which input and result files are left behind. xUnit
 * makes a new instance per test, so the folder field and Dispose give every test an empty folder
 * and remove it afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using Xunit;

namespace MikroConsoleApp.Tests
{
    /// <summary>
    /// Runs the built MikroConsoleApp.exe under mono, as a user does, in a fresh folder of its own.
    /// </summary>
    public class MikroConsoleAppTests : IDisposable
    {
        /// <summary>
        /// Five parent steps from the test output directory are assumed to reach the repository
        /// root, so this depends on both projects keeping their build layouts.
        /// </summary>
        private static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src/bin/Debug/net48/MikroConsoleApp.exe"));
        /// <summary>
        /// Two Order children, so a successful import is expected to produce exactly two records.
        /// </summary>
        private const string TwoOrders = "<Orders><Order Id=\"1\" /><Order Id=\"2\" /></Orders>";
        /// <summary>
        /// The trailing separator lets tests build paths by plain concatenation, as in folder +
        /// "orders.xml".
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName + Path.DirectorySeparatorChar;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private string Run(params string[] args)
        {
            // The working directory is the test folder, so the bare file names checked later, such
            // as MikroConsoleApp.Log, resolve inside it.
            ProcessStartInfo info = new ProcessStartInfo("mono") { WorkingDirectory = folder, RedirectStandardOutput = true };
            info.ArgumentList.Add(Exe);
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            using (Process process = Process.Start(info))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Every case, failures included, must exit with 0; outcomes are carried by the
                // JSON code instead.
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        [Fact]
        public void TableImportPrintsTheResultAsBase64()
        {
            File.WriteAllText(folder + "orders.xml", TwoOrders);
            // The fourth argument is the base name without extension, and the program adds .xml,
            // _result.xml and _error.txt to it.
            JsonElement result = JsonDocument.Parse(Run("db", "user", "password", "orders", "t")).RootElement;
            Assert.Equal(200, result.GetProperty("code").GetInt32());
            Assert.Equal("Success.", result.GetProperty("message").GetString());
            XDocument imported = XDocument.Load(new MemoryStream(result.GetProperty("file").GetBytesFromBase64()));
            Assert.Equal(2, imported.Root.Elements().Count());
            // After success, both the input and the intermediate result file are gone.
            Assert.False(File.Exists(folder + "orders.xml"));
            Assert.False(File.Exists(folder + "orders_result.xml"));
            string log = File.ReadAllText(folder + "MikroConsoleApp.Log");
            Assert.Contains("Giriş başarılı.", log);
            Assert.Contains("Tablo kayıt başarılı.", log);
            Assert.Contains("Çıkış başarılı.", log);
            Assert.EndsWith("Program is end." + Environment.NewLine, log);
        }

        [Fact]
        public void DocumentImportTakesAnUpperCaseMode()
        {
            File.WriteAllText(folder + "orders.xml", TwoOrders);
            Assert.StartsWith("{\"code\":200,\"message\":\"Success.\",\"file\":\"", Run("db", "user", "password", "orders", "D"));
            Assert.Contains("Evrak kayıt başarılı.", File.ReadAllText(folder + "MikroConsoleApp.Log"));
        }

        [Fact]
        public void WrongArgumentCountPrintsUsage()
        {
            // Four arguments instead of five yield the 400 usage message.
            Assert.Equal("{\"code\":400,\"message\":\"MikroConsoleApp.exe database username password filename t(table) / d(document).\",\"file\":\"\"}", Run("db", "user", "password", "orders"));
        }

        [Fact]
        public void MissingInputIsReportedAndStaleResultRemoved()
        {
            // A result left over from an earlier run must be removed even when the input is
            // missing.
            File.WriteAllText(folder + "orders_result.xml", "<Result />");
            Assert.Equal("{\"code\":404,\"message\":\"Input file not found.\",\"file\":\"\"}", Run("db", "user", "password", "orders", "t"));
            Assert.Equal("Girdi dosyası yok." + Environment.NewLine, File.ReadAllText(folder + "orders_error.txt"));
            Assert.False(File.Exists(folder + "orders_result.xml"));
        }

        [Fact]
        public void RefusedLoginKeepsTheInput()
        {
            File.WriteAllText(folder + "orders.xml", TwoOrders);
            // An empty password is refused at login, giving 500 while the input file stays.
            Assert.Equal("{\"code\":500,\"message\":\"Login failed.\",\"file\":\"\"}", Run("db", "user", "", "orders", "t"));
            Assert.Contains("Girilen verilerle mikroya giriş yapılamıyor.", File.ReadAllText(folder + "orders_error.txt"));
            Assert.True(File.Exists(folder + "orders.xml"));
        }

        [Fact]
        public void ImportErrorWritesTheCodeText()
        {
            // Malformed XML makes the import return -1, and that code appears in the error text.
            File.WriteAllText(folder + "orders.xml", "not xml");
            Assert.Equal("{\"code\":500,\"message\":\"Import error.\",\"file\":\"\"}", Run("db", "user", "password", "orders", "t"));
            Assert.Contains("Tablo kayıt başarılı olmadı.Kod:-1.İşlem Başarısız.Tanımlanmamış Hata!", File.ReadAllText(folder + "orders_error.txt"));
            Assert.True(File.Exists(folder + "orders.xml"));
        }

        [Fact]
        public void UnknownModePrintsNothing()
        {
            File.WriteAllText(folder + "orders.xml", TwoOrders);
            // An unknown mode prints nothing, yet still exits with 0.
            Assert.Equal("", Run("db", "user", "password", "orders", "x"));
            Assert.Contains("Tablo veya evrak tercihi yapılmadı.", File.ReadAllText(folder + "orders_error.txt"));
        }
    }
}
