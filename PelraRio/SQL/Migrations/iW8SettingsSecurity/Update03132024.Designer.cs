using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using PelraRio.SQL.Databases.iW8SettingsSecurity;

#nullable disable

namespace PelraRio.SQL.Migrations.iW8SettingsSecurity
{
    [DbContext(typeof(iW8SettingsSecurityContext))]
    [Migration("20240313134812_Update 03.13.2024")]
    partial class Update03132024
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "7.0.13")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            modelBuilder.Entity("PelraRio.SQL.Models.iW8SettingsSecurity.IW8OrganisationUnit", b =>
                {
                    b.Property<int>("ID")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("ID"));

                    b.Property<string>("Description")
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("ID")
                        .HasName("PK_IXDERO_Organisation");

                    b.ToTable("IXDERO_Organisation");
                });

            modelBuilder.Entity("PelraRio.SQL.Models.iW8SettingsSecurity.IW8Tenant", b =>
                {
                    b.Property<int>("ID")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("ID"));

                    b.Property<string>("Description")
                        .HasColumnType("nvarchar(max)");

                    b.Property<DateTimeOffset?>("TokenUseExpirationDate")
                        .HasColumnType("datetimeoffset");

                    b.HasKey("ID")
                        .HasName("PK_IXDERO_API_Tokens");

                    b.ToTable("IXDERO_API_Tokens", t =>
                        {
                            t.HasComment("IXDERO API Tokens Table");
                        });
                });

            modelBuilder.Entity("PelraRio.SQL.Models.iW8SettingsSecurity.IW8Tenant_Organisation", b =>
                {
                    b.Property<int>("Token")
                        .HasColumnType("int");

                    b.Property<int>("IW8OrganisationUnitId")
                        .HasColumnType("int");

                    b.Property<DateTimeOffset?>("UseExpirationDate")
                        .HasColumnType("datetimeoffset");

                    b.HasKey("Token", "IW8OrganisationUnitId");

                    b.HasIndex("IW8OrganisationUnitId");

                    b.ToTable("IXDERO_API_Token_Organisation");
                });

            modelBuilder.Entity("PelraRio.SQL.Models.iW8SettingsSecurity.IW8Token_Location", b =>
                {
                    b.Property<int>("Token")
                        .HasColumnType("int");

                    b.Property<int>("IW8LocationID")
                        .HasColumnType("int");

                    b.HasKey("Token", "IW8LocationID");

                    b.HasIndex("IW8LocationID");

                    b.ToTable("IXDERO_API_Token_Location");
                });

            modelBuilder.Entity("PelraRio.SQL.Models.iW8SettingsSecurity.IW8Tenant_Organisation", b =>
                {
                    b.HasOne("PelraRio.SQL.Models.iW8SettingsSecurity.IW8OrganisationUnit", "IW8Organisation")
                        .WithMany("Tokens")
                        .HasForeignKey("IW8OrganisationUnitId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_IXDERO_API_Token_Organisation_IXDERO_Organisation");

                    b.HasOne("PelraRio.SQL.Models.iW8SettingsSecurity.IW8Tenant", "IW8Tenant")
                        .WithMany("Organisations")
                        .HasForeignKey("Token")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_IXDERO_API_Token_Organisation_IXDERO_API_Tokens");

                    b.Navigation("IW8Organisation");

                    b.Navigation("IW8Tenant");
                });

            modelBuilder.Entity("PelraRio.SQL.Models.iW8SettingsSecurity.IW8Token_Location", b =>
                {
                    b.HasOne("PelraRio.SQL.Models.iW8SettingsSecurity.IW8Tenant", "IW8Tenant")
                        .WithMany("Locations")
                        .HasForeignKey("Token")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_IXDERO_API_Token_Location_IXDERO_API_Tokens_Token");

                    b.HasOne("PelraRio.SQL.Models.iW8SettingsSecurity.IW8Location", "IW8Location")
                        .WithMany("Tokens")
                        .HasForeignKey("IW8LocationID")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("FK_IXDERO_API_Token_Location_ixdeRo_Locations_IW8LocationID");

                    b.Navigation("IW8Location");

                    b.Navigation("IW8Tenant");
                });

            modelBuilder.Entity("PelraRio.SQL.Models.iW8SettingsSecurity.IW8OrganisationUnit", b =>
                {
                    b.Navigation("Tokens");
                });

            modelBuilder.Entity("PelraRio.SQL.Models.iW8SettingsSecurity.IW8Tenant", b =>
                {
                    b.Navigation("Locations");

                    b.Navigation("Organisations");
                });
#pragma warning restore 612, 618
        }
    }
}
