using PelraRio.Security.Models.View;

namespace PelraRio.SQL.Databases.iW8SettingsSecurity.ViewModels
{
    /// <summary>
    /// The settings database's name for <see cref="LocationView"/>.
    /// </summary>
    public class IW8LocationView : LocationView
    {
        public IW8LocationView() { }

        public IW8LocationView(IW8Locations location) : base(location) { }
    }
}
