/*
 * Holds the app's settings as key=value lines in a file beside the executable. They are read into
 * a dictionary when the class is first touched and rewritten only by SubmitSetting, so setters
 * change memory until callers submit. The launch-at-startup flag is also mirrored into a
 * current-user Run registry value, and scanned serials are appended to a timestamped log file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace PacsEnroller
{
    public static class Configuration
    {
        // lock this object
        private static readonly object KEY = new object();

        /// <summary>
        /// Rewritten by the static constructor into an absolute path in the executable's folder.
        /// </summary>
        private static readonly string SettingPath = "PacsEnroller.config";
        private static readonly string APP_NAME;
        private static readonly string APP_EXECUTE_PATH;
        private static readonly string APP_LOCATION;

        // all settings
        private static Dictionary<String, String> Setting = new Dictionary<String, String>();

        // IsRunWhenComputerStarts
        private static RegistryKey iRunWhenStartsKey = null;
        /// <summary>
        /// Opened on first use and cached; null when neither Run path opens.
        /// </summary>
        private static RegistryKey RunWhenStartsKey
        {
            get
            {
                if (iRunWhenStartsKey == null)
                {
                    iRunWhenStartsKey = FindRunWhenStartsKey();
                }
                return iRunWhenStartsKey;
            }
        }

        /// <summary>
        /// APP_LOCATION is the executable path before its last backslash: C:\a\b\app.exe gives
        /// C:\a\b, so settings load from C:\a\b\PacsEnroller.config.
        /// </summary>
        static Configuration()
        {
            APP_EXECUTE_PATH = Assembly.GetExecutingAssembly().Location;
            int idx = APP_EXECUTE_PATH.LastIndexOf("\\");
            APP_LOCATION = APP_EXECUTE_PATH.Substring(0, idx);
            SettingPath = APP_LOCATION + "\\" + SettingPath;

            APP_NAME = "Lorribex_TS_Enroller";

            LoadSetting();
        }

        #region RunWhenStartsKey
        /// <summary>
        /// Returns the first Run path under the current user that opens for writing; an exception
        /// on one path goes to debug output and the next is tried.
        /// </summary>
        private static RegistryKey FindRunWhenStartsKey()
        {
            string[] keys = {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run",
            };

            foreach (var key in keys)
            {
                try
                {
                    // current user
                    RegistryKey rk = Registry.CurrentUser.OpenSubKey(key, true);
                    if (rk != null)
                    {
                        return rk;
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.ToString());
                }
            }
            return null;
        }
        #endregion

        #region COM
        public static string GetCOM()
        {
            return GetSetting("COM", string.Empty);
        }

        public static void SetCOM(string com)
        {
            SetSetting("COM", com);
        }
        #endregion

        #region Serial Log
        public static string GetSerialLogPath()
        {
            return GetSetting("SerialLogPath", APP_LOCATION + "\\serial.log");
        }

        public static void SetSerialLogPath(string path)
        {
            SetSetting("SerialLogPath", path);
        }
        #endregion

        #region RunningWhenComputerStarts
        /// <summary>
        /// The settings file wins: with the default true and no Run value present, this writes the
        /// Run value. A stored value other than true or false makes Boolean.Parse throw.
        /// </summary>
        public static bool IsRunWhenComputerStarts()
        {
            var exist = RunWhenStartsKey.GetValue(APP_NAME) != null;
            var isRun = Boolean.Parse(GetSetting("IsRunWhenComputerStarts", "true"));
            if (exist != isRun)
            {
                SetRunWhenComputerStarts(isRun);
            }
            return isRun;
        }
        /// <summary>
        /// Passing false to DeleteValue means a missing value raises no error; value + "" stores
        /// True or False, which Boolean.Parse reads back.
        /// </summary>
        public static void SetRunWhenComputerStarts(Boolean value)
        {
            if (value)
            {
                RunWhenStartsKey.SetValue(APP_NAME, APP_EXECUTE_PATH);
            }
            else
            {
                RunWhenStartsKey.DeleteValue(APP_NAME, false);
            }
            SetSetting("IsRunWhenComputerStarts", value + "");
        }
        #endregion

        #region LoadAndShowSettings

        public static bool IsAutoPasteSerial()
        {
            return Boolean.Parse(GetSetting("AutoPasteSerial", "true"));
        }
        public static void SetAutoPasteSerial(bool value)
        {
            SetSetting("AutoPasteSerial", value + "");

        }
        #endregion

        #region AppendSerial
        /// <summary>
        /// Appends one line such as [&lt;local time&gt;] 12345, creating the file if absent.
        /// </summary>
        public static void AppendSerial(long serial)
        {
            lock (KEY)
            {
                using (var wri = new StreamWriter(GetSerialLogPath(), true))
                {
                    wri.WriteLine(string.Format("[{0}] {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), serial));
                }
            }
        }
        #endregion

        #region SubmitChanges
        /// <summary>
        /// Overwrites the whole file; a null value is written empty and reloads as an empty string.
        /// </summary>
        public static void SubmitSetting()
        {
            using (var sw = new StreamWriter(SettingPath, false))
            {
                foreach (var c in Setting)
                {
                    sw.WriteLine(string.Format("{0}={1}", c.Key, c.Value??string.Empty));
                }
            }
        }
        #endregion

        #region Read/Write Settings
        private static string GetSetting(string key)
        {
            return GetSetting(key, string.Empty);
        }
        /// <summary>
        /// Only an absent key gets the default; a stored empty value comes back empty.
        /// </summary>
        private static string GetSetting(string key, string defaultValue)
        {
            return (Setting.ContainsKey(key)) ? Setting[key] : defaultValue;
        }
        /// <summary>
        /// Splits each line at its first '=', so values may hold more '=' signs; lines with no '='
        /// or an empty key are skipped, both parts are trimmed, and a repeated key keeps its last
        /// value: ' COM = COM3 ' gives COM and COM3.
        /// </summary>
        private static void LoadSetting()
        {
            Setting.Clear();
            if (File.Exists(SettingPath))
            {
                using (var sr = new StreamReader(SettingPath))
                {
                    while (sr.EndOfStream == false)
                    {
                        var line = sr.ReadLine();
                        var i = line.IndexOf('=');
                        if (i > 0)
                        {
                            var key = line.Substring(0, i).Trim();
                            if (!string.IsNullOrEmpty(key))
                            {
                                ++i;
                                var value = line.Substring(i, line.Length - i);
                                Setting[key] = (value == null) ? null : value.Trim();
                            }
                        }
                    }
                }
            }
        }
        private static void SetSetting(string key, string value)
        {
            Setting[key] = value;
        }
        #endregion
    }
}
