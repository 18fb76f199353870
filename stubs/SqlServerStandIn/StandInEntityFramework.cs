// Stand-in for SQL Server, used where SQL Server can't run: EF Core's SQLite provider on a StandInConnection,
// plus the hooks that make SQL Server models and migrations work on SQLite.
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;

namespace SqlServerStandIn;

public static class StandInDbContextOptionsExtensions
{
    private static readonly StandInRowVersionInterceptor RowVersions = new();

    /// <summary>Runs the context on the SQLite file named by <paramref name="connectionString"/> (<c>Data Source=path.db</c>).</summary>
    public static DbContextOptionsBuilder UseSqlServerStandIn(this DbContextOptionsBuilder builder, string connectionString)
        => builder.UseSqlite(new StandInConnection(connectionString))
            .ReplaceService<IModelCustomizer, StandInModelCustomizer>()
            .ReplaceService<IMigrationsSqlGenerator, StandInMigrationsSqlGenerator>()
            .AddInterceptors(RowVersions);

    public static DbContextOptionsBuilder<TContext> UseSqlServerStandIn<TContext>(this DbContextOptionsBuilder<TContext> builder, string connectionString)
        where TContext : DbContext
        => (DbContextOptionsBuilder<TContext>)((DbContextOptionsBuilder)builder).UseSqlServerStandIn(connectionString);
}

/// <summary>After the context's own OnModelCreating: decimals stored as double, rowversions filled on save.</summary>
public class StandInModelCustomizer : RelationalModelCustomizer
{
    public StandInModelCustomizer(ModelCustomizerDependencies dependencies) : base(dependencies) { }

    public override void Customize(ModelBuilder modelBuilder, DbContext context)
    {
        base.Customize(modelBuilder, context);
        foreach (var property in modelBuilder.Model.GetEntityTypes().SelectMany(e => e.GetDeclaredProperties()))
        {
            if (property.ClrType == typeof(decimal) || property.ClrType == typeof(decimal?))
                property.SetProviderClrType(typeof(double));
            else if (IsRowVersion(property) && property.ValueGenerated == ValueGenerated.OnAddOrUpdate)
                property.ValueGenerated = ValueGenerated.Never;
        }
    }

    internal static bool IsRowVersion(IReadOnlyProperty property)
        => property.ClrType == typeof(byte[]) && property.IsConcurrencyToken;
}

/// <summary>Gives each added or modified entity's rowversion a new value, as SQL Server would.</summary>
public class StandInRowVersionInterceptor : SaveChangesInterceptor
{
    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        Stamp(eventData.Context);
        return result;
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        Stamp(eventData.Context);
        return ValueTask.FromResult(result);
    }

    private static void Stamp(DbContext? context)
    {
        if (context == null)
            return;
        foreach (var entry in context.ChangeTracker.Entries().Where(e => e.State is EntityState.Added or EntityState.Modified).ToList())
            foreach (var property in entry.Properties.Where(p => StandInModelCustomizer.IsRowVersion(p.Metadata)))
                property.CurrentValue = RandomNumberGenerator.GetBytes(8);
    }
}

/// <summary>
/// Turns the SQL Server migrations' identity columns into SQLite autoincrement keys, and skips column
/// changes that only move a default value, which SQLite can't alter in place.
/// </summary>
public class StandInMigrationsSqlGenerator : SqliteMigrationsSqlGenerator
{
    public StandInMigrationsSqlGenerator(MigrationsSqlGeneratorDependencies dependencies, IRelationalAnnotationProvider migrationsAnnotations)
        : base(dependencies, migrationsAnnotations) { }

    public override IReadOnlyList<MigrationCommand> Generate(
        IReadOnlyList<MigrationOperation> operations, IModel? model = null, MigrationsSqlGenerationOptions options = MigrationsSqlGenerationOptions.Default)
    {
        foreach (var column in operations.OfType<CreateTableOperation>().SelectMany(t => t.Columns))
        {
            if (column.FindAnnotation("SqlServer:Identity") == null)
                continue;
            column.ColumnType = "INTEGER";
            column["Sqlite:Autoincrement"] = true;
        }
        operations = operations.Where(o => o is not AlterColumnOperation alter || !OnlyDefaultChanges(alter)).ToList();
        return base.Generate(operations, model, options);
    }

    private static bool OnlyDefaultChanges(AlterColumnOperation alter)
        => alter.ClrType == alter.OldColumn.ClrType && alter.ColumnType == alter.OldColumn.ColumnType
           && alter.IsNullable == alter.OldColumn.IsNullable && alter.MaxLength == alter.OldColumn.MaxLength;
}
