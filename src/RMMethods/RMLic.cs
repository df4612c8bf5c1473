/*
 * Gates use of the plugin in the host editor behind a license kept on a remote license manager. A
 * machine id is made by hashing the serial number of the physical disk behind drive C:. The
 * license key is kept in a text file beside the assembly, and each check asks the server about the
 * key and about records tied to that id. Expiry is measured against a date read from a web
 * response header, with warnings in the last week. Results are written to the active document's
 * editor, and rejections for invalid or expired keys delete the key file so the next run asks for
 * a key again.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using stigzler.support.wcLicenseManagerNet;
using HostMgd.EditorInput;



using acadApp = HostMgd.ApplicationServices .Application;

namespace RMMethods
{
    /// <summary>
    /// All members are static. licenseChekLMFWM and licenseChekLMFWMold each run a full check and
    /// return true when work may continue.
    /// </summary>
    public  class RMLic
    {
        /// <summary>
        /// создает id программы
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string HashString(string text)
        {
            // Turns text into a 16-character id. The UTF-8 bytes are hashed with SHA-256, and each
            // of the first 16 hash bytes picks a character from the 36-symbol table of digits and
            // capital letters by remainder. For example, a byte of 200 gives 200 % 36 = 20, the
            // letter K, and a byte of 5 gives the digit 5. Equal input gives an equal id, so the
            // id stays stable across runs on one machine.
            byte[] data = Encoding.UTF8.GetBytes(text);
            SHA256Managed sha256 = new SHA256Managed();
            byte[] hash = sha256.ComputeHash(data);
            var builder = new char[16];
            for (var i = 0; i < builder.Length; ++i)
                builder[i] = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[hash[i] % "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ".Length];
            string result = new string(builder);
            result.Insert(4, "-");
            result.Insert(9, "-");
            result.Insert(14, "-");
            return result;
        }
        /// <summary>
        /// возвращает описание видеокарты
        /// </summary>
        /// <returns></returns>
        public static string GetGraphicDevice()
        {
            // Asks WMI for every video controller. The loop overwrites the result each time, so
            // with several adapters the description of the last one enumerated is returned. With
            // no adapter the result is an empty string, and Convert.ToString also turns a missing
            // description into an empty string.
            var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_VideoController");

            string result = "";

            foreach (ManagementObject mo in searcher.Get())
            {
                result = Convert.ToString(mo["Description"]);
            }
            return result;
        }
        /// <summary>
        /// создает id программы
        /// </summary>
        /// <returns></returns>
        public static string GetHDDStaticSerialDiskC()
        {
            // Builds the machine id that both license checks use. An active document must exist,
            // because its editor reports a WMI failure.
            HostMgd.ApplicationServices.Document doc = acadApp.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;


            // _dS collects the serial of the C: drive that gets hashed. If no logical disk named
            // C: is found, it stays empty and the hash of an empty string becomes the id.
            string _result = string.Empty;
            string _dS = string.Empty;
            try
            {
                // Walks WMI associations from each physical disk to its partitions, and from each
                // partition to its logical disks, so the serial read belongs to the physical drive
                // that holds C:.
                ManagementObjectSearcher deviceList_Searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_DiskDrive");
                foreach (ManagementObject deviceList_Obj in deviceList_Searcher.Get())
                {
                    foreach (ManagementObject partition in deviceList_Obj.GetRelated("Win32_DiskPartition"))
                    {
                        foreach (ManagementObject disk in partition.GetRelated("Win32_LogicalDisk"))
                        {
                            string deviceID = disk["Name"].ToString();
                            _result = deviceList_Obj["SerialNumber"].ToString();
                            if (deviceID == "C:")

                            {
                                // Whitespace inside the serial is removed before hashing, e.g. "
                                // AB12 CD34 " becomes "AB12CD34", so padding in the reported
                                // serial does not change the id.
                                if (_result.Contains(" "))
                                {
                                    _dS = new string(_result.Where(ch => !char.IsWhiteSpace(ch)).ToArray());
                                }
                                else
                                {
                                    _dS = _result;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is ManagementException || ex is NotImplementedException)
            {
                // A WMI failure stores a fixed error text instead of a serial, and the same text
                // serves as the marker tested right after the catch.
                _dS = "ошибка активации создания ключа";

            }
            // On the error marker the text itself, not a hash, is returned and shown. Callers then
            // print it as the program id and build trial and per-machine record names from it.
            if (_dS == "ошибка активации создания ключа")
            {
                _result = _dS;
                acadApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage("ошибка активации создания ключа");
            }
            else
            {
                _result = HashString(_dS);
            }
            return _result;

        }
        /// <summary>
        /// проверяет файл на пустоту
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static bool IsTextFileEmpty(string fileName)
        
        {
                // FileInfo.Length throws when the file does not exist, so callers test existence
                // first. Files under 6 bytes are read as text, which lets a file holding only the
                // 3-byte UTF-8 byte order mark count as empty, since the mark is not part of the
                // decoded text. A key file written as an empty line is a mark plus a line break: 5
                // bytes that decode to two characters, so it is not empty.
                FileInfo fileInfo = new FileInfo(fileName);
                if (fileInfo.Length == 0)//Length == 0 then Bytes empty
                {
                    return true;
                }
                else
                {
                    return fileInfo.Length < 6//fast way of finding if bytes is less then 6, because we dont need to read 40k files etc
                    && File.ReadAllText(fileName).Length == 0; //if so much less than 6, check how many chars for definitely
                }
            
        }
        /// <summary>
        /// возвращает время из интернета
        /// </summary>
        /// <returns></returns>
        public static DateTime GetNistTime()
        {
            // тут получаем дату на интернет серверах 
            try
            {
                // Parses the RFC 1123 Date header of a response from a fixed public site.
                // AssumeUniversal reads the text as UTC, and the parsed value comes back converted
                // to local time. Only WebException is handled, so a missing or differently
                // formatted header throws out of the method.
                using (var response = WebRequest.Create("https://ya.ru").GetResponse())
                    return DateTime.ParseExact(response.Headers["date"],
                        "ddd, dd MMM yyyy HH:mm:ss 'GMT'",
                        System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat,
                        System.Globalization.DateTimeStyles.AssumeUniversal);
            }
            catch (WebException)
            {
                // Without a response the local clock is used, so expiry checks then depend on the
                // machine's own time.
                return DateTime.Now;
            }

        }
        /// <summary>
        /// Runs the full license check and returns false when work must stop. An empty answer at
        /// the key prompt, or a stored key starting with "Trial", selects a trial tied to this
        /// machine. Any other key must be valid on the server, and when it has no activation count
        /// yet a per-machine record named "&lt;key&gt;-&lt;id&gt;" is created that later runs must
        /// find. Both kinds expire by day, with a warning during the last seven days.
        /// </summary>
        public static bool licenseChekLMFWM()
        {
            
            bool ready = true;
            var ApiInterface = new LicenseManagerApiInterface("https://license-server.example/", "CONSUMER_KEY_PLACEHOLDER", "CONSUMER_SECRET_PLACEHOLDER");
            string key = string.Empty;
            bool trial = false;

            string computerName = GetHDDStaticSerialDiskC();
            // The key file lives in the folder of the executing assembly, found by turning its
            // CodeBase URI into a local path.
            var codeBase = Assembly.GetExecutingAssembly().CodeBase;
            var wreckBase = System.IO.Path.GetDirectoryName(new Uri(codeBase).LocalPath);
            wreckBase = wreckBase + @"\geotoporlic.txt";
            FileInfo licFile = new FileInfo(wreckBase);
            string stringOut = string.Empty;
            // лицензии пишутся сначала в файл ищется лицензия и проверяется
            if (!licFile.Exists || IsTextFileEmpty(wreckBase))
            {
                // Shows the machine id and then prompts for a key. Pressing Enter returns an empty
                // string, which the empty-key test below turns into a trial.
                acadApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nid программы: " + computerName);
                PromptResult pr = acadApp.DocumentManager.MdiActiveDocument.Editor.GetString("\nВведите лицензионный ключ для активации лицензии\nили нажмите Enter для активации пробной лицензии: ");
                key = pr.StringResult;
                // The file is created and then overwritten with the key and a line break, in UTF-8
                // with a byte order mark. An empty answer is stored too, so later runs read an
                // empty line and go to the trial without prompting.
                licFile.Create().Close();
                using (StreamWriter writer = new StreamWriter(wreckBase, false, Encoding.UTF8))
                {
                    writer.WriteLine(key);
                    writer.Close();
                }
                if (pr == null)
                {
                    trial = true;
                    stringOut = "Trial-" + computerName;
                }
            }
            else
            {
                // Only the first line of the file is used as the key.
                using (StreamReader reader = new StreamReader(wreckBase))
                {
                    key = reader.ReadLine();
                    reader.Close();
                }
            }
            // Both an empty key and a key such as "Trial-AB12" select the trial, and the plain
            // five-letter word Trial does not pass the prefix test. The trial record name is
            // rebuilt from this machine's id, so a copied trial key points at the copying
            // machine's own record.
            if (key == "") { trial = true; stringOut = "Trial-" + computerName; }
            if (key.Length > 5 && key.Substring(0, 5) == "Trial") { trial = true; stringOut = "Trial-" + computerName; }


            // Before any license logic the server is probed. When the request's web exception
            // message is longer than 21 characters and its first 20 match a fixed host-not-known
            // message, the server counts as unreachable and the check fails. Any other failure
            // falls through to the checks below.
            var outcome = ApiInterface.LicenseRequest(LicenseRequestType.CheckLicenseValidity, key, null);
            //проверка доступности лицензирования-----------------------------------------------------------

            if (ApiInterface.LicenseRequest(LicenseRequestType.CheckLicenseValidity, key, null).WebClientException != null && ApiInterface.LicenseRequest(LicenseRequestType.CheckLicenseValidity, key, null).WebClientException.Message.Length > 21)
                if (ApiInterface.LicenseRequest(LicenseRequestType.CheckLicenseValidity, key, null).WebClientException.Message.Substring(0, 20) == "Этот хост неизвестен")
                {
                    acadApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nСервер лицензий недоступен.");
                    ready = false;
                    return ready;
                }

            if (trial)
            {

                // A trial record that does not validate yet is created through an Edit request. It
                // is activated, uses one of two activations, and expires 14 days after the fetched
                // date; fetched on day 0, it ends on day 14.
                if (!ApiInterface.LicenseRequest(LicenseRequestType.CheckLicenseValidity, stringOut).APIReturnedSuccess)
                {

                    DateTime nowDate = GetNistTime();
                    DateTime setDate = nowDate.AddDays(14);

                    License licence = new License
                    {
                        LicenseKey = stringOut,
                        Status = LicenseStatus.Activated,
                        TimesActivated = 1,
                        TimesActivatedMax = 2,
                        ExpiresAt = setDate
                    };

                    outcome = ApiInterface.LicenseRequest(LicenseRequestType.Edit, stringOut, licence);


                    // Success is judged by validating the record again, not by the Edit response.
                    if (ApiInterface.LicenseRequest(LicenseRequestType.CheckLicenseValidity, stringOut).APIReturnedSuccess)
                    {
                        acadApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nПробная лицензия создана.");

                    }
                    else
                    {
                        // On failure the Edit is retried after allowing TLS 1.0, 1.1 and 1.2.
                        // These ServicePointManager settings are process-wide and stay set for
                        // later requests.
                        ServicePointManager.Expect100Continue = true;
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        outcome = ApiInterface.LicenseRequest(LicenseRequestType.Edit, stringOut, licence);

                        if (ApiInterface.LicenseRequest(LicenseRequestType.CheckLicenseValidity, stringOut).APIReturnedSuccess)
                        {
                            acadApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nПробная лицензия создана.");

                        }
                        else
                        {
                            // After two failed attempts the web exception of the last Edit is
                            // shown and the check fails.
                            acadApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nПробная лицензия не создана." +
                                "Ошибка доступа к серверу лицензирования:\n \"" + outcome.WebClientException.Message +
                                "\"\nПрограмма завершила работу");
                            ready = false;
                            return ready;
                        }
                    }
                }
                else
                {
                    outcome = ApiInterface.LicenseRequest(LicenseRequestType.ViewLicense, stringOut);
                    // The first license returned for the trial name is taken as the trial record.
                    License _lic = ApiInterface.LicenseRequest(LicenseRequestType.ViewLicense, stringOut).Licences[0];

                    DateTime nowDate1 = GetNistTime();
                    DateTime expDate = nowDate1;

                    // The expiry is cut to midnight of its day, while the current time keeps its
                    // time of day.
                    expDate = _lic.ExpiresAt.Value.Date;


                    TimeSpan diffDate = expDate - nowDate1;
                    // Days truncates toward zero, so the whole expiry day still counts as valid.
                    // With expiry at day 14 00:00, a check at day 14 10:00 gives -10 hours, Days
                    // 0, and only a warning. At day 15 01:00 it gives -25 hours, Days -1, and the
                    // trial is over, which matches the 23:59:59 in the messages.
                    int ostDate = diffDate.Days;
                    var prk9 = outcome.Licences[0].ExpiresAt.Value.Date - nowDate1;

                    // "d" gives the short date pattern of the current culture.
                    string expDateString = expDate.ToString("d");


                    if (ostDate < 0)
                    {
                        acadApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nСрок действия Пробной лицензии на этом ПК истек: " + expDateString + " в 23:59:59 по Мск.");
                        // Removing the key file makes the next run prompt for a key again.
                        File.Delete(wreckBase);//удаляет файл чтоб стереть просроченный ключ
                        ready = false;
                        return ready;
                    }
                    else if (ostDate <= 7)
                    {
                        // Within seven days of expiry only a warning is shown, and the check still
                        // succeeds.
                        acadApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nСрок действия Пробной лицензии на этом ПК истекает: " + expDateString + " в 23:59:59 по Мск.");
                    }
                }



            }


            else
            {
                // A key the server does not validate is rejected, and its file is removed.
                if (!ApiInterface.LicenseRequest(LicenseRequestType.CheckLicenseValidity, key).APIReturnedSuccess)
                {
                    acadApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage("Лицензия не действительна.");

                    File.Delete(wreckBase);//удаляет файл чтоб стереть просроченный ключ
                    ready = false;
                    return ready;
                }
                outcome = ApiInterface.LicenseRequest(LicenseRequestType.ViewLicense, key);
                // The first license returned for the key supplies both the activation state and
                // the expiry.
                License license = ApiInterface.LicenseRequest(LicenseRequestType.ViewLicense, key).Licences[0];

                // договорились что ключи будут не бессрочные, если в панели он есть то по очереди считается так
                if (license.TimesActivated == null)
                {
                    
                    // A key with no activation count yet is activated now. This machine then gets
                    // its own record "<key>-<id>" with no activations used of two, created only
                    // when that name does not already validate, so an existing record is left as
                    // it is.
                    outcome = ApiInterface.LicenseRequest(LicenseRequestType.Activate, key);

                    if (!ApiInterface.LicenseRequest(LicenseRequestType.CheckLicenseValidity, key + '-' + computerName).APIReturnedSuccess)
                    {
                        License licence = new License
                        {
                            LicenseKey = key + '-' + computerName,
                            Status = LicenseStatus.Activated,
                            TimesActivated = 0,
                            TimesActivatedMax = 2
                        };

                        outcome = ApiInterface.LicenseRequest(LicenseRequestType.Edit, key + '-' + computerName, licence);

                    }
                }
                else
                {
                    // Once the key has activations, only machines whose "<key>-<id>" record
                    // validates may use it. Other machines are rejected and lose their key file.
                    if (!ApiInterface.LicenseRequest(LicenseRequestType.CheckLicenseValidity, key + '-' + computerName).APIReturnedSuccess)
                    {
                        acadApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nЛицензия не действительна для этого ПК.");
                        File.Delete(wreckBase);//удаляет файл чтоб стереть просроченный ключ
                        ready = false;
                        return ready;
                    }
                }

                // The key's expiry comes from ExpiresAt, or else from CreatedAt plus ValidFor
                // days; created on day 0 with ValidFor 30 gives day 30. The same whole-day
                // truncation as for the trial applies.
                DateTime nowDate = GetNistTime();
                DateTime expDate1 = nowDate;
                if (license.ExpiresAt != null)
                {
                    expDate1 = license.ExpiresAt.Value.Date;
                }
                else
                {
                    var createdAt = license.CreatedAt;
                    var validFor = license.ValidFor;
                    expDate1 = createdAt.Value.Date.AddDays(validFor.Value);
                }

                TimeSpan diffDate1 = expDate1 - nowDate;
                int ostDate1 = diffDate1.Days;

                // Expired keys fail the check. With seven days or fewer left, a warning shows the
                // date.
                if (ostDate1 < 0)
                {
                    HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nСрок действия лицензии истек.");
                    File.Delete(wreckBase);//удаляет файл чтоб стереть просроченный ключ
                    ready = false;
                    return ready;                    
                }
                else if (ostDate1 <= 7)
                {
                    string expDateString = expDate1.ToString("d");
                    
                     HostMgd.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nСрок действия лицензии истекает: " + expDateString + " в 23:59:59 по Мск.");
                }
            }
            // Reaching here means no rejection applied, possibly after a warning.
            return ready;
        }
        

        /// <summary>
        /// Runs a variant of the check that returns true when work may continue. An empty key ends
        /// it, the key's expiry is tested before activation, and the per-machine record is named by
        /// the machine id alone. A key starting with "Trial" must still validate itself and also
        /// needs a "Trial-&lt;id&gt;" record whose own expiry is tested.
        /// </summary>
        public static bool licenseChekLMFWMold()
        {
            bool ready = true;
            var ApiInterface = new LicenseManagerApiInterface("https://license-server.example/", "CONSUMER_KEY_PLACEHOLDER", "CONSUMER_SECRET_PLACEHOLDER");
            string key = string.Empty;
            bool trial = false;


            string computerName = GetHDDStaticSerialDiskC();
            var codeBase = Assembly.GetExecutingAssembly().CodeBase;
            var wreckBase = System.IO.Path.GetDirectoryName(new Uri(codeBase).LocalPath);
            wreckBase = wreckBase + @"\geotoporlic.txt";
            FileInfo licFile = new FileInfo(wreckBase);
            string stringOut = string.Empty;
            // лицензии пишутся сначала в файл ищется лицензия и проверяется
            if (!licFile.Exists || IsTextFileEmpty(wreckBase))
            {
                acadApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nid программы: " + computerName);
                PromptResult pr = acadApp.DocumentManager.MdiActiveDocument.Editor.GetString("\nВведите лицензионный ключ: ");
                // No trial follows an empty answer here; the answer is still written to the file
                // and then rejected below.
                key = pr.StringResult;
                licFile.Create().Close();
                using (StreamWriter writer = new StreamWriter(wreckBase, false, Encoding.UTF8))
                {
                    writer.WriteLine(key);
                    writer.Close();
                }
                if (pr == null)
                {
                    ready = false;
                    return ready;
                }
            }
            else
            {
                using (StreamReader reader = new StreamReader(wreckBase))
                {
                    key = reader.ReadLine();
                    reader.Close();
                }
            }
            // An empty stored key stops the check and the file is deleted, so the next run prompts
            // again.
            if (key == "")
            {
                acadApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nЛицензионный ключ пустой." +
                    "Программа прекратила работу.");
                File.Delete(wreckBase);//удаляет файл чтоб стереть ключ
                ready = false;
                return ready;
            }
            // Here the "Trial" prefix only adds the trial record checks; the key itself must still
            // validate on the server.
            if (key.Length > 5 && key.Substring(0, 5) == "Trial") { trial = true; stringOut = "Trial-" + computerName; }
           


            // Same reachability probe as in licenseChekLMFWM.
            var outcome = ApiInterface.LicenseRequest(LicenseRequestType.CheckLicenseValidity, key, null);
            //проверка доступности лицензирования-----------------------------------------------------------

            if (ApiInterface.LicenseRequest(LicenseRequestType.CheckLicenseValidity, key, null).WebClientException != null && ApiInterface.LicenseRequest(LicenseRequestType.CheckLicenseValidity, key, null).WebClientException.Message.Length > 21)
                if (ApiInterface.LicenseRequest(LicenseRequestType.CheckLicenseValidity, key, null).WebClientException.Message.Substring(0, 20) == "Этот хост неизвестен")
                {
                    acadApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nСервер лицензий недоступен.");
                    ready = false;
                    return ready;
                }

            if (!ApiInterface.LicenseRequest(LicenseRequestType.CheckLicenseValidity, key).APIReturnedSuccess)
            {
                acadApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nЛицензия не действительна.");
                
                File.Delete(wreckBase);//удаляет файл чтоб стереть просроченный ключ
                ready = false;
                return ready;

            }
            outcome = ApiInterface.LicenseRequest(LicenseRequestType.ViewLicense, key);
            License license = ApiInterface.LicenseRequest(LicenseRequestType.ViewLicense, key).Licences[0];

            // The key's expiry is tested before any activation work. It uses the same rule of
            // ExpiresAt, or else CreatedAt plus ValidFor, and the same whole-day truncation.
            DateTime nowDate = GetNistTime();
            DateTime expDate = nowDate;
            if (license.ExpiresAt != null)
            {
                expDate = license.ExpiresAt.Value.Date;
            }
            else
            {
                var createdAt = license.CreatedAt;
                var validFor = license.ValidFor;
                expDate = createdAt.Value.Date.AddDays(validFor.Value);
            }

            TimeSpan diffDate = expDate - nowDate;
            int ostDate = diffDate.Days;

            if (ostDate < 0)
            {
                acadApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nСрок действия лицензии истек.");
                File.Delete(wreckBase);//удаляет файл чтоб стереть просроченный ключ
                ready = false;
                return ready;

            }
            else if (ostDate <= 7)
            {
                string expDateString = expDate.ToString("d");

                acadApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nСрок действия лицензии истекает: " + expDateString + " в 23:59:59 по Мск.");
            }

            // договорились что ключи будут не бессрочные, если в панели он есть то по очереди считается так
            if (license.TimesActivated == null)
            {
                // On first activation the key is activated. Then either a trial record or a record
                // named by the machine id is created, when that record does not validate yet.
                outcome = ApiInterface.LicenseRequest(LicenseRequestType.Activate, key);
                //ребрасывает в список новый комп проверяет наличие проверяет
                if (trial)
                {
                    if (!ApiInterface.LicenseRequest(LicenseRequestType.CheckLicenseValidity, stringOut).APIReturnedSuccess)
                    {
                        // The trial record takes over the key's ExpiresAt value.
                        License licence = new License
                        {
                            LicenseKey = stringOut,
                            Status = LicenseStatus.Activated,
                            TimesActivated = 1,
                            TimesActivatedMax = 2,
                            ExpiresAt = license.ExpiresAt
                        };

                        outcome = ApiInterface.LicenseRequest(LicenseRequestType.Edit, stringOut, licence);
                    }
                    else
                    {
                        // An existing trial record is tested against its own expiry date.
                        License _lic = ApiInterface.LicenseRequest(LicenseRequestType.ViewLicense, stringOut).Licences[0];

                        DateTime expDate1 = nowDate;

                        expDate1 = _lic.ExpiresAt.Value.Date;


                        TimeSpan diffDate1 = expDate1 - nowDate;
                        int ostDate1 = diffDate1.Days;

                        string expDateString = expDate.ToString("d");


                        if (ostDate1 < 0)
                        {
                            acadApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nСрок действия Пробной лицензии на этом ПК истек: " + expDateString + " в 23:59:59 по Мск.");
                            File.Delete(wreckBase);//удаляет файл чтоб стереть просроченный ключ
                            ready = false;
                            return ready;
                        }
                        else if (ostDate1 <= 7)
                        {
                            acadApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nСрок действия Пробной лицензии на этом ПК истекает: " + expDateString + " в 23:59:59 по Мск.");
                        }
                    }
                }
                else if (!ApiInterface.LicenseRequest(LicenseRequestType.CheckLicenseValidity, computerName).APIReturnedSuccess)
                {
                    // A non-trial first activation registers the bare machine id as a record with
                    // no activations used of two.
                    License licence = new License
                    {
                        LicenseKey = computerName,
                        Status = LicenseStatus.Activated,
                        TimesActivated = 0,
                        TimesActivatedMax = 2
                    };

                    outcome = ApiInterface.LicenseRequest(LicenseRequestType.Edit, computerName, licence);
                }
            }
            else
            {
                if (!trial)
                {
                    // Once activated, a non-trial key is accepted only on machines whose id record
                    // validates on the server.
                    if (!ApiInterface.LicenseRequest(LicenseRequestType.CheckLicenseValidity, computerName).APIReturnedSuccess)
                    {
                        acadApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage("Лицензия не действительна для этого ПК.");
                        File.Delete(wreckBase);//удаляет файл чтоб стереть просроченный ключ
                        ready = false;
                        return ready;
                    }
                }
                if (trial)
                {
                    // A trial key then needs a valid "Trial-<id>" record, whose expiry is tested
                    // the same way as on first activation.
                    if (!ApiInterface.LicenseRequest(LicenseRequestType.CheckLicenseValidity, stringOut).APIReturnedSuccess)
                    {
                        acadApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage("Лицензия не действительна для этого ПК.");
                        File.Delete(wreckBase);//удаляет файл чтоб стереть просроченный ключ
                        ready = false;
                        return ready;
                    }
                    else
                    {
                        License _lic = ApiInterface.LicenseRequest(LicenseRequestType.ViewLicense, stringOut).Licences[0];

                        DateTime expDate1 = nowDate;

                        expDate1 = _lic.ExpiresAt.Value.Date;


                        TimeSpan diffDate1 = expDate1 - nowDate;
                        int ostDate1 = diffDate1.Days;

                        string expDateString = expDate.ToString("d");


                        if (ostDate1 < 0)
                        {
                            acadApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nСрок действия Пробной лицензии на этом ПК истек: " + expDateString + " в 23:59:59 по Мск.");
                            File.Delete(wreckBase);//удаляет файл чтоб стереть просроченный ключ
                            ready = false;
                            return ready;
                        }
                        else if (ostDate1 <= 7)
                        {
                            acadApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nСрок действия Пробной лицензии на этом ПК истекает: " + expDateString + " в 23:59:59 по Мск.");
                        }


                    }
                }
            }

            // Reaching here means every check that applied has passed.
            return ready;
        }
    }
}
