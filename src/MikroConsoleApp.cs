/*
 * Runs one XML import through the myeDB.myeMainClass COM object and reports the outcome as JSON on
 * standard output. Main checks the five arguments and derives the input, result and error file
 * paths from the fourth. It then calls Login, Record and Logout in that order, passing state
 * between them through static fields: Login sets isLogged, Record sets isRecordMade, and Main sets
 * hasResponse and base64Response for Logout to print. Progress goes to a shared timestamped log
 * file, and failures also go to a per-run error file, both through WriteLine. A successful run
 * returns the result file Base64-encoded in the JSON and deletes the input and result files.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace MikroConsoleApp
{
    internal static class Program
    {
        /// <summary>
        /// Created in Main just before Login and used by Login, Record and Logout through this
        /// shared field.
        /// </summary>
        static myeDB.myeMainClass MikroClass;
        static bool isLogged = false;
        static bool isRecordMade = false;
        static bool hasResponse = false;
        /// <summary>
        /// Holds the whole result file as Base64; Logout reads it only when hasResponse is true.
        /// </summary>
        static string base64Response;
        /// <summary>
        /// All are set in Main from the working directory and the fourth argument. For an argument
        /// order1 they are CurrentDirectory\order1.xml, order1_result.xml and order1_error.txt,
        /// next to a shared MikroConsoleApp.Log.
        /// </summary>
        static string BaseFilename, ShortInputFilename, InputFilename, OutputFilename, ErrorFilename, LogFile, CurrentDirectory;

        /// <summary>
        /// Writes exactly one JSON object with no trailing newline. For response(404, "Input file
        /// not found.") the output is {"code":404,"message":"Input file not found.","file":""}.
        /// </summary>
        public static void response(int code, string message, string file = "")
        {
            result res = new result { code = code, message = message, file = file };
            Console.Write(JsonConvert.SerializeObject(res));
        }

        [STAThread]
        public static void Main(string[] args)
        {
            CurrentDirectory = Environment.CurrentDirectory;


            // A wrong count answers 400 and exits before LogFile or any other path is set, so
            // nothing is written to disk.
            if (args.Length != 5)
            {
                response(400, "MikroConsoleApp.exe database username password filename t(table) / d(document).");
                return;
            }

            // Argument order is database, username, password, base file name without extension,
            // then mode.
            ShortInputFilename = args[3];
            LogFile = Path.Combine(CurrentDirectory, "MikroConsoleApp.Log");
            BaseFilename = Path.Combine(CurrentDirectory, ShortInputFilename);
            WriteLine("Current directory is " + CurrentDirectory, LogFile, true);
            InputFilename = BaseFilename + ".xml";
            OutputFilename = BaseFilename + "_result.xml";
            ErrorFilename = BaseFilename + "_error.txt";

            // Removes error and result files left by an earlier run with the same base name. A
            // delete that throws is ignored and the run goes on.
            if (File.Exists(ErrorFilename))
            {
                try
                {
                    File.Delete(ErrorFilename);
                }
                catch (Exception)
                {

                }
            }

            if (File.Exists(OutputFilename))
            {
                try
                {
                    File.Delete(OutputFilename);
                }
                catch (Exception)
                {

                }
            }

            // Error file lines are written without the timestamp header; only the log gets one.
            if (!File.Exists(InputFilename))
            {
                WriteLine("Girdi dosyası yok.", ErrorFilename, false);
                response(404, "Input file not found.");
                return;
            }

            // Backslashes are doubled only after the existence check, so File.Exists saw the real
            // path. From here on InputFilename and OutputFilename are only passed to the COM
            // import calls; the cleanup below rebuilds the undoubled paths from BaseFilename.
            InputFilename = InputFilename.Replace("\\", "\\\\");
            OutputFilename = OutputFilename.Replace("\\", "\\\\");

            isLogged = false;
            MikroClass = new myeDB.myeMainClass();
            // Login sets isLogged only when the COM call returns -1. On failure it has already
            // printed a 500, so Main returns at once, skipping Logout and the COM release below.
            Login(args[0], args[1], args[2]);
            if (!isLogged)
            {
                return;
            }
            isRecordMade = false;
            hasResponse = false;
            // The mode is lower-cased, so T and D are accepted as well as t and d.
            Record(args[4].ToLower());

            if (isRecordMade)
            {
                // The input file is deleted only after a successful import; on a failed import the
                // input file and any result file stay on disk.
                File.Delete(BaseFilename + ".xml");
                if (File.Exists(BaseFilename + "_result.xml"))
                {
                    // hasResponse marks that a Base64 payload is waiting for Logout to print; it
                    // is set only when the result file exists.
                    hasResponse = true;
                    base64Response = Convert.ToBase64String(File.ReadAllBytes(BaseFilename + "_result.xml"));
                    File.Delete(BaseFilename + "_result.xml");
                }
                else
                {
                    response(500, "Response file does not exists.");
                }
            }

            // Logout runs whenever login succeeded, and it is the step that prints the 200 or 201
            // reply when a Base64 payload is waiting.
            Logout();

            WriteLine("Releasing com object.", LogFile, true);
            // A COM object is released and finalizers drained so the session is let go before
            // the process exits; an object that is no COM object is not released.
            if (System.Runtime.InteropServices.Marshal.IsComObject(MikroClass))
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(MikroClass);
            }
            MikroClass = null;
            WriteLine("Waiting for Pending Finalizers.", LogFile, true);
            GC.WaitForPendingFinalizers();
            GC.Collect();
            WriteLine("Program is end.", LogFile, true);

        }

        /// <summary>
        /// Opens the session for the current calendar year; -1 from LogIn is the only value treated
        /// as success. The exception path puts e.ToString(), stack trace included, into the JSON,
        /// while the files get only e.Message.
        /// </summary>
        public static void Login(string database, string username, string password)
        {

            try
            {
                int LoginResult = MikroClass.LogIn(database, DateTime.Now.Year, username, password);
                if (LoginResult == -1)
                {
                    isLogged = true;
                    WriteLine("Giriş başarılı.", LogFile, true);
                }
                else
                {
                    response(500, "Login failed.");
                    WriteLine("Girilen verilerle mikroya giriş yapılamıyor.", ErrorFilename, false);
                }
            }
            catch (Exception e)
            {
                response(500, "Login failed." + e.ToString());
                WriteLine("Giriş yaparken hata oluştu." + "Açıklaması : " + e.Message, ErrorFilename, false);
                WriteLine("Giriş yaparken hata oluştu." + "Açıklaması : " + e.Message, LogFile, true);
            }
        }

        /// <summary>
        /// Imports InputFilename with ImportXML2 for t or EvrakImportXML2 for d, and both write
        /// their result to OutputFilename. Here 0 means success, unlike LogIn and LogOff, where -1
        /// does. recordType only labels the log and error lines.
        /// </summary>
        public static void Record(string arg)
        {
            int RecordResult;
            string recordType = "";
            try
            {
                if (arg == "t")
                {
                    recordType = "Tablo";
                    RecordResult = MikroClass.ImportXML2(InputFilename, OutputFilename);
                }
                else if (arg == "d")
                {
                    recordType = "Evrak";
                    RecordResult = MikroClass.EvrakImportXML2(InputFilename, "", OutputFilename);
                }
                else
                {
                    WriteLine("Tablo veya evrak tercihi yapılmadı.", ErrorFilename, false);
                    WriteLine("Tablo veya evrak tercihi yapılmadı.", LogFile, true);
                    // Leaves isRecordMade false and prints no JSON, so Main goes straight to
                    // Logout, and with hasResponse false, Logout prints nothing either.
                    return;
                }

                if (RecordResult == 0)
                {
                    isRecordMade = true;
                    WriteLine(recordType + " kayıt başarılı.", LogFile, true);
                }
                else
                {
                    response(500, "Import error.");
                    // A nonzero code is turned into text by ErrorToString; for example, 6 yields
                    // "Kod:6." followed by the matching message.
                    WriteLine(recordType + " kayıt başarılı olmadı." + ErrorToString(RecordResult), ErrorFilename, false);
                    WriteLine(recordType + " kayıt başarılı olmadı." + ErrorToString(RecordResult), LogFile, true);
                }
            }
            catch (Exception e)
            {
                response(500, "Import error." + e.Message);
                WriteLine(recordType + " kayıt esnasında hata oluştu." + e.Message, ErrorFilename, false);
                WriteLine(recordType + " kayıt esnasında hata oluştu." + e.Message, LogFile, true);
            }
        }

        /// <summary>
        /// Ends the session and, if Main staged a payload, prints the final JSON: 200 when LogOff
        /// returns -1, and 201 when it returns anything else or throws, so the import is still
        /// reported with its file. isLogged is cleared only on success.
        /// </summary>
        public static void Logout()
        {
            try
            {
                int LogoutResult = MikroClass.LogOff();
                if (LogoutResult == -1)
                {
                    isLogged = false;
                    WriteLine("Çıkış başarılı.", LogFile, true);
                    if (hasResponse)
                    {
                        response(200, "Success.", base64Response);
                    }
                }
                else
                {
                    if (hasResponse)
                    {
                        response(201, "Xml imported. But logout failed.", base64Response);
                    }
                    WriteLine("Çıkış yapılamıyor.", ErrorFilename, false);
                }
            }
            catch (Exception e)
            {
                if (hasResponse)
                {
                    response(201, "Xml imported. But logout failed." + e.Message, base64Response);
                }
                WriteLine("Çıkış yaparken hata oluştu." + "Açıklaması : " + e.Message, ErrorFilename, false);
                WriteLine("Çıkış yaparken hata oluştu." + "Açıklaması : " + e.Message, LogFile, true);
            }

        }

        /// <summary>
        /// Appends one UTF-8 line to Filename, creating the file if needed. With isHeaderOn the
        /// line is prefixed by a local timestamp in yyyy-MM-dd HH:mm:ss with seven fraction digits,
        /// then the short input name. Any exception, such as the file being locked, is swallowed,
        /// so logging never stops the run.
        /// </summary>
        public static void WriteLine(string Line, string Filename, bool isHeaderOn)
        {

            Line = Line + Environment.NewLine;
            try
            {
                if (isHeaderOn)
                {
                    Line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fffffff") + " " + ShortInputFilename + " " + Line;
                }
                using (FileStream fs = new FileStream(Filename, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    // Seeking to the current length turns OpenOrCreate into an append, so earlier
                    // lines are kept rather than overwritten.
                    fs.Seek(fs.Length, SeekOrigin.Begin);
                    byte[] buffer = System.Text.Encoding.UTF8.GetBytes(Line);
                    fs.Write(buffer, 0, buffer.Length);
                    fs.Flush();
                    fs.Close();
                }
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Builds "Kod:&lt;n&gt;." plus a fixed message for each listed code. Codes with no case,
        /// such as 14, 15 or any negative other than -1, get the default text.
        /// </summary>
        private static string ErrorToString(int Error_Number)
        {

            string errorText = "Kod:" + Error_Number.ToString() + ".";

            switch (Error_Number)
            {

                case -1:
                    errorText = errorText + "İşlem Başarısız.Tanımlanmamış Hata!";
                    break;

                case 1:
                    errorText = errorText + "Hatalı Table No.";
                    break;

                case 2:
                    errorText = errorText + "Hatalı Parametre No.";
                    break;

                case 3:
                    errorText = errorText + "Header`da Tanım (APN) dosyası belirtilmemiş.";
                    break;

                case 4:
                    errorText = errorText + "Tanim dosyası yok.";
                    break;

                case 5:
                    errorText = errorText + "Import dosyası bulunamadı.";
                    break;

                case 6:
                    errorText = errorText + "Tekrarlayan Index.";
                    break;

                case 7:
                    errorText = errorText + "Şirket Bulunamadı.";
                    break;

                case 8:
                    errorText = errorText + "Kullanıcı / Şifre Hatalı.";
                    break;

                case 9:
                    errorText = errorText + "Firma Calışma dizini (Yıl/Sezon) Hatalı.";
                    break;

                case 10:
                    errorText = errorText + "Parametre Hatası.";
                    break;

                case 11:
                    errorText = errorText + "Firma Yolu Bulunamadı.";
                    break;

                case 12:
                    errorText = errorText + "Firma Bilgileri Bulunamadı.";
                    break;

                case 13:
                    errorText = errorText + "Export Dosyası Yaratılamıyor.";
                    break;

                case 16:
                    errorText = errorText + "Tanımlanmamış Kayıt Hatası.";
                    break;

                default:
                    errorText = errorText + "Bilinmeyen Hata.";
                    break;

            }

            return errorText;

        }
    }

    /// <summary>
    /// The shape of every JSON reply. Newtonsoft serializes the public fields as code, message and
    /// file, and file carries the Base64 result only in the 200 and 201 replies from Logout.
    /// </summary>
    public class result
    {
        public int code;
        public string message;
        public string file;
    }
}
