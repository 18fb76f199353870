using Microsoft.EntityFrameworkCore;
using PelraRio.SQL.Databases.WeighingSystem;
using System;
using System.Linq;
using PelraRio.Common.Enums.Pricing;

namespace PelraRio.Common.Utilities
{
  /// <summary>
  /// Converts weights and per-unit prices between the database base unit and a chosen unit, using
  /// each unit's BaseFactor.
  /// </summary>
  public class TelretiaConversions
  {
    #region Declarations
      
      private readonly WeighingSystemContext _ctx;
      private readonly Units _dbUnit;
      private readonly Units _currentUnit;

    #endregion

    // Constructor
    #region Constructor
      public TelretiaConversions(WeighingSystemContext ctx, Units dbUnit = null, Units currentUnit = null)
      {
        // When a unit is not supplied, it is read from AppSettings, so each missing unit costs one
        // database query.
        _ctx = ctx;
        if (dbUnit != null)
          _dbUnit = dbUnit;
        else
          _dbUnit = FetchDbUnit();

        if (currentUnit != null)
          _currentUnit = currentUnit;
        else 
          _currentUnit = FetchCurrentUnit();
      }
    #endregion

    // Fetch Units
    #region Fetch Base and Current Units
    /**
      * Loads the database unit from the AppSettings table in the database as fallback if not supplied in constructor.
      **/
    private Units FetchDbUnit()
      {
        // Single throws if the 'AppDBUnit' setting or its unit row is missing, so construction
        // fails rather than returning a null unit.
        return _ctx.Units.FromSqlRaw(@"SELECT TOP(1) * FROM [Units] AS [_unit] WHERE [_unit].[ID] = ( SELECT [_setting].[Value] FROM [AppSettings] AS [_setting] WHERE [_setting].[Name] = 'AppDBUnit')").Single();
      }
      private Units FetchCurrentUnit()
      {
        return _ctx.Units.FromSqlRaw(@"SELECT TOP(1) * FROM [Units] AS [_unit] WHERE [_unit].[ID] = ( SELECT [_setting].[Value] FROM [AppSettings] AS [_setting] WHERE [_setting].[Name] = 'AppUnit')").Single();
      }
    #endregion

    #region Methods

    /**
      * Returns the price if selected unit is not a weight key (e.g. counts, since there is nothing to convert), 
      * else the price converted to the base unit
      * NOTE: Selected unit is considered a weight unit if the Category is equal to 0
      **/
    public decimal PriceToDefaultMU(decimal price, Units selectedUnit)
    {
      // Only Category 0 units are converted; any other category returns the price unchanged.
      if (selectedUnit.Category != (int)UnitCategory.Mass)
        return price;
      else
      {
        // Price per unit scales inversely to weight: with selected factor 2 and db factor 1, a
        // price of 10 becomes 5.
        return price / (selectedUnit.BaseFactor!.Value) * _dbUnit.BaseFactor!.Value;
      }
    }

    public decimal PriceFromDefaultMU(decimal price, Units selectedUnit)
    {
        // A null unit means the price is already in the base unit; like PriceToDefaultMU, only
        // Category 0 units are converted.
        if (selectedUnit is null || selectedUnit.Category != (int)UnitCategory.Mass)
            return price;

        // Inverse of PriceToDefaultMU: with selected factor 2 and db factor 1, a price of 5
        // becomes 10.
        return price * selectedUnit.BaseFactor!.Value / _dbUnit.BaseFactor!.Value;
    }

    /**
      * Returns the weight converted from the base unit to the supplied/currently selected unit (will always convert w/o statement, since it
      * is assumed the conversion statement is checked in the call methods)
      **/
    public decimal WeightFromDefaultMU(decimal weight)
    {
      // NOTE: BaseFactor cannot be zero since it is assumes it's a weight unit, which are all required to have a base factor, so a check is ommitted for performance
      return weight / _currentUnit.BaseFactor!.Value * _dbUnit.BaseFactor!.Value;
    }
    
    /// <summary>
    /// Same conversion as the overload above, but with a caller-given unit instead of the current
    /// unit.
    /// </summary>
    public decimal WeightFromDefaultMU(decimal weight, Units selectedUnit)
    {
      // NOTE: BaseFactor cannot be zero since it is assumes it's a weight unit, which are all required to have a base factor, so a check is ommitted for performance
      return weight / selectedUnit.BaseFactor!.Value * _dbUnit.BaseFactor!.Value;
    }

    /**
      * Returns the weight converted from the supplied/currently selected unit to the base unit (will always convert w/o a statement, since it
      * is assumed the conversion statement is checked in the call methods)
      **/
    public decimal WeightToDefaultMU(decimal weight)
    {
      // NOTE: BaseFactor cannot be zero since it is assumes it's a weight unit, which are all required to have a base factor, so a check is ommitted for performance
      return weight * _currentUnit.BaseFactor!.Value / _dbUnit.BaseFactor!.Value;
    }

    public decimal WeightToDefaultMU(decimal weight, Units selectedUnit)
    {
      // NOTE: BaseFactor cannot be zero since it is assumes it's a weight unit, which are all required to have a base factor, so a check is ommitted for performance
      return weight * selectedUnit.BaseFactor!.Value / _dbUnit.BaseFactor!.Value;
    }

    /// <summary>
    /// Works without an instance; with from factor 2 and to factor 4, a value of 8 becomes 4.
    /// </summary>
    public static decimal ConvertValue(decimal value, Units fromUnit, Units toUnit)
    {
      return value * fromUnit.BaseFactor!.Value / toUnit.BaseFactor!.Value;
    }
  #endregion
  }
}
