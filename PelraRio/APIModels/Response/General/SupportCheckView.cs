namespace PelraRio.APIModels.Response.General;

/// <summary>
/// Whether a module can be used at a location: the version the module needs against the version
/// of the location's weighing database.
/// </summary>
public class SupportCheckView
{
    public string ModuleName { get; set; }
    public bool IsSupported { get; set; }
    public ModuleState ModuleState { get; set; }
    public string Message { get; set; }
    public string RequiredVersion { get; set; }
    public string LocationVersion { get; set; }
    public ActionEndpointView ActionData { get; set; }
}
