/*
 * Keeps launcher settings as one JSON dictionary in appsettings.json, inside the user's local
 * application data folder under a subfolder named by the manifest's "userDataDir" entry. The
 * single instance is built on first access to Instance. Its constructor creates the folder and
 * then loads the file, or writes defaults when the file is missing or unreadable. Each typed
 * property reads through GetValue with its own fallback and writes through SetValue. Every
 * SetValue rewrites the whole file, so memory and disk match after each change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Rennevex.Launcher.Config
{
    public class AppSettings
    {
        private static AppSettings? _instance;
        private readonly string _configFilePath;
        /// <summary>
        /// Values read from disk are JsonElement objects, while values set during this run keep
        /// their CLR type until the next load; GetValue handles both forms.
        /// </summary>
        private Dictionary<string, object?> _settings;
        /// <summary>
        /// Case-insensitive matching applies to object properties only; the dictionary's own keys
        /// are still looked up with exact case.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions;

        public static AppSettings Instance
        {
            get { return _instance ??= new AppSettings(); }
        }

        private AppSettings()
        {
            // 获取配置文件路径
            var baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), SettingConfigManager.GetInstance().GetManifest()["userDataDir"]);
            
            _configFilePath = Path.Combine(baseDir, "appsettings.json");
            _jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNameCaseInsensitive = true
            };

            // 确保目录存在
            var directory = Path.GetDirectoryName(_configFilePath);
            // The folder must exist before LoadSettings, because a missing file leads to
            // InitializeDefaults, whose SetValue calls write the file at once.
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory!);
            }

            LoadSettings();
        }

        private void LoadSettings()
        {
            try
            {
                if (File.Exists(_configFilePath))
                {
                    var json = File.ReadAllText(_configFilePath);
                    // A file holding JSON null yields an empty dictionary with no defaults
                    // written, so every property falls back to its getter default.
                    _settings = JsonSerializer.Deserialize<Dictionary<string, object?>>(json, _jsonOptions) ?? new Dictionary<string, object?>();
                }
                else
                {
                    _settings = new Dictionary<string, object?>();
                    InitializeDefaults();
                }
            }
            catch
            {
                // Unreadable files and malformed JSON land here; the defaults written next
                // overwrite the old file, so its previous contents are lost.
                _settings = new Dictionary<string, object?>();
                InitializeDefaults();
            }
        }

        /// <summary>
        /// Each SetValue call below saves the whole file, so a fresh start rewrites it once per
        /// key, 16 times in all.
        /// </summary>
        private void InitializeDefaults()
        {
            //初始化默认值
            SetValue("Language_index", -1);
            SetValue("Close_tpye", -1);
            SetValue("NotificationsEnabled", true);
            SetValue("DownloadSpeed", 0);
            SetValue("DownloadSpeedLimit", false);
            SetValue("GameExePath", "");
            SetValue("GameInstallStatus", Constants.GameInstallStatus.NotInstalled);
            SetValue("GameExeVersion", "");
            SetValue("GameUpdateType", (int)Constants.GameUpdateType.FullPackage);
            SetValue("AppDataDir", "AppData");//游戏包缓存位置
            SetValue("GameZipsTotalSize", 0L);
            SetValue("Notifications_Id", 0);
            SetValue("BgVideoName", "");
            SetValue("NotityTimerInterval", 30000);
            SetValue("GameDownloadType", 1);
            SetValue("Use_host_bak", false);
        }
        // 获取设置值
        // <typeparam name="T">值的类型</typeparam>
        // <param name="key">设置键</param>
        // <param name="defaultValue">默认值</param>
        // <returns>设置值或默认值</returns>

        public T GetValue<T>(string key, T defaultValue = default!)
        {
            if (_settings.TryGetValue(key, out var value))
            {
                try
                {
                    // After a load, values are JsonElement and are deserialized into T; a stored 5
                    // read as int gives 5, while a stored "abc" read as int throws, so the catch
                    // returns defaultValue.
                    if (value is JsonElement element)
                    {
                        return JsonSerializer.Deserialize<T>(element, _jsonOptions)!;
                    }
                    // Values set during this run are still raw objects, so Convert.ChangeType
                    // converts them, for example an int 0 read as long; a value that cannot be
                    // converted gives defaultValue.
                    return (T)Convert.ChangeType(value, typeof(T))!;
                }
                catch
                {
                    return defaultValue;
                }
            }
            return defaultValue;
        }


        //设置值
        // <typeparam name="T">值的类型</typeparam>
        public void SetValue<T>(string key, T value)
        {
            // Replaces any existing value for the key; the new value stays in memory even if the
            // following Save fails.
            _settings[key] = value;
            Save();
        }

        //保存设置到文件
        public void Save()
        {
            // Failures are only written to the console and not rethrown, so callers of SetValue
            // see no error.
            try
            {
                var json = JsonSerializer.Serialize(_settings, _jsonOptions);
                File.WriteAllText(_configFilePath, json);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"保存设置失败: {ex.Message}");
            }
        }


        //用于存储的数据属性
        public int Language_index
        {
            // Each getter's fallback applies only when the key is absent or its stored value
            // cannot be converted to the property's type.
            get => GetValue("Language_index", -1);
            set => SetValue("Language_index", value);
        }
        //1仅关闭, 2直接退出游戏
        public int Close_tpye
        {
            get => GetValue("Close_tpye", -1);
            set => SetValue("Close_tpye", value);
        }
        public bool NotificationsEnabled
        {
            get => GetValue("NotificationsEnabled", true);
            set => SetValue("NotificationsEnabled", value);
        }
        public int DownloadSpeed
        {
            get => GetValue("DownloadSpeed", 0);
            set => SetValue("DownloadSpeed", value);
        }
        public bool DownloadSpeedLimit
        {
            get => GetValue("DownloadSpeedLimit", false);
            set => SetValue("DownloadSpeedLimit", value);
        }

        //游戏可执行文件路径
        public string GameExePath
        {
            get => GetValue("GameExePath", "");
            set => SetValue("GameExePath", value);
        }

        /// <summary>
        /// 游戏安装状态 : 0=not Install请求安装，1=正在安装,2=安装完成，3=正在修复中， 4=请求修复, 6=修复完成, 30=游戏安装任务进行中, 31=游戏修复中, 90=游戏更新进行中,100=游戏有更新
        /// </summary>
        public int GameInstallStatus
        {
            get => GetValue("GameInstallStatus", Constants.GameInstallStatus.NotInstalled);
            set => SetValue("GameInstallStatus", value);
        }
        /// <summary>
        ///游戏可执行文件的版本号
        /// </summary>
        public string GameExeVersion
        {
            get => GetValue("GameExeVersion", "");
            set => SetValue("GameExeVersion", value);
        }
        /// <summary>
        /// 游戏更新类型, 1=全量更新, 2=增量更新
        /// </summary>
        public int GameUpdateType
        {
            get => GetValue("GameUpdateType", (int)Constants.GameUpdateType.FullPackage);
            set => SetValue("GameUpdateType", value);
        }
        /// <summary>
        /// 游戏下载类型,0=自动下全量包，1=自动下载增量包
        /// </summary>
        public int GameDownloadType
        {
            get => GetValue("GameDownloadType", 0);
            set => SetValue("GameDownloadType", value);
        }
        /// <summary>
        /// //缓存数据存储路径
        /// </summary>
        public string AppDataDir
        {
            get => GetValue("AppDataDir", "AppData");
            set => SetValue("AppDataDir", value);
        }

        public long GameZipsTotalSize
        {
            // The 0L literal makes GetValue work with long; with an int fallback, a stored size
            // above 2,147,483,647 bytes would fail to convert and read back as 0.
            get => GetValue("GameZipsTotalSize", 0L);
            set => SetValue("GameZipsTotalSize", value);
        }
        //最新notify_id
        public int Notifications_Id
        {
            get => GetValue("Notifications_Id", 0);
            set => SetValue("Notifications_Id", value);
        }

        public string BgVideoName
        {
            get => GetValue("BgVideoName", "");
            set => SetValue("BgVideoName", value);
        }
        //是否启用备用host
        public bool Use_host_bak
        {
            get => GetValue("Use_host_bak", false);
            set => SetValue("Use_host_bak", value);
        }
        //检测公告时间间隔
        public int NotityTimerInterval
        {
            get => GetValue("NotityTimerInterval", 30000);//30s
            set => SetValue("NotityTimerInterval", value);
        }
    }
}
