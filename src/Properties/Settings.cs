using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace MediaViewer.Properties
{
    /// <summary>
    /// The settings kept between runs, in one JSON file in App.WorkFolder.
    /// </summary>
    public class Settings
    {
        private const string FileName = "Settings.json";

        private record Group(string Name, List<string> Members);
        private record Store(Settings Values, List<Group> Groups, List<string> Tabs);

        public static Settings Default { get; private set; } = new();
        public static List<GroupList> GRPList { get; private set; } = [];
        /// <summary>
        /// Open tabs in order: group names, and an empty entry for the folder tab.
        /// </summary>
        public static List<string> TABList { get; private set; } = [];

        public string Window { get; set; } = string.Empty;
        /// <summary>
        /// 0 dark, 1 light, 2 system.
        /// </summary>
        public int Theme { get; set; } = 2;
        public int ZoomSize { get; set; } = 160;
        public int SplitPos { get; set; } = 240;
        public bool SplitOpen { get; set; } = true;
        public string GRPName { get; set; } = string.Empty;
        public string FolderName { get; set; } = string.Empty;
        public string ImageTouch { get; set; } = string.Empty;
        public string JIGPuzzle { get; set; } = string.Empty;
        public string _3DPlayer { get; set; } = string.Empty;
        public string MView_WPF { get; set; } = string.Empty;
        public string MView_VLC { get; set; } = string.Empty;

        private static string SettingPath => Path.Combine(App.WorkFolder, FileName);

        /// <summary>
        /// Reads the file; members whose file is gone and tabs of unknown groups are dropped. A missing or broken file gives the defaults.
        /// </summary>
        public void LoadSetting()
        {
            Store? store = null;
            try
            {
                store = JsonSerializer.Deserialize<Store>(File.ReadAllText(SettingPath));
            }
            catch (Exception) { }

            Default = store?.Values ?? new Settings();
            GRPList = [];
            foreach (var group in store?.Groups ?? [])
            {
                var list = new GroupList { Name = group.Name };
                foreach (var path in group.Members.Where(File.Exists))
                {
                    list.Add(new FileSystemItem(new FileInfo(path)));
                }
                GRPList.Add(list);
            }
            TABList = (store?.Tabs ?? []).Where(n => n.Length == 0 || GRPList.Exists(g => g.Name == n)).ToList();
        }

        public void SaveSetting()
        {
            var groups = GRPList.Select(g => new Group(g.Name, g.List(ListMode.Raw).Select(f => f.Path).ToList())).ToList();
            File.WriteAllText(SettingPath, JsonSerializer.Serialize(new Store(Default, groups, TABList)));
        }

        public void AddNewGRP(string name)
        {
            GRPList.Add(new GroupList { Name = name });
        }
    }
}
