/*
 * Runs the built CopyMails program once against a temporary copy of the example folder and checks
 * the files it generates. The ExampleRun fixture copies example/ and puts the dll and its runtime
 * config into CustomerPanel/Resources. It plants read-only "old" files at four generated paths,
 * then starts "dotnet CopyMails.dll" and records the exit code and standard error. xUnit shares
 * one ExampleRun across the tests in CopyMailsTests and disposes it after they finish. Each test
 * rebuilds the expected output from the example inputs and compares it with a generated file,
 * which must begin with a UTF-8 byte order mark.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace CopyMails.Tests
{
    /// <summary>
    /// Copies example/ to a temporary folder, puts the built CopyMails.dll into its
    /// CustomerPanel/Resources and runs it there once, as a user starts it.
    /// </summary>
    public class ExampleRun : IDisposable
    {
        /// <summary>
        /// Generated files, one for each place that writes, that exist read-only before the run.
        /// </summary>
        public static readonly string[] ReadOnlyFiles =
        {
            Path.Combine("CustomerPanel", "Templates", "Mails", "Welcomepl.html"),
            Path.Combine("CustomerPanel.Data", "SqlAltum", "handleAllTranslations.sql"),
            Path.Combine("CustomerPanel.Data", "SqlXL", "handleAllTranslations.sql"),
            Path.Combine("CustomerPanel.Data", "SqlXL", "createProceduresAndFunctions.sql")
        };

        /// <summary>
        /// A new GUID in "N" form gives each run its own folder under the temp path.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "CopyMails-" + Guid.NewGuid().ToString("N"));
        public readonly int ExitCode;
        public readonly string Errors;

        public string Resources => Path.Combine(Root, "CustomerPanel", "Resources");

        public ExampleRun()
        {
            // Walks up from the test output directory until a folder containing example/ is found;
            // TrimEnd drops a trailing separator so that GetDirectoryName returns the parent and
            // not the same path.
            string example = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(example, "example")))
                example = Path.GetDirectoryName(example.TrimEnd(Path.DirectorySeparatorChar));
            example = Path.Combine(example, "example");

            // Every file keeps its path relative to example/, and existing copies are overwritten.
            foreach (string file in Directory.GetFiles(example, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(Root, Path.GetRelativePath(example, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
            // dotnet needs the runtimeconfig.json beside the dll to launch it as a
            // framework-dependent app.
            foreach (string file in new[] { "CopyMails.dll", "CopyMails.runtimeconfig.json" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(Resources, file), true);
            // The read-only "old" placeholders let RewritesGeneratedFilesThatWereReadOnly show
            // that the program cleared the attribute and replaced the contents.
            foreach (string file in ReadOnlyFiles)
            {
                File.WriteAllText(Path.Combine(Root, file), "old");
                File.SetAttributes(Path.Combine(Root, file), FileAttributes.ReadOnly);
            }

            // Standard error is read to the end before WaitForExit, so a full pipe cannot stall
            // the child while the test waits on it.
            var start = new ProcessStartInfo("dotnet", "CopyMails.dll") { WorkingDirectory = Resources, RedirectStandardError = true };
            using (Process process = Process.Start(start))
            {
                Errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                ExitCode = process.ExitCode;
            }
        }

        /// <summary>
        /// Removes the whole temporary copy, including everything the program generated.
        /// </summary>
        public void Dispose() => Directory.Delete(Root, true);
    }

    public class CopyMailsTests : IClassFixture<ExampleRun>
    {
        private static readonly string[] Databases = { "SqlAltum", "SqlXL" };
        private readonly ExampleRun run;

        public CopyMailsTests(ExampleRun run)
        {
            this.run = run;
            // Checked in the constructor, so every test fails with the program's error output as
            // the message when the run did not exit with 0.
            Assert.True(run.ExitCode == 0, run.Errors);
        }

        private string Data(string database, string file) => Path.Combine(run.Root, "CustomerPanel.Data", database, file);

        private static string ReadWithBom(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            // A file shorter than three bytes also fails here, so the decode below never gets a
            // negative length.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
            return Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
        }

        [Fact]
        public void WritesOneHtmlFilePerMailWithItsValue()
        {
            // The neutral Mails.resx maps to "pl"; for example, an entry named Welcome in
            // Mails.en-GB.resx must produce Welcomeen.html.
            var cultures = new[] { ("Mails.resx", "pl"), ("Mails.en-GB.resx", "en"), ("Mails.de-DE.resx", "de"), ("Mails.fr-FR.resx", "fr"), ("Mails.es-ES.resx", "es") };
            foreach (var (resx, suffix) in cultures)
            {
                foreach (XElement data in XDocument.Load(Path.Combine(run.Resources, resx)).Root.Elements("data"))
                {
                    string html = Path.Combine(run.Root, "CustomerPanel", "Templates", "Mails", data.Attribute("name").Value + suffix + ".html");
                    Assert.Equal(data.Element("value").Value, ReadWithBom(html));
                }
            }
        }

        [Fact]
        public void FillsTheTranslationTemplatesWithTheResourceXmlInOrder()
        {
            string[] resources = { "Resources.resx", "Resources.en-GB.resx", "Resources.fr-FR.resx", "Resources.de-DE.resx", "Resources.es-ES.resx" };
            foreach (string database in Databases)
            {
                string expected = File.ReadAllText(Data(database, "handleAllTranslationsTemplate.sql"));
                // Placeholder xml_n is replaced with the n-th file of the array above, so the
                // array order decides which culture fills which slot.
                for (int n = 0; n < resources.Length; n++)
                {
                    // Everything after the declaration line, less every comment element.
                    string[] lines = File.ReadAllLines(Path.Combine(run.Resources, resources[n]));
                    // Skip(1) drops the declaration line, and a line break comes before every kept
                    // line, including the first.
                    string xml = Environment.NewLine + string.Join(Environment.NewLine, lines.Skip(1));
                    // Removes each comment element together with its preceding line break and
                    // indentation; Singleline lets a comment span several lines.
                    xml = Regex.Replace(xml, @"\r?\n *<comment>.*?</comment>", "", RegexOptions.Singleline);
                    // Single quotes are doubled, as an SQL string literal requires.
                    expected = expected.Replace("xml_" + n, xml.Replace("'", "''"));
                }
                Assert.Equal(expected, ReadWithBom(Data(database, "handleAllTranslations.sql")));
            }
        }

        [Fact]
        public void MergesTheListedScriptsFromTheirCreateLine()
        {
            foreach (string database in Databases)
            {
                var expected = new StringBuilder();
                // The merged script opens with these settings and GO lines, then a line holding
                // one space.
                foreach (string line in new[] { "SET ANSI_NULLS ON", "GO", "SET QUOTED_IDENTIFIER ON", "GO", " " })
                    expected.AppendLine(line);
                foreach (string script in new[] { "GetCustomer.sql", "CustomerName.sql" })
                {
                    // Each script contributes its lines from the first one starting with "create"
                    // in any case, followed by a one-space line; a script with no such line
                    // contributes only that separator.
                    foreach (string line in File.ReadAllLines(Data(database, script)).SkipWhile(l => !l.StartsWith("create", StringComparison.OrdinalIgnoreCase)))
                        expected.AppendLine(line);
                    expected.AppendLine(" ");
                }
                Assert.Equal(expected.ToString(), ReadWithBom(Data(database, "createProceduresAndFunctions.sql")));
            }
        }

        [Fact]
        public void RewritesGeneratedFilesThatWereReadOnly()
        {
            foreach (string file in ExampleRun.ReadOnlyFiles)
            {
                string path = Path.Combine(run.Root, file);
                Assert.False(File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly), file);
                Assert.NotEqual("old", File.ReadAllText(path));
            }
        }
    }
}
