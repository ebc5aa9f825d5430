/*
 * Pulls an update package from SQL Server and installs it beside the running executable. Main
 * waits, loads the server address and instance type from Login.xml through ReadFileLogin, and
 * reads the first UpdateWin row's "fi" column into wintap.zip. UnZipFiles extracts the archive
 * into a Temp folder and returns its first entry name. Main then copies the files of that entry's
 * folder, and of each folder directly inside it, over the executable's folder. IpServer and
 * TypeSql are shared state that ReadFileLogin must set before the connection string is built.
 */
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace WinTAPUpdator
{
    public class Program
    {
        /// <summary>
        /// Connection defaults that stay in use when Login.xml is missing or unreadable.
        /// </summary>
        static public string IpServer = ".";
        static public string Port = "1433";
        /// <summary>
        /// A value of 2 selects the "wintapsql" instance; any other value selects
        /// "wintapsqlexpress".
        /// </summary>
        static public int TypeSql = 1;

        static void Main(string[] args)
        {
            try
            {
                System.Threading.Thread.Sleep(10000);
                ReadFileLogin();
                string exepath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string connectionString = @"Data Source=" + IpServer + @"\" + (TypeSql == 2 ? "wintapsql" : "wintapsqlexpress") + ";Initial Catalog=master;User ID=YOUR_USER;Password=YOUR_PASSWORD;";
                using SqlConnection connection = new SqlConnection(connectionString);
                SqlCommand command = new SqlCommand();
                // Only the first row is used, even if the table returns several.
                command.CommandText = @"select * from UpdateWin";
                command.CommandTimeout = 3200;
                command.Connection = connection;
                connection.Open();
                using SqlDataReader sdr = command.ExecuteReader(CommandBehavior.CloseConnection);
                if (sdr.Read())
                {
                    File.WriteAllBytes(exepath + @"\wintap.zip", (byte[])sdr["fi"]);
                    // The reader is closed before extraction begins because
                    // CommandBehavior.CloseConnection ties the connection's lifetime to the
                    // reader.
                    sdr.Close();
                    connection.Close();
                    string fileName = UnZipFiles(exepath + @"\wintap.zip", exepath, false);
                    // An empty name means extraction failed or the archive had no entries, so
                    // nothing is copied.
                    if (fileName == "")
                    {
                        return;
                    }
                    Console.WriteLine("complate unzip File");
                    // The source folder is derived from the first entry's directory. For example,
                    // "wintap/app.exe" gives Temp\wintap, while a root-level "app.exe" gives Temp
                    // itself.
                    string[] fileList = Directory.GetFiles(exepath + @"\Temp\" + Path.GetDirectoryName(fileName));
                    string[] folderList = Directory.GetDirectories(exepath + @"\Temp\" + Path.GetDirectoryName(fileName));
                    for (int i = 0; i < fileList.Length; i++)
                    {

                        // Existing files are overwritten because the overwrite argument is true.
                        File.Copy(fileList[i], exepath + @"\" + Path.GetFileName(fileList[i]), true);

                    }
                    // Only subfolders one level below the source folder are copied. Files nested
                    // deeper are left in Temp.
                    for (int i = 0; i < folderList.Length; i++)
                    {
                        fileList = Directory.GetFiles(folderList[i]);
                        if (!Directory.Exists(exepath + @"\" + Path.GetFileName(folderList[i])))
                        {
                            Directory.CreateDirectory(exepath + @"\" + Path.GetFileName(folderList[i]));
                        }
                        for (int j = 0; j < fileList.Length; j++)
                        {

                            File.Copy(fileList[j], exepath + @"\" + Path.GetFileName(folderList[i]) + "\\" + Path.GetFileName(fileList[j]), true);

                        }
                    }
                    Console.WriteLine("End Copy file..");

                    Task.Delay(10000).Wait();
                }
            }
            catch (Exception ex)
            {
                // Any failure in the update prints the message and waits for a key press before
                // the program ends.
                Console.WriteLine(ex.Message);
                Console.ReadKey();
            }
        }

        public static String UnZipFiles(string zipPathAndFile, string outputFolder, bool deleteZipFile)
        {
            try
            {
                using ZipFile zip = ZipFile.Read(zipPathAndFile, new ReadOptions { StatusMessageWriter = Console.Out });
                // Output from an earlier run is removed so that stale files are not copied again.
                if (Directory.Exists(outputFolder + @"\Temp"))
                {
                    Directory.Delete(outputFolder + @"\Temp", true);
                }
                // The trailing separator stops a sibling such as "Temp2" from passing the prefix
                // check below.
                string extractRoot = Path.GetFullPath(outputFolder + @"\Temp").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                foreach (ZipEntry entry in zip.Entries)
                {
                    string target = Path.GetFullPath(Path.Combine(extractRoot, entry.FileName));
                    // Every entry is checked before anything is extracted. An entry like
                    // "../x.dll" resolves outside Temp and aborts the whole extraction, which is
                    // then caught below and reported as "".
                    if (!target.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("Invalid entry path in update package: " + entry.FileName);
                    }
                }
                zip.ExtractAll(outputFolder + @"\Temp");
                if (zip.Entries.Count > 0)
                {
                    // Main uses this name only to locate the folder to copy from.
                    return zip.Entries.First().FileName;
                }
            }
            catch (ZipException ex)
            {
                Console.WriteLine(ex.Message);
                Console.ReadKey();
                return "";
            }
            catch (IOException ex)
            {
                Console.WriteLine(ex.Message);
                Console.ReadKey();
                return "";
            }

            return "";
        }

        public static void ReadFileLogin()
        {
            try
            {
                string exepath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // If Login.xml is absent, the defaults stay as they are.
                if (File.Exists(exepath + @"\Login.xml"))
                {
                    ClassLogin2 clas;
                    using (FileStream stream = File.OpenRead(exepath + @"\Login.xml"))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(ClassLogin2));
                        // A null result makes the next line throw, and the catch below handles it.
                        clas = serializer.Deserialize(stream) as ClassLogin2;
                        IpServer = clas.IpServer;
                        TypeSql = clas.DataBaseType;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.ReadKey();
            }
        }

        [XmlRoot("Lg")]
        public class ClassLogin2
        {
            public string IpServer { get; set; }
            public string Item1 { get; set; }
            public string item2 { get; set; }
            public string item3 { get; set; }
            public string item4 { get; set; }
            public string IPTiny { get; set; }
            public string DbAddress { get; set; }
            public int DefaultYear { get; set; }
            public int LockType { get; set; }
            public string GuId { get; set; }
            public string LockNumber { get; set; }
            public int DataBaseType { get; set; }
            [XmlArray("DbList")]
            [XmlArrayItem("item")]
            public List<int> DbList { get; set; }
        }




    }
}
