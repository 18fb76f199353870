/*
 * Finds an app setting by exact, case-sensitive name, returning the first match or null when there
 * is none.
 */
using System.Collections.Generic;
using System.Linq;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Common.BOExtensions.WeighingSystem
{
	public static class AppSettingsExtension
	{
        public static AppSettings FindByName(this ICollection<AppSettings> self, string name)
        {
            return self.FirstOrDefault(appSetting => appSetting.Name == name);
        }
	}
}
