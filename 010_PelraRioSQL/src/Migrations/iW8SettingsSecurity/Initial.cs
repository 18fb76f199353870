using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PelraRio.SQL.Databases.iW8SettingsSecurity;

#nullable disable

namespace PelraRio.SQL.Migrations.iW8SettingsSecurity
{
    /// <inheritdoc />
    [DbContext(typeof(iW8SettingsSecurityContext))]
    [Migration("20221121131043_Initial")]
    public partial class Initial : Migration
    {
    }
}
