namespace PelraRio.APIModels.Request;

/// <summary>
/// None is the zero value, so an unset account type reads as None.
/// </summary>
public enum IW8PortalAccountType
{
  None,
  Account,
  Vehicle,
  Driver,

  // Other spellings the controllers use for the same types.
  ACCOUNT = Account, VEHICLE = Vehicle, DRIVER = Driver
}
