namespace PelraRio.APIModels.Response.General;

/// <summary>
/// Where a caller goes instead when a module is not supported at a location.
/// </summary>
public class ActionEndpointView
{
    public string Endpoint { get; set; }
}
