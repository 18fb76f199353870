namespace PelraRio.SQL.Databases.WeighingSystem;

/// <summary>
/// The weighing database of a tenant, as the v2 reports read it: the tenant is a yard, and its name
/// is the yard id.
/// </summary>
public sealed class LogisticContext : IDisposable
{
    public LogisticContext(string tenantName)
    {
        Yard = ContextBuilder.CreateW8Context(int.Parse(tenantName), disableDefaultTracking: true);
    }

    public WeighingSystemContext Yard { get; }

    public void Dispose() => Yard.Dispose();
}
