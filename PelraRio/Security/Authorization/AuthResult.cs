/*
 * Holds the outcome of authenticating a caller and answers permission questions against it: which
 * tables, rows and locations the account or application token may touch. Roles are built as JSON
 * templates and rendered with Stubble against AccountTemplate, so placeholders like {{Id}} become
 * account values. The rendered JSON is then deserialized into AccountRole and cached in IW8Role or
 * in each LocationPermissions entry's Role. GetTablePermissions merges a location's role with any
 * application-token grant, and HasTablePermission, HasObjectPermission and FilterQuery build on
 * it. AuthedAccount, AccountTemplate, LocationPermissions and ApplicationToken are read by these
 * checks, so they need to be filled in first.
 */
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using PelraRio.Classes.Security.Session;
using PelraRio.Security.Extensions;
using PelraRio.Security.Models;
using PelraRio.Security.Models.View;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;
using Stubble.Core.Builders;
using Newtonsoft.Json;

namespace PelraRio.Security.Authorization;

/// <summary>
/// Results are cached on first use: IW8Role, IW8Locations and each location's Role. Changing
/// AuthedAccount, AccountTemplate or ApplicationToken afterwards leaves those caches as they were.
/// </summary>
public class AuthResult
{
    /// <summary>
    /// Used only by the W8Driver branch of GetDefaultW8RoleTemplate to look up assigned vehicles.
    /// The parameterless constructor leaves it null, so that branch needs the other constructor.
    /// </summary>
    private iW8SettingsSecurityContext? _iw8Ctx;
    public AuthResult()
    {
        
    }

    public AuthResult(iW8SettingsSecurityContext iw8Ctx)
    {
        _iw8Ctx = iw8Ctx;
    }
    
    public AuthedAccount? AuthedAccount { get; set; }
    public ApplicationToken? ApplicationToken { get; set; }

    /// <summary>
    /// Per-location grants. GetTablePermissions picks the entry whose IW8LocationId matches and
    /// fills its Role from RoleTemplate on first use.
    /// </summary>
    public List<AccountLocationPermission>? LocationPermissions { get; set; }
    public AccountTemplate? AccountTemplate { get; set; }
    /// <summary>
    /// Cached IXDERO-side role, filled by IsIW8Administrator or GetTablePermissions through
    /// CompileIW8AccountRole when first needed.
    /// </summary>
    public AccountRole? IW8Role { get; set; }

    /// <summary>
    /// True when any of the account's locations has company id 1. A null account or location list
    /// gives false, because comparing null with true yields false.
    /// </summary>
    public bool IsTelretiaEmployee => AuthedAccount?.Locations?.Any(location => location.CompanyId == 1) == true;
    public bool IsIW8Administrator
    {
        get
        {
            // Compiles and caches the role on first read, so a later GetTablePermissions call
            // reuses it.
            if (IW8Role == null)
                IW8Role = CompileIW8AccountRole();
            
            // Administrator means an IW8User whose default permission contains every Full bit and
            // whose role has no table overrides. A single override, even a generous one, makes
            // this false.
            return AuthedAccount?.AccountType == AccountType.IW8User
                   && (IW8Role.DefaultPermission & (int)AuthTablePermissions.Full) == (int)AuthTablePermissions.Full
                   && (IW8Role.TableOverrides == null ||
                        IW8Role.TableOverrides?.Count == 0);

        }
    }

    public bool IsPortalAccount
    {
        get
        {
            // Portal status is read from the first UserSettings entry only. Any one of its three
            // customer-portal ids being set counts.
            if (AuthedAccount?.Account is IW8Users user && (user.UserSettings
                    .FirstOrDefault()?.CustomerPortalAccountID != null || user.UserSettings
                    .FirstOrDefault()?.CustomerPortalDriverID != null || user.UserSettings
                    .FirstOrDefault()?.CustomerPortalVehicleID != null))
            {
                return true;
            }
            return false;
        }
    }
    

#region "Locations"

    private List<IW8Locations>? m_locations;

    public List<IW8Locations> IW8Locations
    {
        get
        {
            if (m_locations == null)
            {
                // ToList copies the account's locations, so adding the token's location below
                // leaves AuthedAccount.Locations untouched.
                m_locations = AuthedAccount?.Locations?.ToList() ?? new List<IW8Locations>();

                // Adds the application token's location when it is not already present. For
                // example, account locations 3 and 5 with a token for location 7 give 3, 5, 7,
                // while a token for 5 leaves the list unchanged. The list stays cached until the
                // setter replaces it.
                if (ApplicationToken != null && !m_locations.Any(loc => loc.Id == ApplicationToken.IW8Location?.Id))
                    m_locations.Add(ApplicationToken.IW8Location);
            }

            return m_locations;
        }
        set => m_locations = value;
    }
#endregion
        
    public int? ErrorCode { get; set; }
    public string? ErrorReason { get; set; }
    public string? SessionKey { get; set; }
    public SessionType SessionType { get; set; }
    public DateTime? SessionExp { get; set; }

    /// <summary>
    /// Full-permission role with no overrides. It is the fallback for IW8User accounts without a
    /// stored template, and what employee accounts get from CompileIW8AccountRole.
    /// </summary>
    public AccountRole GetDefaultIW8UserRole()
    {
        return new AccountRole
        {
            PermissionName = "Administrator",
            DefaultPermission = (int)AuthTablePermissions.Full,
            TableOverrides = null
        };
    }
    
    /// <summary>
    /// Driver role on the IXDERO side: nothing by default, only read and write on IW8Drivers rows
    /// whose ID equals the driver's own once {{Id}} is rendered from AccountTemplate.
    /// </summary>
    public AccountRole GetDefaultIW8DriverRole()
    {
        return new()
        {
            PermissionName = "IXDERO Driver",
            DefaultPermission = (int)AuthTablePermissions.None,
            TableOverrides = new List<TablePermissions>()
            {
                new()
                {
                    TableName = "IW8Drivers",
                    Permissions = (int)(AuthTablePermissions.Read | AuthTablePermissions.Write),
                    Filters = new List<AccessFilters>()
                    {
                        new()
                        {
                            // The rendered placeholder stays a string, e.g. Id 42 gives "42".
                            // HasObjectPermission converts it to the property's type before
                            // comparing.
                            Column = "ID",
                            AllowedValues = new object[] { "{{Id}}" }
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Builds the unrendered per-location role for AccountTemplate.AccountType. Filter placeholders
    /// stay as {{...}} text for CompileW8AccountRole to render, and AccountTemplate must be
    /// non-null.
    /// </summary>
    public AccountRole GetDefaultW8RoleTemplate()
    {
        AccountRole? role = null;
        switch (AccountTemplate!.AccountType)
        {
            case AccountType.IW8User:
                role = new AccountRole()
                {
                    PermissionName = "Administrator",
                    DefaultPermission = (int)AuthTablePermissions.Full,
                    TableOverrides = new List<TablePermissions>()
                };
                break;
            
            case AccountType.W8Driver:
                // Vehicle ids assigned to this driver at the location held in
                // AccountTemplate.IXDERO_LocationID, which GetTablePermissions sets just before
                // compiling. The ids are turned into strings, like the placeholder values
                // elsewhere in the role.
                var assignedVehicleIds = _iw8Ctx!.IW8DriverVehicleLocations
                    .Where(driverLoc => driverLoc.ixdeRo_DriverID == AccountTemplate.Id &&
                                        driverLoc.ixdeRo_LocationID == AccountTemplate.IXDERO_LocationID)
                    .Select(driverLoc => (object)driverLoc.W8_VehicleID.ToString())
                    .ToArray();
                
                // A driver has no access by default, and each listed table gets its own grant.
                // Entries without Filters apply to every row of their table.
                role = new AccountRole()
                {
                    PermissionName = "Default Driver",
                    DefaultPermission = (int)AuthTablePermissions.None,
                    TableOverrides = new List<TablePermissions>()
                    {
                        new()
                        {
                            TableName = "IW8DriverLocations",
                            Permissions = (int)AuthTablePermissions.Read,
                            Filters = new ()
                            {
                                new("DriverId", new object[] { "{{Id}}" })
                            }
                        },
                        new()
                        {
                            TableName = "IW8DriverVehicleLocation",
                            Permissions = (int)AuthTablePermissions.Read,
                            Filters = new ()
                            {
                                new("DriverId", new object[] { "{{Id}}" })
                            }
                        },
                        new()
                        {
                            TableName = "OrderLines",
                            Permissions = (int)(AuthTablePermissions.Write),
                            Filters = null
                        },
                        new()
                        {
                            TableName = "OrderLineMedia",
                            Permissions = (int)(AuthTablePermissions.Write),
                            Filters = null
                        },
                        new()
                        {
                            TableName = "Departments",
                            Permissions = (int)AuthTablePermissions.Read
                        },
                        new()
                        {
                            TableName = "Clients",
                            Permissions = (int)AuthTablePermissions.Read,
                            Filters = null
                        },
                        new()
                        {
                            TableName = "Products",
                            Permissions = (int)AuthTablePermissions.Read,
                            Filters = null
                        },
                        new()
                        {
                            TableName = "Projects",
                            Permissions = (int)AuthTablePermissions.Read,
                            Filters = null
                        },
                        new()
                        {
                            TableName = "IW8Scales",
                            Permissions = (int)AuthTablePermissions.Read
                        }
                    }
                };
                
                // Orders and Vehicles are granted only when at least one vehicle is assigned; with
                // none, those tables fall back to DefaultPermission None. For example, vehicles 8
                // and 11 allow orders whose VehicleID is 8 or 11.
                if (assignedVehicleIds.Count() > 0)
                {
                    role.TableOverrides.Add(new TablePermissions()
                    {
                        TableName = "Orders",
                        Permissions = (int)(AuthTablePermissions.Read | AuthTablePermissions.Write | AuthTablePermissions.Create),
                        Filters = new ()
                        {
                            new("VehicleID", assignedVehicleIds)
                        }
                    });
                    
                    role.TableOverrides.Add(new TablePermissions()
                    {
                        TableName = "Vehicles",
                        Permissions = (int)AuthTablePermissions.Read,
                        Filters = new ()
                        {
                            new("Id", assignedVehicleIds)
                        }
                    });
                }
                break;
            
            // Portal accounts get an empty role: no default permission and no overrides.
            case AccountType.PortalAccount:
                role = new AccountRole()
                {
                    PermissionName = "Portal Account",
                    DefaultPermission = (int)AuthTablePermissions.None,
                    TableOverrides = new List<TablePermissions>()
                };
                break;
            // Starts as a full administrator. Each customer-portal id set in UserSettings below
            // narrows it to a portal role.
            case AccountType.TelretiaEmployee:
                role = new AccountRole()
                {
                    PermissionName = "Administrator",
                    DefaultPermission = (int)AuthTablePermissions.Full,
                    TableOverrides = new List<TablePermissions>()
                };
                
                // A portal account id replaces the whole override list with client-scoped grants,
                // most of them filtered by that id.
                if (AccountTemplate.UserSettings?.CustomerPortalAccountID != null)
                {
                    role.PermissionName = "Portal Account";
                    role.DefaultPermission = (int)AuthTablePermissions.None;
                    role.TableOverrides = new List<TablePermissions>()
                    {
                        new()
                        {
                            TableName = "Orders",
                            Permissions = (int)(AuthTablePermissions.Read | AuthTablePermissions.Create),
                            Filters = new ()
                            {
                                new("ClientID", new object[] { "{{UserSettings.CustomerPortalAccountID}}" })
                            }
                        },
                        new()
                        {
                            TableName = "Projects",
                            Permissions = (int)AuthTablePermissions.Read,
                            Filters = new ()
                            {
                                new("ClientID", new object[] { "{{UserSettings.CustomerPortalAccountID}}" })
                            }
                        },
                        new()
                        {
                            TableName = "Departments",
                            Permissions = (int)AuthTablePermissions.Read,
                            Filters = null
                        },
                        new()
                        {
                            TableName = "ProjectTypes",
                            Permissions = (int)AuthTablePermissions.Read,
                            Filters = null
                        },
                        new()
                        {
                            TableName = "PriceLists",
                            Permissions = (int)AuthTablePermissions.Read,
                            Filters = null
                        },
                        new()
                        {
                            TableName = "Products",
                            Permissions = (int)AuthTablePermissions.Read,
                            Filters = null
                        },
                        new()
                        {
                            TableName = "Clients",
                            Permissions = (int)(AuthTablePermissions.Read | AuthTablePermissions.Write),
                            Filters = new ()
                            {
                                new("Id", new object[] { "{{UserSettings.CustomerPortalAccountID}}" })
                            }
                        },
                        new()
                        {
                            TableName = "Vehicles",
                            Permissions = (int)(AuthTablePermissions.Read | AuthTablePermissions.Write),
                            Filters = new ()
                            {
                                new("OwnerId", new object[] { "{{UserSettings.CustomerPortalAccountID}}" })
                            }
                        },
                        new()
                        {
                            TableName = "ExternalOrders",
                            Permissions = (int)AuthTablePermissions.All,
                            Filters = new ()
                            {
                                new("ClientId", new object[] { "{{UserSettings.CustomerPortalAccountID}}" }),
                                new("RecordType", new object[] { "5" })
                            }
                        },
                        new()
                        {
                            TableName = "Invoices",
                            Permissions = (int)AuthTablePermissions.Read,
                            Filters = new ()
                            {
                                new("ClientId", new object[] { "{{UserSettings.CustomerPortalAccountID}}" })
                            }
                        }
                    };
                }
                
                // A portal driver id adds a Vehicle.OwnerID filter to an existing Orders entry, so
                // with an account id also set, both filters sit on the same entry. Without an
                // Orders entry, a new one is created holding only this filter.
                if (AccountTemplate.UserSettings?.CustomerPortalDriverID != null)
                {
                    role.PermissionName = "Portal Account";
                    role.DefaultPermission = (int)AuthTablePermissions.None;
                    var portalDriverFilter = new AccessFilters("Vehicle.OwnerID", new object[] { "{{UserSettings.CustomerPortalDriverID}}" });
                    var portalDriverPerms = role.TableOverrides.FirstOrDefault(opt => opt.TableName.ToUpper() == "ORDERS");
                    if (portalDriverPerms != null)
                    {
                        portalDriverPerms.Filters!.Add(portalDriverFilter);
                    }
                    else
                    {
                        role.TableOverrides.Add(new TablePermissions()
                        {
                            TableName = "Orders",
                            Permissions = (int)(AuthTablePermissions.Read | AuthTablePermissions.Create),
                            Filters = new ()
                            {
                                portalDriverFilter
                            }
                        });
                    }
                }
                
                // Same merge for a portal vehicle id. Orders can end up with up to three filters
                // from these blocks, and HasObjectPermission requires each of them to pass.
                if (AccountTemplate.UserSettings?.CustomerPortalVehicleID != null)
                {
                    role.PermissionName = "Portal Account";
                    role.DefaultPermission = (int)AuthTablePermissions.None;
                    var portalVehicleFilter = new AccessFilters("VehicleID", new object[] { "{{UserSettings.CustomerPortalVehicleID}}" });
                    var portalVehiclePerms = role.TableOverrides.FirstOrDefault(opt => opt.TableName.ToUpper() == "ORDERS");
                    if (portalVehiclePerms != null)
                    {
                        portalVehiclePerms.Filters!.Add(portalVehicleFilter);
                    }
                    else
                    {
                        role.TableOverrides.Add(new TablePermissions()
                        {
                            TableName = "Orders",
                            Permissions = (int)(AuthTablePermissions.Read | AuthTablePermissions.Create),
                            Filters = new ()
                            {
                                portalVehicleFilter
                            }
                        });
                    }
                }
                break;
            // Any other account type gets a full administrator role.
            default:
                role = new AccountRole()
                {
                    PermissionName = "Administrator",
                    DefaultPermission = (int)AuthTablePermissions.Full,
                    TableOverrides = new List<TablePermissions>()
                };
                break;
        }
        
        return role;
    }
    
    /// <summary>
    /// Produces the per-location role. Employee accounts get the template role directly, without
    /// rendering. Otherwise the stored template, or the serialized default when none is given, is
    /// rendered with Stubble using AccountTemplate as data and parsed back into AccountRole.
    /// </summary>
    public AccountRole CompileW8AccountRole(string? template)
    {
        if (this.AuthedAccount?.AccountType == AccountType.TelretiaEmployee)
            return this.GetDefaultW8RoleTemplate();
        
        if (string.IsNullOrEmpty(template))
        {
            // Serializing first lets the default role go through the same placeholder rendering as
            // stored templates.
            var defaultRole = this.GetDefaultW8RoleTemplate();
            template = JsonConvert.SerializeObject(defaultRole);
        }
        
        var renderer = new StubbleBuilder().Build();
        var json = renderer.Render(template, AccountTemplate);
        return JsonConvert.DeserializeObject<AccountRole>(json)!;
    }
    
    /// <summary>
    /// Produces the IXDERO-side role. Employee accounts get the full administrator, and IW8User
    /// accounts use their stored IW8AccountRole or the default administrator. W8Driver accounts
    /// always use the default driver role whatever is stored, and other types use the stored
    /// template as is.
    /// </summary>
    public AccountRole? CompileIW8AccountRole()
    {
        if (AuthedAccount?.AccountType == AccountType.TelretiaEmployee)
            return GetDefaultIW8UserRole();
        
        string roleTemplate = AccountTemplate.IW8AccountRole;
        
        if (AccountTemplate?.AccountType == AccountType.IW8User)
        {
            if (string.IsNullOrEmpty(roleTemplate))
                roleTemplate = JsonConvert.SerializeObject(GetDefaultIW8UserRole());
        }
        else if (AccountTemplate?.AccountType == AccountType.W8Driver)
        {
            roleTemplate = JsonConvert.SerializeObject(GetDefaultIW8DriverRole());
        }
        
        var renderer = new StubbleBuilder().Build();
        var json = renderer.Render(roleTemplate, AccountTemplate);
        return JsonConvert.DeserializeObject<AccountRole>(json);
    }
    
    /// <summary>
    /// Resets the given permissions to None. It then grants the single entity the token names, but
    /// only when the location equals the token's location and the lowercased table name doesn't
    /// start with ixdero.
    /// </summary>
    private void SetApplicationTokenPermissions(string? tableName, int? iw8LocationId, ref TablePermissions tablePermissions)
    {
        tablePermissions.Permissions = (int)AuthTablePermissions.None;
        if (iw8LocationId != this.ApplicationToken?.IW8LocationId)
            return;
        
        tablePermissions.Filters ??= new List<AccessFilters>();

        tableName = tableName.ToLower();

        if (!tableName.StartsWith("ixdero"))
        {
            // An invoice token gives read and write on the one invoice whose id equals EntityId.
            if (tableName == "invoices" && ApplicationToken.Entity == ApplicationTokenEntity.Invoice)
            {
                tablePermissions.Permissions |= (int)(AuthTablePermissions.Read | AuthTablePermissions.Write);
                tablePermissions.Filters.Add(new AccessFilters("id", new object[] { ApplicationToken.EntityId }));
                return;
            }

            // An order token gives read only, on the one order whose id equals EntityId.
            if (tableName == "orders" && ApplicationToken.Entity == ApplicationTokenEntity.Order)
            {
                tablePermissions.Permissions |= (int)AuthTablePermissions.Read;
                tablePermissions.Filters.Add(new AccessFilters("id", new object[] { ApplicationToken.EntityId }));
                return;
            }

            // Any token at the location gives read on departments, limited to the token's
            // DepartmentID.
            if (tableName == "departments")
            {
                tablePermissions.Permissions |= (int)AuthTablePermissions.Read;
                tablePermissions.Filters.Add(new AccessFilters("id", new object[] { ApplicationToken.DepartmentID }));
            }
        }
    }

    /// <summary>
    /// Resolves the effective permission and filters for a table. IXDERO tables, and IW8 tables
    /// when no location is given, use the cached IW8Role. Every other table needs a location and
    /// combines the token grant with that location's role.
    /// </summary>
    public TablePermissions? GetTablePermissions(string? tableName, int? iw8LocationId = null)
    {
        tableName = tableName.ToLower();
        TablePermissions? returnPerms = new TablePermissions()
        {
            Permissions = (int)AuthTablePermissions.None
        };
        
        bool isIW8Employee = this.IsTelretiaEmployee;

        // The settings tables' classes are named IW8*: without a location they take the IXDERO role too.
        if (tableName.StartsWith("ixdero") || (tableName.StartsWith("iw8") && iw8LocationId == null))
        {
            if (this.IW8Role == null)
                this.IW8Role = this.CompileIW8AccountRole();
            
            if(this.IW8Role.TableOverrides != null && this.IW8Role.TableOverrides.Count() > 0)
            {
                // Names are compared case-insensitively. A match is returned as the role's own
                // instance, so changes to it alter the cached role.
                var overrides = this.IW8Role.TableOverrides.FirstOrDefault(opt => opt.TableName.ToUpper() == tableName.ToUpper());
                if(overrides != null)
                {
                    returnPerms = overrides;
                    return returnPerms;
                }
            }
            
            // With no matching override, the result is the role's default permission with no
            // filters.
            returnPerms = new TablePermissions()
            {
                TableName = tableName,
                Permissions = this.IW8Role.DefaultPermission,
                Filters = null,
            };
            
            return returnPerms;
        }
        else
        {
            // Location tables need a location. GetTablePermissions<T> passes none, so for such
            // types it ends here with this exception.
            if (iw8LocationId == null)
                throw new InvalidOperationException("IXDERO LocationId must be specified");

            if (this.ApplicationToken != null)
            {
                // The result starts from the token grant, which may already carry an id filter.
                // Without a token it starts at None with no filters.
                this.SetApplicationTokenPermissions(tableName, iw8LocationId, ref returnPerms);
            }

            var perms = this.LocationPermissions?.FirstOrDefault(locationPerm =>
                locationPerm.IW8LocationId == iw8LocationId);

            // With no permissions entry for this location, only the token grant remains. For
            // example, an order token at location 7 with no entry for 7 yields Read filtered to
            // that order's id.
            if (perms == null)
                return returnPerms ?? new TablePermissions(tableName, AuthTablePermissions.None);

            if (perms.Role == null)
            {
                // Set before compiling because the driver template queries vehicles for
                // AccountTemplate.IXDERO_LocationID. The compiled role is cached on the entry, so
                // later calls reuse it.
                AccountTemplate!.IXDERO_LocationID = iw8LocationId;
                perms.Role = CompileW8AccountRole(perms.RoleTemplate);
            }
            
            if(perms.Role.TableOverrides != null && perms.Role.TableOverrides.Count() > 0)
            {
                var overrides =
                    perms.Role.TableOverrides.FirstOrDefault(opt => opt.TableName.ToUpper() == tableName.ToUpper());
                if (overrides != null)
                {
                    // The override's permission value replaces the token's flags, and its filters
                    // are appended after any token filter. For example, token Read on order 12
                    // plus an Orders override of Read, Write and Create filtered by VehicleID
                    // yields all three flags and both filters.
                    returnPerms.Permissions = overrides.Permissions;

                    if (overrides.Filters != null && overrides.Filters.Count > 0)
                    {
                        returnPerms.Filters ??= new List<AccessFilters>();
                        returnPerms.Filters.AddRange(overrides.Filters);
                    }
                }
                else
                {
                    // Without a matching override, the role's default is OR-ed onto the token
                    // flags.
                    returnPerms.Permissions |= perms.Role.DefaultPermission;
                }
            }
            else
            {
                returnPerms.Permissions |= perms.Role.DefaultPermission;
            }
            
            if(returnPerms == null)
            {
                returnPerms = new TablePermissions()
                {
                    TableName = tableName,
                    Permissions = perms.Role.DefaultPermission,
                    Filters = null,
                };
            }

            return returnPerms;
        }
    }
    
    /// <summary>
    /// Uses the class name as the table name and passes no location.
    /// </summary>
    public TablePermissions? GetTablePermissions<T>() => GetTablePermissions(typeof(T).Name, null);

    /// <summary>
    /// Checks one object against the application token alone, and throws when there is no token.
    /// The location must equal the token's, and the class name picks the case. The request must be
    /// exactly one allowed flag, so a combined request such as Read with Write is refused.
    /// </summary>
    public bool TokenHasObjectPermission(object obj, AuthTablePermissions requestedPermission, int? iw8LocationId)
    {
        if (this.ApplicationToken == null)
        {
            throw new InvalidOperationException("Unable to validate object permission -> ApplicationToken not available");
        }

        var type = obj.GetType();
        if (iw8LocationId == null || iw8LocationId != this.ApplicationToken.IW8LocationId)
        {
            return false;
        }

        // Class names Invoices, Orders and Departments map to the token's entity kinds, and every
        // other class is refused.
        switch (type.Name.ToLower())
        {
            case "invoices":
                if (requestedPermission != AuthTablePermissions.Read && requestedPermission != AuthTablePermissions.Write)
                {
                    return false;
                }

                if (ApplicationToken.Entity != ApplicationTokenEntity.Invoice)
                {
                    return false;
                }
                if (ApplicationToken.EntityId != (obj as Invoices).Id)
                {
                    return false;
                }
                break;
            
            case "orders":
                if (requestedPermission != AuthTablePermissions.Read)
                {
                    return false;
                }


                if (ApplicationToken.Entity != ApplicationTokenEntity.Order)
                {
                    return false;
                }
                if (ApplicationToken.EntityId != (obj as Orders).Id)
                {
                    return false;
                }
                break;

            case "departments":
                if (requestedPermission != AuthTablePermissions.Read)
                {
                    return false;
                }
                
                // Department access needs no matching token entity, only the same department id.
                if (ApplicationToken.DepartmentID != (obj as Departments).Id)
                {
                    return false;
                }
                break;
            
            default:
                return false;
        }

        return true;
    }

    /// <summary>
    /// Any overlap between requested and granted flags counts: asking for Read or Write passes when
    /// only Read is granted. A null result is treated as allowed.
    /// </summary>
    public bool HasTablePermission(string tableName, AuthTablePermissions requestedPerm, int? iw8LocationId = null)
    {
        var tablePerms = GetTablePermissions(tableName, iw8LocationId);
        if (tablePerms == null)
            return true;
        if (tablePerms.Permissions == (int)AuthTablePermissions.None)
            return false;
        
        return (tablePerms.Permissions & (int)requestedPerm) > 0;
    }

    /// <summary>
    /// A token grant is tried first and wins outright. Otherwise the object's class name is looked
    /// up as a table. Every filter must then pass: the property named by its column, matched
    /// case-insensitively, must hold one of AllowedValues and none of DeniedValues.
    /// </summary>
    public bool HasObjectPermission(object obj, AuthTablePermissions requestedPerm = AuthTablePermissions.Read, int? iw8LocationId = null)
    {
        if (this.ApplicationToken != null && this.TokenHasObjectPermission(obj, requestedPerm, iw8LocationId))
        {
            return true;
        }

        var objType = obj.GetType();
        var tableName = objType.Name;

        var perms = this.GetTablePermissions(tableName, iw8LocationId);
        // As in HasTablePermission, any shared bit between requested and granted flags passes.
        if ((perms.Permissions & (int)requestedPerm) == 0)
        {
            return false;
        }

        if (perms.Filters != null && perms.Filters.Count() > 0)
        {
            var props = objType.GetProperties();
            foreach (var filter in perms.Filters)
            {
                var prop = props.FirstOrDefault(opt => opt.Name.ToUpper() == filter.Column.ToUpper());
                if (filter.AllowedValues != null && filter.AllowedValues.Length > 0)
                {
                    // Rendered values are strings, and array Contains compares with Equals, so
                    // "42" never matches a boxed int 42 until converted. The converted array is
                    // written back into the filter, which may belong to the cached role, so later
                    // checks reuse it.
                    filter.AllowedValues = CastValuesToType(filter.AllowedValues, prop!.PropertyType);
                    if (!filter.AllowedValues.Contains(prop!.GetValue(obj)))
                        return false;
                }   

                if (filter.DeniedValues != null && filter.DeniedValues.Length > 0)
                {
                    filter.DeniedValues = CastValuesToType(filter.DeniedValues, prop!.PropertyType);
                    if (filter.DeniedValues.Contains(prop!.GetValue(obj)))
                        return false;   
                }
            }
        }

        return true;
    }
    
    /// <summary>
    /// Passes when the account has this location, or when IsTelretiaEmployee holds, whatever the
    /// location.
    /// </summary>
    public bool HasLocationAccess(int yardId)
    {
        return AuthedAccount!.Locations!.Any(loc => loc.Id == yardId) || this.IsTelretiaEmployee;
    }
    
    /// <summary>
    /// Passes when any of the account's locations has this company id, or when IsTelretiaEmployee
    /// holds.
    /// </summary>
    public bool HasCompanyAccess(int companyId)
    {
        return AuthedAccount!.Locations!.Any(loc => loc.CompanyId == companyId) || this.IsTelretiaEmployee;
    }

    public AuthResultView Sanitize() => new AuthResultView(this);
    /// <summary>
    /// The error variants store the code and message on this instance before building the view, so
    /// they stay set for later Sanitize calls.
    /// </summary>
    public AuthResultView SanitizeWithError(int errorCode, string errorReason)
    {
        this.ErrorCode = errorCode;
        this.ErrorReason = errorReason;
        return new AuthResultView(this);
    }
    public AuthResultView SanitizeWithError(HttpStatusCode errorCode, string errorReason)
    {
        this.ErrorCode = (int)errorCode;
        this.ErrorReason = errorReason;
        return new AuthResultView(this);
    }
    /// <summary>
    /// Prefers the message of the direct inner exception, one level deep, and falls back to the
    /// exception's own message.
    /// </summary>
    public AuthResultView SanitizeWithError(int errorCode, Exception ex)
    {
        this.ErrorCode = errorCode;
        this.ErrorReason = ex.InnerException?.Message ?? ex.Message;
        return new AuthResultView(this);
    }
    public AuthResultView SanitizeWithError(HttpStatusCode errorCode, Exception ex)
    {
        this.ErrorCode = (int)errorCode;
        this.ErrorReason = ex.InnerException?.Message ?? ex.Message;
        return new AuthResultView(this);
    }
    
    /// <summary>
    /// Converts each value to the target type, unwrapping Nullable first so an int? property
    /// converts to int; for example, "12" becomes 12. A value that can't be converted is kept
    /// unchanged and so won't equal a property value of another type.
    /// </summary>
    private object[] CastValuesToType(object[] objArray, Type toType)
    {
        List<object> outObjects = new List<object>();
        Type castType = Nullable.GetUnderlyingType(toType);
        if (castType != null)
            toType = castType;

        foreach (object obj in objArray)
        {
            try
            {
                outObjects.Add(Convert.ChangeType(obj, toType));
            }
            catch
            {
                outObjects.Add(obj);
            }
        }
        return outObjects.ToArray();
    }

    /// <summary>
    /// Hands the query, this result and the location to the ApplyAuthFilters extension.
    /// </summary>
    public IQueryable<T> FilterQuery<T>(IQueryable<T> query, int? iw8LocationId)
    {
        return query.ApplyAuthFilters<T>(this, iw8LocationId);
    }
}
