/*
 * Regenerates output files from resx files in the executable's directory and from SQL scripts in
 * sibling folders. CreateHtml writes each data entry of the Mails resx files to its own UTF-8 HTML
 * file with a byte order mark. CreateResourceSQL strips comments from the Resources resx files and
 * splices their XML into the SqlAltum and SqlXL templates. CreateSQL concatenates the listed
 * scripts into one file per folder. Each output path is built by cutting a fixed suffix off the
 * base directory, and the read-only flag is cleared on a target before it is overwritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace CopyMails
{
    public static class CopyHandler
    {
        private static readonly string basePath = AppDomain.CurrentDomain.BaseDirectory;
        
        private static readonly string[] mailsFilePaths = { "Mails.resx", "Mails.en-GB.resx", "Mails.de-DE.resx", "Mails.fr-FR.resx", "Mails.es-ES.resx" };
        /// <summary>
        /// The position in this array gives the N of the xml_N placeholder each file fills, so
        /// Resources.resx replaces xml_0 and Resources.es-ES.resx replaces xml_4.
        /// </summary>
        private static readonly string[] resourceFilePaths = { "Resources.resx", "Resources.en-GB.resx", "Resources.fr-FR.resx", "Resources.de-DE.resx", "Resources.es-ES.resx" };

        private static string templateName = "handleAllTranslationsTemplate.sql";
        private static string sqlName = "handleAllTranslations.sql";
        private static string scriptsToMerge = "scriptsToMerge.txt";
        private static string mergedScripts = "createProceduresAndFunctions.sql";

        private static FileAttributes RemoveAttribute(FileAttributes attributes, FileAttributes attributesToRemove)
        {
            // Clears the given flags with a mask; for example, ReadOnly|Archive with ReadOnly
            // removed leaves Archive.
            return attributes & ~attributesToRemove;
        }

        /// <summary>
        /// Missing files, and files without the read-only flag, are left untouched.
        /// </summary>
        private static void RemoveReadOnly(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }
            FileAttributes attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReadOnly) != FileAttributes.ReadOnly)
                return;

            FileAttributes newAttributes = RemoveAttribute(attributes, FileAttributes.ReadOnly);
            File.SetAttributes(path, newAttributes);
        }

        public static void CreateHtml()
        {

            foreach(var mailFile in mailsFilePaths)
            {
                string resxFilePath = Path.Combine(basePath, mailFile);
                XmlDocument xmlDoc = new XmlDocument();
                XmlTextReader xmlReader = new XmlTextReader(resxFilePath);
                xmlReader.Read();
                xmlDoc.Load(xmlReader);
                xmlReader.Close();

                // "Mails.resx" splits into two parts and "Mails.de-DE.resx" into three, and that
                // count picks the file-name suffix below.
                string[] splittedLang = mailFile.Split('.');

                Encoding utf8WithBOM = new UTF8Encoding(true);

                foreach (XmlNode xmlNode in xmlDoc.DocumentElement.ChildNodes)
                {
                    if(xmlNode.Name == "data")
                    {
                        // Takes the text of the value element, whatever whitespace or comment
                        // stands beside it in the resx data element.
                        using (Stream xmlStreamValue = new MemoryStream(utf8WithBOM.GetBytes(xmlNode["value"].InnerText)))
                        {
                            // Output goes to Templates\Mails under the base path shortened by the
                            // length of "\Resources". An entry named Welcome becomes
                            // Welcomepl.html from Mails.resx and Welcomede.html from
                            // Mails.de-DE.resx.
                            string path = (splittedLang.Length == 2) ? Path.Combine(basePath.Substring(0, basePath.Length - "\\Resources".Length), "Templates", "Mails", string.Format("{0}pl.html", xmlNode.Attributes["name"].Value))
                                                                     : Path.Combine(basePath.Substring(0, basePath.Length - "\\Resources".Length), "Templates", "Mails", string.Format("{0}{1}.html", xmlNode.Attributes["name"].Value, splittedLang[1].Substring(0, 2)));

                            RemoveReadOnly(path);

                            // GetBytes emits no preamble, so the BOM is written by hand before the
                            // content bytes.
                            var bom = utf8WithBOM.GetPreamble();
                            using (FileStream fileStream = new FileStream(path, FileMode.Create))
                            {
                                fileStream.Write(bom, 0, bom.Length);

                                for (int i = 0; i < xmlStreamValue.Length; i++)
                                {
                                    fileStream.WriteByte((byte)xmlStreamValue.ReadByte());
                                }

                                fileStream.Close();
                            }
                        }
                    }
                }
            }
        }

        public static void CreateResourceSQL()
        {
            // The base directory is expected to end in CustomerPanel\Resources, and
            // CustomerPanel.Data is looked up as a sibling of CustomerPanel.
            string dataDir = Path.Combine(basePath.Substring(0, basePath.Length - "\\CustomerPanel\\Resources".Length), "CustomerPanel.Data");
            // Both templates are filled in memory across all resource files and are written only
            // once, at the end.
            string templateTextAltum = File.ReadAllText(Path.Combine(dataDir, "SqlAltum", templateName));
            string templateTextXL = File.ReadAllText(Path.Combine(dataDir, "SqlXL", templateName));

            int index = 0;
            foreach(var resourceFile in resourceFilePaths)
            {
                string resxFilePath = Path.Combine(basePath, resourceFile);
                List<string> lines = File.ReadAllLines(resxFilePath).ToList();

                List<int> indicies = new List<int>();
                bool inComment = false;
                // Walks backwards so that removals never shift lines that have not yet been
                // visited. A one-line comment is removed at once. For a multi-line comment, the
                // closing line starts collecting indices and the opening line ends the block.
                for(int i = lines.Count - 1; i >= 0; i--)
                {
                    if (lines[i].TrimStart().StartsWith("<comment>") && lines[i].TrimEnd().EndsWith("</comment>"))
                    {
                        lines.RemoveAt(i);
                    }
                    else if (lines[i].TrimEnd().EndsWith("</comment>"))
                    {
                        inComment = true;
                        indicies.Add(i);
                    }
                    else if (lines[i].TrimStart().StartsWith("<comment>"))
                    {
                        indicies.Add(i);
                        lines.RemoveRange(indicies[indicies.Count - 1], indicies.Count);
                        indicies.Clear();
                        inComment = false;
                    }
                    else if (inComment)
                    {
                        indicies.Add(i);
                    }
                }

                var connectedLines = string.Join(Environment.NewLine, lines);

                // Requires the file to begin with exactly this XML declaration, which is cut off
                // before embedding.
                string cuttedLines = connectedLines.Substring("<?xml version=\"1.0\" encoding=\"utf-8\"?>".Length, connectedLines.Length - "<?xml version=\"1.0\" encoding=\"utf-8\"?>".Length);

                // Doubles apostrophes so the XML stays intact inside a single-quoted SQL string
                // literal.
                string resourceXML = cuttedLines.Replace("'", "''");

                string resourceName = string.Format("xml_{0}", index);

                templateTextAltum = templateTextAltum.Replace(resourceName, resourceXML);
                templateTextXL = templateTextXL.Replace(resourceName, resourceXML);

                index++;
            }

            string filePathAltum = Path.Combine(dataDir, "SqlAltum", sqlName);
            string filePathXL = Path.Combine(dataDir, "SqlXL", sqlName);

            RemoveReadOnly(filePathAltum);
            RemoveReadOnly(filePathXL);

            Encoding encoding = new UTF8Encoding(true);
            File.WriteAllText(filePathAltum, templateTextAltum, encoding);
            File.WriteAllText(filePathXL, templateTextXL, encoding);
        }

        public static void CreateSQL()
        {
            string dataBasePath = Path.Combine(basePath.Substring(0, basePath.Length - "\\CustomerPanel\\Resources".Length), "CustomerPanel.Data");
            string[] paths = { Path.Combine(dataBasePath, "SqlAltum"), Path.Combine(dataBasePath, "SqlXL") };

            foreach(var path in paths)
            {
                if (!string.IsNullOrWhiteSpace(path))
                {
                    Merge(path);
                }
            }
        }

        private static void Merge(string path)
        {
            // Each line names a script relative to the folder, and scripts are appended in list
            // order; blank lines and lines starting with -- are skipped.
            string[] paths = File.ReadAllLines(Path.Combine(path, scriptsToMerge));
            string finalScriptsPath = Path.Combine(path, mergedScripts);

            RemoveReadOnly(finalScriptsPath);
            
            Encoding encoding = new UTF8Encoding(true);
            // Because append is false, the header truncates the previous merged file, so it must
            // be written before the scripts are appended.
            AddConf(finalScriptsPath, encoding, false);

            foreach (string p in paths)
            {
                if (string.IsNullOrWhiteSpace(p) || p.StartsWith("--"))
                    continue;

                AddToFile(Path.Combine(path, p), finalScriptsPath, encoding, true);
            }
        }

        /// <summary>
        /// Copies a script starting at its first line that begins with "create",
        /// case-insensitively, so anything before that line is dropped. Lines starting with "set
        /// quoted" or "set ansi" are dropped wherever they appear, because AddConf already sets
        /// these options at the top.
        /// </summary>
        private static void AddToFile(string scriptPath, string filePath, Encoding encoding, bool append)
        {
            bool canWrite = false;

            using (StreamWriter streamWriter = new StreamWriter(filePath, append: append, encoding: encoding))
            {
                StreamReader streamReader = new StreamReader(scriptPath);
                string line;

                while((line = streamReader.ReadLine()) != null)
                {
                    if (!canWrite && line.Trim().StartsWith("create", StringComparison.CurrentCultureIgnoreCase))
                        canWrite = true;

                    if ((!line.Trim().StartsWith("set quoted", StringComparison.CurrentCultureIgnoreCase)
                        && !line.Trim().StartsWith("set ansi", StringComparison.CurrentCultureIgnoreCase)) && canWrite)
                    {
                        streamWriter.WriteLine(line);
                    }
                }
                streamReader.Close();
                // A single-space line separates this script from the next.
                streamWriter.WriteLine(" ");
            }
        }

        /// <summary>
        /// Writes the header that opens each merged script: two SET options, each followed by a GO
        /// batch separator.
        /// </summary>
        private static void AddConf(string filePath, Encoding encoding, bool append)
        {
            using (StreamWriter streamWriter = new StreamWriter(filePath, append: append, encoding: encoding))
            {
                streamWriter.WriteLine("SET ANSI_NULLS ON");
                streamWriter.WriteLine("GO");
                streamWriter.WriteLine("SET QUOTED_IDENTIFIER ON");
                streamWriter.WriteLine("GO");
                streamWriter.WriteLine(" ");
            }
        }
    }
}
