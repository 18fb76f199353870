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

    /// <summary>Usage: YardDatabase [path of the yard database file, yard.db if left out]</summary>
    public static void Main(string[] args)
    {
        var path = args.Length > 0 ? args[0] : "yard.db";
        Create(path);
        Console.WriteLine($"Yard database made: {Path.GetFullPath(path)}");
    }

    /// <summary>Makes the file anew, with a company, a department, kilograms and tonnes, a product group and type, a client group, a vehicle group, and a user "admin" (password "admin").</summary>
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
        var kilogram = new Units { Name = "Kilogram", Symbol = "kg", Factor = 1, BaseFactor = 1, Category = 0, RecordCreated = now, RecordEdited = now, RecordDeleted = false };
        ctx.Units.AddRange(kilogram, new Units { Name = "Tonne", Symbol = "t", Factor = 1000, BaseFactor = 1000, Category = 0, RecordCreated = now, RecordEdited = now, RecordDeleted = false });
        var profile = new Profiles { Name = "Administrator", RecordCreated = now, RecordDeleted = false };
        ctx.Users.Add(new Users { Name = "admin", Password = new W8Security().Encrypt("admin"), Profile = profile, RecordCreated = now, RecordEdited = now, RecordDeleted = false });
        ctx.SaveChanges();

        foreach (var (name, value) in new[] { ("AppDBVersion", DbVersion), ("AppDBUnit", kilogram.Id.ToString()), ("AppUnit", kilogram.Id.ToString()) })
            ctx.AppSettings.Add(new AppSettings { Name = name, Value = value, RecordCreated = now, RecordEdited = now, RecordDeleted = false });
        ctx.SaveChanges();
    }
}
