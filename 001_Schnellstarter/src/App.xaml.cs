/*
 * Runs the launcher's startup and browser-based login. On startup it loads polling settings from a
 * local JSON file, falls back to the server and then to built-in defaults, and asks the server
 * whether a different version exists. If so, it starts a temporary copy of the updater and exits;
 * otherwise it logs in with stored credentials or shows the login window. Login posts the
 * credentials, opens the returned address in the browser, and starts a DispatcherTimer that polls
 * a validation URL. Polling ends the application on success, or reopens a prefilled login window
 * once the tick limit is reached. Settings must be loaded before updateAvailable and Login run,
 * because both read them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Diagnostics;
using System.Windows.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Net;
using System.Xml.Serialization;
using System.Text;
using System.Reflection.Emit;
using System.Security.AccessControl;

namespace Schnellstarter
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Server endpoints. The update-check URL gets "/" + plattform + "/" + version appended in
        /// updateAvailable, while the other three are used unchanged.
        /// </summary>
        private string urlUpdateCheck = "https://auth.login-service.example/authenticator/version-check";
        private string urlAuth = "https://auth.login-service.example/auth/";
        private string urlSettings = "https://auth.login-service.example/authenticator/settings";
        private string urlErrorReport = "https://auth.login-service.example/auth/error-report";

        /// <summary>
        /// Filled from the validateUrl field of the Login response and requested on every polling
        /// tick.
        /// </summary>
        private string urlValidateLoginOK;
        /// <summary>
        /// Filled from the downloadUrl field of the version check and passed to the updater as its
        /// first argument.
        /// </summary>
        private string urlDownloadUpdate;
        /// <summary>
        /// Tick counter compared against maxTimerRaises. It is reset to 0 whenever polling stops,
        /// either on success or at the limit.
        /// </summary>
        private int countTimerRaises = 0;
        private int maxTimerRaises;
        /// <summary>
        /// Static and replaced by a new timer on each Login call. pollforLogin stops the instance
        /// stored here.
        /// </summary>
        private static DispatcherTimer pollingTimer = null;
        private string plattform = "";
        private Settings settings;
        private User currentUser;

        /// <summary>
        /// Set from the Login response and sent back with each error report, so the server can
        /// match the report to a login attempt.
        /// </summary>
        public string errorReportId = "";

        /// <summary>
        /// Credentials and settings files sit in this folder under LocalAppData. The two file paths
        /// below rebuild the same folder path instead of reading appPath.
        /// </summary>
        private string appPath = System.Environment.GetEnvironmentVariable("LocalAppData") + @"\Schnellstarter";
        private const string credentialsFileName = "credentials.dat";
        private string credentialsFile = (System.Environment.GetEnvironmentVariable("LocalAppData") + @"\Schnellstarter") + "\\" + credentialsFileName;
        private const string settingsFileName = "settings.dat";
        private string settingsFile = (System.Environment.GetEnvironmentVariable("LocalAppData") + @"\Schnellstarter") + "\\" + settingsFileName;
        /// <summary>
        /// Full four-part assembly version string. It goes into the update-check URL and the login
        /// body, and is compared to the server's updateVersion as an exact string.
        /// </summary>
        private string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Becomes a path segment of the update-check URL.
            plattform = "rfh";

            // Update will be skipped if true    
            bool startUpdate = false;
            // Arguments are passed after the update
            string[] args = Environment.GetCommandLineArgs();
            // Any extra argument, whether the word "updated" or an error text, makes startup take
            // the login path and skip the update check's result. A failed update therefore runs
            // again only on the next start without arguments.
            if (args.Length > 1)
            {
                startUpdate = true;
                // Any argument other than "updated" is treated as the updater's error message. The
                // dialog is shown non-modally, so startup continues right behind it.
                if (!args[1].Equals("updated"))
                {
                    var error_dialog = new ErrorDialogBox();
                    error_dialog.lbMessages.Text = "Beim Update ist ein Fehler aufgetreten.\nBeim nächsten Start wird das Update erneut ausgelöst.\nMöchten Sie einen Fehlerbericht senden? ";
                    error_dialog.lbMessages.Text += "Fehlermeldung:\n" + args[1];
                    error_dialog.Show();
                }
            }

            // Updater.exe lies beside Schnellstarter.exe, and the Updater is started in that folder
            System.Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // Because the current directory was just set to the base directory, Updater.exe and
            // UpdaterTemp.exe are resolved beside the executable.
            string currentDir = System.Environment.CurrentDirectory;
            string updaterTemp = currentDir + "\\UpdaterTemp.exe";
            // Deletes a copy left over from an earlier update. The later File.Copy does not
            // overwrite and would throw if the file were still there.
            if (File.Exists(updaterTemp))
            {
                File.Delete(updaterTemp);
            }

            // loadSettings returns null for a missing, empty or unparsable file, or for one with
            // an empty settingsVersion. The server is then asked next.
            settings = loadSettings();
            if (settings == null)
            {
                settings = downloadSettings();
                if (settings != null)
                {
                    saveSettings(settings);
                }
                else
                {
                    // Set default settings
                    settings = new Settings();
                    // Built-in defaults. 15 / 5 gives maxTimerRaises = 3, so polling gives up
                    // after the third tick, about 15 seconds.
                    settings.pollingTimeout = 15;
                    settings.pollingInterval = 5;
                }
            }

            // Apart from its result, this call may replace settings and rewrite the settings file
            // when the server reports a different settings version.
            Boolean updateAvailable = this.updateAvailable();
            // The non-short-circuit | evaluates both sides, but gives the same result as ||. Login
            // is chosen when there is no update or when the app was restarted with an argument.
            if (!updateAvailable | startUpdate == true)
            {
                // Stored credentials start the browser login directly with no window. The return
                // keeps the empty login form below from opening as well.
                currentUser = loadUser();
                if (currentUser != null)
                {
                    this.Login(currentUser);
                    return;
                }
                
                // Reached when no usable credentials are stored. The window then collects them by
                // hand.
                MainWindow loginForm = new MainWindow();
                loginForm.Show();
                
            }
            else
            {
                // The updater is expected beside the executable. If it is missing, the following
                // File.Copy throws out of the startup handler.
                string updateFileName = currentDir + "\\Updater.exe";
                string appFile = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
                // Remove "file:///"
                appFile = appFile.Substring(8, appFile.Length - 8);

                Console.WriteLine("Update benoetigt! Pfad: " + updateFileName);

                //Copy the Updater to a temporary file so the other program can delete the Updater.exe file
                File.Copy(updateFileName, updaterTemp);

                // Start temporary updater file, which deletes the actual updater and copies the new version
                // program will be restarted after the update
                if (File.Exists(updaterTemp))
                {
                    // The updater receives the download URL and then the application path in
                    // quotes, so a path containing spaces stays one argument.
                    Process.Start(updaterTemp, this.urlDownloadUpdate + " \"" + appFile + "\"");
                }
                
                //close the current program
                Application.Current.Shutdown();
            }

        }

       
       
        /// <summary>
        /// Tick handler runs on the dispatcher thread. The blocking request, with a timeout of up
        /// to 5 seconds, delays the next tick rather than overlapping with it.
        /// </summary>
        private void pollforLogin(object sender, EventArgs e)
        {
            // Counted before the request, so ticks that time out or fail also use up the limit.
            countTimerRaises = countTimerRaises + 1;
            string errorMessage = "";
            
            Console.WriteLine("Poll for Login: " + this.urlValidateLoginOK);
            WebRequest request = WebRequest.Create(this.urlValidateLoginOK);
            request.Timeout = 5000;
            Boolean isSuccessfull = false;
            try
            {
                WebResponse response = request.GetResponse();
                Console.WriteLine(((HttpWebResponse)response).StatusDescription);
                if (response.GetResponseStream() != null)
                {
                    using (Stream data = response.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        dynamic obj = JObject.Parse(reader.ReadToEnd());
                        // Only a success field equal to "true" ends polling. Any other value
                        // leaves the timer running until the limit.
                        if (obj.success == "true")
                        {
                            // Stopping the timer and resetting the counter keeps the limit check
                            // below from also opening the failure window.
                            pollingTimer.Stop();
                            countTimerRaises = 0;
                            isSuccessfull = true;
                        }
                    }

                    response.Close();

                    if (isSuccessfull == true)
                    {
                        // The browser login is confirmed, so the application exits. Execution
                        // still reaches the limit check, but the counter is 0 by then.
                        Shutdown();
                    }
                }
            }
            catch (Exception ex)
            {
                // Network, timeout and JSON errors are only logged. The last message is kept so
                // the failure window can show it.
                Console.WriteLine("Fehler beim Verifizieren des Logins: " + ex.Message);
                errorMessage = ex.Message;
            }

            // if the variable "countTimerRaises" (increased by each timer tick event)
            // has reached the limit "maxTimerRaises", the poll activity will close
            if (countTimerRaises >= maxTimerRaises)
            {
                pollingTimer.Stop();
                countTimerRaises = 0;
                
                MainWindow loginForm = new MainWindow();
                loginForm.tbKundennummer.Text = currentUser.ID;
                loginForm.pwbPasswort.Password = currentUser.Password;
                loginForm.btnOK.Visibility = Visibility.Visible;
                if (errorMessage.Length > 0) 
                {
                    loginForm.lbMessages.Text = "Das Login scheint gescheitert zu sein.\n\nFehler: " + errorMessage;
                }
                else
                {
                    loginForm.lbMessages.Text = "Das Login scheint gescheitert zu sein.";
                }

                loginForm.Show();
            }
        }


        /// <summary>
        /// Never lets an exception escape. It returns true once the browser is opened and polling
        /// has started, and false after showing the login window with the error text.
        /// </summary>
        public bool Login(User user)
        {
            // Stored so the polling timeout can prefill the form and reportError can send the user
            // ID.
            currentUser = user;

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urlAuth);
                request.ContentType = "application/json";
                request.Method = "POST";
                var osVersion = System.Environment.OSVersion.VersionString;
                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    // Request body of the login POST. Version and OS string are sent along with
                    // the credentials.
                    Dictionary<string, string> data = new Dictionary<string, string>
                    {
                        {"userid", user.ID },
                        {"password", user.Password },
                        {"source", "desktopApp" },
                        {"version", version },
                        {"os_version", osVersion }
                    };

                    string json = JsonConvert.SerializeObject(data);
                    streamWriter.Write(json);
                }


                using (var streamReader = new StreamReader(request.GetResponse().GetResponseStream()))
                {

                    // The response must carry url, token, validateUrl and errorReportId. Missing
                    // fields become null.
                    dynamic obj = JObject.Parse(streamReader.ReadToEnd());
                    string loginUrl = obj.url;
                    string token = obj.token;
                    this.urlValidateLoginOK = obj.validateUrl;
                    this.errorReportId = obj.errorReportId;

                    //login via internet browser
                    Uri loginUri;
                    // The token is appended directly to url. Only an absolute http or https result
                    // is opened; anything else throws into the catch below.
                    if (!Uri.TryCreate(loginUrl + token, UriKind.Absolute, out loginUri)
                        || (loginUri.Scheme != Uri.UriSchemeHttp && loginUri.Scheme != Uri.UriSchemeHttps))
                    {
                        throw new Exception("Ungültige Login-Adresse.");
                    }
                    // Passing a URL to Process.Start opens it with the system's default handler,
                    // usually the browser.
                    Process.Start(loginUri.AbsoluteUri);


                    pollingTimer = new DispatcherTimer();
                    // evaluate how many raises of event are necessary until logintimeout
                    maxTimerRaises = settings.pollingTimeout / settings.pollingInterval;
                    // interval of timer is given in seconds
                    pollingTimer.Interval = new TimeSpan(0, 0, settings.pollingInterval);
                    // The first tick fires one interval after Start, not immediately.
                    pollingTimer.Tick += new EventHandler(pollforLogin);
                    pollingTimer.Start();
                }

                return true;
            }
            catch (Exception e)
            {
                // The error form gets the user ID but not the password, unlike the polling-timeout
                // form.
                MainWindow loginForm = new MainWindow();
                loginForm.tbKundennummer.Text = user.ID;
                loginForm.lbMessages.Text = "Fehler beim Login. " + e.Message;
                loginForm.Show();
                return false;
            }
        }

        /// <summary>
        /// Writes {"password":…,"userid":…} as Base64 of the UTF-8 JSON, replacing the file's
        /// previous content. loadUser reverses these steps.
        /// </summary>
        public void saveUser(User user)
        {
            Dictionary<string, string> data = new Dictionary<string, string>
                    {
                        {"password", user.Password },
                        {"userid", user.ID }
                    };
            string json = JsonConvert.SerializeObject(data);

            var credentials_base64_string = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json));
            File.WriteAllText(credentialsFile, credentials_base64_string);
        }

        /// <summary>
        /// Returns null when the file was just created, cannot be decoded or parsed, or holds an
        /// empty ID or password.
        /// </summary>
        private User loadUser()
        {
            // Create the file, if not existent
            if (!System.IO.Directory.Exists(appPath))
            {
                System.IO.Directory.CreateDirectory(appPath);
            }
            if (!File.Exists(credentialsFile))
            {
                // An empty file is created so the next start finds one. The null return sends
                // startup to the manual login window.
                File.Create(credentialsFile).Close();
                return null;
            }

            User credentials = new User();
            try
            {
                var json_base64_string = File.ReadAllText(credentialsFile);

                // An empty file decodes to "", IndexOf returns -1, the loop never runs and c stays
                // '\0'. The exception below then yields null.
                byte[] data = System.Convert.FromBase64String(json_base64_string);
                string decodedString = System.Text.Encoding.UTF8.GetString(data);
                int i = decodedString.IndexOf("password");

                // Scans backwards from "password" to the nearest '{' and parses from there. For
                // {"password":"x","userid":"7"}, IndexOf gives 2, the loop stops at index 0 and
                // the whole text is parsed.
                char c = '\0';
                while (c != '{' && i >= 0)
                {
                    i--;
                    c = decodedString[i];
                }

                // No '{' before the key means the text is not the expected object. The throw is
                // caught right away and null is returned.
                if (c != '{')
                {
                    throw new Exception("wrong string");
                }

                dynamic tdata = JObject.Parse(decodedString.Substring(i, decodedString.Length - i));
                credentials.Password = tdata.password;
                credentials.ID = tdata.userid;
            }
            catch (Exception ex)
            {
                return null;
            }

            // Both fields must be non-empty. Otherwise the user is treated as having no stored
            // credentials.
            if (credentials.ID.Length > 0 && credentials.Password.Length > 0)
            {
                Console.WriteLine("Benutzerdaten gefunden.");
                return credentials;
            }
            else
            {
                Console.WriteLine("Keine Benutzerdaten gefunden.");
                return null;
            }

        }

        /// <summary>
        /// Reads the settings file as plain JSON. A new empty file, invalid JSON or an empty
        /// settingsVersion all return null, so the caller moves on to the server.
        /// </summary>
        private Settings loadSettings()
        {
            // Create the file, if not existent
            if (!System.IO.Directory.Exists(appPath))
            {
                System.IO.Directory.CreateDirectory(appPath);
            }
            if (!File.Exists(settingsFile))
            {
                // Creates the empty settings file on first run. saveSettings fills it later once
                // settings are downloaded.
                File.Create(settingsFile).Close();
                return null;
            }

            Settings tsettings = new Settings();
            try
            {
                var json = File.ReadAllText(settingsFile);

                dynamic tdata = JObject.Parse(json);
                tsettings.settingsVersion = tdata.settingsVersion;
                tsettings.pollingInterval = tdata.pollingInterval;
                tsettings.pollingTimeout = tdata.pollingTimeout;
            }
            catch (Exception ex)
            {
                return null;
            }

            if (tsettings.settingsVersion.Length > 0)
            {
                Console.WriteLine("Einstellungen gefunden.");
                return tsettings;
            }
            else
            {
                Console.WriteLine("Keine Einstellungen gefunden.");
                return null;
            }

        }

        /// <summary>
        /// Writes the three settings fields as plain JSON, with numbers kept as JSON numbers, in
        /// the layout loadSettings reads.
        /// </summary>
        public void saveSettings(Settings settings)
        {
            Dictionary<string, object> data = new Dictionary<string, object>
                    {
                        {"settingsVersion", settings.settingsVersion },
                        {"pollingInterval", settings.pollingInterval },
                        {"pollingTimeout",  settings.pollingTimeout }
                    };
            string json = JsonConvert.SerializeObject(data);

            File.WriteAllText(settingsFile, json);
        }

        /// <summary>
        /// GET with a 5-second timeout. Any exception returns null, so callers keep their current
        /// or default settings.
        /// </summary>
        public Settings downloadSettings()
        {
            Console.WriteLine("Downloading Settings: " + urlSettings);
            WebRequest request = WebRequest.Create(urlSettings);
            request.Timeout = 5000;
            try
            {
                WebResponse response = request.GetResponse();
                Console.WriteLine(((HttpWebResponse)response).StatusDescription);
                if (response.GetResponseStream() != null)
                {
                    // Filled field by field from the response. Only the three fields that
                    // loadSettings and saveSettings also use are copied.
                    Settings tSettings = new Settings();

                    using (Stream data = response.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        dynamic obj = JObject.Parse(reader.ReadToEnd());
                        tSettings.settingsVersion = obj.settingsVersion;
                        tSettings.pollingInterval = obj.pollingInterval;
                        tSettings.pollingTimeout = obj.pollingTimeout;
                    }

                    response.Close();
                    
                    return tSettings;
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("Fehler: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Reads the Progid of the user's http association from HKCU. Returns "" when the key or
        /// value is missing.
        /// </summary>
        private string getStandardBrowser() 
        {
            string exe = "";
            using (RegistryKey userChoiceKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice"))
            {
                if (userChoiceKey != null)
                {
                    object progIdValue = userChoiceKey.GetValue("Progid");
                    if (progIdValue != null)
                    {
                        // Checks run in the listed order and the first substring match wins. An id
                        // containing two of the tokens maps to the earlier one, and an unmatched
                        // id is returned lowercased.
                        if (progIdValue.ToString().ToLower().Contains("chrome"))
                        {
                            exe = "chrome";
                        }
                        else if (progIdValue.ToString().ToLower().Contains("chromium"))
                        {
                            exe = "chromium";
                        } 
                        else if (progIdValue.ToString().ToLower().Contains("firefox"))
                        {
                            exe = "firefox";
                        }
                        else if (progIdValue.ToString().ToLower().Contains("safari"))
                        {
                            exe = "safari";
                        }
                        else if (progIdValue.ToString().ToLower().Contains("opera"))
                        {
                            exe = "opera";
                        }
                        else if (progIdValue.ToString().ToLower().Contains("edge"))
                        {
                            exe = "edge";
                        }
                        else if (progIdValue.ToString().ToLower().Contains("ie"))
                        {
                            exe = "internet explorer";
                        }
                        else
                        {
                            exe = progIdValue.ToString().ToLower();
                        }
                    }
                }
            }

            return exe;
        }

        /// <summary>
        /// Sends a JSON error report. currentUser?.ID is null before any login. Network failures
        /// are only logged, so callers are not interrupted.
        /// </summary>
        public void reportError(string message, string messageFromUser = "")
        {
            var osVersion = System.Environment.OSVersion.VersionString;
            // Read outside the try, so only the request itself is covered by the catch below.
            var defaultBrowser = getStandardBrowser();
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urlErrorReport);
                request.ContentType = "application/json";
                request.Method = "POST";
                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    Dictionary<string, string> data = new Dictionary<string, string>
                    {
                        {"userId", currentUser?.ID },
                        {"osVersion", osVersion },
                        {"defaultBrowser", defaultBrowser},
                        {"authenticatorVersion", this.version },
                        {"errorReportId", this.errorReportId },
                        {"errorMessage", message },
                        {"additionalErrorMessage", messageFromUser },
                    };

                    string json = JsonConvert.SerializeObject(data);
                    streamWriter.Write(json);
                }

                var response = request.GetResponse();
                response.Close();
                
            }
            catch (Exception e)
            {
                Console.WriteLine("Fehler beim Senden des Fehler-Reports: " + e.Message);
            }
        }

        /// <summary>
        /// Returns true only when the server's updateVersion differs from the local version string
        /// in any way, including an older one, and a download URL was supplied.
        /// </summary>
        private Boolean updateAvailable()
        {
            // Yields base + "/rfh/" + the four-part assembly version.
            string urlRequestUpdate = this.urlUpdateCheck + "/" + this.plattform + "/" + this.version;
            
            Console.WriteLine("Requesting: " + urlRequestUpdate);
            WebRequest request = WebRequest.Create(urlRequestUpdate);
            request.Timeout = 5000;
            try
            {
                WebResponse response = request.GetResponse();
                Console.WriteLine(((HttpWebResponse)response).StatusDescription);
                if (response.GetResponseStream() != null)
                {
                    string updateVersion;
                    string newSettingsVersion;
                    using (Stream data = response.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        dynamic obj = JObject.Parse(reader.ReadToEnd());
                        newSettingsVersion = obj.settingsVersion;
                        updateVersion = obj.updateVersion;
                        this.urlDownloadUpdate = obj.downloadUrl;
                    }

                    response.Close();

                    // A differing settings version triggers a download. On failure the current
                    // settings stay in use, and the next start tries again.
                    if (newSettingsVersion != settings.settingsVersion)
                    {
                        // Download new settings; the old ones stay if that fails
                        Settings newSettings = downloadSettings();
                        if (newSettings != null)
                        {
                            settings = newSettings;
                            saveSettings(settings);
                        }
                    }

                    // A missing downloadUrl leaves the field null, so .Length throws here. The
                    // catch then reports no update, and startup goes on to login.
                    if (updateVersion != this.version && urlDownloadUpdate.Length > 0)
                    {
                        return true;
                    }
                }


            }
            catch (Exception ex)
            {
                // Any failure, including being offline, counts as no update, so startup is never
                // blocked by the version check.
                Console.WriteLine("Fehler: " + ex.Message);
            }
            
            return false;
        }
    }
}
