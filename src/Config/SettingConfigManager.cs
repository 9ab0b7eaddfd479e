/*
 * Loads two sources once, when the instance is first built: a manifest embedded as a resource and
 * chosen by the game id, and an optional outer config file in the app folder with [Launcher] and
 * [Game] sections. GetManifest hands out the manifest; GetValueFromConfig answers Launcher-section
 * lookups, with a default supplied by the caller. ReSetAppSettingByOutConfig copies the recognised
 * keys from both sections into AppSettings and saves them. It also removes the outer file when the
 * running type is 3 or unset; later lookups then return their defaults, because GetValueFromConfig
 * checks the file on disk before the cached values.
 */
using Rennevex.Launcher.Constants;
using Rennevex.Launcher.Core.Config;
using Rennevex.Launcher.Properties;
using Rennevex.Launcher.Utils;
using Rennevex.Common.Util;
using System.Text;

namespace Rennevex.Launcher.Config
{
    internal class SettingConfigManager
    {
        private static SettingConfigManager _instance;

        /// <summary>
        /// Null until InitResource loads a manifest, and it stays null for a game id other than EN,
        /// JP or KO, so GetManifest then returns null.
        /// </summary>
        private Dictionary<string, string> manifest;
        /// <summary>
        /// Set in InitOutConfig even when the file does not exist; GetValueFromConfig tests this
        /// path on every call.
        /// </summary>
        private string config_path;
        private int launcherType;
        /// <summary>
        /// Section of the line being read; it carries over from line to line until a header changes
        /// it.
        /// </summary>
        private ConfigKey.Config_Group currentGroup;
        /// <summary>
        /// Both dictionaries stay null when the outer file does not exist; their keys and values
        /// are stored untrimmed.
        /// </summary>
        private Dictionary<string, string> launcherConfig ;
        private Dictionary<string, string> gameConfig;
        public static SettingConfigManager GetInstance()
        {
            if (_instance == null)
            {
                _instance = new SettingConfigManager();
            }
            return _instance;
        }
        /// <summary>
        /// InitResource runs before InitOutConfig; neither uses the other's result, since both read
        /// the game id from resources.
        /// </summary>
        private SettingConfigManager()
        {
            InitResource();
            InitOutConfig();
        }

        private void InitResource()
        {
            // A null GameId becomes -1 instead of making Convert throw.
            launcherType = Convert.ToInt32((Resources.GameId ?? "-1"));

            if (launcherType == (int)AppId.EN)
            {
                loadManifest(Encoding.UTF8.GetString(Resources.launchermanifest_pjm_en));
            }
            else if (launcherType == (int)AppId.JP)
            {
                loadManifest(Encoding.UTF8.GetString(Resources.launchermanifest_pjm_jp));
            }
            else if (launcherType == (int)AppId.KO)
            {
                loadManifest(Encoding.UTF8.GetString(Resources.launchermanifest_pjm_kr));
            }
            else if (launcherType == (int)AppId.CN)
            {

            }
            else
            {
                RennevexLogger.InfoLog($"launcherType  :  {launcherType}");
            }

        }
        /// <summary>
        /// Expects CRLF line endings; a file with bare LF line endings comes through as one line,
        /// whose first key then takes all the rest as its value.
        /// </summary>
        private void loadManifest(string content)
        {
            // 按行分割文本
            string[] lines = content.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

            // 初始化清单信息
            manifest = new Dictionary<string, string>();

            // 使用foreach遍历每一行
            foreach (var line in lines)
            {
                // 忽略空行和注释行
                if (!string.IsNullOrWhiteSpace(line) && !line.StartsWith("#"))
                {
                    // Split at the first '=' only, so a value may itself contain '=', as a URL
                    // with query parameters does.
                    var keyValue = line.Split(new[] { '=' }, 2);
                    // Lines without '=' are skipped, and keys and values are trimmed, so "gameCode
                    // = 12" stores "12" under "gameCode".
                    if (keyValue.Length == 2)
                    {
                        string key = keyValue[0].Trim();
                        string value = keyValue[1].Trim();

                       
                        RennevexLogger.DebugLog(key + ": " + value);
                        // Add throws ArgumentException on a repeated key; nothing catches it, so
                        // it escapes the constructor and GetInstance fails.
                        manifest.Add(key, value);
                    }
                }
            }
        }
        
        /// <summary>
        /// Reads the outer file line by line into the two section dictionaries. Any exception after
        /// the path is built is swallowed, keeping whatever was read before it.
        /// </summary>
        private void InitOutConfig()
        {
            int gameId = Convert.ToInt32(Resources.GameId);
            RennevexLogger.DebugLog($"InitOutConfig - 获取的GameID  :  {gameId}");
            try
            {
                config_path = Path.Combine(FileUtil.GetAppDirectory(), Constants.Common.GetConfigFileByGameId(gameId));
                FileInfo config_file = new FileInfo(config_path);
                if (!config_file.Exists)
                {
                    return;
                }

                launcherConfig = new Dictionary<string, string>();
                gameConfig = new Dictionary<string, string>();

                using (StreamReader reader = new StreamReader(config_path, Encoding.UTF8))
                {
                    string? thisLine;

                    while ((thisLine = reader.ReadLine()) != null)
                    {
                        // Each header is tested both before and after the key parse of its line,
                        // so the header line is also tried as a key pair; having no '=', it adds
                        // nothing.
                        if (thisLine.Equals("[Launcher]"))
                        {
                            currentGroup = ConfigKey.Config_Group.Launcher;
                        }
                        if (currentGroup == ConfigKey.Config_Group.Launcher)
                        {
                            // The line is split on every '=', so "url=a?b=c" gives three parts and
                            // is dropped, and a repeated key keeps its last value. "loglevel=3"
                            // stores "3" under "loglevel", but "loglevel = 3" stores " 3" under
                            // "loglevel ", which the exact lookup in GetValueFromConfig does not
                            // match.
                            string[] keyValue = thisLine.Split("=");
                            if (keyValue.Length == 2)
                            {
                                launcherConfig[keyValue[0]] = keyValue[1];
                            }
                        }
                        if (thisLine.Equals("[Game]"))
                        {
                            currentGroup = ConfigKey.Config_Group.Game;
                        }
                        if (currentGroup == ConfigKey.Config_Group.Game)
                        {
                            string[] keyValue = thisLine.Split("=");
                            if (keyValue.Length == 2)
                            {
                                gameConfig[keyValue[0]] = keyValue[1];
                            }
                        }

                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs on a thread-pool task, and every exception inside it is swallowed, so the awaiting
        /// caller never sees a failure. An exception before Save leaves the values already applied
        /// in memory but unsaved.
        /// </summary>
        public async Task ReSetAppSettingByOutConfig()
        {
            await Task.Run(() =>
            {

                //删除配置文件，防止重复写入
                try
                {
                    // The file is removed before the copy, which still works because both sections
                    // are already held in memory. When the file or its runningtype entry is
                    // absent, the default "3" applies, so the delete is attempted then too.
                    if (GetValueFromConfig("Launcher", "runningtype", "3").Trim() == "3")
                    {
                        File.Delete(config_path);
                    }
                    #region launcher
                    if (launcherConfig != null && launcherConfig.Count > 0)
                    {
                        foreach (String key in launcherConfig.Keys)
                        {
                            // Keys are trimmed for the comparison but values are not. int.TryParse
                            // and bool.TryParse accept surrounding spaces, while the install path
                            // and game version strings are copied exactly.
                            if (key.Trim().Equals(
                                "language_index"
                                ))
                            {
                                String value = launcherConfig[key];
                                // A value that is not a number is skipped, so the keys after it
                                // are still applied.
                                if (int.TryParse(value, out int number)) AppSettings.Instance.Language_index = number;
                            }
                            if (key.Trim().Equals(
                                "downloadspeed"
                                ))
                            {
                                String value = launcherConfig[key];
                                if (int.TryParse(value, out int number)) AppSettings.Instance.DownloadSpeed = number;
                            }
                            if (key.Trim().Equals(
                                 "notification_enable"
                                ))
                            {
                                String value = launcherConfig[key];
                                if (bool.TryParse(value, out bool enabled)) AppSettings.Instance.NotificationsEnabled = enabled;
                            }
                            if (key.Trim().Equals(
                                "close_tpye"
                                ))
                            {
                                String value = launcherConfig[key];
                                if (int.TryParse(value, out int number)) AppSettings.Instance.Close_tpye = number;
                            }
                            if (key.Trim().Equals(
                                "game_install_path"
                                ))
                            {
                                String value = launcherConfig[key];
                                AppSettings.Instance.GameExePath = value;
                            }
                        }
                    }
                    #endregion
                    #region game
                    if (gameConfig != null && gameConfig.Count > 0)
                    {
                        foreach (String key in gameConfig.Keys)
                        {

                            if (key.Trim().Equals(
                                "gameversion"
                                ))
                            {
                                String value = gameConfig[key];
                                AppSettings.Instance.GameExeVersion = value;
                            }
                            if (key.Trim().Equals(
                                "status"
                                ))
                            {
                                String value = gameConfig[key];
                                if (int.TryParse(value, out int number)) AppSettings.Instance.GameInstallStatus = number;
                            }
                            if (key.Trim().Equals(
                                "updatetype"
                                ))
                            {
                                String value = gameConfig[key];
                                if (int.TryParse(value, out int number)) AppSettings.Instance.GameUpdateType = number;
                            }
                            if (key.Trim().Equals(
                                "totalsize"
                                ))
                            {
                                String value = gameConfig[key];
                                if (long.TryParse(value, out long number)) AppSettings.Instance.GameZipsTotalSize = number;
                            }
                        }
                    }
                    #endregion

                    // Reached after every key: a value that cannot be converted is skipped above.
                    AppSettings.Instance.Save();

                    // Each file named in ReSetUpExeName.ReSetUpExeFiles is deleted from the
                    // default game install folder if present; an exception stops the loop and is
                    // swallowed.
                    foreach (string name in ReSetUpExeName.ReSetUpExeFiles)
                    {
                        string fileToDelete = Path.Combine(Source.Game.GameCommon.GetGameExeInstallDirByDefault(), name);
                        if (File.Exists(fileToDelete))
                        {
                            File.Delete(fileToDelete);
                        }
                    }

                }
                catch (Exception)
                {
                }



            });
        }







        /// <summary>
        /// Returns defaultValue for any group when the file is gone or the Launcher section is
        /// empty. Otherwise only the "Launcher" group is looked up, by exact case-sensitive key,
        /// and any other group name gets the fixed string "unknow_config".
        /// </summary>
        public string GetValueFromConfig(string group, string key, string defaultValue = "")
        {
            FileInfo config_file = new FileInfo(config_path);
            if (!config_file.Exists)
            {
                return defaultValue;
            }
            if (launcherConfig == null || launcherConfig.Count == 0)
            {
                return defaultValue;
            }
            if (group.Equals("Launcher"))
            {
                if (launcherConfig.ContainsKey(key))
                {
                    return launcherConfig[key];
                }
                return defaultValue;
            }
            return "unknow_config";
        }

        /// <summary>
        /// Returns the stored dictionary itself, so every caller shares it.
        /// </summary>
        public Dictionary<string, string> GetManifest()
        {
            return manifest;
        }
    }
}
