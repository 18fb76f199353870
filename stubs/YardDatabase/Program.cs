// Stand-in for a yard's own weighing system, which is what makes a yard's weighing database in
// production: creates a yard database file through the SQL Server stand-in from the program's own
// WeighingSystemContext model, with the rows a new yard has. It never writes a licence (DBLicense) row.
using Microsoft.EntityFrameworkCore;
using PelraRio.Security.WeighingSystem;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;

namespace YardDatabase;

public static class Program
{
    public const string DbVersion = "6.22.08";
    private const string Kilogram = "2";

    /// <summary>Usage: YardDatabase [path of the yard database file, yard.db if left out]</summary>
    public static void Main(string[] args)
    {
        var path = args.Length > 0 ? args[0] : "yard.db";
        Create(path);
        Console.WriteLine($"Yard database made: {Path.GetFullPath(path)}");
    }

    /// <summary>Makes the file anew, with a company, a department, the weighing units, a product group and type, a client group, a vehicle group, and a user "admin" (password "admin").</summary>
    public static void Create(string path)
    {
        DatabaseProvider.UseStandIn = true;
        var options = new DbContextOptionsBuilder<WeighingSystemContext>();
        options.UseDatabase($"Data Source={path}");
        using var ctx = new WeighingSystemContext(options.Options, DbVersion, 0);
        ctx.Database.EnsureDeleted();
        ctx.Database.EnsureCreated();

        var now = DateTime.UtcNow;
        var company = new Companies { RefNo = 1, Name = "Yard company", RecordCreated = now, RecordEdited = now, RecordDeleted = false };
        ctx.Departments.Add(new Departments { RefNo = 1, Name = "Weighbridge", LastRunningNo = 0, Company = company, RecordCreated = now, RecordEdited = now, RecordDeleted = false });
        ctx.ProductGroups.Add(new ProductGroups { RefNo = 1, Name = "General", Company = company, RecordCreated = now, RecordEdited = now, RecordDeleted = false });
        ctx.ProductTypes.Add(new ProductTypes { RefNo = 1, Name = "General", Company = company, RecordCreated = now, RecordEdited = now, RecordDeleted = false });
        ctx.ClientGroups.Add(new ClientGroups { RefNo = 1, Name = "General", Company = company, RecordCreated = now, RecordEdited = now, RecordDeleted = false });
        ctx.VehicleGroups.Add(new VehicleGroups { RefNo = 1, Name = "General", Company = company, RecordCreated = now, RecordEdited = now, RecordDeleted = false });
        // Under the ids that the program's code names (its mobile tickets map a scale's unit to them); factors in kilograms.
        foreach (var (id, name, symbol, factor, category) in new[] { (1, "Tonne", "t", 1000m, 0), (2, "Kilogram", "kg", 1m, 0), (3, "Gram", "g", 0.001m, 0),
            (5, "US ton", "ton US", 907.18474m, 0), (7, "Cubic metre", "m3", 1m, 1), (8, "Pound", "lb", 0.45359237m, 0), (9, "Ounce", "oz", 0.028349523125m, 0),
            (13, "UK ton", "ton UK", 1016.0469088m, 0) })
            ctx.Units.Add(new Units { Id = id, Name = name, Symbol = symbol, Factor = factor, BaseFactor = factor, Category = category, RecordCreated = now, RecordEdited = now, RecordDeleted = false });
        var profile = new Profiles { Name = "Administrator", RecordCreated = now, RecordDeleted = false };
        ctx.Users.Add(new Users { Name = "admin", Password = new W8Security().Encrypt("admin"), Profile = profile, RecordCreated = now, RecordEdited = now, RecordDeleted = false });
        ctx.SaveChanges();

        foreach (var (name, value) in new[] { ("AppDBVersion", DbVersion), ("AppDBUnit", Kilogram), ("AppUnit", Kilogram) })
            ctx.AppSettings.Add(new AppSettings { Name = name, Value = value, RecordCreated = now, RecordEdited = now, RecordDeleted = false });
        ctx.SaveChanges();
    }
}
