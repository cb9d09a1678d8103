using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Valdenex.ServeriSky.Client.Services
{
    /// <summary>
    /// The launcher update groups offered in the options, read from updategroups.json beside the program.
    /// </summary>
    public static class UpdateGroupService
    {
        /// <summary>
        /// Null when the program ships no updategroups.json.
        /// </summary>
        public static UpdateGroupConfig Config { get; } = ReadConfiguration();

        private static UpdateGroupConfig ReadConfiguration()
        {
            var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updategroups.json");
            if (!File.Exists(configPath))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<UpdateGroupConfig>(File.ReadAllText(configPath));
        }
    }

    public class UpdateGroupConfig
    {
        public List<UpdateGroupItem> UpdateGroups { get; set; }

        /// <summary>
        /// Null for a name that is not among the groups, such as one stored before the group was removed.
        /// </summary>
        public UpdateGroupItem GetItem(string name)
        {
            return UpdateGroups?.FirstOrDefault(x => x.Name == name);
        }
    }

    public class UpdateGroupItem
    {
        public string Name { get; set; }
    }
}
