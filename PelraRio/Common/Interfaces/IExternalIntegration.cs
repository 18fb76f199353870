using PelraRio.SQL.Databases.iW8SettingsSecurity;

namespace PelraRio.Common.Interfaces
{
    /// <summary>
    /// An integration with an outside system that an external application's execute request runs.
    /// </summary>
    public interface IExternalIntegration
    {
        bool HasError { get; }

        void SetAuthentication(IW8ExternalApplication application);

        string GetLastError();
    }
}
