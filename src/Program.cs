/*
 * Reads one argument of the form user|file, builds a SQL Server connection string from two XML
 * config files, and fetches the log folder from tblOptions. The CSV file is parsed into a table of
 * string columns, passed to PurchaseOrderImporter.processPOs, and then moved into a temp folder
 * under the log folder. sLogPath is shared state that Main must set before WriteToFile or
 * RenameFile run, since both build their paths from it.
 */
using System;
using System.Reflection;
using System.Data;
using System.Xml;
using System.IO;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace MS_ImportPO
{
    class Program
    {
        public static bool bDEBUG = false;

        public static string sLogPath = "";
        /// <summary>
        /// Set once when the class loads, so every WriteToFile call in one run appends to the same
        /// file, named after the start time down to the second.
        /// </summary>
        public static string sFileName = string.Format("MS_ImportPO_{0}.txt", DateTime.Now.ToString("yyyy-MM-dd_HH_mm_ss"));

        static void Main(string[] args)
        {
            Console.BackgroundColor = ConsoleColor.White;
            Console.ForegroundColor = ConsoleColor.DarkBlue;
            Console.Clear();

            if (args.Length != 0)
            {
                // With no '|' in the argument, arguments[1] is out of range and the exception ends
                // the program.
                string[] arguments = args[0].Split('|');
                var User = arguments[0];
                var ImportFile = arguments[1];
                Assembly objAssembly = Assembly.GetExecutingAssembly();
                AssemblyName assemblyName = objAssembly.GetName();

                Console.Title = string.Format("Miracle Service Purchase Order Import {0}", assemblyName.Version.ToString());

                string ConnectionString = getUserConnectionString();
                // An empty result, such as when tblOptions has no row, sends Main to the error
                // message below.
                sLogPath = PurchaseOrderImporter.getDataField("SELECT strLogFilePath FROM tblOptions", ConnectionString);
                DataTable dt = new DataTable();


                if (!string.IsNullOrEmpty(sLogPath) && !string.IsNullOrEmpty(ImportFile))
                {
                    dt = ParseTextFileCSV(ImportFile);

                    Console.WriteLine("Reading csv file.");

                    PurchaseOrderImporter.processPOs(ConnectionString, User, dt);

                    // processPOs logs row and supplier errors instead of throwing them, so the
                    // file is moved even when some POs were not written.
                    RenameFile(ImportFile);

                    Console.ReadLine();
                }
                else
                {
                    Console.WriteLine("The logging path or data path is not specified.  Unable to continue.");
                    Console.ReadLine();
                }
            }
        }

        /// <summary>
        /// Appends one line to the run's log file, creating the log folder first if needed. If the
        /// folder step fails, the same path is still tried; a failure to open or write is rethrown
        /// with the method name prefixed.
        /// </summary>
        public static void WriteToFile(string lineText)
        {

            try
            {
                string sFileNameSave = "";

                try
                {
                    if (!Directory.Exists(sLogPath))
                    {
                        Directory.CreateDirectory(sLogPath);
                    }

                    sFileNameSave = string.Format("{0}\\{1}", sLogPath, sFileName);
                }
                catch
                {
                    sFileNameSave = string.Format("{0}\\{1}", sLogPath, sFileName);
                }

                //full path with filename.  
                TextWriter plik = new StreamWriter(sFileNameSave, true);
                plik.WriteLine(lineText);
                plik.Close();

            }
            catch (Exception e)
            {
                throw (new Exception("MS_ImportPO.WriteToFile(): " + e.Message));
            }

        }

        /// <summary>
        /// Reads msclient.xml from the executable's folder, or from a fixed folder when that folder
        /// exists. The first three children of the first config element are taken by position as
        /// database name, server name and a path whose folder must hold ms.xml with the
        /// credentials.
        /// </summary>
        public static string getUserConnectionString()
        {
            try
            {
                string sConnectedDatabaseAlias = "";
                string sConnectedServerName = "";
                string sConnectedDatabaseName = "";
                string sLoginCriteria = "";

                string sClientAppPath = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
                string sClientAWSPath = @"C:\Users\PhotonUser\My Files\Home Folder";
                if (isRunningAWS(sClientAWSPath) == true)
                {
                    sClientAppPath = sClientAWSPath;
                }

                XmlDocument xmldoc = new XmlDocument();
                // A null resolver keeps Load from fetching external DTDs or entities.
                xmldoc.XmlResolver = null;
                xmldoc.Load(string.Format("{0}\\msclient.xml", sClientAppPath));

                XmlNodeList nodelist = xmldoc.GetElementsByTagName("config");

                // Element order matters, not element names; fewer than three children throws here
                // and reaches the catch, which rethrows.
                sConnectedDatabaseName = nodelist[0].ChildNodes.Item(0).InnerText.Trim();
                sConnectedServerName = nodelist[0].ChildNodes.Item(1).InnerText.Trim();
                sConnectedDatabaseAlias = nodelist[0].ChildNodes.Item(2).InnerText.Trim();


                sLoginCriteria = getLoginCredentials(string.Format("{0}\\ms.xml", Path.GetDirectoryName(sConnectedDatabaseAlias)));


                // For example, server S, database D and user u give Data Source=S;Persist Security
                // Info=True;DATABASE=D;UID=u;PWD= followed by the decrypted password.
                return string.Format("Data Source={0};Persist Security Info=True;DATABASE={1};{2}",
                    sConnectedServerName, sConnectedDatabaseName, sLoginCriteria);

            }
            catch (Exception e)
            {
                // The log path is not known yet, so the error goes to the console, and Main cannot
                // go on without a connection string.
                Console.WriteLine(string.Format("MS_AutomateTask.getUserConnectionString \r\n Error = {0}", e.ToString()));
                throw;
            }


        }

        /// <summary>
        /// Takes the first two children of the first connectionString element as user id and
        /// encrypted password, and decrypts the password. Any failure, a missing file included,
        /// returns empty UID and PWD values, so a bad credentials file is not reported here.
        /// </summary>
        public static string getLoginCredentials(string xmlpath)
        {

            try
            {
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.XmlResolver = null;
                xmldoc.Load(xmlpath);

                XmlNodeList nodelist = xmldoc.GetElementsByTagName("connectionString");

                var userid = nodelist[0].ChildNodes.Item(0).InnerText.Trim();
                var password = nodelist[0].ChildNodes.Item(1).InnerText.Trim();

                return string.Format("UID={0};PWD={1}", userid, Melmeza.MiracleService.Encrypt.MS_Encrypt.Decrypt(password, true));

            }
            catch (Exception)
            {
                return "UID=;PWD=";
            }
        }

        /// <summary>
        /// Splits lines on plain commas, with no handling of quoted fields. The column count is
        /// fixed by the fourth line; a later line with more fields makes Rows.Add throw, while a
        /// shorter one leaves the remaining cells unset.
        /// </summary>
        public static DataTable ParseTextFileCSV(string filePath)
        {
            try
            {
                DataTable dtTextFileData = new DataTable();

                using (TextReader tr = File.OpenText(filePath))
                {
                    string line;
                    int counter = 1;
                    while ((line = tr.ReadLine()) != null)
                    {
                        // counter only grows while lines are being skipped, so lines one to three
                        // are dropped and every later line is handled.
                        if(counter > 3)
                        {
                            string[] fields = line.Split(',');

                            // Columns are made from the fourth line even when the filter below
                            // drops that line.
                            if (dtTextFileData.Columns.Count == 0)
                            {
                                for (int c = 0; c < fields.Length; c++)
                                {
                                    dtTextFileData.Columns.Add(new DataColumn("Column" + c.ToString(), typeof(string)));
                                }
                            }

                            // Drops the report footer line and any line containing a space
                            // followed by seven commas.
                            if(!line.Contains("Report Printed on:") && !line.Contains(" ,,,,,,,"))
                            {
                                dtTextFileData.Rows.Add(fields);
                            }
                        }
                        else
                        {
                            counter++;
                        }


                    }
                }
                return dtTextFileData;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Moves the file, for example orders.txt, to temp\&lt;timestamp&gt;_orders.csv under the
        /// log folder.
        /// </summary>
        public static void RenameFile(string SourceFileNamePath)
        {
            string filename = Path.GetFileNameWithoutExtension(SourceFileNamePath);

            try
            {
                if (!Directory.Exists(sLogPath + "\\temp\\"))
                {
                    Directory.CreateDirectory(sLogPath + "\\temp\\");
                }

                // The moved file gets a timestamp prefix and always a .csv extension. Any failure,
                // such as a locked file, is logged and the file stays where it is.
                File.Move(SourceFileNamePath, string.Format("{0}\\temp\\{2}_{1}.csv", sLogPath, filename, DateTime.Now.ToString("yyyy-MM-dd_HH_mm_ss")));
            }
            catch (Exception e)
            {
                //Unable to rename file
                WriteToFile(string.Format("MS_ImportPO.RenameFile \r\n Error = {0}", e.ToString()));
            }
        }



        /// <summary>
        /// Any exception while checking the folder counts as not found.
        /// </summary>
        public static bool isRunningAWS(string sClientAWSPath)
        {
            try
            {
                if (Directory.Exists(sClientAWSPath) == true)
                    return true;

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

}
