/*
 * Drives Internet Explorer through WebDriver to sign in to a web portal and upload a file. If an
 * exception occurs inside a browser session, the whole session is retried. Before the sessions
 * start, it saves the current user's IE zoom factor from the registry and replaces it with one
 * derived from the desktop DPI. A finally block writes the saved value back however BrowserUpload
 * ends. Each session accepts a usage agreement if one is shown, waits for the login form, signs
 * in, waits for the home page, submits the file and polls for a link whose text is the file name.
 */
namespace AutoUpload
{
    using System;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using Microsoft.Win32;
    using OpenQA.Selenium;
    using OpenQA.Selenium.IE;

    /// <summary>
    /// Class responsible for actual file upload using WebDriver and Internet Explorer browser
    /// </summary>
    public class Uploader
    {
        /// <summary>
        /// Caps both the number of browser sessions and the number of polls for the uploaded file
        /// link.
        /// </summary>
        private const int MAX_ATTEMPTS = 5; 
        private const string SELDATOR_URL = "https://ftp.uploads.example/portal/";

        /// <summary>
        /// Launches Internet Explorer browser and uploads specified file
        /// </summary>
        /// <param name="fileName">
        /// Name of file to be uploaded
        /// </param>
        /// <param name="username">
        /// User's account name for website
        /// </param>
        /// <param name="password">
        /// User's account password for website
        /// </param>
        /// <returns>
        /// Boolean value indicating if the file was successfully uploaded
        /// </returns>
        public static bool BrowserUpload(string fileName, string username, string password)
        {
            // Kept as a percent; the finally block multiplies it by 1000 to get back to the
            // registry unit.
            int originalZoom = 100;

            try
            {
                originalZoom = GetInternetExplorerZoom();
                SetInternetExplorerZoom(CalculateZoomFromDPI());

                // Only exceptions inside an attempt lead to another attempt; the timeout branches
                // return false at once.
                for (int attempt = 1; attempt <= MAX_ATTEMPTS; attempt++)
                {
                    // Each attempt starts a new browser, and using disposes it even when the
                    // attempt returns early.
                    using (IWebDriver driver = new InternetExplorerDriver())
                    {
                        try
                        {
                            driver.Manage().Timeouts().ImplicitWait = TimeSpan.FromSeconds(10);
                            driver.Navigate().GoToUrl(SELDATOR_URL);
                            // FindElements serves as a presence test, so an absent agreement
                            // banner does not throw; when present, Enter on the primary button
                            // submits it.
                            if (driver.FindElements(By.Id("isAccepted")).Count != 0)
                            {
                                driver.FindElement(By.ClassName("hpui-primary-slim-button")).SendKeys(Keys.Enter);
                            }
                            
                            // Polls up to five times for the login field, sleeping 3 seconds
                            // between misses; each miss can also spend up to the 10-second
                            // implicit wait.
                            for (int i = 1; i <= 5; ++i)
                            {
                                if (driver.FindElements(By.Id("username")).Count > 0)
                                {
                                    break;
                                }
                                else if (i == 5)
                                {
                                    DebugLog.Write("Usage agreement submission timed out after 15 seconds.");
                                    return false;
                                }
                                
                                Thread.Sleep(3000);
                            }

                            driver.FindElement(By.Id("username")).SendKeys(username);
                            driver.FindElement(By.Id("password")).SendKeys(password);
                            driver.FindElement(By.ClassName("hpui-critical-button")).SendKeys(Keys.Return);

                            // Same polling pattern, now for the element that marks the signed-in
                            // home page.
                            for (int i = 1; i <= 5; ++i)
                            {
                                if (driver.FindElements(By.Id("ftpHome")).Count > 0)
                                {
                                    break;
                                }
                                else if (i == 5)
                                {
                                    DebugLog.Write("Login post timed out after 15 seconds. Network connection may have been broken.");
                                    return false;
                                }

                                Thread.Sleep(3000);
                            }

                            // Typing a path into the file input selects it without a dialog; a
                            // relative fileName is resolved against the working directory, while
                            // an absolute one is kept as is.
                            driver.FindElement(By.Name("file")).SendKeys(Path.Combine(System.Environment.CurrentDirectory, fileName));
                            // The submit button is located by its absolute position in the page
                            // layout.
                            driver.FindElement(By.XPath(@"/html/body/table[2]/tbody/tr/td/table/tbody/tr[3]/td/table/tbody/tr/td/fieldset/table/tbody/tr[2]/td[3]/input")).SendKeys(Keys.Return);

                            Thread.Sleep(250);

                            // Success is judged by a link whose text is the bare file name, e.g.
                            // "data.zip" for "out\data.zip".
                            ReadOnlyCollection<IWebElement> uploadedFileLink = driver.FindElements(By.LinkText(Path.GetFileName(fileName)));

                            DebugLog.Write("Looping until \"{0}\" is found in link text.", Path.GetFileName(fileName));

                            int waitCount = 0;
                            // Re-polls at most MAX_ATTEMPTS times, 250 ms apart, before returning
                            // false.
                            while (uploadedFileLink.Count == 0)
                            {
                                if (++waitCount > MAX_ATTEMPTS)
                                {
                                    DebugLog.Write("Uploaded file link was not found.");
                                    return false;
                                }

                                Thread.Sleep(250);
                                uploadedFileLink = driver.FindElements(By.LinkText(Path.GetFileName(fileName)));
                                DebugLog.Write("LinkText elements: " + uploadedFileLink.Count);
                            }

                            Thread.Sleep(2000);
                            driver.Close();
                            return true;
                        }
                        catch (Exception exc)
                        {
                            DebugLog.Write("Auto upload failed");
                            DebugLog.Write(exc.Message);
                            DebugLog.Write(exc.StackTrace);
                            // The retry notice is logged only when another attempt remains.
                            if (attempt < MAX_ATTEMPTS)
                            {
                                DebugLog.Write("\ttrying again...");
                            }

                            driver.Close();
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Reached by exceptions outside an attempt's inner try, such as a failing driver
                // start or DPI lookup; leftover IEDriverServer processes are killed before the
                // exception goes on to Main.
                foreach (Process driverProcess in Process.GetProcessesByName("IEDriverServer"))
                {
                    driverProcess.Kill();
                }

                throw exc;
            }
            finally
            {
                // Converts the saved percent back to the registry unit, e.g. 125 becomes 125000.
                SetInternetExplorerZoom(originalZoom * 1000);
            }

            // Reached only after every attempt threw.
            return false;
        }

        /// <summary>
        /// Reads current Internet Explorer Zoom setting from registry
        /// </summary>
        /// <returns>
        /// Returns current zoom level as percent
        /// </returns>
        private static int GetInternetExplorerZoom()
        {
            int currentZoom = 100;

            try
            {
                string keyPath = @"Software\Microsoft\Internet Explorer\Zoom";

                RegistryKey subkey = Registry.CurrentUser.OpenSubKey(keyPath, true);
                if (subkey != null)
                {
                    // A missing ZoomFactor value makes this unboxing throw, and the catch then
                    // yields the default 100.
                    int zoom = (int)subkey.GetValue("ZoomFactor");
                    // Integer division, so 125000 gives 125 and any remainder below 1000 is
                    // dropped.
                    currentZoom = zoom / 1000;
                }
            }
            catch (Exception exc)
            {
                DebugLog.Write(exc.Message);
                DebugLog.Write(exc.StackTrace);
                return currentZoom;
            }

            return currentZoom;
        }

        /// <summary>
        /// Sets new Internet Explorer Zoom setting in registry
        /// </summary>
        /// <param name="level">
        /// Raw zoom factor as stored in the registry (100000 represents 100%).
        /// </param>
        private static void SetInternetExplorerZoom(int level)
        {
            try
            {
                string keyPath = @"Software\Microsoft\Internet Explorer\Zoom";
                // A missing key means nothing is written, and errors are only logged, so restoring
                // the zoom never changes BrowserUpload's outcome.
                RegistryKey subkey = Registry.CurrentUser.OpenSubKey(keyPath, true);
                if (subkey != null)
                {
                    subkey.SetValue("ZoomFactor", level, RegistryValueKind.DWord);
                }
            }
            catch (Exception exc)
            {
                DebugLog.Write(exc.Message);
                DebugLog.Write(exc.StackTrace);
            }
        }

        /// <summary>
        /// Method to determine zoom level based on user's desktop DPI setting.
        /// Attempts to set zoom factor to 100% level as displayed on screen.
        /// </summary>
        /// <returns>
        /// Returns zoom factor as fraction of 10,000,000
        /// </returns>
        private static int CalculateZoomFromDPI()
        {
            // Unlike the zoom helpers, this has no catch, so a missing key or value throws into
            // BrowserUpload's outer catch.
            RegistryKey subkey = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop\WindowMetrics");
            int dpi = (int)subkey.GetValue("AppliedDPI");

            int zoom;
            // Scales the DPI by 25/24 in integer math, mapping 96 to 100 and 120 to 125.
            int newDPI = 25 * dpi / 24;
            // Dividing 10,000,000 by the scaled DPI gives the registry unit where 100000 means
            // 100%: 100 gives 100000, and 125 gives 80000.
            zoom = 10000000 / newDPI;
            // At 144 DPI the scaled value is 150 and the division truncates to 66666, which is
            // raised to 66667 here.
            if (zoom == 66666)
            {
                zoom = 66667;
            }

            return zoom;
        }
    }
}
